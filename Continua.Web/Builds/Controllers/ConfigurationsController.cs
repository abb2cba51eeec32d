/*
 * Serves the pages and JSON endpoints for one build configuration inside a project. GET actions
 * render a full page, or only the tab partial when the request is PJAX. POST actions return JSON
 * for in-page work such as queuing, stopping, metrics charts, changeset paging and tooltips. Most
 * page actions follow one path: fetch a summary with GetConfigSummary, record it with
 * SetCurrentConfiguration, build a ConfigurationsSectionModel, then set breadcrumb data,
 * ViewBag.ConfigName and ViewBag.Slug, using the route id as the name when loading failed.
 * Repository details are cached in MemoryCache for one second and turned into row models by two
 * builder methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using Continua.Common.Enums;
using Continua.Common.Expressions;
using Continua.Common.Services.DataTransferObjects;
using Continua.Common.Services.Faults;
using Continua.Common.SharedResources;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Enums;
using Continua.Modules.Builds.Common.Services;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Enums;
using Continua.Shared;
using Continua.Shared.Extensions;
using Continua.Shared.WCF.Client;
using Continua.Web.Builds.Models;
using Continua.Variables.Common.DataTransferObjects;
using Continua.Web.Builds.Utils;
using System.Runtime.Caching;
using Continua.Common;
using System.IO;
using Continua.Shared.Exceptions;
using System.ServiceModel;

namespace Continua.Web.Builds.Controllers
{
    /// <summary>
    /// Relies on inherited members such as GetConfigSummary, TimeZoneOffsetInfo, IsPJAXRequest,
    /// CurrentProjectId, Slug, HandleException and HandleAjaxException. Times from services are
    /// shifted to the viewer with ToClientTime(TimeZoneOffsetInfo) before they reach a view or
    /// JSON.
    /// </summary>
    public class ConfigurationsController : BuildsModuleController
    {
        /// <summary>
        /// Turns an exception into the HTML fragment that PJAX callers receive as Content in place
        /// of a tab partial. The message produced by HandleAjaxException is wrapped in a div with
        /// class error.
        /// </summary>
        private string FormatPJAXErrorMessage(Exception ex)
        {
            var ajaxError = HandleAjaxException(ex, false, true, true);
            return "<div class=\"error\">" + ajaxError.ErrorMessage + "</div>";
        }

        /// <summary>
        /// Activity tab of a configuration. ShowStageWarnings starts false, so the error path
        /// renders with warnings off. It takes the inherited ShowStageWarnings value only after the
        /// summary has loaded.
        /// </summary>
        [HttpGet]
        [ActionName("view")]
        [Breadcrumb("{0}", "index")]
        public ActionResult ViewConfiguration(string slug, string id)
        {
            ViewBag.ShowStageWarnings = false;
            ConfigurationsSectionModel model;
            string configName;

            try
            {
                // The Dashboard fetch type selects the summary data needed by the activity tab.
                var configSummary = GetConfigSummary(slug, id, SummaryFetchType.Dashboard);

                model = new ConfigurationsSectionModel(TimeZoneOffsetInfo, configSummary);
                ViewBag.ShowStageWarnings = ShowStageWarnings;

                // If its a PJAX request, then return the data
                if (IsPJAXRequest)
                    return PartialView("Partial/_TabActivity", model);

                // Reached only for full page loads. A PJAX tab switch returns the partial before
                // this point, so it does not change the current configuration.
                var currentConfig = configSummary.Configuration;
                SetCurrentConfiguration(currentConfig.Id, currentConfig.Name, currentConfig.Permissions);
            }
            catch (Exception ex)
            {
                // The full-page error path stores the message in ViewBag, passes the exception to
                // HandleException and renders a view with an empty model. It returns early, so no
                // breadcrumb, ConfigName or Slug is set. PJAX callers get only the formatted error
                // fragment.
                ViewBag.Error = string.Format("An error occurred while loading the configuration: {0}", ex.Message);
                if (IsPJAXRequest)
                    return Content(FormatPJAXErrorMessage(ex));

                HandleException(ex);

                return View(new ConfigurationsSectionModel(TimeZoneOffsetInfo));
            }

            // The model is always assigned by this point, but Configuration or its Name can still
            // be null. In that case the route id becomes the label for the breadcrumb and title.
            configName = (model?.Configuration?.Name ?? id);

            // The breadcrumb data pairs this action's name and route id with the configuration
            // name as its single text value.
            SetBreadcrumbData(new BreadcrumbData("view", new { id }, new string[]{configName}));
            ViewBag.ConfigName = configName;
            ViewBag.Slug = slug;

            return View(model);
        }

        /// <summary>
        /// Downloads the whole build history, optionally filtered, as an XML file. If anything
        /// throws, it renders the history view with whatever model exists at that moment.
        /// </summary>
        [HttpGet]
        public ActionResult ExportHistory(string slug, string id, string filter)
        {
            ViewBag.ShowStageWarnings = false;
            var model = new ConfigurationsSectionModel(TimeZoneOffsetInfo);

            // Pinned builds are included unless the show-pinned cookie says otherwise.
            // Boolean.TryParse ignores case, so "false" or "False" hides them. A value that is not
            // a boolean is then tried as an integer, so "0" hides them too. "true", "1", other
            // numbers and unparsable text keep the default.
            var showPinned = true;
            if (Request.Cookies["show-pinned"] != null)
            {
                if (Boolean.TryParse(Request.Cookies["show-pinned"].Value, out var cookieValue) && (cookieValue == false)) {
                    showPinned = false;
                }
                else
                {
                    if (Int32.TryParse(Request.Cookies["show-pinned"].Value, out var cookieIntValue) && (cookieIntValue == 0))
                    {
                        showPinned = false;
                    }
                }
            }

            var paging = new Paging() { ShowPinned = showPinned, Filter = filter };
            // A page size of int.MaxValue asks for every matching build in one page, because the
            // export is not paged.
            paging.PageSize = int.MaxValue;

            try
            {
                // The two enum values are combined with a bitwise OR, so one summary request asks
                // for both the History and the Export data.
                var fetchType = SummaryFetchType.History | SummaryFetchType.Export;
                var configSummary = GetConfigSummary(slug, id, fetchType, paging);
                ViewBag.ShowStageWarnings = ShowStageWarnings;
                model = new ConfigurationsSectionModel(TimeZoneOffsetInfo, configSummary);

                var currentConfig = configSummary.Configuration;
                SetCurrentConfiguration(currentConfig.Id, currentConfig.Name, currentConfig.Permissions);

                // The XML is built from the section model, so the file holds the same summary data
                // the model was built from.
                MemoryStream xmlStream = BuildHistoryXmlBuilder.GetXmlStream(model);
                string configName = (model?.Configuration?.Name ?? id);

                // The file name holds the configuration name, the project slug and the current
                // time in the viewer's zone. The sortable "s" format gives yyyy-MM-ddTHH:mm:ss.
                // Its colons are replaced with hyphens because Windows file names cannot contain
                // ':'.
                return File(xmlStream, "text/xml", "Build History for Configuration '" + configName + "' of Project '" + slug + "' (" + DateTime.Now.ToClientTime(TimeZoneOffsetInfo).ToString("s").Replace(":", "-") + ").xml");
            }
            catch (Exception ex)
            {
                ViewBag.Error = "An error occurred while exporting the build history: " + ex.Message;

                HandleException(ex);
            }

            // Reached only after an exception. The model is still the empty one unless the failure
            // came after it was rebuilt, for example inside the XML builder or while creating the
            // file result.
            return View("history", model);
        }

        /// <summary>
        /// History tab for the first page of builds. It uses the default Paging settings plus the
        /// pinned choice from the cookie and the filter from the query. HistoryPaged serves later
        /// pages of the same data as JSON.
        /// </summary>
        [HttpGet]
        [Breadcrumb("{0}", "index")]
        public ActionResult History(string slug, string id, string filter)
        {
            ViewBag.ShowStageWarnings = false;
            ConfigurationsSectionModel model;

            // Same show-pinned cookie rule as ExportHistory: "false" in any case, or "0", hides
            // pinned builds; any other value shows them.
            var showPinned = true;
            if (Request.Cookies["show-pinned"] != null)
            {
                if (Boolean.TryParse(Request.Cookies["show-pinned"].Value, out var cookieValue) && (cookieValue == false)) {
                    showPinned = false;
                }
                else
                {
                    if (Int32.TryParse(Request.Cookies["show-pinned"].Value, out var cookieIntValue) && (cookieIntValue == 0))
                    {
                        showPinned = false;
                    }
                }
            }

            // No PageSize is set here, unlike the export, so the Paging defaults decide how many
            // builds the first render holds.
            var paging = new Paging { ShowPinned = showPinned, Filter = filter };

            try
            {
                var configSummary = GetConfigSummary(slug, id, SummaryFetchType.History, paging);
                ViewBag.ShowStageWarnings = ShowStageWarnings;

                model = new ConfigurationsSectionModel(TimeZoneOffsetInfo, configSummary);

                // If its a PJAX request, then return the data
                if (IsPJAXRequest)
                    return PartialView("Partial/_TabHistory", model);

                // Only full page loads record the current configuration; PJAX requests have
                // already returned the _TabHistory partial.
                var currentConfig = configSummary.Configuration;
                SetCurrentConfiguration(currentConfig.Id, currentConfig.Name, currentConfig.Permissions);
            }
            catch (Exception ex)
            {
                ViewBag.Error = string.Format("An error occurred while loading the build history: {0}", ex.Message);
                if (IsPJAXRequest)
                    return Content(FormatPJAXErrorMessage(ex));

                HandleException(ex);

                // On failure the full view is rendered with an empty model and no breadcrumb,
                // after HandleException has run.
                return View(new ConfigurationsSectionModel(TimeZoneOffsetInfo));
            }

            string configName = (model?.Configuration?.Name ?? id);

            SetBreadcrumbData(new BreadcrumbData("history", new { id }, new string[] { configName }));
            ViewBag.ConfigName = configName;
            ViewBag.Slug = slug;
            return View(model);
        }

        /// <summary>
        /// Metrics tab. For PJAX requests it returns the partial with an empty model before any
        /// summary is fetched, so nothing specific to the configuration reaches that partial
        /// through its model.
        /// </summary>
        [HttpGet]
        [Breadcrumb("{0}", "index")]
        public ActionResult Metrics(string slug, string id)
        {
            // The route id stands in as the display name until the summary supplies the real one.
            string configName = id;

            ViewBag.ConfigName = configName;
            ConfigurationsSectionModel model = new ConfigurationsSectionModel(TimeZoneOffsetInfo);

            try
            {
                if (IsPJAXRequest)
                    return PartialView("Partial/_TabMetrics", model);

                // The current configuration is set before the model is rebuilt. If either step
                // throws, the view still renders with the empty model and the id as its name.
                var configSummary = GetConfigSummary(slug, id, SummaryFetchType.Dashboard);

                var currentConfiguration = configSummary.Configuration;
                SetCurrentConfiguration(currentConfiguration.Id, currentConfiguration.Name, currentConfiguration.Permissions);

                model = new ConfigurationsSectionModel(TimeZoneOffsetInfo, configSummary);
            }
            catch (Exception ex)
            {
                ViewBag.Error = string.Format("An error occurred while loading the configuration metrics: {0}", ex.Message);
                if (IsPJAXRequest)
                    return Content(FormatPJAXErrorMessage(ex));

                HandleException(ex);
            }

            // Falls back to the route id when loading failed and the model is still the empty one.
            configName = (model?.Configuration?.Name ?? id);

            SetBreadcrumbData(new BreadcrumbData("metrics", new { id }, new string[] { configName }));
            ViewBag.ConfigName = configName;
            ViewBag.Slug = slug;
            return View(model);
        }

        [HttpGet]
        [Breadcrumb("{0}", "index")]
        public ActionResult Reports(string slug, string id)
        {
            // Unlike the activity and history tabs, this tab records the current configuration
            // before the PJAX return, so tab switches update it as well.
            ConfigurationsSectionModel model = new ConfigurationsSectionModel(TimeZoneOffsetInfo);
            try
            {
                var configSummary = GetConfigSummary(slug, id, SummaryFetchType.Dashboard);

                var currentConfiguration = configSummary.Configuration;
                SetCurrentConfiguration(currentConfiguration.Id, currentConfiguration.Name, currentConfiguration.Permissions);

                model = new ConfigurationsSectionModel(TimeZoneOffsetInfo, configSummary);

                if (IsPJAXRequest)
                    return PartialView("Partial/_TabReports", model);
            }
            catch (Exception ex)
            {

                ViewBag.Error = string.Format("An error occurred while loading the configuration reports: {0}", ex.Message);
                if (IsPJAXRequest)
                    return Content(FormatPJAXErrorMessage(ex));

                HandleException(ex);
            }

            // After a non-PJAX failure the model is still the empty one, so the name comes from
            // the id.
            string configName = (model?.Configuration?.Name ?? id);

            SetBreadcrumbData(new BreadcrumbData("reports", new { id }, new string[] { configName }));
            ViewBag.ConfigName = configName;
            ViewBag.Slug = slug;
            return View(model);
        }

        /// <summary>
        /// Builds the row model for one repository, used by the repositories tab and the
        /// Repositories JSON action. The check-now link, check times, status icon and, when stats
        /// are given, the changeset details are derived from the DTO, the optional stats and three
        /// permission flags computed once by the caller.
        /// </summary>
        RepositoryModel GenerateRepositoryModel(RepositoryDTO repoDTO, RepositoryStatsDTO statsDTO, bool hasConfigRefreshRepositoryPerms, bool hasProjectRefreshRepositoryPerms, bool hasGlobalRefreshRepositoryPerms)
        {
            RepositoryModel model = new RepositoryModel(repoDTO);
            // Which permission counts depends on where the repository is attached. One on a
            // configuration needs the configuration flag, one on a project needs the project flag,
            // and any other needs the global flag. The link is also withheld when the model
            // reports the repository disabled. Example: a project repository with the project flag
            // false gets a null CheckHref even when the global flag is true.
            model.CheckHref = (repoDTO.Configuration != null ? hasConfigRefreshRepositoryPerms : (repoDTO.Project != null ? hasProjectRefreshRepositoryPerms : hasGlobalRefreshRepositoryPerms)) && model.Enabled ? Url.RouteUrl("Repositories_Admin_Default", new { action = "checkNow", id = repoDTO.Id }) : null;
            // The humanised text is empty rather than null when the repository has never been
            // checked.
            model.LastCheckedHumanised = repoDTO.LastChecked.HasValue ? repoDTO.LastChecked.ToHumanizedSummary(TimeZoneOffsetInfo) : string.Empty;

            // Converting to client time once lets the display string and the ticks agree. Ticks
            // fall back to 0 for a repository that was never checked, so it still carries a
            // numeric value.
            DateTime? lastChecked = repoDTO.LastChecked.HasValue ? repoDTO.LastChecked.ToClientTime(TimeZoneOffsetInfo) : (DateTime?)null;
            // Shows "Never" when LastChecked has not been set; otherwise the short date and short
            // time in the viewer's zone.
            model.LastCheckedString = repoDTO.LastChecked.HasBeenSet() ? lastChecked.Value.ToShortDateString() + " " + lastChecked.Value.ToShortTimeString() : "Never";
            
            model.LastCheckedTicks = lastChecked.HasValue ? lastChecked.Value.Ticks : 0L;
            
            model.StatusText = repoDTO.Status;
            model.CurrentOperation = repoDTO.CurrentOperation;

            // The order of this chain sets status precedence: errored, then busy, disabled,
            // downtime, then ready. A repository that is both errored and disabled shows the error
            // icon with the service's status text, not "Disabled". If no branch matches, the
            // information icon and the service's status text remain.
            model.IconType = "information";
            model.Icon = "&#xe034;";
            if (repoDTO.IsErrored)
            {
                // Only errored repositories get a link to the administration events list, with the
                // repository id passed as the userid route value.
                model.EventLogHref = Url.RouteUrl("Administration_default", new { controller = "events", action = "index", userid = repoDTO.Id });
                model.IconType = "error";
                model.Icon = "&#xe036;";
            }
            else if (repoDTO.IsBusy)
            {
                model.IconType = "busy";
                // Icon holds either an HTML character entity or an image path, depending on which
                // branch was taken.
                model.Icon = "/content/images/loadercircle.gif";
            }
            else if (!repoDTO.Enabled)
            {
                model.StatusText = "Disabled";
                model.IconType = "error";
                model.Icon = "&#xe036;";
            }
            else if (repoDTO.IsInDowntimePeriod)
            {
                model.StatusText = "In downtime period";
                model.IconType = "warning";
                model.Icon = "&#xe03b;";
            }
            else if (repoDTO.Enabled && repoDTO.IsInitialized)
            {
                model.StatusText = "Ready";
                model.Icon = "&#xe038;";
            }

            // ChangesetCount is zero when no stats row exists. Branch and tag counts are filled
            // only for branch-aware repositories; otherwise they keep the model's defaults.
            model.ChangesetCount = 0;
            if (statsDTO != null)
            {
                model.ChangesetCount = statsDTO.ChangesetCount;

                if (repoDTO.IsBranchAware)
                {
                    model.BranchCount = statsDTO.BranchCount;
                    model.TagCount = statsDTO.TagCount;
                }

                // Latest-changeset fields are filled only when a creation time exists. The comment
                // and the branch display name are passed to Truncate with limits of 30 and 18 and
                // an ellipsis marker.
                if (statsDTO.LatestChangesetCreated.HasValue)
                {
                    var created = statsDTO.LatestChangesetCreated.Value.ToClientTime(TimeZoneOffsetInfo);
                    model.LatestChangesetCreated = string.Format("{0} {1}", created.ToShortDateString(), created.ToShortTimeString());

                    model.LatestChangesetComment = statsDTO.LatestChangesetComment.Truncate(30, "…");
                    model.LatestBranchDisplayName = statsDTO.LatestBranchDisplayName.Truncate(18, "…");
                }
            }

            return model;
        }

        /// <summary>
        /// Status-only counterpart of GenerateRepositoryModel, used by
        /// BranchAwareRepositoryStatuses. It applies the same check-link permission rule and the
        /// same status precedence. It carries no stats, current operation or event-log link, and
        /// reads the enabled state straight from the DTO.
        /// </summary>
        RepositoryStatusModel GenerateRepositoryStatusModel(RepositoryDTO repoDTO, bool hasConfigRefreshRepositoryPerms, bool hasProjectRefreshRepositoryPerms, bool hasGlobalRefreshRepositoryPerms)
        {
            RepositoryStatusModel model = new RepositoryStatusModel();
            model.Id = repoDTO.Id;
            model.CheckHref = (repoDTO.Configuration != null ? hasConfigRefreshRepositoryPerms : (repoDTO.Project != null ? hasProjectRefreshRepositoryPerms : hasGlobalRefreshRepositoryPerms)) && repoDTO.Enabled ? Url.RouteUrl("Repositories_Admin_Default", new { action = "checkNow", id = repoDTO.Id }) : null;
            model.LastCheckedHumanised = repoDTO.LastChecked.HasValue ? repoDTO.LastChecked.ToHumanizedSummary(TimeZoneOffsetInfo) : string.Empty;

            DateTime? lastChecked = repoDTO.LastChecked.HasValue ? repoDTO.LastChecked.ToClientTime(TimeZoneOffsetInfo) : (DateTime?)null;
            model.LastCheckedString = repoDTO.LastChecked.HasBeenSet() ? lastChecked.Value.ToShortDateString() + " " + lastChecked.Value.ToShortTimeString() : "Never";
            
            model.LastCheckedTicks = lastChecked.HasValue ? lastChecked.Value.Ticks : 0L;
            
            model.StatusText = repoDTO.Status;

            model.IconType = "information";
            model.Icon = "&#xe034;";
            // Keep this chain in step with GenerateRepositoryModel so both endpoints report the
            // same status for a given repository.
            if (repoDTO.IsErrored)
            {
                model.IconType = "error";
                model.Icon = "&#xe036;";
            }
            else if (repoDTO.IsBusy)
            {
                model.IconType = "busy";
                model.Icon = "/content/images/loadercircle.gif";
            }
            else if (!repoDTO.Enabled)
            {
                model.StatusText = "Disabled";
                model.IconType = "error";
                model.Icon = "&#xe036;";
            }
            else if (repoDTO.IsInDowntimePeriod)
            {
                model.StatusText = "In downtime period";
                model.IconType = "warning";
                model.Icon = "&#xe03b;";
            }
            else if (repoDTO.Enabled && repoDTO.IsInitialized)
            {
                model.StatusText = "Ready";
                model.Icon = "&#xe038;";
            }

            return model;
        }

        /// <summary>
        /// Returns status rows for the configuration's branch-aware repositories only, as a JSON
        /// list. The list is empty when there are no repositories or the lookup returns nothing. A
        /// failure returns the object from HandleAjaxException as JSON instead.
        /// </summary>
        [HttpPost]
        public ActionResult BranchAwareRepositoryStatuses(Guid id)
        {
            try
            {
                List<RepositoryStatusModel> repos = new List<RepositoryStatusModel>();

                ConfigurationRepositoriesDTO configRepositories = GetCachedConfigurationRepositories(id);

                if (configRepositories != null && configRepositories.Repositories != null && configRepositories.Repositories.Count > 0)
                {
                    // The permission flags are computed once per request, not per repository: edit
                    // or check rights on the configuration, on its project, and server-wide. The
                    // configuration securable they check comes from
                    // GetCachedConfigurationRepositories, which refetches it on every call.
                    bool hasConfigCheckRepositoriesPerms = configRepositories.Configuration != null && HasAnyPermission(configRepositories.Configuration, "Configurations.Edit", "Builds.CheckRepositories");
                    bool hasProjectCheckRepositoriesPerms = configRepositories.Configuration?.Project != null && HasAnyPermission(configRepositories.Configuration.Project, "Projects.Edit", "Builds.CheckRepositories");
                    bool hasGlobalCheckRepositoriesPerms = HasAnyPermission("Administration.ManageCIServer", "Builds.CheckRepositories");

                    // Repositories that are not branch-aware are filtered out before any status
                    // model is built.
                    repos = configRepositories.Repositories.Where(r => r.IsBranchAware).Select(r => GenerateRepositoryStatusModel(r, hasConfigCheckRepositoriesPerms, hasProjectCheckRepositoriesPerms, hasGlobalCheckRepositoriesPerms)).ToList();
                }

                return Json(repos);
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex, false, true, true));
            }
        }

        /// <summary>
        /// JSON version of the repositories tab rows, stats included, for a configuration Guid. It
        /// shares the cache and permission rules with the GET overload of the same name; ASP.NET
        /// MVC picks between them by HTTP verb.
        /// </summary>
        [HttpPost]
        public ActionResult Repositories(Guid id)
        {
            try
            {
                List<RepositoryModel> repos = new List<RepositoryModel>();

                ConfigurationRepositoriesDTO configRepositories = GetCachedConfigurationRepositories(id);

                if (configRepositories != null && configRepositories.Repositories != null && configRepositories.Repositories.Count > 0)
                {
                    bool hasConfigCheckRepositoriesPerms = configRepositories.Configuration != null && HasAnyPermission(configRepositories.Configuration, "Configurations.Edit", "Builds.CheckRepositories");
                    bool hasProjectCheckRepositoriesPerms = configRepositories.Configuration?.Project != null && HasAnyPermission(configRepositories.Configuration.Project, "Projects.Edit", "Builds.CheckRepositories");
                    bool hasGlobalCheckRepositoriesPerms = HasAnyPermission("Administration.ManageCIServer", "Builds.CheckRepositories");

                    repos = configRepositories.Repositories.Select(r =>
                    {
                        // Stats are matched to each repository by RepositoryId. A repository
                        // without a stats row gets null, and so shows zero changesets.
                        RepositoryStatsDTO stats = configRepositories.RepositoryStats.FirstOrDefault(s => s.RepositoryId == r.Id);
                        return GenerateRepositoryModel(r, stats, hasConfigCheckRepositoriesPerms, hasProjectCheckRepositoriesPerms, hasGlobalCheckRepositoriesPerms);
                    }).ToList();
                }

                return Json(repos);
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex, false, true, true));
            }
        }

        /// <summary>
        /// Changes tab. It loads the configuration without any extra summary data, then asks the
        /// repository service for one page of its changesets.
        /// </summary>
        [HttpGet]
        [Breadcrumb("{0}", "index")]
        public ActionResult Changes(string slug, string id)
        {
            ConfigurationsSectionModel configModel = new ConfigurationsSectionModel(TimeZoneOffsetInfo);
            try
            {
                var configSummary = GetConfigSummary(slug, id, SummaryFetchType.None);

                var currentConfiguration = configSummary.Configuration;
                SetCurrentConfiguration(currentConfiguration.Id, currentConfiguration.Name, currentConfiguration.Permissions);

                configModel = new ConfigurationsSectionModel(TimeZoneOffsetInfo, configSummary);

                // Only a non-empty filter in the query string overrides the default paging filter.
                Paging changesetsPaging = Paging.Default;

                if ((!string.IsNullOrEmpty(Request.QueryString["filter"])))
                    changesetsPaging.Filter = Request.QueryString["filter"];

                this.With<IRepositoryService>(x =>
                {
                    configModel.ChangeSets = x.GetChangesetsForConfiguration(configSummary.Configuration.Id, changesetsPaging);
                });

                // Comment links are added only when the page has items, so an empty or null item
                // list reaches the view unchanged.
                if((configModel.ChangeSets.Items != null) && (configModel.ChangeSets.Items.Any()))
                    RepositoryHelpers.ChangesetCommentLinks(configModel.ChangeSets.Items);

                // If its a PJAX request, then return the data
                if (IsPJAXRequest)
                    return PartialView("Partial/_TabChanges", configModel);
            }
            catch (Exception ex)
            {
                ViewBag.Error = "An error occurred while loading the configuration changesets: " + ex.Message;
                if (IsPJAXRequest)
                    return Content(FormatPJAXErrorMessage(ex));

                HandleException(ex);
            }

            string configName = (configModel?.Configuration?.Name ?? id);

            SetBreadcrumbData(new BreadcrumbData("changes", new { id }, new string[] { configName }));
            ViewBag.ConfigName = configName;
            ViewBag.Slug = slug;
            return View(configModel);
        }

        /// <summary>
        /// Cache policy for repository details: the entry expires absolutely one second after it is
        /// created, so requests within that second reuse one service result.
        /// </summary>
        private CacheItemPolicy RepoDetailsCIP()
        {
            return new CacheItemPolicy()
            {
                AbsoluteExpiration = new DateTimeOffset(DateTime.UtcNow.AddSeconds(1.0))
            };
        }

        /// <summary>
        /// Returns the repository details for a configuration, caching the service result per
        /// configuration Guid in MemoryCache.Default. The Configuration securable is fetched fresh
        /// on every call, even on a cache hit, and assigned onto the cached object. Callers within
        /// the same second therefore share that object and see the most recent assignment.
        /// </summary>
        private ConfigurationRepositoriesDTO GetCachedConfigurationRepositories(Guid configurationId)
        {
            // The key joins a fixed prefix with the Guid's default hyphenated text, giving each
            // configuration its own cache entry.
            string key = "configBranchSearchResults" + "-Config:" + configurationId;
            ConfigurationRepositoriesDTO configRepositories = MemoryCache.Default.Get(key) as ConfigurationRepositoriesDTO;
            if (configRepositories == null)
            {
                this.With<IRepositoryService>(x =>
                {
                    configRepositories = x.GetConfigurationRepositories(configurationId);
                });
                MemoryCache.Default.Set(key, configRepositories, RepoDetailsCIP());
            }
            this.With<IConfigurationService>(x =>
            {
                configRepositories.Configuration = x.GetConfigurationSecurableWithProject(configurationId);
            });

            return configRepositories;
        }

        /// <summary>
        /// Repositories tab page. It passes the summary's configuration Guid into the one-second
        /// repository cache shared with the POST actions. Its permission flags read the summary's
        /// configuration rather than the securable attached to the cached DTO.
        /// </summary>
        [HttpGet]
        [Breadcrumb("{0}", "index")]
        public ActionResult Repositories(string slug, string id)
        {
            ConfigurationRepositoriesDTO configRepositories;

            bool hasConfigCheckRepositoriesPerms;
            bool hasProjectCheckRepositoriesPerms;
            bool hasGlobalCheckRepositoriesPerms;

            ConfigurationsSectionModel configModel = new ConfigurationsSectionModel(TimeZoneOffsetInfo);
            try
            {
                var configSummary = GetConfigSummary(slug, id, SummaryFetchType.None);

                var currentConfig = configSummary.Configuration;
                var configGuid = currentConfig.Id;
                SetCurrentConfiguration(configGuid, currentConfig.Name, currentConfig.Permissions);

                configModel = new ConfigurationsSectionModel(TimeZoneOffsetInfo, configSummary);

                configRepositories = GetCachedConfigurationRepositories(configGuid);

                // When the configuration has no repositories, configModel.Repositories keeps the
                // model's default value.
                if (configRepositories != null && configRepositories.Repositories != null && configRepositories.Repositories.Count > 0)
                {
                    hasConfigCheckRepositoriesPerms = currentConfig != null && HasAnyPermission(currentConfig, "Configurations.Edit", "Builds.CheckRepositories");
                    hasProjectCheckRepositoriesPerms = currentConfig?.Project != null && HasAnyPermission(currentConfig.Project, "Projects.Edit", "Builds.CheckRepositories");
                    hasGlobalCheckRepositoriesPerms = HasAnyPermission("Administration.ManageCIServer", "Builds.CheckRepositories");

                    configModel.Repositories = configRepositories.Repositories.Select(r =>
                    {
                        RepositoryStatsDTO stats = configRepositories.RepositoryStats.FirstOrDefault(s => s.RepositoryId == r.Id);
                        return GenerateRepositoryModel(r, stats, hasConfigCheckRepositoriesPerms, hasProjectCheckRepositoriesPerms, hasGlobalCheckRepositoriesPerms);
                    }).ToList();
                }

                // If its a PJAX request, then return the data
                if (IsPJAXRequest)
                    return PartialView("Partial/_TabRepositories", configModel);
            }
            catch (Exception ex) { 
            
                // PJAX callers get the formatted error fragment; full pages continue to
                // HandleException and render with whatever model exists.
                if (IsPJAXRequest)
                    return Content(FormatPJAXErrorMessage(ex));

                HandleException(ex);
            }

            string configName = (configModel?.Configuration?.Name ?? id);

            SetBreadcrumbData(new BreadcrumbData("repositories", new { id }, new string[] { configName }));
            ViewBag.ConfigName = configName;
            ViewBag.Slug = slug;
            return View(configModel);
        }

        /// <summary>
        /// Agents tab. The agent compatibility list is fetched first, by project slug and
        /// configuration name, and handed to the view through ViewBag.Agents for both PJAX and full
        /// requests.
        /// </summary>
        [HttpGet]
        [Breadcrumb("{0}", "index")]
        public ActionResult Agents(string slug, string id)
        {
            string configName = id;
            ViewBag.ConfigName = configName;

            AgentCompatibilityDTO[] compatibilityList = new AgentCompatibilityDTO[] { };

            GlobalSummaryDTO configSummary = new GlobalSummaryDTO();

            try
            {
                this.With<IAgentRegistrationService>(x =>
                {
                    compatibilityList = x.GetAgentCompatibilityListForConfiguration(slug, id).ToArray();
                });

                ViewBag.Agents = compatibilityList;

                // The PJAX branch skips GetConfigSummary and the current-configuration update. It
                // looks the configuration up by name within CurrentProjectId and passes the
                // securable through ViewBag.Configuration, alongside an empty model.
                if (IsPJAXRequest)
                {
                    var model = new ConfigurationsSectionModel(TimeZoneOffsetInfo);
                    SecurableEntityWithProjectDTO configuration = null;
                    this.With<IConfigurationService>(x =>
                    {
                        configuration = x.GetConfigurationSecurableWithProjectByName(CurrentProjectId, id);
                    });

                    ViewBag.Configuration = configuration;

                    return PartialView("Partial/_TabAgents", model);
                }

                configSummary = GetConfigSummary(slug, id, SummaryFetchType.Dashboard);

                var currentConfig = configSummary.Configuration;
                SetCurrentConfiguration(currentConfig.Id, currentConfig.Name, currentConfig.Permissions);

            }
            catch (Exception ex)
            {
                ViewBag.Error = "An error occurred while loading the agent compatibility list: " + ex.Message;
                if (IsPJAXRequest)
                    return Content(FormatPJAXErrorMessage(ex));

                HandleException(ex);
            }

            // configSummary starts as an empty GlobalSummaryDTO. If the summary never loads, the
            // view is still built from that empty object and the name falls back to the id.
            configName = (configSummary?.Configuration?.Name ?? id);

            SetBreadcrumbData(new BreadcrumbData("agents", new { id }, new string[] { configName }));
            ViewBag.ConfigName = configName;
            ViewBag.Slug = slug;
            return View(new ConfigurationsSectionModel(TimeZoneOffsetInfo, configSummary));
        }

        /// <summary>
        /// Starts a build of the named configuration with its defaults, then redirects. The build
        /// gets no priority, expanded default variables, no skipping of conditions, no comment, an
        /// empty changeset selection and the client's IP address.
        /// </summary>
        [HttpGet]
        public ActionResult Queue(string id, bool buildRedirect = false)
        {
            BuildDTO build = new BuildDTO();
            try
            {
                ConfigurationDTO configuration = null;
                // The configuration is looked up by name within the current project, without build
                // counts or details. Only its Id and its default queue options are used
                // afterwards.
                this.With<IConfigurationService>(x => configuration = x.GetConfigurationByName(CurrentProjectId, id, includeBuildCount: false, includeConfigDetails: false));

                this.With<IBuildService>(x =>
                {
                    // ToDictionary throws if two expanded variables share a name; that exception
                    // lands in the general catch.
                    var variables = x.ExpandVariablesForBuildStart(configuration.Id, true).ToDictionary(v => v.Name, v => v.Value);
                    string ipAddress = Helpers.GetClientIpAddress();
                    build = x.Start(configuration.Id, BuildPriority.None, configuration.DefaultChangesetAssociation, configuration.DefaultForceRepositoryCheck, configuration.DefaultAccumulateChanges, false, null, variables, new Dictionary<Guid, ChangesetIdentifier>(), ipAddress);
                });
            }
            catch (FaultException<ExpressionFault> ex)
            {
                // An ExpressionFault is reported as unmet queue conditions through a flash
                // warning. The user is sent to the return URL when one exists; otherwise execution
                // falls through to the redirects below.
                this.Flash(FlashType.Warning, "Could not queue build of configuration as not all conditions were met.\n" + ex.Message);

                string returnUrl = Continua.Web.Helpers.ReturnUrl(Url);
                if (!string.IsNullOrWhiteSpace(returnUrl))
                    return Redirect(returnUrl);
            }
            catch (Exception ex)
            {
                HandleException(ex);

                string returnUrl = Continua.Web.Helpers.ReturnUrl(Url);
                if (!string.IsNullOrWhiteSpace(returnUrl))
                    return Redirect(returnUrl);
            }

            // With buildRedirect the user lands on the page of the build just queued; otherwise on
            // this configuration's view page.
            if (buildRedirect)
                return RedirectToAction("View", "builds", new { id = build.Id });

            return RedirectToAction("View", new { id });
        }

        /// <summary>
        /// AJAX counterpart of the GET Queue action, chosen by HTTP verb. It starts the same
        /// default build but passes null for the changeset identifiers and returns the build as
        /// JSON. A failure still returns the empty BuildDTO; the flash warning or HandleException
        /// is the only signal.
        /// </summary>
        [HttpPost]
        public ActionResult Queue(string id)
        {
            BuildDTO build = new BuildDTO();
            try
            {
                ConfigurationDTO configuration = null;
                this.With<IConfigurationService>(x => configuration = x.GetConfigurationByName(CurrentProjectId, id, includeBuildCount: false, includeConfigDetails: false));

                this.With<IBuildService>(x =>
                {
                    var variables = x.ExpandVariablesForBuildStart(configuration.Id, true).ToDictionary(v => v.Name, v => v.Value);
                    string ipAddress = Helpers.GetClientIpAddress();
                    build = x.Start(configuration.Id, BuildPriority.None, configuration.DefaultChangesetAssociation, configuration.DefaultForceRepositoryCheck, configuration.DefaultAccumulateChanges, false, null, variables, null, ipAddress);
                });
            }
            catch (FaultException<ExpressionFault> ex)
            {
                this.Flash(FlashType.Warning, "Could not queue build of configuration as not all conditions were met.\n" + ex.Message);
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }

            return Json(build);
        }

        /// <summary>
        /// Renders the activity stream partial to an HTML string and returns it inside JSON, in an
        /// eg built with true and that string.
        /// </summary>
        [HttpPost]
        public ActionResult ActivityStream(Guid id)
        {
            IEnumerable<ActivityDTO> activity = new ActivityDTO[0];

            try {
                activity = GetActivityStream(id);
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex, false, true, true));
            }

            eg<bool, string> retValue = new eg<bool, string>(true, RenderPartialViewToString("_ActivityStream", activity));
            return Json(retValue);
        }

        /// <summary>
        /// Returns statistics for the configuration named by the project slug and id as JSON, in an
        /// eg built with true and the statistics.
        /// </summary>
        [HttpPost]
        public ActionResult ConfigInfo(string slug, string id)
        {
            var configInfo = new ConfigurationStatisticsDTO();

            try
            {
                this.With<IBuildUIService>(x =>
                {
                    configInfo = x.GetConfigStatistics(slug, id);
                });
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex, false, true, true));
            }
            eg<bool, ConfigurationStatisticsDTO> retValue = new eg<bool, ConfigurationStatisticsDTO>(true, configInfo);
            return Json(retValue);
        }

        /// <summary>
        /// POST form of the view action, chosen over ViewConfiguration by HTTP verb. It returns the
        /// activity tab as rendered HTML inside JSON.
        /// </summary>
        [HttpPost]
        [ActionName("view")]
        public ActionResult Activity(string slug, string id)
        {
            ViewBag.ShowStageWarnings = false;
            ConfigurationsSectionModel model;

            try
            {
                var configSummary = GetConfigSummary(slug, id, SummaryFetchType.Dashboard);

                var config = configSummary.Configuration;
                // Unlike the GET action, this also sets the current project from the configuration
                // before setting the configuration itself.
                SetCurrentProject(config.Project);
                SetCurrentConfiguration(config.Id, config.Name, config.Permissions);

                model = new ConfigurationsSectionModel(TimeZoneOffsetInfo, configSummary);
                ViewBag.ShowStageWarnings = ShowStageWarnings;

            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex, false, true, true));
            }

            eg<bool, string> retValue = new eg<bool, string>(true, RenderPartialViewToString("Partial/_TabActivity", model));
            return Json(retValue);
        }

        /// <summary>
        /// Chart data for the build history. The service receives the viewer's offset, and each
        /// returned entry time is converted to client time before serialisation.
        /// </summary>
        [HttpPost]
        public ActionResult GetBuildHistory(Guid id, MetricsChartOptionsDTO options)
        {
            IList<BuildHistoryItemDTO> result = new List<BuildHistoryItemDTO>();

            try
            {
                // The offset is negated before it goes to the service. Example: a
                // TimeZoneOffsetInfo.Minutes of 60 becomes a TimeSpan of minus 60 minutes.
                options.CurrentTimeZoneOffset = new TimeSpan(0, -1 * TimeZoneOffsetInfo.Minutes, 0);

                this.With<IConfigurationMetricsService>(x =>
                {
                    result = x.GetBuildHistory(id, options).ToList();
                });
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex, false, true, true));
            }

            foreach (var item in result)
                item.Entry = item.Entry.ToClientTime(TimeZoneOffsetInfo);

            return Json(result);
        }

        /// <summary>
        /// Chart data for build durations. It uses the same negated offset as GetBuildHistory and
        /// converts each finish time to client time.
        /// </summary>
        [HttpPost]
        public ActionResult GetBuildDuration(Guid id, MetricsChartOptionsDTO options)
        {
            IList<BuildDurationItemDTO> items = new List<BuildDurationItemDTO>();

            try
            {
                options.CurrentTimeZoneOffset = new TimeSpan(0, -1 * TimeZoneOffsetInfo.Minutes, 0);

                this.With<IConfigurationMetricsService>(x =>
                {
                    items = x.GetBuildDuration(id, options).ToList();
                });
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex, false, true, true));
            }

            foreach (var item in items)
                item.Finished = item.Finished.ToClientTime(TimeZoneOffsetInfo);

            // Each item is projected to five fields, so only duration, time on queue, finish time,
            // success flag and version reach the client.
            var result = items.Select(x => new { x.Duration, x.TimeOnQueue, x.Finished, x.BuildSuccess, x.Version }).ToArray();
            return Json(result);
        }

        /// <summary>
        /// Chart data for unit test counts per build. It uses the same negated offset, converts
        /// finish times to client time and returns every field of each item.
        /// </summary>
        [HttpPost]
        public ActionResult GetBuildUnitTests(Guid id, MetricsChartOptionsDTO options)
        {
            IList<BuildUnitTestItemDTO> items = new List<BuildUnitTestItemDTO>();

            try
            {
                options.CurrentTimeZoneOffset = new TimeSpan(0, -1 * TimeZoneOffsetInfo.Minutes, 0);

                this.With<IConfigurationMetricsService>(x =>
                {
                    items = x.GetBuildUnitTests(id, options).ToList();
                });
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex, false, true, true));
            }

            foreach (var item in items)
                item.Finished = item.Finished.ToClientTime(TimeZoneOffsetInfo);

            return Json(items.ToArray());
        }

        /// <summary>
        /// Serves one page of changesets for the configuration Guid, passing page, size, sort and
        /// filter through to the repository service. Each changeset is shaped into display-ready
        /// JSON, sent together with the total count for paging.
        /// </summary>
        [HttpPost]
        public ActionResult ChangesetPage(Guid id, int page, int pageSize, string sort, string filter)
        {
            var changesets = PageableEnumeration<ChangesetDTO>.Empty;

            try
            {
                this.With<IRepositoryService>(x =>
                {
                    changesets = x.GetChangesetsForConfiguration(id, new Continua.Shared.Paging(page, pageSize, sort, filter));
                });
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex, false, true, true));
            }

            // Comment links are added to the items before they are projected, so both comment
            // fields below start from the linked text.
            if((changesets.Items != null) && (changesets.Items.Any()))
                RepositoryHelpers.ChangesetCommentLinks(changesets.Items);

            return Json(new
            {
                Changesets = changesets.Items.Select(x =>
                {
                    var newcomment = (x.Comment == null ? string.Empty : x.Comment.Replace("\n", "<br />").RemoveHtmlXss()); //RemoveHtmlXss must go last here
                    // The preview is the first comment line after RemoveHtmlXss, cut to 80 by
                    // TruncateSkippingHtml. A null comment gives empty strings for both comment
                    // fields.
                    var firstline = (x.Comment == null ? string.Empty : x.Comment.GetFirstLine().RemoveHtmlXss().TruncateSkippingHtml(80));
                    // IsConflictMessage is true when the error text contains "resolve";
                    // MessageTypeString is "error" whenever any error text exists. CommittedBy
                    // uses the linked user's full name, or the repository user name passed through
                    // FixSystemUserNameForDisplay when UserId is Guid.Empty. TagChangeType is sent
                    // as the enum member's name via Enum.GetName. ShortId and TagList are
                    // truncated with an ellipsis.
                    return new
                    {
                        x.Id,
                        x.RepositoryChangeId,
                        ShortId = x.RepositoryChangeId.Truncate(18, "…"),
                        Url = Url.Action("changeset", "repositories", new { Id = x.Id }),
                        x.RepositoryName,
                        x.RepositoryId,
                        x.Branch,
                        x.BranchDisplayName,
                        Comment = newcomment,
                        FirstLineComment = firstline,
                        ErrorMessage = x.ErrorMessage.RemoveHtmlXss(),
                        IsErrorMessage = (!string.IsNullOrEmpty(x.ErrorMessage)),
                        IsConflictMessage = (!string.IsNullOrEmpty(x.ErrorMessage) && x.ErrorMessage.Contains("resolve")),
                        MessageTypeString = (string.IsNullOrEmpty(x.ErrorMessage) ? string.Empty : "error"),
                        Files = x.FileCount + " file".Pluralise(x.FileCount, "s"),
                        x.SupportsListingAllChangesetFiles,
                        CommittedBy = x.UserId != Guid.Empty ? x.FullName : RepositoryUserNameUtils.FixSystemUserNameForDisplay(x.RepositoryUserName),
                        Created = x.Created.ToClientTime(TimeZoneOffsetInfo).ToString(),
                        CreatedHumanised = x.Created.ToHumanizedSummary(TimeZoneOffsetInfo),
                        TagList = x.FirstTagName.Truncate(40, "…"),
                        x.IsTagChange,
                        x.HasFileCommits,
                        ChangedTagName = x.ChangedTagName, 
                        TagChangeType = Enum.GetName(typeof(Continua.Modules.Builds.Enums.ChangesetTagChangeType), x.TagChangeType),
                        TagCount = x.TagCount,
                        x.BuildCount,
                        LatestBuildVersion = x.LatestBuildVersion, 
                        ConfigDefaultChangesetAssociationUrl = Url.Action("queueconfiguration", "configurations", new { id }) 
                    };
                }).ToArray(),
                TotalChangesets = changesets.TotalCount
            });
        }

        /// <summary>
        /// Deletes the named configuration from the current project and returns, as JSON, the URL
        /// of the project's view page built from Slug.
        /// </summary>
        [HttpPost]
        public ActionResult DeleteConfiguration(string id)
        {
            try
            {
                this.With<IConfigurationService>(x =>
                {
                    x.DeleteConfigurationByName(CurrentProjectId, id);
                });
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex, false, true, true));
            }

            return Json(new
            {
                Url = Url.RouteUrl("Default_Slug", new { action = "view", slug = Slug })
            });
        }

        /// <summary>
        /// Resets the named configuration in the project given by Slug, optionally including pinned
        /// builds and resetting the version counter. It returns the count the service reports,
        /// together with the id.
        /// </summary>
        [HttpPost]
        public ActionResult ResetConfiguration(string id, bool includePinnedBuilds, bool resetVersionCounter)
        {
            int buildCount;
            try
            {
                // The compiler cannot see that the lambda runs, so buildCount needs a value before
                // the Json call can read it.
                buildCount = 0;
                this.With<IConfigurationService>(x =>
                {
                    buildCount = x.ResetConfigurationByName(Slug, id, includePinnedBuilds, resetVersionCounter);
                });

                return Json(new { Success = true, BuildCount = buildCount, Id = id });
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex, false, true, true));
            }
        }

        /// <summary>
        /// Returns one page of history as rendered HTML plus the total build count, so the client
        /// can page through it. The pinned choice comes from the posted userData rather than from
        /// the show-pinned cookie that History reads.
        /// </summary>
        [HttpPost]
        public ActionResult HistoryPaged(string slug, string id, int page, int pageSize, string sort, string filter, ConfigUserDataModel userData)
        {
            Paging paging = new Continua.Shared.Paging(page, pageSize, sort, filter, userData.ShowPinned);

            ConfigurationsSectionModel sectionModel;

            try
            {
                var modelSummary = GetConfigSummary(slug, id, SummaryFetchType.History, paging);
                sectionModel = new ConfigurationsSectionModel(TimeZoneOffsetInfo, modelSummary);
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex, false, true, true));
            }

            var retValue = new { Html = RenderPartialViewToString("Partial/_History", sectionModel), TotalCount = sectionModel.HistoryBuilds.TotalCount };
            return Json(retValue);
        }

        /// <summary>
        /// Returns, as JSON, what the queue-build form needs: configuration and project identity,
        /// default queue options, branch and tag choices for the selected repository and revision,
        /// and the variable prompt rendered to HTML. AllowGet is required because ASP.NET MVC
        /// refuses to send JSON in reply to a GET otherwise.
        /// </summary>
        [HttpGet]
        public ActionResult QueueConfiguration(string id, Guid? selectedRepositoryId, string selectedRevision)
        {
            QueueConfigurationDetailsDTO configurationDetails;
            try
            {
                // configurationDetails is assigned for the same reason as buildCount in
                // ResetConfiguration: it is read after the lambda.
                configurationDetails = null;
                this.With<IBuildService>(x =>
                {
                    Guid projectId = CurrentProjectId;
                    configurationDetails = x.GetQueueConfigurationDetailsByName(projectId, id, selectedRepositoryId, selectedRevision);
                });

                // The skip option is offered only when the configuration has queue conditions and
                // the user holds Builds.SkipConditions on it. The POST overload checks the
                // permission again before starting the build.
                bool canSkipConditions = configurationDetails.HasQueueConditions && HasPermission(configurationDetails.Configuration, "Builds.SkipConditions");

                string query = Helpers.RenderVariablePrompt(TimeZoneOffsetInfo, configurationDetails.ExpandedVariables);

                // RunUrl points back to this action by configuration name, so submitting the form
                // reaches the POST overload. SelectedRevisionIdentifierTabKey passes the service's
                // TabSequence through unchanged.
                var retValue = new
                {
                    Configuration = new { Id = configurationDetails.Configuration.Id, Name = configurationDetails.Configuration.Name, Project = new { Id = configurationDetails.Configuration.Project.Id, Name = configurationDetails.Configuration.Project.Name },
                    DefaultRepositoryChangesetAssocation = configurationDetails.DefaultChangesetAssociation, ForceRepositoryCheck = configurationDetails.DefaultForceRepositoryCheck, AccumulateChanges = configurationDetails.DefaultAccumulateChanges},
                    CanSkipConditions = canSkipConditions,
                    RepositoryBranchesAndTags = configurationDetails.RepositoryBranchesAndTags,
                    Variables = query,
                    RunUrl = Url.Action("QueueConfiguration", new { id = configurationDetails.Configuration.Name }),
                    SelectedRevisionIdentifierTabKey = configurationDetails.TabSequence
                };

                return Json(retValue, JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex, false, true, true), JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Queues a build from the submitted form. The configuration supplies the base variables,
        /// raw form keys add variable values and branch, tag or revision choices, and conditions
        /// are skipped only when requested and permitted. ValidateInput(false) turns off ASP.NET
        /// request validation, so posted values that look like markup are not rejected.
        /// </summary>
        [HttpPost]
        [ValidateInput(false)]
        public ActionResult QueueConfiguration(string id, QueueBuildModel model)
        {
            try
            {
                // A missing model gets an error object built here directly, without going through
                // HandleAjaxException.
                if (model == null)
                {
                    var ajaxError = new AjaxError();
                    ajaxError.ErrorMessage = "Data was missing from the queue build request for configuration '" + id + "'";

                    return Json(ajaxError);
                }

                BuildDTO build = new BuildDTO();

                ConfigurationDTO configuration = null;
                // Only expression faults from the lookup are reported here with the configuration
                // name; every other failure reaches the outer catch.
                try
                {
                    this.With<IConfigurationService>(service => configuration = service.GetConfigurationByName(CurrentProjectId, id, includeBuildCount: false, includeConfigDetails: false));
                }
                catch (FaultException<ExpressionFault> ex)
                {
                    var ajaxError = new AjaxError();
                    ajaxError.ErrorMessage = "An error occurred while loading configuration '" + id + "'.\nDetails" + ex.Message;

                    return Json(ajaxError);
                }

                // Variables start as the configuration's expanded defaults; posted values are
                // merged into this dictionary by Helpers.AddPostedVariable.
                Dictionary<string, string> variables = null;
                this.With<IBuildService>(x =>
                {
                    var expandVariables = x.ExpandVariablesForBuildStart(configuration.Id, true);
                    variables = expandVariables.ToDictionary(v => v.Name, v => v.Value);
                });

                Dictionary<Guid, ChangesetIdentifier> changesetIdentifiers = new Dictionary<Guid, ChangesetIdentifier>();

                // Form entries are read by index because one key can hold several values, fetched
                // with GetValues(i). Keys starting with "Variables[" feed the variable dictionary.
                // Keys starting with "BranchesTagsOrRevisions[" carry a repository Guid and a
                // branch, tag or revision choice.
                for (int i = 0; i < Request.Form.Count; i++)
                {
                    string key = Request.Form.Keys[i];
                    if (key.StartsWith("Variables[", StringComparison.OrdinalIgnoreCase))
                    {
                        var postedVariables = Request.Form.GetValues(i);
                        Helpers.AddPostedVariable(configuration, variables, key, postedVariables);
                    }
                    else if (key.StartsWith("BranchesTagsOrRevisions[", StringComparison.OrdinalIgnoreCase))
                    {
                        // The 36 characters after the prefix are taken as the repository Guid in
                        // hyphenated form (32 hex digits and 4 hyphens). A shorter key makes
                        // Substring throw, which the outer catch reports. Text that does not parse
                        // as a Guid is skipped.
                        string guidStr = key.Substring("BranchesTagsOrRevisions[".Length, 36);
                        Guid attachedRepositoryId = Guid.Empty;

                        if (Guid.TryParse(guidStr, out attachedRepositoryId))
                        {
                            // A value key defaults to a Branch identifier carrying the posted
                            // value. A key ending "IsTag]" or "IsRevision]" whose value is "true"
                            // sets the type instead and carries a null value, which the merge
                            // below reads as "type only".
                            ChangesetIdentifierType changesetIdentifierType = ChangesetIdentifierType.Branch;
                            string changesetIdentifierValue = Request.Form.GetValues(i).First();
                            if (key.EndsWith("IsTag]", StringComparison.OrdinalIgnoreCase) && changesetIdentifierValue == "true")
                            {
                                changesetIdentifierType = ChangesetIdentifierType.Tag;
                                changesetIdentifierValue = null;
                            }
                            else if (key.EndsWith("IsRevision]", StringComparison.OrdinalIgnoreCase) && changesetIdentifierValue == "true")
                            {
                                changesetIdentifierType = ChangesetIdentifierType.Revision;
                                changesetIdentifierValue = null;
                            }

                            // Several form keys describe one repository, so they are merged per
                            // Guid in either order. Example: "release" under the value key, then
                            // "true" under the IsTag] key, first creates Branch/"release", then
                            // sets Type to Tag on the fetched identifier. The reverse order
                            // creates Tag/null, then sets Value to "release".
                            ChangesetIdentifier changesetIdentifier;
                            if (changesetIdentifiers.ContainsKey(attachedRepositoryId))
                            {
                                changesetIdentifier = changesetIdentifiers[attachedRepositoryId];

                                if (changesetIdentifierValue == null)
                                {
                                    changesetIdentifier.Type = changesetIdentifierType;
                                }
                                else
                                {
                                    changesetIdentifier.Value = changesetIdentifierValue;
                                }
                            }
                            else
                            {
                                changesetIdentifier = new ChangesetIdentifier(changesetIdentifierType, changesetIdentifierValue);
                                changesetIdentifiers.Add(attachedRepositoryId, changesetIdentifier);
                            }
                        }
                    }
                }

                // Validation runs once every posted value is merged, against the configuration's
                // variable definitions. If it throws, the outer catch reports the error.
                ValidateVariables(configuration.Variables, variables);

                var skipQueueConditions = model.SkipQueueConditions;
                // A requested skip is quietly dropped when the user lacks Builds.SkipConditions,
                // so the build is still queued, just without skipping.
                if (skipQueueConditions && !HasPermission(configuration, "Builds.SkipConditions"))
                    skipQueueConditions = false;

                //continue with the start build logic
                try
                {
                    string ipAddress = Helpers.GetClientIpAddress();
                    // Unlike the one-click Queue actions, the priority, changeset association,
                    // repository-check and accumulate options, the comment and the changeset
                    // identifiers all come from the submitted form.
                    this.With<IBuildService>(service => build = service.Start(configuration.Id, model.Priority, model.ChangesetAssociation, model.ForceRepositoryCheck, model.DefaultAccumulateChanges, skipQueueConditions, model.Comment, variables, changesetIdentifiers, ipAddress));
                }
                catch (FaultException<ExpressionFault> ex)
                {
                    // Blocked conditions come back as a plain error object, with the fault message
                    // after a line break.
                    var ajaxError = new AjaxError();
                    ajaxError.ErrorMessage = "Could not queue build of configuration as not all conditions were met.\n" + ex.Message;
                    return Json(ajaxError);
                }

                return Json(build);
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex, false, true, true));
            }
        }

        /// <summary>
        /// Stops the build with the given id and returns a short summary of its state. StateText
        /// turns the state's enum name into separate words with DeCamelCase.
        /// </summary>
        [HttpPost]
        public ActionResult Stop(string slug, int id)
        {
            BuildDTO build = new BuildDTO();

            try
            {
                this.With<IBuildService>(x => build = x.Stop(id));
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex, false, true, true));
            }

            var retValue = new
            {
                Id = build.Id,
                Number = build.BuildNumber,
                Version = build.Version,
                StateText = build.State.ToString().DeCamelCase(),
                SummaryState = build.SummaryState
            };

            return Json(retValue);
        }

        /// <summary>
        /// Returns a build's tags with each name HTML-encoded on the server, so the JSON already
        /// holds encoded text.
        /// </summary>
        [HttpPost]
        public ActionResult GetTags(int id)
        {
            List<Continua.Modules.Builds.Common.Services.DataTransferObjects.BuildTagDTO> tags = null;

            try
            {
                tags = new List<BuildTagDTO>();
                this.With<IBuildService>(x =>
                {
                    tags = x.GetTagsForBuild(id);
                });

                foreach (var tag in tags)
                {
                    tag.Name = HttpUtility.HtmlEncode(tag.Name);
                }
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex, false, true, true));
            }

            return Json(tags);
        }

        /// <summary>
        /// Returns the pin details of a build as JSON.
        /// </summary>
        [HttpPost]
        public ActionResult GetPinnedBuildDetails(int id)
        {
            BuildDTO build = new BuildDTO();
            try
            {
                this.With<IBuildService>(x =>
                {
                    build = x.GetBuildById(id);
                });
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex, false, true, true));
            }

            // PinnedBy falls back to "System" when no user is attached. The comment is returned
            // both raw and HTML-encoded with newlines turned into <br />. The null-conditional
            // keeps a missing comment null instead of throwing.
            var retValue = new
            {
                PinnedBy = (build.PinUser == null ? "System" : build.PinUser.Name),
                PinnedDate = build.Pinned.ToClientTime(TimeZoneOffsetInfo).ToString(),
                Comment = build.PinComment,
                CommentFormatted = HttpUtility.HtmlEncode(build.PinComment)?.Replace("\n", "<br />")
            };

            return Json(retValue);
        }

        /// <summary>
        /// Tooltip data for a build's unit test counts. OutputCache keeps the response for each id
        /// for one second, so repeated requests within that second reuse one result.
        /// </summary>
        [HttpPost]
        [OutputCache(Duration = 1, VaryByParam = "id")]
        public ActionResult GetUnitTestTooltip(int id)
        {
            // The loop below walks this dictionary. It decides which rows can appear and maps each
            // metric name from the service to the UnitTestType used for labels and links.
            Dictionary<string, UnitTestType> metricsToUse = new Dictionary<string, UnitTestType>()
            {
                {"Passed", UnitTestType.Passed},
                {"Failed", UnitTestType.Failed},
				{"Error", UnitTestType.Error},
				{"Inconclusive", UnitTestType.Inconclusive},
				{"NotRun", UnitTestType.NotRun },
				{"Shelved", UnitTestType.Shelved}
            };

            try
            {
                IEnumerable<MetricTotalDTO> metrics = null;

                this.With<IBuildUIService>(x => {
                    metrics = x.GetUnitTestMetrics(id);
                });

                // Metrics whose names are not in the dictionary are dropped. The filter is
                // deferred, so each Count call and lookup below runs it again over the service
                // result.
                metrics = metrics.Where(x => metricsToUse.Select(y => y.Key).Contains(x.Name));

                var outputCollection = new List<object>();

                // foundOne is false when every kept metric is zero, including when none were kept;
                // the result is then an empty list. Example: Passed 5 and the other five at 0
                // gives a count of 6 against 5 zeros. Rows are built for Passed, Failed and Error,
                // while the zero Shelved, Inconclusive and NotRun rows are skipped.
                bool foundOne = (metrics.Count() != metrics.Count(x => x.Value == 0));

                if (foundOne) {
                    foreach (var metricPair in metricsToUse)
                    {
                        var metric = metrics.FirstOrDefault(x => x.Name == metricPair.Key);
                        if (metric == null)
                            continue;
                        if (metric.Value < 1 && (metricPair.Key == "Shelved" || metricPair.Key == "Inconclusive" || metricPair.Key == "NotRun"))
                            continue;

                        // Each row holds a label made from the enum name, the count, and a link to
                        // the build's unit test page filtered to that type.
                        var metricObj = new
                        {
                            Name = metricPair.Value.ToString().DeCamelCase(),
                            metric.Value,
                            Url = Url.Action("unittests", "builds", new { id, unitTest = metricPair.Value })
                        };
                        outputCollection.Add(metricObj);
                    }
                }

                return Json(outputCollection);
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex, false, true, true));
            }
        }
    }
}
