/*
 * Serves the administration page and JSON endpoints for viewing and changing access control list
 * entries on one securable. A missing id falls back to the application-wide securable. Index loads
 * entries, security entities, roles and permissions in a single call to With<IMembershipService>.
 * It puts them in ViewBag and also serialises the permission list to JSON for the view. New, Edit
 * and Delete work through the same service and answer with JSON. The create, update and delete
 * actions clear PrincipleCache.Default only after their service call returns without throwing.
 */
using System;
using System.Linq;
using Continua.Shared.Constants;
using System.Text;
using Newtonsoft.Json;
using System.IO;
using Continua.Shared;
using Continua.Common.Services.Contracts;
using Continua.Common.Services;
using System.Web.Mvc;
using Continua.Common.Services.DataTransferObjects;

namespace Continua.Web.Areas.Administration.Controllers
{
    public class AccessControlListsController : ContinuaController
    {
        [HttpGet, Breadcrumb("Access Control")]
        public ActionResult Index(Guid? id)
        {
            RequirePermission("Administration.Administrator");

            // With no id, the page shows the ACL of WellKnownID.Application.Securable rather than
            // failing model binding.
            var securableId = id ?? WellKnownID.Application.Securable;
            // These empty defaults matter when the service call throws: if HandleException
            // returns, the view still renders with empty sequences or with whatever was assigned
            // before the failure.
            var entries = Enumerable.Empty<AccessControlListEntryDTO>();
            var roles = Enumerable.Empty<EntityDTO>();
            var entities = Enumerable.Empty<EntityDTO>();
            var permissionSets = Enumerable.Empty<PermissionDTO>();
            try
            {
                With<IMembershipService>(x =>
                {
                    entries = x.GetAclEntriesForSecurable(securableId);
                    entities = x.GetSecurityEntities(true, true, true);
                    roles = x.GetRolesAsEntities();
                    permissionSets = x.GetPermissions();
                });
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }

            // The admin section layout is chosen through ViewBag, so the view itself does not set
            // it.
            ViewBag.Layout = "~/Areas/Administration/Views/Shared/_LayoutAdminSection.cshtml";
            ViewBag.Entities = entities;
            ViewBag.Roles = roles;
            ViewBag.PermissionSets = permissionSets;
            ViewBag.SecurableEntityId = securableId;

            // This is the same permission list as ViewBag.PermissionSets, written through a
            // default Newtonsoft serializer into a StringBuilder-backed writer and exposed as a
            // string.
            var serializer = new JsonSerializer();
            var stringBuilder = new StringBuilder();
            using (var stringWriter = new StringWriter(stringBuilder))
            {
                serializer.Serialize(stringWriter, permissionSets);
                ViewBag.PermissionSetsJson = stringBuilder.ToString();
            }
            return View(entries);
        }

        [HttpPost]
        public ActionResult New(Guid? id, AccessControlListEntryDTO entry)
        {
            RequirePermission("Administration.Administrator");

            var securableId = id ?? WellKnownID.Application.Securable;
            try
            {
                // The posted entry is replaced by whatever CreateAclEntry returns, so the JSON
                // response carries the service's version of the entry.
                With<IMembershipService>(x => entry = x.CreateAclEntry(securableId, entry));
                // This runs only after the create succeeds; on an exception the catch returns
                // first and the cache is left as it was.
                PrincipleCache.Default.Clear();
            }
            catch (Exception e)
            {
                // Failures come back as a JSON body built by HandleAjaxException rather than as an
                // error page.
                return Json(HandleAjaxException(e, false, true, true));
            }
            return Json(entry);
        }

        [HttpGet]
        public ActionResult Edit(Guid id)
        {
            var entry = new AccessControlListEntryDTO();
            try
            {
                With<IMembershipService>(x => entry = x.GetAclEntryById(id));
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e, false, true, true));
            }
            // AllowGet is required because the MVC Json result rejects GET requests unless it is
            // told otherwise.
            return Json(entry, JsonRequestBehavior.AllowGet);
        }

        [HttpPost]
        public ActionResult Edit(AccessControlListEntryDTO aclEntry, Guid securableEntityId)
        {
            RequirePermission("Administration.Administrator");

            try
            {
                // The securable id is posted separately from the entry and passed to
                // UpdateAclEntry alongside it.
                With<IMembershipService>(x => aclEntry = x.UpdateAclEntry(securableEntityId, aclEntry));
                PrincipleCache.Default.Clear();
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e, false, true, true));
            }
            return Json(aclEntry);
        }

        [HttpPost]
        public ActionResult Delete(Guid id, Guid securableEntityId)
        {
            RequirePermission("Administration.Administrator");

            // This stays null until DeleteAclEntry returns; its result, whatever it is, becomes
            // the response body.
            AccessControlListEntryDTO entry = null;
            try
            {
                // The argument order differs from the action's parameters: the securable id goes
                // first and the entry id second.
                With<IMembershipService>(x => entry = x.DeleteAclEntry(securableEntityId, id));
                PrincipleCache.Default.Clear();
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e, false, true, true));
            }

            return Json(entry);
        }
    }
}
