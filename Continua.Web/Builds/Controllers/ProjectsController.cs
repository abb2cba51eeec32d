/*
 * Serves the projects dashboard as an MVC controller: it renders one of four configuration views
 * (tile, detail, list, stage) and answers the AJAX polls that refresh them. OnActionExecuting runs
 * before every action. It resolves the per-request view type and completed-builds filter from the
 * query string, a cookie and the user's stored properties, and for full-page requests it builds
 * the quick-link menu. Index and the Update* actions each fetch a pageable enumeration from
 * IBuildUIService, pass its items to the matching Get*ViewModel builder and wrap the result with
 * paging totals. The show-disabled-configurations flag is resolved on each call by
 * RetrieveShowDisabledConfigsCookie, which reconciles a cookie, a user property and a briefly
 * cached server property. The remaining actions handle hidden configurations, build statistics,
 * the projects menu and agent compatibility.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Runtime.Caching;
using System.Web;
using System.Web.Mvc;
using Continua.Common.Enums;
using Continua.Common.Services.Contracts;
using Continua.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Services;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Shared;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.PropertyCollectors.DTO;
using Continua.Shared.Utils;
using Continua.Web.Utils;
using BuildConstants = Continua.Modules.Builds.Common.BuildConstants;



namespace Continua.Web.Builds.Controllers
{
    /// <summary>
    /// The instance fields hold values computed in OnActionExecuting for the action that follows.
    /// ASP.NET MVC creates a controller instance per request, so these fields only carry meaning
    /// within a single request and are never shared between users.
    /// </summary>
    public class ProjectsController : ContinuaController
    {
        /// <summary>
        /// Number of completed builds that GetBuildsViewModel keeps for the stage view, used by
        /// both Index and UpdateBuilds. It selects the ten most recently finished builds across all
        /// configurations together, not ten per configuration.
        /// </summary>
        private const int _defaultCompletedBuildsCount = 10;
        /// <summary>
        /// Set in OnActionExecuting and read by Index to choose a view. If none of the query
        /// string, cookie or server property parses, it keeps the enum's default value.
        /// </summary>
        private BuildConstants.UserBuildProperty.ConfigurationView _viewType;
        /// <summary>
        /// Set only from the cbFilter query parameter, otherwise left at its default. Index passes
        /// it to the builds service and to GetBuildsViewModel for the stage view, while
        /// UpdateBuilds takes its filter as an action parameter instead.
        /// </summary>
        private CompletedBuildsFilter _completedBuildsFilter;
        /// <summary>
        /// Filled from the DisabledConfigurations user property in OnActionExecuting and left null
        /// when that property is missing or has a null value. RetrieveShowDisabledConfigsCookie
        /// rereads the property itself rather than using this field.
        /// </summary>
        private bool? _userShowDisabledConfigurations;
        /// <summary>
        /// Static, so one lock object serialises the server-property lookup in
        /// RetrieveShowDisabledConfigsCookie across all requests and controller instances.
        /// </summary>
        private static readonly object _serverPropLock = new object();

        /// <summary>
        /// Builds a new policy on every call because the absolute expiry is computed from the
        /// current time. An entry set at 12:00:00 expires at 12:00:05, and the next cache miss
        /// after that queries the core service again.
        /// </summary>
        private static CacheItemPolicy ServerPropShowDisableConfigsCIP()
        {
            return new CacheItemPolicy { AbsoluteExpiration = DateTimeOffset.UtcNow.AddSeconds(5) };
        }

        protected override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            base.OnActionExecuting(filterContext);

            // Anonymous requests skip all preference handling and the quick links, since they have
            // no user properties to read or update.
            if (!User.Identity.IsAuthenticated)
                return;

            // When the identity does not resolve to a Continua identity, the result is null and
            // the method returns before touching preferences or quick links.
            var identity = User.Identity.AsContinuaIdentity();

            if (identity == null)
                return;

            // Failures while reading preferences go to HandleException. They do not stop the quick
            // links below from being built.
            try
            {
                var user = identity.User;

                // Only a seed for the out parameters. Each TryParse below overwrites it, so
                // _viewType changes only when one of the branches succeeds.
                var viewType = BuildConstants.UserBuildProperty.ConfigurationView.Tile;
                var parameters = Request.QueryString;
                // Looked up once and handed to CheckAndUpdateViewCookieAndProperty, which may
                // change its value in place.
                var defaultViewProp = user.UserProperties.FirstOrDefault(x => x.PropertyName == "DefaultView");

                // the priority is: query string first, then cookie, then server side

                // 1. query - just set the member field and don't update anything, the rest will be done by the given view
                if (parameters.AllKeys.Contains("view") && Enum.TryParse(parameters["view"], true, out viewType))
                {
                    _viewType = viewType;
                }

                // 2. cookie - set the member field and update server side if out of sync
                else if (TryGetViewFromCookie(out viewType) && viewType != BuildConstants.UserBuildProperty.ConfigurationView.Stage)
                {
                    // A Stage value from the cookie is rejected by the condition above, and the
                    // server property branch rejects it the same way. The stage view can therefore
                    // only be selected through the query string.
                    _viewType = viewType;
                }

                // 3. server side - set the member field and update cookie if out of sync
                else if (defaultViewProp != null && Enum.TryParse(defaultViewProp.PropertyValue, true, out viewType) &&
                               viewType != BuildConstants.UserBuildProperty.ConfigurationView.Stage)
                {
                    _viewType = viewType;
                }

                // Runs whichever branch was taken, so a view chosen by query string is also
                // written to the cookie and to the DefaultView property unless it is Stage. For
                // example, ?view=list with a cookie holding Tile rewrites both to List.
                CheckAndUpdateViewCookieAndProperty(defaultViewProp);

                // Read disabled configurations toggle from user property
                var disabledConfigProp = user.UserProperties.FirstOrDefault(x => x.PropertyName == "DisabledConfigurations");

                if (disabledConfigProp != null && disabledConfigProp.PropertyValue != null)
                {
                    // Any value other than "true", ignoring case, means false. For example, "TRUE"
                    // gives true and "yes" gives false.
                    _userShowDisabledConfigurations = disabledConfigProp.PropertyValue.Equals("true", StringComparison.OrdinalIgnoreCase);
                }

                CompletedBuildsFilter completedBuildsFilter;

                // The completed builds filter is sent in the query string
                if(parameters.AllKeys.Contains("cbFilter") && Enum.TryParse(parameters["cbFilter"], true, out completedBuildsFilter))
                {
                    // Parsing ignores case. An unparseable cbFilter leaves the field at its
                    // default, which is then what Index passes on.
                    _completedBuildsFilter = completedBuildsFilter;
                }
            }
            catch(Exception e)
            {
                HandleException(e);
            }

            // AJAX calls return JSON and need no quick-link menu, so the permission checks below
            // are skipped for them.
            if (IsAjaxRequest)
                return;

            var quickLinks = new List<string>();

            // Fetched once and reused by the three project-scoped permission checks below.
            var currentProject = CurrentProject();

            // Every link except Create Project needs a project slug in the route. Links are added
            // in the order Create Configuration, Clone Project, Create Project, Edit Project.
            if (!string.IsNullOrEmpty(Slug) && HasPermission(currentProject, "Configurations.Create"))
            {
                var href = Url.Action("start", "configwizard", new { slug = Slug });
                var option = Helpers.GenerateQuickLink("Create Configuration", href, "");
                quickLinks.Add(option);
            }

            if (HasPermission("Projects.Create"))
            {
                // Cloning requires both the global Projects.Create permission checked above and
                // Projects.Administrator on the current project.
                if (!string.IsNullOrEmpty(Slug) && HasPermission(currentProject, "Projects.Administrator"))
                {
                    var href = Url.RouteUrl("CI", new { action = "cloneproject", controller = "projectwizard", slug = Slug });
                    var option = Helpers.GenerateQuickLink("Clone Project", href, "cloneProject");
                    quickLinks.Add(option);
                }

                var href2 = Url.RouteUrl("ProjectWizard_Create");
                var option2 = Helpers.GenerateQuickLink("Create Project", href2, "");
                quickLinks.Add(option2);
            }

            if (!string.IsNullOrEmpty(Slug) && HasPermission(currentProject, "Projects.Edit"))
            {
                var href = Url.Action("start", "projectwizard", new { slug = Slug });
                var option = Helpers.GenerateQuickLink("Edit Project", href, "");
                quickLinks.Add(option);
            }

            // A user holding none of these permissions still gets an empty list here rather than a
            // missing entry.
            ViewData["quicklinks"] = quickLinks;
        }

        /// <summary>
        /// Returns true for any parseable cookie value, including Stage, and leaves it to the
        /// caller to reject Stage. The out value is only meaningful when the method returns true.
        /// </summary>
        private bool TryGetViewFromCookie(out BuildConstants.UserBuildProperty.ConfigurationView viewType)
        {
            viewType = BuildConstants.UserBuildProperty.ConfigurationView.Tile;

            var cookie = Request.Cookies["default-config-view"];

            if (cookie != null && Enum.TryParse(cookie.Value, true, out viewType))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Keeps the default-config-view cookie and the DefaultView user property equal to
        /// _viewType. The Stage view is never persisted, so a later request without ?view falls
        /// back to the last non-stage view that was stored.
        /// </summary>
        private void CheckAndUpdateViewCookieAndProperty(UserPropertyDTO userProperty)
        {
            if(_viewType == BuildConstants.UserBuildProperty.ConfigurationView.Stage)
            {
                return;
            }

            var cookie = Request.Cookies["default-config-view"];
            var viewName = _viewType.ToString();

            // Update the cookie if it is not in sync with the current view
            if (cookie == null)
            {
                // The cookie is not HttpOnly, so client script can read and change the preferred
                // view, and the path of / makes it apply across the whole site.
                var newCookie = new HttpCookie("default-config-view", viewName) { Path = "/", HttpOnly = false };
                Response.Cookies.Add(newCookie);
            }
            else if (cookie.Value != viewName)
            {
                cookie.Value = viewName;
                // Set replaces any outgoing cookie of the same name, so the corrected value
                // reaches the browser once.
                Response.Cookies.Set(cookie);
            }

            // Update the user property if it is not in sync with the current view
            if(userProperty == null || viewName != userProperty.PropertyValue)
            {
                if(userProperty != null)
                {
                    userProperty.PropertyValue = viewName;
                }

                With<IMembershipService>(x => x.UpdateUserProperty("DefaultView", viewName));
            }
        }

        /// <summary>
        /// Decides whether disabled configurations are shown. An existing show-disabled-configs
        /// cookie wins and is copied to the DisabledConfigurations user property when they differ.
        /// Without a cookie, the user property is used and written out as a new cookie. Only when
        /// no user property exists is the server-wide setting read.
        /// </summary>
        private bool RetrieveShowDisabledConfigsCookie(HttpCookieCollection requestCookies)
        {
            // Returned when no cookie, user property or server property supplies a value, and also
            // when reading the server property fails before any assignment.
            bool showDisabledConfigs = true;

            bool? userProperty = null;

            var identity = User.Identity.AsContinuaIdentity();
            UserPropertyDTO userProp = null;

            if (identity != null && identity.User != null)
            {
                var user = identity.User;
                userProp = user.UserProperties.FirstOrDefault(x => x.PropertyName == "DisabledConfigurations");

                if (userProp != null && userProp.PropertyValue != null)
                {
                    userProperty = userProp.PropertyValue.Equals("true", StringComparison.OrdinalIgnoreCase);
                }
            }

            var showDisabledConfigsCookie = requestCookies["show-disabled-configs"];

            if (showDisabledConfigsCookie == null)
            {
                // This cookie doesn't exist, then need to retrieve server property ONLY
                try
                {
                    // First write user property out to the cookie
                    if (userProperty.HasValue)
                    {
                        // bool.ToString gives "True" or "False". The readers of this value use
                        // bool.TryParse or an ignore-case comparison, so either casing
                        // round-trips.
                        var cookie = new HttpCookie("show-disabled-configs", userProperty.Value.ToString()) { Path = "/", HttpOnly = false };

                        Response.Cookies.Add(cookie);
                    }

                    if (userProperty.HasValue)
                    {
                        showDisabledConfigs = userProperty.Value;
                    }
                    else
                    {
                        // Need a lock here otherwise web performance graph shows more concurrent threads get queued up waiting to execute this
                        bool? showDisabledConfigsCache = MemoryCache.Default.Get("Server.ProjectsView.ShowDisabledConfigs") as bool?;

                        // Double-checked lookup: the cache is read once without the lock and again
                        // inside it. Once one request has cached a value, requests that were
                        // waiting on the lock find it instead of calling the core service again.
                        if (showDisabledConfigsCache == null)
                        {
                            lock (_serverPropLock)
                            {
                                showDisabledConfigsCache = MemoryCache.Default.Get("Server.ProjectsView.ShowDisabledConfigs") as bool?;
                                if (showDisabledConfigsCache == null)
                                {
                                    PropertyDTO serverProperty = null;

                                    With<ICoreService>(x => serverProperty = x.GetServerPropertyByName("Server.ProjectsView", "ShowDisabledConfigurations"));

                                    if (serverProperty != null)
                                    {
                                        bool temp;
                                        // An unparseable server value becomes false through
                                        // TryParse, and that false is cached for five seconds like
                                        // any other value.
                                        bool.TryParse(serverProperty.Value, out temp);
                                        // The value just read is returned directly.
                                        // showDisabledConfigsCache stays null on this path, so the
                                        // check below does not overwrite it.
                                        showDisabledConfigs = temp;

                                        MemoryCache.Default.Set("Server.ProjectsView.ShowDisabledConfigs", showDisabledConfigs, ServerPropShowDisableConfigsCIP());
                                    }
                                }
                            }
                        }

                        // Reached with a value when it came from the cache, either on the first
                        // read or on the second read inside the lock.
                        if (showDisabledConfigsCache != null)
                            showDisabledConfigs = showDisabledConfigsCache.Value;
                    }
                }
                catch (Exception e)
                {
                    // The error is logged and whatever value showDisabledConfigs held at that
                    // point is returned, so callers still get a usable flag.
                    WriteToEventLog("[Web] An error occurred while reading Server.ProjectsView.ShowDisabledConfigurations property: " + e.Message);
                }
            }
            else
            {
                // Read the value from the cookie
                bool.TryParse(showDisabledConfigsCookie.Value, out showDisabledConfigs);

                // If the user has no stored value yet, or it disagrees with the cookie, the cookie
                // value is saved. An unparseable cookie yields false through TryParse, and that
                // false is persisted the same way.
                if (!userProperty.HasValue || showDisabledConfigs != userProperty.Value)
                {
                    // Update our user property
                    if (userProp != null)
                    {
                        userProp.PropertyValue = showDisabledConfigs.ToString();
                    }

                    // Update server property
                    With<IMembershipService>(x => x.UpdateUserProperty("DisabledConfigurations", showDisabledConfigs.ToString()));
                }
            }

            return showDisabledConfigs;
        }

        /// <summary>
        /// Full-page load of all projects, or of one project when a slug is given. The _viewType
        /// resolved in OnActionExecuting picks one of four data sources, and each case records the
        /// model plus the totals the client uses for paging.
        /// </summary>
        [HttpGet]
        public ActionResult Index(string slug)
        {
            PageableEnumeration<ProjectTileViewDTO> tileData;
            IPageableEnumeration<ProjectDetailViewDTO> detailData;
            IPageableEnumeration<ProjectListViewDTO> listData;
            IPageableEnumeration<ProjectBuildsViewDTO> buildsData;
            int totalCount = 0;
            // Starts at -1 and is passed into the paging sent to the service. Each case replaces
            // it with the page size reported by the service or by the server property.
            int pageSize = -1;

            var paging = Paging.Default;
            paging.PageSize = pageSize;
            // Resolved before the switch so that every view uses the same disabled-configuration
            // setting.
            paging.ShowDisabledConfigs = RetrieveShowDisabledConfigsCookie(Request.Cookies);

            // Retrieve query parameters
            var filter = Request.QueryString["filter"];

            // Check configuration filter parameter before we make our queries
            if (!string.IsNullOrEmpty(filter))
            {
                paging.Filter = filter;
            }

            object model = null;
            var isTotalCountCorrect = false;
            var identity = User.Identity.AsContinuaIdentity();

            try
            {
                // A _viewType outside these four cases leaves the model null and the totals at
                // zero.
                switch (_viewType)
                {
                    case BuildConstants.UserBuildProperty.ConfigurationView.Tile:
                        tileData = new PageableEnumeration<ProjectTileViewDTO>();
                        With<IBuildUIService>(x => tileData = x.GetTileViewData(slug, paging));
                        model = GetTileViewModel(tileData.Items);
                        totalCount = tileData.TotalCount;
                        pageSize = tileData.PageSize;
                        isTotalCountCorrect = tileData.IsTotalCountCorrect;
                        break;
                    case BuildConstants.UserBuildProperty.ConfigurationView.Detail:
                        detailData = new PageableEnumeration<ProjectDetailViewDTO>();
                        With<IBuildUIService>(x => detailData = x.GetDetailViewData(slug, paging));
                        model = GetDetailsViewModel(detailData.Items);
                        totalCount = detailData.TotalCount;
                        pageSize = detailData.PageSize;
                        isTotalCountCorrect = detailData.IsTotalCountCorrect;
                        break;
                    case BuildConstants.UserBuildProperty.ConfigurationView.List:
                        listData = new PageableEnumeration<ProjectListViewDTO>();
                        // Retrieve data without pagination, just return the total count
                        With<IBuildUIService>(x => listData = x.GetListViewData(slug, paging));
                        // Use the forInitialView flag to ensure active builds are not included
                        model = GetListViewModel(listData.Items, true);
                        totalCount = listData.TotalCount;
                        pageSize = listData.PageSize;
                        isTotalCountCorrect = listData.IsTotalCountCorrect;
                        break;
                    // Stage view: all configurations are fetched unpaged with Paging.None, and
                    // paging is applied only to the pending-promotion list inside
                    // GetBuildsViewModel.
                    case BuildConstants.UserBuildProperty.ConfigurationView.Stage:
                        buildsData = new PageableEnumeration<ProjectBuildsViewDTO>();
                        // Get non paginated data combined first
                        With<IBuildUIService>(x =>
                                                  {
                                                      var configsPaging = Paging.None;
                                                      configsPaging.ShowDisabledConfigs = paging.ShowDisabledConfigs;
                                                      buildsData = x.GetBuildsViewData(slug, configsPaging, completedBuildsFilter: _completedBuildsFilter);

                                                      // let the server side decide pageSize
                                                      paging.PageSize = x.GetPageSizeFromServerProperty("Server.ProjectsView.Builds");
                                                  });

                        // Receives the number of pending-promotion builds before Skip and Take are
                        // applied, which becomes TotalCount for the client's pager.
                        int unfilteredCompletedBuildsCount;

                        // Get models for this view
                        model = GetBuildsViewModel(buildsData.Items, paging, _defaultCompletedBuildsCount, _completedBuildsFilter, out unfilteredCompletedBuildsCount);

                        ViewBag.CompletedBuildsFilter = _completedBuildsFilter;

                        // For this view TotalCount counts pending-promotion builds, not
                        // configurations or completed builds.
                        totalCount = unfilteredCompletedBuildsCount;
                        pageSize = paging.PageSize;
                        isTotalCountCorrect = buildsData.IsTotalCountCorrect;
                        break;
                }

                if (!string.IsNullOrEmpty(slug))
                {
                    // CurrentProject is consulted only when a slug scopes the page to one project.
                    ViewBag.ProjectName = CurrentProject().Name;
                }
            }
            catch(Exception e)
            {
                // On failure the view still renders with whatever model and totals were set before
                // the exception.
                HandleException(e);
            }

            // HideNonePromoteBuilds carries the value of paging.ShowDisabledConfigs under a
            // different key name.
            var viewModel = new { ViewType = _viewType, Data = model, TotalCount = totalCount, PageSize = pageSize, IsTotalCountCorrect = isTotalCountCorrect, HideNonePromoteBuilds = paging.ShowDisabledConfigs };

            return View(viewModel);
        }

        /// <summary>
        /// Polling endpoint for the tile view. The client posts its paging, the time of its last
        /// update and a hash of its configuration ids. These are passed to the service together
        /// with 3000, and configurations the service does not mark as Updated come back as stubs
        /// from GetTileViewModel.
        /// </summary>
        [HttpPost]
        public ActionResult UpdateTiles(string slug, Paging paging, DateTime? updatedSince = null, int configIdsHash = -1)
        {
            try
            {
                // Update our paging with the most recent server value for showing disabled configs
                paging.ShowDisabledConfigs = RetrieveShowDisabledConfigsCookie(Request.Cookies);

                var tileData = PageableEnumeration<ProjectTileViewDTO>.Empty;
                // Captured before the service call in server local time, while LastUpdated below
                // is the UTC time after the model has been built.
                DateTime requestServerTime = DateTime.Now;

                With<IBuildUIService>(x => { tileData = x.GetTileViewData(slug, paging, 3000, updatedSince, configIdsHash); });

                // The first returned project becomes the current project, together with its
                // permissions. When the result is empty, the current project is left unchanged.
                var project = tileData.Items.FirstOrDefault();

                if (project != null)
                {
                    SecurableEntityDTO currentProject = new SecurableEntityDTO(project.Id, project.Name);
                    currentProject.Permissions = project.Permissions;
                    SetCurrentProject(currentProject);
                }

                var data = GetTileViewModel(tileData.Items);

                var result = new
                {
                    ViewType = BuildConstants.UserBuildProperty.ConfigurationView.Tile,
                    Data = data,
                    TotalCount = tileData.TotalCount,
                    PageSize = tileData.PageSize,
                    IsTotalCountCorrect = tileData.IsTotalCountCorrect,
                    HideNonePromoteBuilds = paging.ShowDisabledConfigs,
                    UpdateHash = tileData.HashCode,
                    RequestServerTime = requestServerTime,
                    LastUpdated = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)
                };

                return Json(result);
            }
            catch (Exception e)
            {
                // Failures return the object from HandleAjaxException as a JSON result rather than
                // as an error response.
                return Json(HandleAjaxException(e));
            }
        }

        /// <summary>
        /// Converts tile DTOs into anonymous objects for JSON and returns an empty list for null
        /// input. Projects without configurations are dropped. A project whose configurations are
        /// all unchanged collapses to an Id-and-Updated stub. Otherwise each configuration becomes
        /// either a full model or, when unchanged, a stub holding its Id, Updated and Index.
        /// </summary>
        private List<object> GetTileViewModel(List<ProjectTileViewDTO> tileData)
        {
            var viewList = new List<object>();

            if (tileData == null)
            {
                return viewList;
            }

            var showStageWarnings = ShowStageWarnings;
            // A running position across all projects, never reset per project. With two projects
            // of 2 and 3 configurations, the Index values run from 1 to 5.
            var i = 0;
            foreach (var project in tileData)
            {
                var configurationList = new List<object>();
                var containsUpdatedConfigurations = false;

                foreach (var config in project.Configurations)
                {
                    // Incremented before the Updated check, so stubs and full models share the
                    // same numbering.
                    i++;

                    // Construct configuration status details
                    if (!config.Updated)
                    {
                        // No new data for this configuration, so just add the event binding order index and id for client side finding later
                        var notUpdatedConfigurationDetails = new { Id = ShortGuid.Encode(config.Id), Updated = true, Index = i };
                        configurationList.Add(notUpdatedConfigurationDetails);
                        continue;
                    }

                    containsUpdatedConfigurations = true; // Mark this project as containing updated configurations

                    // Placeholder for a configuration that has never run. The replacement below
                    // must list the same property names and types in the same order, so that both
                    // expressions share one anonymous type and the reassignment compiles.
                    var l = new
                        {
                            Id = string.Empty,
                            Version = "None",
                            Elapsed = "Not Run",
                            State = "unknown",
                            Url = "#",
                            Stages = new LightweightStageDTO[] { },
                            BuildNumber = 0,
                            Started = (string) null,
                            Finished = (string) null,
                        };

                    var build = config.LastBuild;

                    if (build != null)
                    {
                        var stage = GetStageModels(build.Stages, showStageWarnings);

                        string startedAt = null;
                        if (build.Started.HasValue)
                            startedAt = DateTime.SpecifyKind(build.Started.Value, DateTimeKind.Utc).ToString("o", CultureInfo.InvariantCulture);

                        string finishedAt = null;
                        if (build.Finished.HasValue)
                            finishedAt = DateTime.SpecifyKind(build.Finished.Value, DateTimeKind.Utc).ToString("o", CultureInfo.InvariantCulture);


                        l = new
                            {
                                Id = build.Id.ToString(),
                                Version = build.Version.Truncate(18, "…"),
                                Elapsed = build.State.ToString().DeCamelCase().ToString(),
                                State = GetBuildState(build),
                                Url = GetBuildUrl(project.Slug, build),
                                Stages = stage,
                                build.BuildNumber,
                                Started = startedAt,
                                Finished = finishedAt
                            };
                    }

                    // Stop is offered for an enabled configuration whose last build is still
                    // unfinished, or has finished but is waiting in the Promotable state.
                    bool canStop = config.CanStop && config.Enabled && config.LastBuild != null && (config.LastBuild.SummaryState != BuildSummaryState.Finished || config.LastBuild.State == BuildState.Promotable);
                    var configModel = new
                        {
                            Id = ShortGuid.Encode(config.Id),
                            Name = config.Name,
                            Enabled = config.Enabled,
                            EnableQueueBuildButton = config.EnableQueueBuildButton,
                            EnableQuickStartBuildButton = config.EnableQuickStartBuildButton,
                            Build = l,
                            CanStart = config.CanStart && config.Enabled,
                            CanEdit = config.CanEdit,
                            CanStop = canStop,
                            ActiveBuildCount = config.RunningBuildsCount,
                            PendingBuildCount = config.QueuedBuildsCount + config.InitialisingBuildsCount,
                            CanPromote = config.CanPromote && config.Enabled,
                            Index = i
                        };

                    configurationList.Add(configModel);
                }

                // A project with no configurations adds nothing to the list at all.
                if (configurationList.Count >= 1)
                {
                    if (containsUpdatedConfigurations)
                    {
                        var l = new
                            {
                                Id = ShortGuid.Encode(project.Id),
                                project.Name,
                                project.Slug,
                                Configurations = configurationList
                            };

                        viewList.Add(l);
                    }
                    else
                    {
                        // A project whose configurations are all unchanged is sent as its id plus
                        // Updated only.
                        var l = new
                            {
                                Id = ShortGuid.Encode(project.Id),
                                Updated = true
                            };

                        viewList.Add(l);
                    }
                }
            }

            return viewList;
        }

        /// <summary>
        /// Polling endpoint for the detail view. It follows the same flow as UpdateTiles but uses
        /// GetDetailsViewModel, which adds statistics and the starter of each build.
        /// </summary>
        [HttpPost]
        public ActionResult UpdateDetails(string slug, Paging paging, DateTime? updatedSince = null, int configIdsHash = -1)
        {
            try
            {
                // Update our paging with the most recent server value for showing disabled configs
                paging.ShowDisabledConfigs = RetrieveShowDisabledConfigsCookie(Request.Cookies);

                var detailData = PageableEnumeration<ProjectDetailViewDTO>.Empty;
                DateTime requestServerTime = DateTime.Now;

                With<IBuildUIService>(x => { detailData = x.GetDetailViewData(slug, paging, 3000, updatedSince, configIdsHash); });

                var project = detailData.Items.FirstOrDefault();
                if (project != null)
                {
                    SecurableEntityDTO currentProject = new SecurableEntityDTO(project.Id, project.Name);
                    currentProject.Permissions = project.Permissions;
                    SetCurrentProject(currentProject);
                }

                var data = GetDetailsViewModel(detailData.Items);

                var result = new
                    {
                        ViewType = BuildConstants.UserBuildProperty.ConfigurationView.Detail,
                        Data = data,
                        TotalCount = detailData.TotalCount,
                        PageSize = detailData.PageSize,
                        IsTotalCountCorrect = detailData.IsTotalCountCorrect,
                        HideNonePromoteBuilds = paging.ShowDisabledConfigs,
                        UpdateHash = detailData.HashCode,
                        RequestServerTime = requestServerTime,
                        LastUpdated = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)
                    };

                return Json(result);
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e));
            }
        }

        /// <summary>
        /// Follows the same structure as GetTileViewModel, but without the Index counter or a build
        /// URL, and without truncating the version. It adds success and failure counts, totals and
        /// mean times taken from config.Statistics.
        /// </summary>
        private List<object> GetDetailsViewModel(List<ProjectDetailViewDTO> detailData)
        {
            var viewList = new List<object>();

            if (detailData == null)
            {
                return viewList;
            }

            var showStageWarnings = ShowStageWarnings;

            foreach (var project in detailData)
            {
                var configurationList = new List<object>();
                var containsUpdatedConfigurations = false;

                foreach (var config in project.Configurations)
                {
                    if (!config.Updated)
                    {
                        var notUpdatedConfigurationDetails = new { Id = ShortGuid.Encode(config.Id), Updated = true };
                        configurationList.Add(notUpdatedConfigurationDetails);
                        continue;
                    }

                    containsUpdatedConfigurations = true;

                    var l = new
                        {
                            Id = string.Empty,
                            Version = "None",
                            Stages = new LightweightStageDTO[] { },
                            State = "unknown",
                            Status = "unknown",
                            Elapsed = "Not Run",
                            StartedBy = "-",
                            Started = (string) null,
                            BuildNumber = 0,
                            Finished = (string) null
                        };

                    var build = config.LastBuild;

                    if (build != null)
                    {
                        string finishedAt = null;

                        // prepare date time properties
                        if (build.Finished.HasValue)
                            finishedAt = DateTime.SpecifyKind(build.Finished.Value, DateTimeKind.Utc).ToString("o", CultureInfo.InvariantCulture);

                        string startedAt = null;
                        if (build.Started.HasValue)
                            startedAt = DateTime.SpecifyKind(build.Started.Value, DateTimeKind.Utc).ToString("o", CultureInfo.InvariantCulture);

                        var stages = GetStageModels(build.Stages, showStageWarnings);

                        // A trigger name takes priority over the starting user's full name. With
                        // neither available, StartedBy is empty rather than the "-" placeholder.
                        var startedBy = (string.IsNullOrEmpty(build.StartedByTrigger) ? build.StartedBy?.FullName : build.StartedByTrigger) ?? string.Empty;

                        l = new
                            {
                                Id = build.Id.ToString(),
                                Version = build.Version,
                                Stages = stages,
                                State = GetBuildState(build),
                                Status = build.State.ToString(),
                                Elapsed = new HtmlString(build.State.ToString().DeCamelCase()).ToString(),
                                StartedBy = startedBy,
                                Started = startedAt,
                                build.BuildNumber,
                                Finished = finishedAt
                            };
                    }

                    // Statistics is read without a null check, so each configuration DTO given to
                    // this method must carry it.
                    var configStats = config.Statistics;
                    bool canStop = config.CanStop && config.Enabled && config.LastBuild!=null && (config.LastBuild.SummaryState!=BuildSummaryState.Finished || config.LastBuild.State==BuildState.Promotable);

                    // add the KPIs 
                    var configModel = new
                        {
                            Id = ShortGuid.Encode(config.Id),
                            Name = config.Name,
                            Build = l,
                            ActiveBuildCount = config.RunningBuildsCount,
                            PendingBuildCount = config.QueuedBuildsCount + config.InitialisingBuildsCount,
                            NumSuccesses = configStats.Success,
                            NumFailures = configStats.Failure,
                            TotalBuilds = configStats.Total,
                            MeanTimes = new { configStats.BuildTimes, configStats.TimeOnQueue },
                            CanPromote = config.CanPromote && config.Enabled,
                            Enabled = config.Enabled,
                            EnableQueueBuildButton = config.EnableQueueBuildButton,
                            EnableQuickStartBuildButton = config.EnableQuickStartBuildButton,
                            CanStart = config.CanStart && config.Enabled,
                            CanEdit = config.CanEdit,
                            CanStop = canStop
                        };

                    configurationList.Add(configModel);
                }

                if (configurationList.Count >= 1)
                {
                    if (containsUpdatedConfigurations)
                    {
                        var l = new
                            {
                                Id = ShortGuid.Encode(project.Id),
                                project.Name,
                                project.Slug,
                                Configurations = configurationList
                            };

                        viewList.Add(l);
                    }
                    else
                    {
                        var l = new
                            {
                                Id = ShortGuid.Encode(project.Id),
                                Updated = true
                            };

                        viewList.Add(l);
                    }
                }
            }

            return viewList;
        }

        /// <summary>
        /// Polling endpoint for the list view. Unlike Index, it passes forInitialView as false, so
        /// each configuration's active builds are included.
        /// </summary>
        [HttpPost]
        public ActionResult UpdateList(string slug, Paging paging, System.DateTime? updatedSince = null, int configIdsHash = -1)
        {
            try
            {
                // Update our paging with the most recent server value for showing disabled configs
                paging.ShowDisabledConfigs = RetrieveShowDisabledConfigsCookie(Request.Cookies);

                var listData = PageableEnumeration<ProjectListViewDTO>.Empty;
                DateTime requestServerTime = DateTime.Now;

                With<IBuildUIService>(x => { listData = x.GetListViewData(slug, paging, 3000, updatedSince, configIdsHash); });

                // The pageable enumeration is itself enumerable, so FirstOrDefault yields the
                // first project, just as Items.FirstOrDefault does in the other update actions.
                var project = listData.FirstOrDefault();
                if (project != null)
                {
                    SecurableEntityDTO currentProject = new SecurableEntityDTO(project.Id, project.Name);
                    currentProject.Permissions = project.Permissions;
                    SetCurrentProject(currentProject);
                }

                var data = GetListViewModel(listData.Items, forInitialView: false);

                var result = new
                    {
                        ViewType = BuildConstants.UserBuildProperty.ConfigurationView.List,
                        Data = data,
                        TotalCount = listData.TotalCount,
                        PageSize = listData.PageSize,
                        IsTotalCountCorrect = listData.IsTotalCountCorrect,
                        HideNonePromoteBuilds = paging.ShowDisabledConfigs,
                        UpdateHash = listData.HashCode,
                        RequestServerTime = requestServerTime,
                        LastUpdated = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)
                    };

                return Json(result);
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e));
            }
        }

        /// <summary>
        /// Works like GetDetailsViewModel, but the build shown is LastFinishedBuild, and each
        /// configuration also lists its active builds. When forInitialView is true, ActiveBuilds is
        /// an empty array, so the initial page load carries none.
        /// </summary>
        private object GetListViewModel(List<ProjectListViewDTO> listData, bool forInitialView = false)
        {
            var viewList = new List<object>();

            if (listData == null)
            {
                return viewList;
            }

            var showStageWarnings = ShowStageWarnings;

            foreach (var project in listData)
            {
                var configurationList = new List<object>();
                var containsUpdatedConfigurations = false;

                foreach (var configuration in project.Configurations)
                {
                    if (!configuration.Updated)
                    {
                        var notUpdatedConfigurationDetails = new { Id = ShortGuid.Encode(configuration.Id), Updated = true };
                        configurationList.Add(notUpdatedConfigurationDetails);
                        continue;
                    }

                    containsUpdatedConfigurations = true;

                    var l = new
                        {
                            Id = string.Empty,
                            Version = "None",
                            Stages = new LightweightStageDTO[] { },
                            State = "unknown",
                            Status = "unknown",
                            Elapsed = "Not Run",
                            StartedBy = "-",
                            Started = (string) null,
                            BuildNumber = 0,
                            Finished = (string) null
                        };

                    var build = configuration.LastFinishedBuild;
                    if (build != null)
                    {
                        string startedAt = null;
                        if (build.Started.HasValue)
                            startedAt = DateTime.SpecifyKind(build.Started.Value, DateTimeKind.Utc).ToString("o", CultureInfo.InvariantCulture);

                        string finishedAt = null;
                        if (build.Finished.HasValue)
                            finishedAt = DateTime.SpecifyKind(build.Finished.Value, DateTimeKind.Utc).ToString("o", CultureInfo.InvariantCulture);

                        // Build stages if required
                        var stages = GetStageModels(build.Stages, showStageWarnings);

                        var startedBy = (string.IsNullOrEmpty(build.StartedByTrigger) ? build.StartedBy?.FullName : build.StartedByTrigger) ?? string.Empty;

                        l = new
                        {
                            Id = build.Id.ToString(),
                            Version = build.Version,
                            Stages = stages,
                            State = GetBuildState(build),
                            Status = build.State.ToString(),
                            Elapsed = new HtmlString(build.State.ToString().DeCamelCase()).ToString(),
                            StartedBy = startedBy,
                            Started = startedAt,
                            build.BuildNumber,
                            Finished = finishedAt
                        };
                    }

                    var configStats = configuration.Statistics;

                    // Construct Active builds details for display
                    var activeBuildDetails = new List<BuildDTO>();
                    if (configuration.InitialisingBuilds != null)
                    {
                        activeBuildDetails.AddRange(configuration.InitialisingBuilds);
                    }

                    if (configuration.QueuedBuilds != null)
                    {
                        activeBuildDetails.AddRange(configuration.QueuedBuilds);
                    }

                    if (configuration.RunningBuilds != null)
                    {
                        activeBuildDetails.AddRange(configuration.RunningBuilds);
                    }

                    // The empty array is cast to object so that both branches of the conditional
                    // share one type.
                    var activeBuildsData = forInitialView ? (object)new object[0] : GetActiveBuildsModel(configuration, activeBuildDetails, showStageWarnings);

                    // Unlike the tile and detail views, a finished build in the Promotable state
                    // does not enable Stop here.
                    bool canStop = configuration.CanStop && configuration.Enabled && configuration.LastBuild != null && configuration.LastBuild.SummaryState != BuildSummaryState.Finished;
                    var configModel = new
                            {
                                Id = ShortGuid.Encode(configuration.Id), 
                                Name = configuration.Name,
                                Build = l,
                                CanStart = configuration.CanStart && configuration.Enabled,
                                CanEdit = configuration.CanEdit,
                                CanStop = canStop,
                                ActiveBuilds = activeBuildsData,
                                ActiveBuildCount = configuration.RunningBuildsCount,
                                PendingBuildCount = configuration.QueuedBuildsCount + configuration.InitialisingBuildsCount,
                                NumSuccesses = configStats.Success,
                                NumFailures = configStats.Failure,
                                TotalBuilds = configStats.Total,
                                CanPromote = configuration.CanPromote && configuration.Enabled,
                                Enabled = configuration.Enabled,
                                EnableQueueBuildButton = configuration.EnableQueueBuildButton,
                                EnableQuickStartBuildButton = configuration.EnableQuickStartBuildButton
                            };

                    configurationList.Add(configModel);
                }

                if (configurationList.Count >= 1)
                {
                    if (containsUpdatedConfigurations)
                    {
                        var l = new
                            {
                                Id = ShortGuid.Encode(project.Id),
                                project.Name,
                                project.Slug,
                                Configurations = configurationList
                            };

                        viewList.Add(l);
                    }
                    else
                    {
                        var l = new
                        {
                            Id = ShortGuid.Encode(project.Id),
                            Updated = true
                        };

                        viewList.Add(l);
                    }
                }
            }

            return viewList;
        }

        /// <summary>
        /// Polling endpoint for the stage view. Configurations are always fetched unpaged but with
        /// the client's filter, and the client's page size is kept unless it is -1, in which case
        /// the server property decides it.
        /// </summary>
        [HttpPost]
        public ActionResult UpdateBuilds(string slug,
                                        Paging paging, 
                                        System.DateTime? updatedSince = null, 
                                        int configIdsHash = -1, 
                                        CompletedBuildsFilter completedBuildsFilter = CompletedBuildsFilter.None)
        {
            try
            {
                // Update our paging with the most recent server value for showing disabled configs
                paging.ShowDisabledConfigs = RetrieveShowDisabledConfigsCookie(Request.Cookies);

                var buildsData = PageableEnumeration<ProjectBuildsViewDTO>.Empty;
                DateTime requestServerTime = DateTime.Now;

                var configPaging = Paging.None;
                configPaging.ShowDisabledConfigs = paging.ShowDisabledConfigs;
                configPaging.Filter = paging.Filter;

                With<IBuildUIService>(x => 
                    {
                        buildsData = x.GetBuildsViewData(slug, configPaging, 3000, updatedSince, configIdsHash, completedBuildsFilter);

                        // prevent paging being overridden if it has been set by the client
                        if (paging.PageSize == -1)
                        {
                            // let the server side decide pageSize
                            paging.PageSize = x.GetPageSizeFromServerProperty("Server.ProjectsView.Builds");
                        }
                    });

                // The first returned project becomes the current project, together with its
                // permissions, as in the other update actions.
                var project = buildsData.FirstOrDefault();
                if (project != null)
                {
                    SecurableEntityDTO currentProject = new SecurableEntityDTO(project.Id, project.Name);
                    currentProject.Permissions = project.Permissions;
                    SetCurrentProject(currentProject);
                }

                int unfilteredCompletedBuildsCount;
                // The filter here comes from the request parameter, not from
                // _completedBuildsFilter, so the poll can change it without a full page load.
                var data = GetBuildsViewModel(buildsData.Items, paging, _defaultCompletedBuildsCount, completedBuildsFilter, out unfilteredCompletedBuildsCount);

                var result = new
                {
                    ViewType = BuildConstants.UserBuildProperty.ConfigurationView.Stage,
                    Data = data,
                    TotalCount = unfilteredCompletedBuildsCount,
                    PageSize = paging.PageSize,
                    IsTotalCountCorrect = buildsData.IsTotalCountCorrect,
                    HideNonePromoteBuilds = paging.ShowDisabledConfigs,
                    UpdateHash = buildsData.HashCode,
                    RequestServerTime = requestServerTime,
                    LastUpdated = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)
                };

                return Json(result);
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e));
            }
        }

        /// <summary>
        /// Flattens every configuration's builds, across all projects, into four lists: running,
        /// pending (initialising plus queued), pending promotion and completed. Running builds sort
        /// by start time with unstarted last, and pending builds sort by creation time then build
        /// number. Pending promotion is paged by finish time, newest first, and completed builds
        /// are capped at completedBuildsCount. Null input returns null with the out count at 0.
        /// </summary>
        private object GetBuildsViewModel(List<ProjectBuildsViewDTO> buildsData, Paging pendingPromotionPaging, int completedBuildsCount, CompletedBuildsFilter completedBuildsFilter, out int totalPendingPromotionBuildsCount)
        {
            // Default out parameters 
            totalPendingPromotionBuildsCount = 0;

            if(buildsData == null)
            {
                return null;
            }

            var showStageWarnings = ShowStageWarnings;

            var totalActiveBuildsList = new List<BuildViewBuildDTO>();
            var totalPendingBuildsList = new List<BuildViewBuildDTO>();
            var totalPendingPromotionBuildsList = new List<BuildViewBuildDTO>();
            var totalCompletedBuildsList = new List<BuildViewBuildDTO>();
            var updatedProjects = new Dictionary<string, object>();
            var updatedConfigs = new Dictionary<string, object>();

            foreach (var project in buildsData)
            {
                var containsUpdatedConfigurations = false;

                foreach (var config in project.Configurations)
                {
                    // If this configuration has no items to be displayed then it has no builds, so there is no point to continuing
                    if ((config.InitialisingBuilds == null || config.InitialisingBuilds.Count <= 0) &&
                        (config.QueuedBuilds == null || config.QueuedBuilds.Count <= 0) &&
                        (config.RunningBuilds == null || config.RunningBuilds.Count <= 0) &&
                        (config.PendingPromotionBuilds == null || config.PendingPromotionBuilds.Count <= 0) &&
                        (config.CompletedBuilds == null || config.CompletedBuilds.Count <= 0))
                        continue;

                    if (config.Updated)
                    {
                        // Dictionary.Add throws on a repeated key, so each configuration id may
                        // appear only once across the input.
                        updatedConfigs.Add(config.Id.ToString(), config.Name);
                        containsUpdatedConfigurations = true; // Mark this project as containing updated configurations
                    }

                    // When InitialisingBuilds is non-null, the queued builds are appended to that
                    // same list object rather than to a copy.
                    var pendingBuilds = config.InitialisingBuilds ?? new List<BuildDTO>();

                    if(config.QueuedBuilds != null)
                        pendingBuilds.AddRange(config.QueuedBuilds);

                    // Each list goes through GetBuildViewDtos, which returns sort-key-only DTOs
                    // for configurations not marked Updated.
                    var pendingBuildsList = GetBuildViewDtos(config, project, pendingBuilds, showStageWarnings);
                    totalPendingBuildsList.AddRange(pendingBuildsList);

                    // Null lists are replaced with empty ones so that GetBuildViewDtos always
                    // receives a sequence.
                    var activeBuilds = config.RunningBuilds ?? new List<BuildDTO>();
                    var activeBuildsList = GetBuildViewDtos(config, project, activeBuilds, showStageWarnings);
                    totalActiveBuildsList.AddRange(activeBuildsList);

                    var pendingPromotionBuilds = config.PendingPromotionBuilds ?? new List<BuildDTO>();
                    var pendingPromotionBuildsList = GetBuildViewDtos(config, project, pendingPromotionBuilds, showStageWarnings);
                    totalPendingPromotionBuildsList.AddRange(pendingPromotionBuildsList);

                    var completedBuilds = config.CompletedBuilds ?? new List<BuildDTO>();
                    var completedBuildsList = GetBuildViewDtos(config, project, completedBuilds, showStageWarnings);
                    totalCompletedBuildsList.AddRange(completedBuildsList);
                }

                // A project enters UpdatedProjects only if one of its configurations that has
                // builds is Updated. Configurations without builds were skipped before that check.
                if (containsUpdatedConfigurations)
                {
                    updatedProjects.Add(project.Id.ToString(), new {project.Name, project.Slug});
                }
            }

            // Apply auto sorting here to save on jacascript load on large project sets with many builds
            // Only order the active and pending promotion lists since the paging is applied at server level now for these
            var result = new
            {
                // This logic puts builds with a start time first, sorted by started ASC
                ActiveBuilds = BuildViewDtosToModels(totalActiveBuildsList.OrderBy(x => x.Started.HasValue ? 1 : 2)
                                                        .ThenBy(x => x.Started)),

                // This logic sorts by created ASC if it exists otherwise started ASC for queued builds, then sorts by build number
                QueuedBuilds = BuildViewDtosToModels(totalPendingBuildsList.OrderBy(x => x.Created.HasValue ? 1 : 2)
                                                        .ThenBy(x => x.Created)
                                                        .ThenBy(x => x.BuildNumber)),

                // This logic sorts by finish date DESC, skips the paged builds and grabs however many are defined in the page size
                PendingBuilds = BuildViewDtosToModels(totalPendingPromotionBuildsList.OrderByDescending(x => x.Finished)
                                                                                     .Skip(pendingPromotionPaging.SkipCount)
                                                                                     .Take(pendingPromotionPaging.PageSize)),

                // Fetch the specified number for completed builds
                CompletedBuilds = BuildViewDtosToModels(totalCompletedBuildsList.OrderByDescending(x => x.Finished).Take(completedBuildsCount)),
                
                UpdatedProjects = updatedProjects,
                UpdatedConfigs = updatedConfigs,
                CompletedBuildsFilter = (completedBuildsFilter == CompletedBuildsFilter.None ? null : Enum.GetName(typeof(CompletedBuildsFilter), completedBuildsFilter))
            };

            // Counted before Skip and Take are applied. With 25 pending-promotion builds, a
            // SkipCount of 20 and a PageSize of 10, PendingBuilds holds the 21st to 25th
            // latest-finished builds while this count stays 25.
            totalPendingPromotionBuildsCount = totalPendingPromotionBuildsList.Count();

            return result;
        }

        /// <summary>
        /// Turns view DTOs into JSON-ready objects while keeping their order. Builds from updated
        /// configurations carry every field, with Started and Created as UTC ISO strings. Other
        /// builds become a stub holding only BuildId and Updated set to false.
        /// </summary>
        private List<object> BuildViewDtosToModels(IEnumerable<BuildViewBuildDTO> buildsViewDtos)
        {
            var modelsList = new List<object>();
            foreach (var buildVm in buildsViewDtos)
            {
                if (buildVm.Updated)
                {
                    string startedAt = null;
                    if (buildVm.Started.HasValue)
                        startedAt = DateTime.SpecifyKind(buildVm.Started.Value, DateTimeKind.Utc).ToString("o", CultureInfo.InvariantCulture);

                    string createdAt = null;
                    if (buildVm.Created.HasValue)
                        createdAt = DateTime.SpecifyKind(buildVm.Created.Value, DateTimeKind.Utc).ToString("o", CultureInfo.InvariantCulture);

                    var build = new
                        {
                            buildVm.AgentName,
                            Branches = buildVm.Branches.Select(br => new { Name = br.RepositoryName, br.Branch }),
                            buildVm.BuildNumber,
                            buildVm.CanStart,
                            buildVm.CanStop,
                            buildVm.CanStopPromote,
                            buildVm.CanSkipConditions,
                            buildVm.ChangesetCount,
                            buildVm.ConfigId,
                            Created = createdAt,
                            buildVm.Elapsed,
                            buildVm.Enabled,
                            buildVm.Id,
                            buildVm.IsInQuietPeriod,
                            buildVm.ProjectId,
                            buildVm.PromoteStageId,
                            buildVm.QuietPeriodExpiry,
                            buildVm.Stages,
                            Started = startedAt,
                            buildVm.StartedBy,
                            buildVm.State,
                            buildVm.StateString,
                            buildVm.SummaryState,
                            buildVm.TriggeringBranchName,
                            buildVm.Version,
                            buildVm.Updated,
                            buildVm.TagCount,
                            FirstTagName = HttpUtility.HtmlEncode(buildVm.FirstTagName)
                        };

                    modelsList.Add(build);
                }
                else
                {
                    var build = new
                        {
                            BuildId = buildVm.Id,
                            buildVm.Updated
                        };

                    modelsList.Add(build);
                }
            }

            return modelsList;
        }

        /// <summary>
        /// Lists every configuration returned for the current project, each with a Visible flag
        /// derived from the user's HiddenConfigurations property. It also returns the user's
        /// ShowAllHiddenConfigurations setting.
        /// </summary>
        [HttpPost]
        public ActionResult GetConfigsWithVisibleStatus(string slug)
        {
            List<ViewableConfigDTO> allConfigs = new List<ViewableConfigDTO>();
            List<object> viewableConfigs = new List<object>();

            // There may be hidden configurations that the user can't see due to permissions
            bool showAllHidden = false;

            try
            {
                // Fetch all configurations in the current scope (project)
                Guid? projectId = null;

                // Without a current project, projectId stays null and is passed to
                // GetConfigurationsLite as null.
                var currentProject = CurrentProject();
                if (currentProject != null)
                {
                    projectId = currentProject.Id;
                }

                With<IConfigurationService>(x => allConfigs = x.GetConfigurationsLite(projectId).ToList());

                // Now lets find which ones are hidden and mark as such
                var hiddenIdSet = GetHiddenConfigurationIds(out showAllHidden);

                // Ordered by project sort code, then configuration sort code, so each project's
                // configurations stay grouped together in the result.
                foreach (var config in allConfigs.OrderBy(c => c.Project.SortCode).ThenBy(c => c.SortCode))
                {
                    bool visible = true;

                    // hiddenIdSet is a List, so each Contains call is a linear scan.
                    if (hiddenIdSet.Contains(config.Id))
                    {
                        visible = false;
                    }

                    var viewableConfig = new
                    {
                        ProjectName = config.Project.Name,
                        ProjectId = config.Project.Id,
                        ConfigId = config.Id,
                        ConfigName = config.Name,
                        Visible = visible,
                        Enabled = config.Enabled
                    };

                    viewableConfigs.Add(viewableConfig);
                }
            }
            catch (Exception e)
            {
                // On failure only the exception payload is returned, never a partial list of
                // configurations.
                return Json(HandleAjaxException(e));
            }

            var result = new { Configs = viewableConfigs, EnabledShowHiddenSetting = showAllHidden };
            return Json(result);
        }

        /// <summary>
        /// Parses the HiddenConfigurations user property, a comma-separated list in which each
        /// entry is either a standard Guid string or a ShortGuid string. Empty entries, as in
        /// "a,,b" or a trailing comma, are skipped. showAllHidden stays false unless
        /// ShowAllHiddenConfigurations parses as true.
        /// </summary>
        private List<Guid> GetHiddenConfigurationIds(out bool showAllHidden)
        {
            showAllHidden = false;
            // Requires a resolved identity. Unlike OnActionExecuting, there is no null check
            // before reading User.
            var user = User.Identity.AsContinuaIdentity().User;
            var result = new List<Guid>();

            var showAllHiddenSettingProp = user.UserProperties.FirstOrDefault(p => p.PropertyName == "ShowAllHiddenConfigurations");
            if (showAllHiddenSettingProp != null)
            {
                bool.TryParse(showAllHiddenSettingProp.PropertyValue, out showAllHidden);
            }

            var hiddenConfigs = user.UserProperties.FirstOrDefault(p => p.PropertyName == "HiddenConfigurations"); 
            var tempConfigIdList = hiddenConfigs?.PropertyValue;

            if (string.IsNullOrEmpty(tempConfigIdList))
            {
                return result;
            }

            var sids = tempConfigIdList.Split(',').ToList();

            foreach (string g in sids)
            {
                if (!string.IsNullOrEmpty(g))
                {
                    Guid gid;
                    if (!Guid.TryParse(g, out gid))
                    {
                        // Entries that do not parse as a standard Guid are decoded as ShortGuid,
                        // which is the form SetHiddenConfigs writes.
                        var sg = new ShortGuid(g);
                        gid = sg.Guid;
                    }

                    result.Add(gid);
                }
            }

            return result;
        }

        /// <summary>
        /// Returns dashboard statistics, or only notModified set to true when their hash equals the
        /// hash the client sent from its previous call. This avoids sending the full payload when
        /// nothing has changed.
        /// </summary>
        [HttpPost]
        public ActionResult GetBuildStatistics(int? previousHash)
        {
            var buildStatistics = new BuildStatisticsDTO();

            try
            {
                bool showDisabledConfigs = RetrieveShowDisabledConfigsCookie(Request.Cookies);

                With<IBuildUIService>(x => { buildStatistics = x.GetBuildStatisticsData(showDisabledConfigs); });
            }
            catch(Exception e)
            {
                // Failures are logged at debug level, and an empty BuildStatisticsDTO is then
                // returned with its hash.
                Log.Debug(string.Format("[Error] An error occurred while getting build statistics: {0} ", e.ToDetailedString()));
            }

            // Whether equal statistics give equal hashes depends on BuildStatisticsDTO's
            // GetHashCode.
            int hash = buildStatistics.GetHashCode();
            if (previousHash.HasValue)
            {
                if (hash == previousHash)
                {
                    var result = new {notModified=true};
                    return Json(result);
                }
            }
            var response = new {buildStatistics, hash};

            return Json(response);
        }

        /// <summary>
        /// Saves the ShowAllHiddenConfigurations flag and mirrors it onto the identity's in-memory
        /// user properties. Code that later reads those properties, such as
        /// GetHiddenConfigurationIds, then sees the new value.
        /// </summary>
        [HttpPost]
        public ActionResult ToggleHiddenConfigs(bool showAll)
        {
            var result = new List<object>();

            try
            {
                var showAllValue = showAll.ToString();

                With<IMembershipService>(x => x.UpdateUserProperty("ShowAllHiddenConfigurations", showAllValue));

                var user = User.Identity.AsContinuaIdentity().User;

                if (!user.UserProperties.Any(p => p.PropertyName == "ShowAllHiddenConfigurations"))
                {
                    user.UserProperties.Add(new UserPropertyDTO("ShowAllHiddenConfigurations", showAllValue));
                }

                // Runs for both new and existing entries. For a new entry, the constructor has
                // already set the same value.
                user.UserProperties.FirstOrDefault(p => p.PropertyName == "ShowAllHiddenConfigurations").PropertyValue = showAllValue;
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e));
            }

            return Json(result);
        }

        /// <summary>
        /// Replaces the whole hidden list and the show-all flag together. A null configIds stores
        /// null, which GetHiddenConfigurationIds treats as nothing hidden.
        /// </summary>
        [HttpPost]
        public ActionResult SetHiddenConfigs(IEnumerable<Guid> configIds, bool showAllHidden)
        {
            var result = new List<object>();

            try
            {
                string flattenGuids = null;
                if (configIds != null)
                {
                    // Get mapping short guids first
                    IEnumerable<string> sids = configIds.Select(g => new ShortGuid(g).ToString());
                    flattenGuids = string.Join(",", sids);
                }

                string showAllHiddenValue = showAllHidden.ToString();

                // Both properties are saved through one With call, and the in-memory copies below
                // are then updated the same way.
                With<IMembershipService>(x =>
                           {
                               x.UpdateUserProperty("HiddenConfigurations", flattenGuids);
                               x.UpdateUserProperty("ShowAllHiddenConfigurations", showAllHiddenValue);
                           });

                var user = this.User.Identity.AsContinuaIdentity().User;

                if (!user.UserProperties.Any(p => p.PropertyName == "HiddenConfigurations"))
                {
                    user.UserProperties.Add(new UserPropertyDTO("HiddenConfigurations", flattenGuids));
                }
                else
                {
                    var prop = user.UserProperties.FirstOrDefault(p => p.PropertyName == "HiddenConfigurations");
                    prop.PropertyValue = flattenGuids;
                }

                if (!user.UserProperties.Any(p => p.PropertyName == "ShowAllHiddenConfigurations"))
                {
                    user.UserProperties.Add(new UserPropertyDTO("ShowAllHiddenConfigurations", showAllHiddenValue));
                }
                else
                {
                    var prop = user.UserProperties.FirstOrDefault(p => p.PropertyName == "ShowAllHiddenConfigurations");
                    prop.PropertyValue = showAllHiddenValue;
                }
            }
            catch(Exception e)
            {
                return Json(HandleAjaxException(e));
            }

            return Json(result);
        }

        /// <summary>
        /// Builds JSON rows for the list view's active builds. It keeps only this configuration's
        /// builds that are not finished, orders them by build number, and converts the quiet-period
        /// expiry to client time using the request's time-zone offset.
        /// </summary>
        private object GetActiveBuildsModel(ConfigListViewDTO config, IEnumerable<BuildDTO> summaryBuilds, bool showStageWarnings)
        {
            // Format date time properties
            return (from buildDTO in summaryBuilds.ToArray().OrderBy(x => x.BuildNumber).Where(x => x.Configuration.Id == config.Id && x.SummaryState != BuildSummaryState.Finished)
                    let quietPeriodExpiry = buildDTO.QuietPeriodExpiry.HasValue ? Continua.Web.Helpers.ToClientTime(buildDTO.QuietPeriodExpiry.Value, this.TimeZoneOffsetInfo).ToString() : null
                    let buildId = buildDTO.Id
                    let state = buildDTO.SummaryState.ToString()
                    let status = buildDTO.State.ToString()
                    let stage = new HtmlString(buildDTO.State.ToString().DeCamelCase()).ToString()
                    let stages = GetStageModels(buildDTO.Stages, showStageWarnings)
                    let version = buildDTO.Version
                    let startedBy = string.IsNullOrEmpty(buildDTO.StartedByTrigger)
                                    ? (buildDTO.StartedBy != null ? buildDTO.StartedBy.FullName : null)
                                    : buildDTO.StartedByTrigger
                    select new
                        {
                            // In the rows built here, canStop depends on the configuration's
                            // CanStop and the build's summary state but not on Enabled, whereas
                            // canStart and canPromote also need the configuration to be enabled.
                            id = buildId,
                            state = state,
                            status = status,
                            stage = stage,
                            stages = stages,
                            version = version,
                            startedBy = startedBy ?? string.Empty,
                            canStop = buildDTO != null && config.CanStop && buildDTO.SummaryState != BuildSummaryState.Finished,
                            canPromote = config.CanPromote && config.Enabled,
                            buildNumber = buildDTO.BuildNumber,
                            canStart = config.CanStart && config.Enabled,
                            canSkipConditions = buildDTO != null && buildDTO.State == BuildState.WaitingForConditions && config.CanSkipConditions,
                            isInQuietPeriod = buildDTO.IsInQuietPeriod,
                            quietPeriodExpiry
                        }).ToArray();
        }

        /// <summary>
        /// Converts stages into compact DTOs ordered by Order, with special stages removed. A stage
        /// counts as paused while Stopping, Cancelling or Pending. Durations are in milliseconds,
        /// with elapsed rounded down so that 1234.7 ms gives 1234, times are UTC ISO strings, and
        /// warnings are only passed on when showStageWarnings is true.
        /// </summary>
        private LightweightStageDTO[] GetStageModels(IList<StageDTO> stageDTOs, bool showStageWarnings)
        {
            return (from stageVM in new List<StageDTO>(stageDTOs.OfType<StageDTO>().OrderBy(x => x.Order))
                   where !stageVM.IsSpecial
                   let paused = stageVM.State == BuildState.Stopping || stageVM.State == BuildState.Cancelling
                                || stageVM.State == BuildState.Pending
                   let previousDuration = stageVM.PreviousDuration.HasValue ? stageVM.PreviousDuration.Value.TotalMilliseconds : (double?) null
                   let elapsed = Math.Floor(stageVM.Elapsed.TotalMilliseconds)
                   let startedAt = stageVM.Started.HasValue ? DateTime.SpecifyKind(stageVM.Started.Value, DateTimeKind.Utc).ToString("o", CultureInfo.InvariantCulture) : null
                   let finishedAt = stageVM.Finished.HasValue ? DateTime.SpecifyKind(stageVM.Finished.Value, DateTimeKind.Utc).ToString("o", CultureInfo.InvariantCulture) : null
                   select new LightweightStageDTO(stageVM.Id, stageVM.DefinitionId, stageVM.Name, stageVM.Order, stageVM.State)
                       {
                           P = paused,
                           PD = previousDuration,
                           W = showStageWarnings ? stageVM.HasWarnings : false,
                           St = startedAt,
                           F = finishedAt,
                           A = stageVM.AgentName,
                           RC = stageVM.RequeueCount,
                           E = elapsed
                       }).ToArray();
        }

        /// <summary>
        /// Maps one configuration's builds into BuildViewBuildDTO. For a configuration not marked
        /// Updated, only Started, Created, Finished and BuildNumber are set, with Updated false.
        /// The sorts in GetBuildsViewModel can still place the build, while BuildViewDtosToModels
        /// sends only its id.
        /// </summary>
        private List<BuildViewBuildDTO> GetBuildViewDtos(ConfigBuildsViewDTO config, ProjectBuildsViewDTO project, IEnumerable<BuildDTO> summaryBuilds, bool showStageWarnings)
        {
            // Format date time properties
            return summaryBuilds.ToArray().Select(buildDTO =>
                        {
                            if (!config.Updated)
                            {
                                return new BuildViewBuildDTO(buildDTO.Id)
                                           {
                                               Started = buildDTO.Started,
                                               Created = buildDTO.Created,
                                               Finished = buildDTO.Finished,
                                               BuildNumber = buildDTO.BuildNumber,
                                               Updated = false
                                           };
                            }
                            
                            var canStopPromote = false;
                            string promoteStageId = string.Empty;
                            // Only a Promotable build of an enabled configuration gets a promote
                            // stage id, and only when the user can promote. It gets the
                            // stop-promote flag only when the user can stop.
                            if (buildDTO.State == BuildState.Promotable && config.Enabled)
                            {
                                if (config.CanPromote)
                                {
                                    // The promote target is the lowest-ordered stage in the
                                    // Promotable state.
                                    promoteStageId = buildDTO.Stages.Where(x => x.State == BuildState.Promotable).OrderBy(x => x.Order).FirstOrDefault().Id.ToString();
                                }

                                canStopPromote = config.CanStop;
                            }

                            // Stoppability is decided here by IsFinished on the build state,
                            // whereas GetActiveBuildsModel uses SummaryState.
                            var canStop = !buildDTO.State.IsFinished() && config.CanStop;
                            var canSkipConditions = buildDTO.State == BuildState.WaitingForConditions && config.CanSkipConditions;
                            var stateString = new HtmlString(buildDTO.State.ToString().DeCamelCase()).ToString();
                            var stages = GetStageModels(buildDTO.Stages, showStageWarnings);
                            // The agent name comes from the last stage, by order, that is
                            // stopping, cancelling or pending, if that stage has an agent.
                            // Otherwise each distinct non-blank agent across all stages is listed
                            // once, quoted with single quotes, so stages on agents A, B and A give
                            // A and B.
                            var lastStage = buildDTO.Stages.OrderBy(s => s.Order).LastOrDefault(s => s.State == BuildState.Stopping || s.State == BuildState.Cancelling || s.State == BuildState.Pending);
                            var agentName = lastStage != null && lastStage.AgentName != null ? lastStage.AgentName : buildDTO.Stages.Select(s => s.AgentName).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().ToCommaDelimitedList(quotes: IEnumerableExtensions.Quotes.Single);
                            var branches = buildDTO.Branches == null 
                                ? new List<BranchesForBuild>() 
                                : buildDTO.Branches.OrderByDescending(x => x.Triggered)
                                          .ThenByDescending(x => x.LastChanged)
                                          .ToList();
                            // The triggering branch is the first branch after sorting by Triggered
                            // and then LastChanged, both descending, truncated to 18 characters
                            // with an ellipsis. It is empty when the build has no branches.
                            var triggeringBranchName = branches.Count < 1 ? string.Empty : branches.FirstOrDefault().Branch.Truncate(18, "…");

                            string quietPeriodExpiry = null;
                            if (buildDTO.QuietPeriodExpiry.HasValue)
                            {
                                quietPeriodExpiry = Continua.Web.Helpers.ToClientTime(buildDTO.QuietPeriodExpiry.Value,
                                                                         this.TimeZoneOffsetInfo).ToString();
                            }

                            // Created once per build and used to pick the first tag name under
                            // NaturalComparer's ordering.
                            var naturalComparer = new NaturalComparer();

                            return
                                new BuildViewBuildDTO(buildDTO.Id)
                                           {
                                               ProjectId = project.Id,
                                               ConfigId = config.Id,
                                               SummaryState = buildDTO.SummaryState.ToString(),
                                               State = buildDTO.State.ToString(),
                                               StateString = stateString,
                                               Version = buildDTO.Version,
                                               StartedBy = (string.IsNullOrEmpty(buildDTO.StartedByTrigger) ? buildDTO.StartedBy?.FullName : buildDTO.StartedByTrigger) ?? string.Empty,
                                               Started = buildDTO.Started,
                                               Created = buildDTO.Created,
                                               Finished = buildDTO.Finished,
                                               Stages = stages,
                                               Branches = branches,
                                               QuietPeriodExpiry = quietPeriodExpiry,
                                               IsInQuietPeriod = buildDTO.IsInQuietPeriod,
                                               TriggeringBranchName = triggeringBranchName,
                                               ChangesetCount = buildDTO.ChangesetCount,
                                               CanStop = canStop,
                                               PromoteStageId = promoteStageId,
                                               CanStopPromote = canStopPromote,
                                               CanStart = config.CanStart,
                                               CanSkipConditions = canSkipConditions,
                                               Enabled = config.Enabled,
                                               BuildNumber = buildDTO.BuildNumber,
                                               Permissions = null,
                                               AgentName = agentName,
                                               Updated = true,
                                               FirstTagName = buildDTO.Tags.Select(x => x.Name).OrderBy(t => t, naturalComparer).FirstOrDefault() ?? string.Empty,
                                               TagCount = buildDTO.TagCount
                                           };
                        }).ToList();
        }

        /// <summary>
        /// Links to the build's view page by default. A finished build in review links to its
        /// timeline instead. A failed finished build with a failed stage links to the log page,
        /// followed by a question mark and the id of the first failed stage.
        /// </summary>
        private string GetBuildUrl(string slug, BuildDTO build)
        {
            var href = Url.Action("view", "builds", new {id = build.Id, slug});

            if (build.SummaryState == BuildSummaryState.Finished)
            {
                if (build.State == BuildState.FinishedInReview)
                {
                    href = Url.Action("timeline", "builds", new { id = build.Id, slug }, null);
                }

                if (build.State == BuildState.FinishedFailed)
                {
                    var failedStage = build.Stages.FirstOrDefault(x => x.State == BuildState.Failed);
                    if (failedStage != null)
                    {
                        href = string.Format("{0}?{1}", Url.Action("log", "builds", new { id = build.Id, slug }, null), failedStage.Id);
                    }
                }
            }

            return href;
        }

        /// <summary>
        /// Maps a build to one of unknown, running, queued, failure, promote or success, and
        /// returns unknown for null. Checks run in sequence, so a later match overrides an earlier
        /// one.
        /// </summary>
        private static string GetBuildState(BuildDTO build)
        {
            var state = "unknown";
            if (build == null)
                return state;

            if (build.SummaryState == BuildSummaryState.Active)
                state = "running";
            // A build whose summary is Initialising but whose state has moved past Initialising
            // counts as queued. One still in the Initialising state falls through and returns
            // unknown.
            if (build.SummaryState == BuildSummaryState.Pending || (build.SummaryState == BuildSummaryState.Initialising && build.State != BuildState.Initialising))
                state = "queued";
            if (build.SummaryState != BuildSummaryState.Finished)
                return state;

            var buildState = build.State;

            // For finished builds, a failure-or-stopped state gives failure. Any other non-success
            // state keeps the current value, and a success state becomes promote when Promotable,
            // else success.
            if (buildState.IsFailureOrStopped())
                state = "failure";
            if (!buildState.IsSuccess())
                return state;

            state = build.State == BuildState.Promotable ? "promote" : "success";

            return state;
        }

        /// <summary>
        /// Returns one page of projects for the menu, passing -1 as the page size, the typed filter
        /// and 2000 to the service. Any exception yields an empty enumeration, so the response
        /// always has the same shape.
        /// </summary>
        [HttpPost]
        public ActionResult LoadProjectsMenu(int page, string filter)
        {
            var paging = new Paging(page, -1);
            paging.Filter = filter;
            paging.ShowDisabledConfigs = RetrieveShowDisabledConfigsCookie(Request.Cookies);

            IPageableEnumeration<EntityDTO> projects = null;
            try
            {
                With<IProjectService>(x => projects = x.GetProjectsAsEntities(paging, 2000));
            }
            catch
            {
                projects = PageableEnumeration<EntityDTO>.Empty;
            }

            return Json(new { Projects = projects, TotalCount = projects.TotalCount, IsTotalCountCorrect = projects.IsTotalCountCorrect, PageSize = projects.PageSize });
        }

        /// <summary>
        /// Renders the agent compatibility list returned for the project slug. The project name
        /// comes from the first list entry's project, else the current project's name, else the
        /// slug itself.
        /// </summary>
        [HttpGet]
        [ActionName("agents")]
        [Breadcrumb("{0}", "index")]
        public ActionResult Agents(string slug)
        {
            string projectName = null;
            List<AgentCompatibilityDTO> compatibilityList = null;

            try
            {
                With<IAgentRegistrationService>(x => { compatibilityList = x.GetAgentCompatibilityListForProject(slug).ToList(); });

                if (compatibilityList != null && compatibilityList.Count > 0)
                {
                    projectName = compatibilityList.FirstOrDefault().Project?.Name;
                }
                else
                {
                    // ViewBag.ProjectName is reassigned from projectName at the end of the action,
                    // so its final value comes from that fallback chain.
                    ViewBag.ProjectName = CurrentProject().Name;
                }
            }
            catch(Exception e)
            {
                ViewBag.Error = "An error occurred while loading the agent compatibility list: " + e.Message;
                // The view still renders, with a null or partial list and the error message in
                // ViewBag.
                HandleException(e);
            }

            if (string.IsNullOrWhiteSpace(projectName))
                projectName = CurrentProject()?.Name ?? slug;

            // The breadcrumb labelled Agent Compatibility links back to this action with the same
            // slug.
            SetBreadcrumbData(new[] { new BreadcrumbData("agents", new { slug }, new[] { @"Agent Compatibility" }) });

            ViewBag.ProjectName = projectName;
            ViewBag.Slug = slug;

            return View(compatibilityList);
        }
    }
}
