/*
 * Serves the administration page and the JSON endpoints for listing, creating, editing and
 * deleting server shared resources through ISharedResourceService. Every action first requires the
 * ManageCIServer or Administrator permission. Each service call runs inside
 * With<ISharedResourceService>. Failures in the JSON actions come back as the JSON from
 * HandleAjaxException. Index instead calls HandleException and still renders the view. List and
 * save responses are shaped by SharedResourceToModel, while the single-item Edit returns the DTO
 * as is.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using Continua.Common.Services.DataTransferObjects;
using Continua.Common.SharedResources;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Shared.Extensions;

namespace Continua.Web.Builds.Controllers
{
    public class _SharedResourcesController : AdministrationController
    {
        #region Private members

        /// <summary>
        /// Projects a DTO into an anonymous object for JSON. The enum Type becomes its name passed
        /// through DeCamelCase, Usage is always an empty object, and LockUsage and TotalQuotaAsText
        /// are computed with a null argument. UsedBy is rendered to HTML, and edit and delete links
        /// are built for the row.
        /// </summary>
        private dynamic SharedResourceToModel(SharedResourceDTO sharedResource)
        {
            return new
            {
                sharedResource.Id,
                sharedResource.Key,
                sharedResource.Namespace,
                sharedResource.Name,
                Type = Enum.GetName(typeof(SharedResourceType), sharedResource.Type).DeCamelCase(CaseChangeType.Unchanged),
                sharedResource.AllowAutomaticLabelCreation,
                sharedResource.AllowBuildCompletedTriggersToExceededQuota,
                Usage = new { },
                LockUsage = sharedResource.LockUsage(null),
                TotalQuotaAsText = sharedResource.TotalQuotaAsText(null),
                UsedBy = Helpers.UsedBy(sharedResource, Url).ToHtmlString(),
                ConfigurationCount = sharedResource.Configurations.Count,
                EditHref = Url.Action("edit", "_sharedresources", new { id = sharedResource.Id }),
                DeleteHref = Url.Action("delete", "_sharedresources", new { id = sharedResource.Id }),
                sharedResource.ForAgent
            };
        }

        /// <summary>
        /// Shared by New and Edit. The service result replaces the posted DTO, so the JSON reflects
        /// what the service returned rather than what the client sent.
        /// </summary>
        private ActionResult Save(SharedResourceDTO sharedResource)
        {
            try
            {
                this.With<ISharedResourceService>(x =>
                {
                    sharedResource = x.SaveSharedResource(sharedResource, null);
                });
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex, false, true, true));
            }

            return Json(SharedResourceToModel(sharedResource), JsonRequestBehavior.AllowGet);
        }

        #endregion Private members

        #region Public actions

        [HttpGet]
        [Breadcrumb("Shared Resources", "*Administration")]
        public ActionResult Index()
        {
            RequireAnyPermissions(new[] { "Administration.ManageCIServer", "Administration.Administrator" });

            // Starts as an empty list, so if the service call throws, the view still receives an
            // empty sequence after HandleException runs.
            IEnumerable<SharedResourceDTO> serverSharedResources = new List<SharedResourceDTO>();
            try
            {
                this.With<ISharedResourceService>(x =>
                {
                    serverSharedResources = x.GetServerSharedResources();
                });
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }

            return View(serverSharedResources);
        }

        [HttpPost]
        public ActionResult Refresh()
        {
            RequireAnyPermissions(new[] { "Administration.ManageCIServer", "Administration.Administrator" });

            IEnumerable<SharedResourceDTO> serverSharedResources = new List<SharedResourceDTO>();
            try
            {
                this.With<ISharedResourceService>(x =>
                {
                    serverSharedResources = x.GetServerSharedResources();
                });
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex, false, true, true));
            }

            // The cast to object is needed because SharedResourceToModel returns dynamic. Count
            // enumerates the same sequence a second time.
            return Json(new
            {
                SharedResources = serverSharedResources.Select(sharedResource => (object)SharedResourceToModel(sharedResource)),
                Count = serverSharedResources.Count()
            });
        }

        [HttpPost]
        public ActionResult New(SharedResourceDTO sharedResource)
        {
            RequireAnyPermissions(new[] { "Administration.ManageCIServer", "Administration.Administrator" });
            return Save(sharedResource);
        }

        [HttpPost]
        public ActionResult Edit(Guid id, SharedResourceDTO sharedResource)
        {
            RequireAnyPermissions(new[] { "Administration.ManageCIServer", "Administration.Administrator" });
            return Save(sharedResource);
        }

        /// <summary>
        /// Has no HttpPost attribute and returns the raw DTO with AllowGet, so the client can fetch
        /// it with a GET to fill the edit form.
        /// </summary>
        public ActionResult Edit(Guid id)
        {
            RequireAnyPermissions(new[] { "Administration.ManageCIServer", "Administration.Administrator" });

            // Replaced by the service result; the new instance is only returned if the assignment
            // inside the callback never happens without an exception.
            var sharedResource = new SharedResourceDTO();
            try
            {
                this.With<ISharedResourceService>(x =>
                {
                    sharedResource = x.GetSharedResource(id, null);
                });
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex, false, true, true));
            }

            return Json(sharedResource, JsonRequestBehavior.AllowGet);
        }

        [HttpPost]
        public ActionResult Delete(Guid Id)
        {
            RequireAnyPermissions(new[] { "Administration.ManageCIServer", "Administration.Administrator" });

            try
            {
                this.With<ISharedResourceService>(x =>
                {
                    x.DeleteSharedResource(Id, null);
                });
                // A bare true tells the client the delete succeeded, while any failure returns the
                // HandleAjaxException JSON instead.
                return Json(true);
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex, false, true, true));
            }
        }

        #endregion Public actions
    }
}
