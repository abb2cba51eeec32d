/*
 * Serves the administration pages for property collectors and server properties. Each action
 * reaches the core service only inside With<ICoreService>, then returns a view or JSON. Page
 * actions (Index, ViewPlugIn, Properties) catch failures with HandleException and still render
 * with whatever data was already loaded. AJAX actions turn failures into JSON through
 * HandleAjaxException. UpdateProperty (POST) and DeleteProperty send the client the same
 * property-row shape, so a grid row can be redrawn from either response.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Web.Mvc;
using Continua.Common.Services.Contracts;
using Continua.Shared;
using Continua.Shared.PropertyCollectors.DTO;
using Continua.Web.Models;
using Continua.Web.PlugIn;

namespace Continua.Web.Builds.Controllers
{
    /// <summary>
    /// Implementation of the _Collectors controller
    /// </summary>
    public class _CollectorsController : AdministrationController
    {
        #region Actions
        /// <summary>
        /// Default action of the _Collectors controller
        /// </summary>
        [HttpGet]
        [Breadcrumb("Property Collectors", "*Administration")]
        public ActionResult Index()
        {
            // Both permission names are passed to RequireAnyPermissions before any service call is
            // made.
            RequireAnyPermissions("Administration.ManageCIServer", "Administration.Administrator");
            // Starts as an empty array so that if the service throws, the view still gets an empty
            // sequence instead of null.
            IEnumerable<PropertyCollectorDTO> collectors = new PropertyCollectorDTO[0];
            try
            {
                var paging = Paging.None;

                // A filter from the query string is applied only when it is non-empty; otherwise
                // the unfiltered Paging.None settings are used.
                string filter = Request.QueryString["filter"];
                if (string.IsNullOrEmpty(filter) == false)
                {
                   paging.Filter = filter;
                }

                // The collector page and the plug-in list come from one service session; if it
                // throws, ViewBag.PlugIns is never set.
                With<ICoreService>(x =>
                {
                    collectors = x.GetPropertyCollectorsPaged(paging);
                    ViewBag.PlugIns = x.GetPropertyCollectorPlugIns();
                });
            }
            catch (Exception ex) { HandleException(ex); }

            return View(collectors);
        }

        /// <summary>
        /// Accessor for gridsorter to post to for paging/sorting/filtering
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public ActionResult Index(int page, int pageSize, string sort, string filter)
        {
            IEnumerable<PropertyCollectorDTO> collectors = new PropertyCollectorDTO[0];
            With<ICoreService>(x =>
            {
                // Builds the paging from the grid sorter's posted values, so page, page size, sort
                // and filter all come from the client.
                collectors = x.GetPropertyCollectorsPaged(new Paging(page, pageSize, sort, filter));
            });
            return View(collectors);
        }

        /// <summary>
        /// Save a collector
        /// </summary>        
        [AcceptVerbs(HttpVerbs.Post)]
        public ActionResult Save(PropertyCollectorDTO collector)
        {
            try
            {
                With<ICoreService>(x =>
                {
                    // The posted collector is replaced by the service's return value, so the JSON
                    // reflects what the service saved rather than what was sent.
                    collector = x.SavePropertyCollector(collector);
                });
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex));
            }

            return Json(collector);
        }

        /// <summary>
        /// Get a collector for editing
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [HttpPost]
        public ActionResult Edit(Guid id)
        {
            RequireAnyPermissions("Administration.ManageCIServer", "Administration.Administrator");
            // Stays null if the service returns nothing, in which case the client receives a JSON
            // null.
            PropertyCollectorDTO collectorDTO = null;

            try
            {
                With<ICoreService>(x =>
                {
                    collectorDTO = x.GetPropertyCollectorById(id);
                });
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex));
            }

            return Json(collectorDTO);
        }

        /// <summary>
        /// Delete a collector
        /// </summary>
        [AcceptVerbs(HttpVerbs.Post)]
        public ActionResult Delete(Guid id)
        {
            PropertyCollectorDTO deletedPropertyCollector = null;
            try
            {
                With<ICoreService>(x =>
                {
                    // The service returns the collector it deleted, and that object is echoed back
                    // to the client.
                    deletedPropertyCollector = x.DeletePropertyCollector(id);
                });
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex));
            }

            return Json(deletedPropertyCollector);
        }

        /// <summary>
        /// Revert plugin to default
        /// </summary>
        /// <returns></returns>
        [AcceptVerbs(HttpVerbs.Post)]
        public ActionResult Revert(Guid id)
        {
            PropertyCollectorDTO revertedPropertyCollector = null;
            try
            {
                With<ICoreService>(x =>
                {
                    // The service returns the collector in its reverted state, and that state is
                    // what the client receives.
                    revertedPropertyCollector = x.RevertPropertyCollector(id);
                });
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex));
            }

            return Json(revertedPropertyCollector);
        }

        /// <summary>
        /// Generate the part of the view that show all the PlugIn description properties
        /// </summary>        
        [AcceptVerbs(HttpVerbs.Post)]
        public ActionResult ViewPlugIn(string name, Guid? id)
        {
            // The model takes the time zone offset so the renderer can show times in the user's
            // zone.
            PlugInModel model = new PlugInModel(this.TimeZoneOffsetInfo);
            
            try
            {
                With<ICoreService>(x =>
                {
                    model.PlugInDescription = x.GetPropertyCollectorPlugInByName(name);

                    // Only an existing collector has an id, so a new one leaves model.PlugIn unset
                    // and only the description is rendered. An exception here is caught below, and
                    // the renderer is still built from whatever the model already holds.
                    if (id.HasValue)
                    {
                        model.PlugIn = x.GetPropertyCollectorById(id.Value).PlugIn;
                    }
                });
            }
            catch (Exception ex) { HandleException(ex); }

            var permissions = GetPermissions();
            // The renderer combines the plug-in description, the collector's current plug-in
            // settings and the user's permissions.
            var renderer = new PlugInPropertyRenderer(this.TimeZoneOffsetInfo, model.PlugInDescription, model.PlugIn, permissions, false);
            renderer.Style = RenderStyle.Table;
            return View(renderer);
        }


        [HttpGet]
        [Breadcrumb("Properties", "*Administration")]
        public ActionResult Properties(bool? reCollect)
        {
            RequireAnyPermissions("Administration.ManageCIServer", "Administration.Administrator");
            IEnumerable<PropertyDTO> serverProperties = new List<PropertyDTO>();
            try
            {
                var collect = false;
                // A null or false reCollect means the stored properties are read. Only an explicit
                // true asks the service to collect them again.
                if (reCollect.HasValue && reCollect.Value)
                {
                    collect = true;
                }
                With<ICoreService>(x =>
                {
                    serverProperties = x.GetServerProperties(collect);

                    long appDataSize;
                    // Besides the config properties, the service reports the app data size through
                    // the out parameter.
                    var configProperties = x.GetServerAppConfigProperties(out appDataSize);
                    // Finds the warning threshold property by namespace and name, ignoring case in
                    // both.
                    var minDiskSpaceProperty = serverProperties.FirstOrDefault(prop => prop.Namespace.Equals("Server.AvailableDiskSpace.WarningThreshold", StringComparison.OrdinalIgnoreCase) && prop.PropertyName.Equals("MinimumMegabytes", StringComparison.OrdinalIgnoreCase));
                    long minDiskThresholdToWarn;
                    // The warning shows only if the threshold exists, parses as a long, and
                    // appDataSize is below it. For example, a threshold of "500" with appDataSize
                    // 300 gives true. A threshold of "abc", or no such property, gives false.
                    ViewBag.DiskSpaceWarning = (minDiskSpaceProperty != null && long.TryParse(minDiskSpaceProperty.Value, out minDiskThresholdToWarn) && appDataSize < minDiskThresholdToWarn);
                    ViewBag.ConfigProperties = configProperties;
                    // The refresh message is flashed only when a re-collect was requested and the
                    // service calls above succeeded.
                    if (collect)
                        this.Flash(FlashType.Information, "The server properties have been refreshed", true);

                });
            }
            catch (Exception ex) { HandleException(ex); }

            return View(serverProperties);
        }

        public ActionResult UpdateProperty(Guid id)
        {
            RequireAnyPermissions("Administration.ManageCIServer", "Administration.Administrator");
            // Starts as an empty DTO, so a null from the service is the only way the client
            // receives null. The JSON is allowed over GET because this action fetches one property
            // for an edit form.
            PropertyDTO property = new PropertyDTO();

            try
            {
                With<ICoreService>(x =>
                {
                    property = x.GetServerProperty(id);
                });
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex));
            }
            
            return Json(property, JsonRequestBehavior.AllowGet);
        }


       
        [HttpPost]
        public ActionResult UpdateProperty(PropertyDTO property)
        {
            RequireAnyPermissions("Administration.ManageCIServer", "Administration.Administrator");
            
            try
            {
                With<ICoreService>(x =>
                {
                    // The property is replaced by the service's saved copy, so the flags and
                    // values below describe the stored state.
                    property = x.SetServerProperty(property, false);
                });
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex));
            }

            // A property counts as overridden when it is editable, not user-created, and its Value
            // differs from DefaultOrCollectedValue (a string value comparison). For example, Value
            // "10" with default "5" gives Type "Overridden", defaultValue "(default:5)",
            // deleteText "[Revert]" and deleteCommand "revert". A user-created property gives
            // "User", "[Delete]" and "delete". A read-only property gives "Read Only" with CanEdit
            // false, and it is never overridden.
            bool isOverridden = (!property.ReadOnly && !property.IsUserCreated && property.Value != property.DefaultOrCollectedValue);
            // When the default is null, defaultValue is empty even though the property is
            // overridden.
            string defaultValue = isOverridden && property.DefaultOrCollectedValue != null ? "(default:" + property.DefaultOrCollectedValue + ")" : string.Empty;

            // Success.
            return Json(new
            {
                property.Id,
                property.Key,
                property.Namespace,
                property.PropertyName,
                property.Value,
                property.DefaultOrCollectedValue,
                property.IsUserCreated,
                CanEdit = property.ReadOnly == false,
                Type = property.ReadOnly ? "Read Only" : (property.IsUserCreated ? "User" : isOverridden ? "Overridden" : "Default"),
                updateUrl = Url.Action("updateproperty", "_collectors", new { id = property.Id }),
                deleteUrl = Url.Action("deleteproperty", "_collectors", new { id = property.Id }),
                deleteText = (property.IsUserCreated ? "[Delete]" : isOverridden ? "[Revert]" : ""),
                deleteCommand = (property.IsUserCreated ? "delete" : isOverridden ? "revert" : ""),
                defaultValue
            }, JsonRequestBehavior.AllowGet);
        }

      

        [HttpPost]
        public ActionResult DeleteProperty(Guid Id)
        {
            RequireAnyPermissions("Administration.ManageCIServer", "Administration.Administrator");
        
            try
            {
                PropertyDTO property = null;
                // The service returns the property's state after the unset, or null when the
                // property no longer exists.
                With<ICoreService>(x =>
                {
                    property = x.UnsetServerProperty(Id);
                });

                // A bare true tells the client the row is gone. Any other response carries the row
                // to redraw, for example a reverted property that falls back to its default.
                if (property == null)
                {
                    // If we dont get anything back, the property has been removed from the database.
                    return Json(true);
                }

                // Same override test as UpdateProperty. After a revert, Value usually equals the
                // default, so the row normally comes back as "Default" with no revert link.
                bool isOverridden = (!property.ReadOnly && !property.IsUserCreated && property.Value != property.DefaultOrCollectedValue);
                string defaultValue = isOverridden && property.DefaultOrCollectedValue != null ? string.Format("(default:{0})", property.DefaultOrCollectedValue) : string.Empty;

                // Success.
                return Json(new
                {
                    property.Id,
                    property.Key,
                    property.Namespace,
                    property.PropertyName,
                    property.Value,
                    property.DefaultOrCollectedValue,
                    property.IsUserCreated,
                    CanEdit = property.ReadOnly == false,
                    Type = property.ReadOnly ? "Read Only" : (property.IsUserCreated ? "User" : isOverridden ? "Overridden" : "Default"),
                    updateUrl = Url.Action("updateproperty", "_collectors", new { id = property.Id }),
                    deleteUrl = Url.Action("deleteproperty", "_collectors", new { id = property.Id }),
                    deleteText = (property.IsUserCreated ? "[Delete]" : isOverridden ? "[Revert]" : ""),
                    deleteCommand = (property.IsUserCreated ? "delete" : isOverridden ? "revert" : ""),
                    defaultValue
                });
            }
            catch (Exception ex)
            {
                // Failures from the service or from building the response are returned to the
                // client as JSON rather than as an error page.
                return Json(HandleAjaxException(ex));
            }
        }
        #endregion
    }
}
