/*
 * Serves the roles administration page and the JSON endpoints behind it. The GET Index renders the
 * first page of roles using Paging.Default, narrowed by an optional filter query-string value. It
 * also puts the permission list in ViewBag both as objects and as JSON. The POST Index returns any
 * requested page as an object with data and total. Create, read, update and delete go through
 * With<IMembershipService>, and failures in those actions are turned into JSON by
 * HandleAjaxException. Create, update and delete clear PrincipleCache.Default after the service
 * call.
 */
using System;
using System.Linq;
using System.Text;
using System.Web.Mvc;
using Continua.Shared.Constants;
using Newtonsoft.Json;
using Continua.Web.Areas.Administration.Controllers;
using System.IO;
using Continua.Shared;
using Continua.Common.Services.Contracts;
using Continua.Common.Services.DataTransferObjects;

namespace Continua.Web.Areas.Administration.Controllers
{
    [Authorize]
    public class RolesController : AdministrationController
    {
        [HttpGet, Breadcrumb("Roles")]
        public ActionResult Index()
        {
            RequirePermission("Administration.Administrator");
            // These empty defaults keep the view model and permission list non-null if the service
            // call throws and HandleException returns.
            var roles = PageableEnumeration<RoleDTO>.Empty;
            var permissionSets = Enumerable.Empty<PermissionDTO>();
            try
            {
                var paging = Paging.Default;
                var filter = Request.QueryString["filter"];
                // Only a non-empty filter is applied; a missing or empty value leaves the default
                // paging filter as it is.
                if (!String.IsNullOrEmpty(filter))
                {
                    paging.Filter = filter;
                }

                With<IMembershipService>(x =>
                    {
                        roles = x.GetRolesPaged(paging);
                        permissionSets = x.GetPermissions();
                    });
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }

            ViewBag.PermissionSets = permissionSets;

            // The permissions are serialised into a string so the view gets the same list in JSON
            // form as well as the ViewBag.PermissionSets objects.
            var serializer = new JsonSerializer();
            var stringBuilder = new StringBuilder();
            using (var stringWriter = new StringWriter(stringBuilder))
            {
                serializer.Serialize(stringWriter, permissionSets);
                ViewBag.PermissionSetsJson = stringBuilder.ToString();
            }

            return View(roles);
        }

        [HttpPost]
        public ActionResult Index(int page, int pageSize, string sort, string filter)
        {
            RequirePermission("Administration.Administrator");
            // The posted page, size, sort and filter values go straight into Paging without any
            // checks here.
            var paging = new Paging(page, pageSize, sort, filter);
            var roles = PageableEnumeration<RoleDTO>.Empty;
            With<IMembershipService>(s =>
            {
                roles = s.GetRolesPaged(paging);
            });

            // The response shape is { data, total }, where total comes from the result's
            // TotalCount rather than from the number of items in data.
            return Json(new { data = roles, total = roles.TotalCount });
        }

        [HttpPost]
        public ActionResult New(RoleDTO roleDTO)
        {
            RequirePermission("Administration.Administrator");
            try
            {
                // roleDTO is replaced by what CreateRole returns, so the response reflects the
                // service's version of the role.
                With<IMembershipService>(x => roleDTO = x.CreateRole(roleDTO));
                PrincipleCache.Default.Clear();
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e, false, true, true));
            }
            return Json(roleDTO);
        }

        [HttpGet]
        public ActionResult Edit(Guid id)
        {
            RequirePermission("Administration.Administrator");
            var roleDTO = new RoleDTO();
            try
            {
                With<IMembershipService>(x => roleDTO = x.GetRoleById(id));
                PrincipleCache.Default.Clear();
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e, false, true, true));
            }
            // AllowGet lets this GET action return JSON, which MVC blocks by default.
            return Json(roleDTO, JsonRequestBehavior.AllowGet);
        }

        [HttpPost]
        public ActionResult Edit(Guid id, RoleDTO roleDTO)
        {
            RequirePermission("Administration.Administrator");
            try
            {
                // UpdateRole's return value is not assigned, so the response echoes the roleDTO
                // that was posted.
                With<IMembershipService>(x => x.UpdateRole(roleDTO));
                PrincipleCache.Default.Clear();
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e, false, true, true));
            }
            return Json(roleDTO);
        }

        [HttpPost]
        public ActionResult Delete(Guid id)
        {
            RequirePermission("Administration.Administrator");
            // This stays null until DeleteRole returns; its result becomes the JSON body.
            RoleDTO role = null;
            try
            {
                With<IMembershipService>(x => role = x.DeleteRole(id));
                PrincipleCache.Default.Clear();
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e, false, true, true));
            }

            return Json(role);
        }
    }
}
