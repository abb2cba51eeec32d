/*
 * Serves the repository administration pages and the AJAX endpoints behind them, sending each
 * request to IRepositoryService, ICoreService or IIssueService through the base controller's With
 * helper and returning either a view or JSON. Edits convert disabled-time windows between client
 * time and UTC in both directions: Edit and ViewRepository show local times, while New and Save
 * store UTC. The branch, tag and commit pickers share one pattern: a per-repository list is
 * fetched under a lock, kept briefly in MemoryCache.Default, then filtered and paged in memory on
 * each request. Three server flags, which steer default user mappings and sort order, are read the
 * same way and cached for ten seconds.
 */
using Continua.Common;
using Continua.Common.Expressions;
using Continua.Common.Services;
using Continua.Common.Services.Contracts;
using Continua.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Common.Services;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Plugins.DTO;
using Continua.Shared;
using Continua.Shared.Constants;
using Continua.Shared.DiagnosticsReport;
using Continua.Shared.Exceptions;
using Continua.Shared.PropertyCollectors.DTO;
using Continua.Shared.Utils;
using Continua.Stepping.Common;
using Continua.Variables.Common;
using Continua.Web;
using Continua.Web.Builds.Utils;
using Continua.Web.Controllers;
using Continua.Web.Models;
using Continua.Web.PlugIn;
using Continua.Web.Utils;
using System;
using System.ServiceModel;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Hosting;
using System.Web.Mvc;
using System.Web.Script.Serialization;
using System.Runtime.Caching;

using Continua.Shared.Configuration;
using System.Xml.Serialization;
using Continua.Shared.Extensions;
using Continua.Web.Builds.Models;
using Continua.API.PlugIns;

namespace Continua.Web.Builds.Controllers
{
    /// <summary>
    /// Administration controller for source repositories, their user mappings and the picker
    /// lookups used when queueing builds; AJAX actions report failures as JSON from
    /// HandleAjaxException, and page actions call HandleException and still render.
    /// </summary>
    public class _RepositoriesController : AdministrationController
    {

        /// <summary>
        /// Renders the repository list page; the grid rows themselves are loaded later through the
        /// POST Index action below.
        /// </summary>
        [HttpGet]
        [Continua.Web.Breadcrumb("Repositories", "*Administration")]
        public ActionResult Index(string slug, Guid? id)
        {
            try
            {
                // Every ViewBag entry the view reads is given an empty default first, so the page
                // still renders if the permission check or a service call below throws and control
                // jumps to the catch.
                ViewBag.Repositories = PageableEnumeration<RepositoryDTO>.Empty;
                ViewBag.IssueTrackers = new List<string>();
                ViewBag.Projects = PageableEnumeration<ProjectDTO>.Empty;
                ViewBag.Configurations = new List<ConfigurationDTO>();
                ViewBag.PlugIns = new PlugInDescription[0];
                ViewBag.Highlight = new RepositoryDTO();

                RequirePermission("Administration.ManageCIServer");

                With<ICoreService>(x =>
                {                    
                    int frequencySeconds;
                    // Falls back to 60 seconds both when the property or its value is missing (the
                    // ?? branch) and when the stored text is not an integer; for example, "abc"
                    // fails TryParse and gives 60.
                    if (!int.TryParse(x.GetServerPropertyByName("Server.Repository.PollingFrequencyInSeconds", "Default")?.Value ?? "60", out frequencySeconds)) frequencySeconds = 60;

                    ViewBag.PollingFrequencyInSeconds = frequencySeconds;
                });
                Paging paging = Paging.Default;
                // An optional ?filter= query-string value narrows the initial repository page; an
                // empty or missing value keeps the default paging.
                var filter = Request.QueryString["filter"];

                if(!string.IsNullOrEmpty(filter))
                {
                    paging.Filter = filter;
                }
                With<IRepositoryService>(x =>
                {
                    // IgnoreFetchType asks for repositories regardless of fetch type; the result
                    // also feeds the Highlight lookup after the try block.
                    ViewBag.Repositories = x.GetRepositoriesPaged(new RepositoryFetchOptions() { IgnoreFetchType = true }, paging, true);
                    ViewBag.PlugIns = x.GetPlugIns();
                });
                With<IIssueService>(x => ViewBag.IssueTrackers =
                    x.GetIssueConnectors().Select(n => n.Name).ToList());


                // Handed to the view for building the repository poll link.
                ViewBag.RepositoryPollUrl = GetRepositoryPollUrl();

            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
            // Highlights the repository with the given id, but only if it is in the page just
            // loaded; if it is not there, or loading failed, Highlight becomes null instead of the
            // empty DTO set above.
            if (id != null)
            {
                ViewBag.Highlight = ((IEnumerable<RepositoryDTO>)ViewBag.Repositories).FirstOrDefault(x => x.Id == id.Value);
            }
            return View(new PageableEnumeration<RepositoryDTO>());
        }



        /// <summary>
        /// Grid data source: returns one page of repositories as JSON with an items array and the
        /// total count for the pager.
        /// </summary>
        [HttpPost]
        public ActionResult Index(int? page, int? pageSize, string sort, string filter)
        {
            try
            {
                // Page numbers are 1-based; a missing page gives page 1 and a missing pageSize
                // gives 20 rows.
                var pNumber = page == null ? 1 : page.Value;
                var pSize = pageSize == null ? 20 : pageSize.Value;
                var paging = new Paging(pNumber, pSize, sort, filter);

                // The permission check comes before any service call, so an unauthorised caller
                // gets the AJAX error JSON rather than data.
                RequirePermission("Administration.ManageCIServer");
                PageableEnumeration<RepositoryDTO> repositories = PageableEnumeration<RepositoryDTO>.Empty;

                var fetchOptions = new RepositoryFetchOptions() { IgnoreFetchType = true };
                With<IRepositoryService>(x => repositories = x.GetRepositoriesPaged(fetchOptions, paging, true));
                return Json(new
                {
                    items =
                        from r in (IEnumerable<RepositoryDTO>)repositories
                        select new
                        {
                            // UsedBy and RepoOwner are rendered to HTML strings on the server so
                            // the grid can insert them as markup; LastChecked is shifted to the
                            // client's time zone and shows "Never" when no time is left after that
                            // conversion.
                            r.Id,
                            r.Name,
                            UsedBy = Builds.Helpers.UsedBy(r, Url).ToHtmlString(),
                            r.IssueTrackerName,
                            RepoOwner = Builds.Helpers.RepoOwner(r, Url).ToHtmlString(),
                            r.PlugIn,
                            r.IsErrored,
                            r.IsInitialized,
                            r.IsInDowntimePeriod,
                            r.IsBusy,
                            r.Enabled,
                            r.Status,
                            r.CurrentOperation,
                            LastCheckedSummary = r.LastChecked.ToHumanizedSummary(TimeZoneOffsetInfo),
                            LastChecked = r.LastChecked.ToClientTime(TimeZoneOffsetInfo) is var dt && dt.HasValue ? $"{dt.Value.ToShortDateString()} {dt.Value.ToShortTimeString()}" : "Never",
                            r.IsBranchAware
                        },
                    total = repositories.TotalCount
                });
            }
            catch (Exception e)
            {
                // The three extra flags are passed through to HandleAjaxException as they stand;
                // the client receives whatever object it builds.
                return Json(HandleAjaxException(e, true, true, true));
            }
        }

        /// <summary>
        /// Creates a repository and returns the stored DTO, which carries any values the service
        /// filled in, such as its id.
        /// </summary>
        [HttpPost]
        public ActionResult New(string slug, RepositoryDTO repositoryDTO)
        {
            try
            {
                var project = CurrentProject();
                // When the request runs inside a project context, the new repository is attached
                // to that project; otherwise the posted Project value is kept.
                if (project != null)
                    repositoryDTO.Project = project;

                // Disabled times arrive in the user's local time and must be converted to UTC
                // before storing; Edit and ViewRepository apply the reverse conversion, so
                // skipping this step would shift the windows by the user's offset.
                Continua.Web.Builds.Utils.RepositoryHelpers.DisabledTimesToUTCTime(repositoryDTO, TimeZoneOffsetInfo);

                With<IRepositoryService>(x => repositoryDTO = x.AddRepository(repositoryDTO));
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex));
            }
            return Json(repositoryDTO);
        }

        /// <summary>
        /// Returns the service's verdict on the posted settings as a bare JSON boolean, without
        /// saving anything.
        /// </summary>
        [HttpPost]
        public ActionResult Validate(string slug, RepositoryDTO dto)
        {
            try
            {
                var valid = false;

                With<IRepositoryService>(x => valid = x.Validate(dto));
                return Json(valid);
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex));
            }
        }

        /// <summary>
        /// Delete, Reset and CheckNow all return JSON true on success and pass false as the second
        /// HandleAjaxException argument on failure.
        /// </summary>
        [HttpPost]
        public ActionResult Delete(string slug, Guid id)
        {
            try
            {
                With<IRepositoryService>(x => x.DeleteRepository(id));
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex, false));
            }
            return Json(true);
        }

        [HttpPost]
        public ActionResult Reset(string slug, Guid id, bool deleteChangesets)
        {
            try
            {
                // deleteChangesets is passed straight through and decides whether stored
                // changesets are removed along with the reset.
                With<IRepositoryService>(x => x.ResetRepository(id, deleteChangesets));
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex, false));
            }
            return Json(true);
        }

        [HttpPost]
        public ActionResult CheckNow(string slug, Guid id)
        {
            try
            {
                // Asks the service to poll this repository now rather than waiting for the polling
                // interval.
                With<IRepositoryService>(x => x.PollRepository(id));
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex, false));
            }
            return Json(true);
        }

        /// <summary>
        /// Loads a repository for the edit dialog and returns it as JSON with disabled times
        /// already in client time, ready to be posted back to Save.
        /// </summary>
        [HttpPost]
        public ActionResult Edit(Guid id)
        {
            RepositoryDTO repositoryDTO = new RepositoryDTO();
            try
            {
                With<IRepositoryService>(x => repositoryDTO = x.GetRepositoryById(id, false));

                Continua.Web.Builds.Utils.RepositoryHelpers.DisabledTimesToClientTime(repositoryDTO, TimeZoneOffsetInfo);
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex, false));
            }
            return Json(repositoryDTO);
        }

        /// <summary>
        /// Saves an edited repository and returns a summary shaped like a grid row so the client
        /// can refresh that row in place.
        /// </summary>
        [HttpPost]
        public ActionResult Save(string slug, RepositoryDTO repository)
        {
            try
            {
                // Same client-to-UTC conversion as in New; it must happen before UpdateRepository,
                // or stored windows would be off by the client's offset.
                Continua.Web.Builds.Utils.RepositoryHelpers.DisabledTimesToUTCTime(repository, TimeZoneOffsetInfo);

                With<IRepositoryService>(x => repository = x.UpdateRepository(repository));
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex));
            }
            // OldId is included next to Id, so the client can find the row it had before the save
            // even if the service returns a different id.
            return Json(new
            {
                repository.Id,
                repository.OldId,
                repository.Name,
                UsedBy = Builds.Helpers.UsedBy(repository, Url).ToHtmlString(),
                RepoOwner = Builds.Helpers.RepoOwner(repository, Url).ToHtmlString(),
                repository.PlugIn,
                repository.IsErrored,
                repository.IsInitialized,
                repository.IsInDowntimePeriod,
                repository.IsBusy,
                repository.Enabled,
                repository.Status,
                repository.CurrentOperation,
                repository.IsBranchAware
            });
        }

        /// <summary>
        /// Served under the action name "view", which the breadcrumb data in the changeset actions
        /// refers to.
        /// </summary>
        [HttpGet]
        [ActionName("view")]
        [Continua.Web.Breadcrumb("{0}", "index")]
        public ActionResult ViewRepository(Guid id)
        {
            // Starts as an empty DTO, so if loading throws, the breadcrumb and the view still get
            // an object, with an empty name.
            RepositoryDTO dto = new RepositoryDTO();
            try
            {
                With<IRepositoryService>(x => dto = x.GetRepositoryById(id, false));

                Continua.Web.Builds.Utils.RepositoryHelpers.DisabledTimesToClientTime(dto, TimeZoneOffsetInfo);
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }

            // The breadcrumb attribute's {0} placeholder is filled with the repository name here.
            SetBreadcrumbData(new BreadcrumbData("view", null, dto.Name));

            return View(dto);
        }

        /// <summary>
        /// Shows one changeset; the second argument true passed to GetChangesetById is the
        /// service's own option.
        /// </summary>
        [HttpGet]
        [Continua.Web.Breadcrumb("{0}", "changesets")]
        public ActionResult Changeset(Guid id)
        {
            ChangesetDTO changeset = new ChangesetDTO();
            try
            {
                With<IRepositoryService>(x => changeset = x.GetChangesetById(id, true));
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
            // Builds the three-level trail changeset, its repository's changeset list and the
            // repository view, each link pointing at the changeset's RepositoryId.
            SetBreadcrumbData(new BreadcrumbData("changeset", null, changeset.RepositoryChangeId), new BreadcrumbData("changesets", new { id = changeset.RepositoryId }), new BreadcrumbData("view", new { id = changeset.RepositoryId }, changeset.RepositoryName));
            return View(changeset);
        }

        [HttpGet]
        [Continua.Web.Breadcrumb("Files", "changeset")]
        public ActionResult ChangesetFiles(Guid id)
        {
            ChangesetDTO changeset = new ChangesetDTO();
            try
            {
                With<IRepositoryService>(x => changeset = x.GetChangesetById(id, true));
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
            // Same trail as Changeset, but the changeset level gets a link with the changeset id
            // so the user can step back from the file list to the changeset.
            SetBreadcrumbData(new BreadcrumbData("changeset", new { id = changeset.Id }, changeset.RepositoryChangeId), new BreadcrumbData("changesets", new { id = changeset.RepositoryId }), new BreadcrumbData("view", new { id = changeset.RepositoryId }, changeset.RepositoryName));
            return View(changeset);
        }

        /// <summary>
        /// Renders the settings form for one repository plugin: the plugin's property description
        /// always, and the saved values of an existing repository when id is given.
        /// </summary>
        [HttpPost]
        public ActionResult ViewPlugIn(string name, Guid? id, bool ignoreProtection = false)
        {
            try
            {
                var model = new PlugInModel(TimeZoneOffsetInfo);

                With<IRepositoryService>(x =>
                {
                    model.PlugInDescription = x.GetPlugInByName(name);
                    if (id != null)
                    {
                        // Existing repositories supply their stored plugin values, converted to
                        // client time, so the form shows what was saved; a new repository (id
                        // null) leaves model.PlugIn at its default.
                        var dto = x.GetRepositoryById(id.Value, false);

                        Continua.Web.Builds.Utils.RepositoryHelpers.DisabledTimesToClientTime(dto, TimeZoneOffsetInfo);

                        model.PlugIn = dto.PlugIn;
                    }
                });
                var permissions = GetPermissions();
                // The renderer receives the user's permissions and draws the plugin properties as
                // a table with tabs; ignoreProtection is passed straight from the request.
                var renderer = new Continua.Web.PlugIn.PlugInPropertyRenderer(TimeZoneOffsetInfo, model.PlugInDescription, model.PlugIn, permissions, false)
                {
                    Style = Continua.Web.PlugIn.RenderStyle.Table,
                    RenderTabsView = true,
                    IgnoreProtection = ignoreProtection
                };

                return View(renderer);
            }
            catch (Exception e)
            {
                HandleException(e);
                // The view is rendered without a model after an error, so it has to cope with a
                // null model.
                return View();
            }
        }

        /// <summary>
        /// Shared by all requests so that only one thread at a time refreshes the cached
        /// RemoveDomainFromDefaultMappingUsernames flag.
        /// </summary>
        private static readonly object _removeDomainFromDefaultMappingUsernamesServerPropLock = new object();

        /// <summary>
        /// Builds a new policy on each call because an absolute expiry is fixed when it is created;
        /// each cached value lives ten seconds from the moment it is stored.
        /// </summary>
        private static CacheItemPolicy ServerPropRemoveDomainFromDefaultMappingUsernamesLockCIP()
        {
            return new CacheItemPolicy
            {
                AbsoluteExpiration = DateTimeOffset.UtcNow.AddSeconds(10.0)
            };
        }

        /// <summary>
        /// Reads the server flag that strips the domain from default mapping usernames, cached for
        /// ten seconds with double-checked locking.
        /// </summary>
        private bool GetRemoveDomainFromDefaultMappingUsernamesProperty()
        {
            bool ret = false;

            string removeDomainFromDefaultMappingUsernamesCacheKey = $"Server.UserRepositoryMappings.RemoveDomainFromDefaultMappingUsernames";

            // Quick lock-free read; most calls end here while the cached value is still alive.
            bool? removeDomainFromDefaultMappingUsernamesCached = MemoryCache.Default.Get(removeDomainFromDefaultMappingUsernamesCacheKey) as bool?;
            if (!removeDomainFromDefaultMappingUsernamesCached.HasValue)
            {
                lock (_removeDomainFromDefaultMappingUsernamesServerPropLock)
                {
                    // Checked again inside the lock, because another thread may have filled the
                    // cache while this one waited, which avoids a second service call.
                    removeDomainFromDefaultMappingUsernamesCached = MemoryCache.Default.Get(removeDomainFromDefaultMappingUsernamesCacheKey) as bool?;
                    if (!removeDomainFromDefaultMappingUsernamesCached.HasValue)
                    {
                        PropertyDTO removeDomainFromDefaultMappingUsernamesProp = null;
                        With<ICoreService>(x => removeDomainFromDefaultMappingUsernamesProp = x.GetServerPropertyByName("Server.UserRepositoryMappings", "RemoveDomainFromDefaultMappingUsernames"));
                        // A missing property is not cached, so the flag counts as false and the
                        // next call queries the server again; a value that is not "true" or
                        // "false" fails TryParse, leaves ret false, and false is cached.
                        if (removeDomainFromDefaultMappingUsernamesProp != null)
                        {
                            bool.TryParse(removeDomainFromDefaultMappingUsernamesProp.Value, out ret);

                            //Put into cache to avoid requerying with every client request
                            MemoryCache.Default.Set(removeDomainFromDefaultMappingUsernamesCacheKey, ret, ServerPropRemoveDomainFromDefaultMappingUsernamesLockCIP());
                        }
                    }
                    else ret = removeDomainFromDefaultMappingUsernamesCached.Value;
                }
            }
            else ret = removeDomainFromDefaultMappingUsernamesCached.Value;

            return ret;
        }

        /// <summary>
        /// Page listing repository user mappings, with one default mapping per plugin type and a
        /// list of repositories that have no repository-specific mapping yet.
        /// </summary>
        [HttpGet]
        [Continua.Web.Breadcrumb("Repository User Mappings")]
        [Authorize]
        public ActionResult Mappings()
        {
            // Empty defaults let the page render if the service call throws; default mappings are
            // still added for whatever plugins were loaded.
            IEnumerable<PlugInDescription> plugIns = new PlugInDescription[0];
            var repositories = new RepositoryDTO[0].AsEnumerable<RepositoryDTO>();
            List<RepositoryUserMapDTO> mappings = new List<RepositoryUserMapDTO>();
            var fetchOptions = new RepositoryFetchOptions();
            fetchOptions.IgnoreFetchType = true;
            try
            {
                With<IRepositoryService>(x =>
                {
                    plugIns = x.GetPlugIns();
                    repositories = x.GetRepositories(fetchOptions, false);
                    var maps = x.GetRepositoryUserMaps();
                    mappings.AddRange(maps);
                });
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }

            // Default mappings must be added before sorting so the added entries land in the right
            // place.
            AddMissingDefaultMappings(mappings, plugIns);

            mappings.Sort(new RepositoryUserMapDTOComparer());

            ViewBag.PlugIns = plugIns;
            // Leaves out every repository that already has a repository-specific mapping, so the
            // view only offers repositories that can still be mapped.
            ViewBag.Repositories = repositories.Where(x => !mappings.Any(m => m.Repository != null && m.Repository.Id == x.Id)).ToArray();
            ViewBag.Mappings = mappings;

            return View();
        }

        /// <summary>
        /// Adds an unsaved default mapping (no repository, no id) for each plugin that has none
        /// yet, using the current user's name as the default username.
        /// </summary>
        private void AddMissingDefaultMappings(List<RepositoryUserMapDTO> mappings, IEnumerable<PlugInDescription> plugIns)
        {
            string defaultUsername = null;
            foreach (PlugInDescription plugIn in plugIns)
            {
                // A default mapping is one with no repository; plugin names are matched ignoring
                // case, so an existing "Git" entry covers a plugin named "git".
                if (!mappings.Any(x => x.Repository == null && x.RepositoryType.Equals(plugIn.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    // The username is worked out once, on the first plugin that needs a default,
                    // and reused for the rest.
                    if (string.IsNullOrEmpty(defaultUsername))
                    {
                        if(GetRemoveDomainFromDefaultMappingUsernamesProperty() && !string.IsNullOrEmpty(User.Identity.Name))
                        {
                            string domain;
                            // With the server flag on, the name is split at its first "@" and the
                            // part SplitOnFirstMatch returns is used as the username.
                            defaultUsername = User.Identity.Name.SplitOnFirstMatch("@", out domain);
                        }
                        else
                        {
                            defaultUsername = User.Identity.Name;
                        }
                    }
                    var mapping = new RepositoryUserMapDTO() { RepositoryType = plugIn.Name, Username = defaultUsername };
                    mappings.Add(mapping);
                }
            }
        }

        /// <summary>
        /// Orders mappings with nulls first, then default mappings (no repository) by
        /// RepositoryType, then repository-specific ones by repository name.
        /// </summary>
        private class RepositoryUserMapDTOComparer : IComparer<RepositoryUserMapDTO>
        {

            #region IComparer<RepositoryUserMapDTO> Members

            public int Compare(RepositoryUserMapDTO x, RepositoryUserMapDTO y)
            {
                // Null handling puts a null before any non-null mapping and treats two nulls as
                // equal.
                if (x == null)
                {
                    if (y == null) return 0;

                    return -1;
                }
                else
                {
                    if (y == null) return 1;
                }

                // Default mappings always come before repository-specific ones; for example, a Git
                // default sorts before a mapping for repository "Alpha", and two defaults compare
                // by type, such as "Git" before "Mercurial".
                if (x.Repository == null)
                {
                    if (y.Repository == null)
                        return x.RepositoryType.CompareTo(y.RepositoryType);

                    return -1;
                }
                else
                {
                    if (y.Repository == null)
                        return 1;

                    // Repository-specific mappings compare by name with string.CompareTo, which
                    // follows the current culture.
                    return x.Repository.Name.CompareTo(y.Repository.Name);
                }
            }

            #endregion
        }

        /// <summary>
        /// JSON version of the Mappings calculation, returning only repositories with no
        /// repository-specific mapping so the client can refresh its picker.
        /// </summary>
        [HttpPost]
        [Authorize]
        public ActionResult UnmappedRepositories()
        {
            IEnumerable<PlugInDescription> plugIns = new PlugInDescription[0];
            var repositories = new RepositoryDTO[0].AsEnumerable<RepositoryDTO>();
            List<RepositoryUserMapDTO> mappings = new List<RepositoryUserMapDTO>();
            try
            {
                With<IRepositoryService>(x =>
                {
                    plugIns = x.GetPlugIns();
                    repositories = x.GetRepositories(new RepositoryFetchOptions() { IgnoreFetchType = true }, false);
                    var maps = x.GetRepositoryUserMaps();
                    mappings.AddRange(maps);
                });
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex, false));
            }

            // Default mappings have no repository, so adding and sorting them here does not change
            // which repositories are filtered out below.
            AddMissingDefaultMappings(mappings, plugIns);

            mappings.Sort(new RepositoryUserMapDTOComparer());

            return Json(repositories.Where(x => !mappings.Any(m => m.Repository != null && m.Repository.Id == x.Id)).ToArray());
        }

        /// <summary>
        /// Returns one stored mapping by id as JSON.
        /// </summary>
        [HttpPost]
        [Authorize]
        public ActionResult Mapping(Guid id, string repositoryType = null)
        {
            var mapping = new RepositoryUserMapDTO();
            try
            {
                With<IRepositoryService>(x =>
                {
                    mapping = x.GetRepositoryUserMapById(id);
                });
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex, false));
            }

            return Json(mapping);
        }

        /// <summary>
        /// Creates or updates a mapping and returns the stored result, which gives a new mapping
        /// its id.
        /// </summary>
        [HttpPost]
        public ActionResult SaveMapping(RepositoryUserMapDTO mapping)
        {
            try
            {
                With<IRepositoryService>(x =>
                {
                    // An empty Guid marks a mapping that has never been saved, such as the
                    // defaults added by AddMissingDefaultMappings, so it is added rather than
                    // updated.
                    if (mapping.Id == Guid.Empty)
                        mapping = x.AddRepositoryUserMap(mapping);
                    else
                        mapping = x.UpdateRepositoryUserMap(mapping);
                });
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex, false));
            }
            return Json(mapping);
        }

        [HttpPost]
        public ActionResult DeleteMapping(Guid id)
        {
            // Returns whatever DeleteRepositoryUserMap gives back, or an empty DTO if that call
            // does not assign one.
            var mapping = new RepositoryUserMapDTO();
            try
            {
                With<IRepositoryService>(x =>
                {
                    mapping = x.DeleteRepositoryUserMap(id);
                });
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex, false));
            }
            return Json(mapping);
        }


        /// <summary>
        /// Sliding expiry: a repository's branch list stays cached only while requests for it keep
        /// coming within five seconds of each other, which suits repeated keystrokes in one picker.
        /// </summary>
        private readonly CacheItemPolicy _branchSearchResultsCIP = new CacheItemPolicy
        {
            SlidingExpiration = TimeSpan.FromSeconds(5.0)
        };
        /// <summary>
        /// Shared by all requests so that only one thread at a time loads a branch list into the
        /// cache.
        /// </summary>
        private static readonly object _branchSearchResultsCacheLock = new object();
        /// <summary>
        /// Shared by all requests so that only one thread at a time refreshes the cached branch
        /// sort flag.
        /// </summary>
        private static readonly object _sortBranchesByLastCommitDateServerPropLock = new object();

        /// <summary>
        /// New policy per call, so each cached flag value expires ten seconds after it is stored.
        /// </summary>
        private static CacheItemPolicy ServerPropSortBranchesByLastCommitDateCIP()
        {
            return new CacheItemPolicy
            {
                AbsoluteExpiration = DateTimeOffset.UtcNow.AddSeconds(10.0)
            };
        }

        /// <summary>
        /// Reads the server flag that sorts branches newest commit first, using the same ten-second
        /// cache and double-checked locking as the username flag.
        /// </summary>
        private bool GetSortBranchesByLastCommitDateProperty()
        {
            bool ret = false;

            string sortBranchesByLastCommitDateCacheKey = $"Server.BranchMappingsDialog.SortBranchesByDescendingLastCommitDate";

            bool? SortBranchesByLastCommitDateCached = MemoryCache.Default.Get(sortBranchesByLastCommitDateCacheKey) as bool?;
            if (!SortBranchesByLastCommitDateCached.HasValue)
            {
                lock (_sortBranchesByLastCommitDateServerPropLock)
                {
                    SortBranchesByLastCommitDateCached = MemoryCache.Default.Get(sortBranchesByLastCommitDateCacheKey) as bool?;
                    if (!SortBranchesByLastCommitDateCached.HasValue)
                    {
                        PropertyDTO sortBranchesByLastCommitDateProp = null;
                        With<ICoreService>(x => sortBranchesByLastCommitDateProp = x.GetServerPropertyByName("Server.BranchMappingsDialog", "SortBranchesByDescendingLastCommitDate"));
                        // A missing property is not cached and counts as false, so alphabetical
                        // sorting applies and the server is asked again next time.
                        if (sortBranchesByLastCommitDateProp != null)
                        {
                            bool.TryParse(sortBranchesByLastCommitDateProp.Value, out ret);

                            //Put into cache to avoid requerying with every client request
                            MemoryCache.Default.Set(sortBranchesByLastCommitDateCacheKey, ret, ServerPropSortBranchesByLastCommitDateCIP());
                        }
                    }
                    else ret = SortBranchesByLastCommitDateCached.Value;
                }
            }
            else ret = SortBranchesByLastCommitDateCached.Value;

            return ret;
        }

        /// <summary>
        /// Branch picker source: returns one page of branches whose path contains the query, as Id
        /// = path and Text = display name, plus the total match count.
        /// </summary>
        [HttpPost]
        public ActionResult Branches(Guid repositoryId, string query, int page, int numberPerPage)
        {
            try
            {
                // One cache entry per repository holds the full sorted branch list; the query is
                // applied afterwards, so every search of the same repository reuses it.
                var cacheKey = $"{"branchSearchResults"}-Repo:{repositoryId}";
                var allBranches = MemoryCache.Default.Get(cacheKey) as List<RepositoryBranchDTO>;
                if (allBranches == null)
                {
                    lock (_branchSearchResultsCacheLock)
                    {
                        // Checked again inside the lock so that threads that waited do not fetch
                        // the same list again.
                        allBranches = MemoryCache.Default.Get(cacheKey) as List<RepositoryBranchDTO>;
                        if (allBranches == null)
                        {
                            List<RepositoryBranchDTO> allBranchesUnsorted = null;
                            With<IRepositoryService>(x => allBranchesUnsorted = x.GetBranchesForRepository(repositoryId, null, false).ToList());
                            // Ensures a list is always cached and filtered, even if the service
                            // call leaves it unset.
                            if (allBranchesUnsorted == null) { allBranchesUnsorted = new List<RepositoryBranchDTO>(); }
                            bool SortBranchesByLastCommitDateProperty = GetSortBranchesByLastCommitDateProperty();
                            var nc = new NaturalComparer();
                            // With the flag on, the newest LastCommitDate comes first and ties are
                            // ordered by display name; otherwise branches are ordered by display
                            // name only. NaturalComparer is used for the names in both cases.
                            allBranches = (SortBranchesByLastCommitDateProperty ? allBranchesUnsorted.OrderByDescending(x => x.LastCommitDate).ThenBy(x => x.DisplayName, nc) : allBranchesUnsorted.OrderBy(x => x.DisplayName, nc)).ToList();
                            MemoryCache.Default.Set(cacheKey, allBranches, _branchSearchResultsCIP);
                        }
                    }
                }

                // An empty query matches every branch; otherwise the match is a case-insensitive
                // substring of Path, not of DisplayName.
                var matchingBranches = (string.IsNullOrEmpty(query) ? allBranches : allBranches.Where(x => x.Path.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)).ToList();
                int matchingCount = matchingBranches.Count;
                // page is 1-based: page 3 with 20 per page skips 40 branches and returns up to 20,
                // while total is the full match count for the pager.
                int start = (page - 1) * numberPerPage;
                var jobj = new { items = matchingBranches.Skip(start).Take(numberPerPage).Select(x => new { Id = x.Path, Text = x.DisplayName }), total = matchingCount };
                return Json(jobj);
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex, true, true, true));
            }
        }


        /// <summary>
        /// Same five-second sliding cache as for branches, applied to each repository's tag list.
        /// </summary>
        private readonly CacheItemPolicy _tagSearchResultsCIP = new CacheItemPolicy
        {
            SlidingExpiration = TimeSpan.FromSeconds(5.0)
        };
        /// <summary>
        /// Shared by all requests so that only one thread at a time loads a tag list into the
        /// cache.
        /// </summary>
        private static readonly object _tagSearchResultsCacheLock = new object();
        /// <summary>
        /// Shared by all requests so that only one thread at a time refreshes the cached tag sort
        /// flag.
        /// </summary>
        private static readonly object _sortTagsByModifiedDateServerPropLock = new object();

        private static CacheItemPolicy ServerPropSortTagsByModifiedDateCIP()
        {
            return new CacheItemPolicy
            {
                AbsoluteExpiration = DateTimeOffset.UtcNow.AddSeconds(10.0)
            };
        }

        /// <summary>
        /// Reads the server flag that sorts tags by descending modified date, cached for ten
        /// seconds like the other flags.
        /// </summary>
        private bool GetSortTagsByModifiedDateProperty()
        {
            bool ret = false;

            string sortTagsByModifiedDateCacheKey = $"Server.QueueOptionsDialog.SortTagsByDescendingModifiedDate";

            bool? SortTagsByModifiedDateCached = MemoryCache.Default.Get(sortTagsByModifiedDateCacheKey) as bool?;
            if (!SortTagsByModifiedDateCached.HasValue)
            {
                lock (_sortTagsByModifiedDateServerPropLock)
                {
                    SortTagsByModifiedDateCached = MemoryCache.Default.Get(sortTagsByModifiedDateCacheKey) as bool?;
                    if (!SortTagsByModifiedDateCached.HasValue)
                    {
                        PropertyDTO sortTagsByModifiedDateProp = null;
                        With<ICoreService>(x => sortTagsByModifiedDateProp = x.GetServerPropertyByName("Server.QueueOptionsDialog", "SortTagsByDescendingModifiedDate"));
                        if (sortTagsByModifiedDateProp != null)
                        {
                            bool.TryParse(sortTagsByModifiedDateProp.Value, out ret);

                            //Put into cache to avoid requerying with every client request
                            MemoryCache.Default.Set(sortTagsByModifiedDateCacheKey, ret, ServerPropSortTagsByModifiedDateCIP());
                        }
                    }
                    else ret = SortTagsByModifiedDateCached.Value;
                }
            }
            else ret = SortTagsByModifiedDateCached.Value;

            return ret;
        }

        /// <summary>
        /// Tag picker source: returns one page of tags containing the query, with each tag serving
        /// as both Id and Text.
        /// </summary>
        [HttpPost]
        public ActionResult Tags(Guid repositoryId, string query, int page, int numberPerPage)
        {
            try
            {
                var cacheKey = $"{"tagSearchResults"}-Repo:{repositoryId}";
                var allTags = MemoryCache.Default.Get(cacheKey) as List<string>;
                if (allTags == null)
                {
                    lock (_tagSearchResultsCacheLock)
                    {
                        allTags = MemoryCache.Default.Get(cacheKey) as List<string>;
                        if (allTags == null)
                        {
                            // The flag is read before fetching and passed to the service, so the
                            // service does the sorting and the cached list is already in display
                            // order.
                            bool SortTagsByModifiedDateProperty = GetSortTagsByModifiedDateProperty();
                            With<IRepositoryService>(x => allTags = x.GetTagsForRepository(repositoryId, SortTagsByModifiedDateProperty, null).ToList());
                            MemoryCache.Default.Set(cacheKey, allTags, _tagSearchResultsCIP);
                        }
                    }
                }
                // Contains is ordinal and case-sensitive here, unlike the case-insensitive branch
                // and commit searches.
                var matchingTags = allTags.Where(x => x.Contains(query)).ToList();
                int matchingCount = matchingTags.Count;
                // Same 1-based paging as Branches: page 2 with 10 per page skips 10 tags.
                int start = (page - 1) * numberPerPage;
                var jobj = new { items = matchingTags.Skip(start).Take(numberPerPage).Select(t => new { Id = t, Text = t }), total = matchingCount };
                return Json(jobj);
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex, true, true, true));
            }
        }


        /// <summary>
        /// Five-second sliding cache for commit lists, kept separately for each repository and
        /// leading character.
        /// </summary>
        private readonly CacheItemPolicy _commitSearchResultsCIP = new CacheItemPolicy
        {
            SlidingExpiration = TimeSpan.FromSeconds(5.0)
        };
        /// <summary>
        /// Shared by all requests so that only one thread at a time loads a commit list into the
        /// cache.
        /// </summary>
        private static readonly object _commitSearchResultsCacheLock = new object();

        /// <summary>
        /// Commit picker source: matches the query against revision prefixes and comment text, and
        /// returns highlighted snippets with the full comment as a tooltip.
        /// </summary>
        [HttpPost]
        public ActionResult Revisions(Guid repositoryId, string query, int page, int numberPerPage)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(query))
                {
                    // A blank query has no first character to build the cache key from, so it is
                    // refused before any lookup.
                    throw new ValidationException("query is empty or white-space").AsFault();
                }

                var trimmedQuery = query.Trim();
                // Only the first character of the trimmed query goes to the service and into the
                // cache key; for example, " ab12" becomes "ab12", then "a", and further typing
                // that keeps the same first letter reuses that cached list.
                var querystart = trimmedQuery.Substring(0, 1);

                var cacheKey = $"{"commitSearchResults"}-Repo:{repositoryId}-Querystart:{querystart}";
                var allCommits = MemoryCache.Default.Get(cacheKey) as List<ChangesetQueryInfoDTO>;
                if (allCommits == null)
                {
                    lock (_commitSearchResultsCacheLock)
                    {
                        allCommits = MemoryCache.Default.Get(cacheKey) as List<ChangesetQueryInfoDTO>;
                        if (allCommits == null)
                        {
                            With<IRepositoryService>(x => allCommits = x.GetCommitsForRepository(repositoryId, querystart).ToList());
                            MemoryCache.Default.Set(cacheKey, allCommits, _commitSearchResultsCIP);
                        }
                    }
                }

                // A commit matches when its revision starts with the query or its comment contains
                // it, both ignoring case.
                var matchingCommits = allCommits.Where(x => x.Revision.StartsWith(query, StringComparison.OrdinalIgnoreCase) || x.Comment.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
                int matchingCount = matchingCommits.Count;
                int start = (page - 1) * numberPerPage;
                var jobj = new
                {
                    items = matchingCommits.Skip(start).Take(numberPerPage).Select(c => new
                    {
                        Id = c.Revision,
                        Text = c.Comment.RemoveHtmlXss().TruncateToText(trimmedQuery, 40)?.Replace(query, "<mark>" + HttpUtility.HtmlEncode(trimmedQuery) + "</mark>", StringComparison.OrdinalIgnoreCase),
                        tooltip = c.Comment.RemoveHtmlXss()
                    }),
                    total = matchingCount
                };
                return Json(jobj);
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex, true, true, true));
            }
        }

        /// <summary>
        /// Looks up the display name for a branch path, for example to show a saved branch value in
        /// readable form.
        /// </summary>
        [HttpPost]
        public ActionResult BranchDisplayName(Guid repositoryId, string branchPath)
        {
            try
            {
                // Defaults to the path itself, which is returned unchanged if the service call
                // does not assign a name.
                var branchDisplayName = branchPath;
                With<IRepositoryService>(x => branchDisplayName = x.GetRepositoryBranchDisplayName(repositoryId, branchPath));

                return Json(branchDisplayName);
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex, true, true, true));
            }
        }

        [HttpPost]
        public ActionResult GetQuerySuggestions(Guid? repositoryId, Guid? configurationId, Guid? projectId, string current)
        {
            try
            {
                IEnumerable<Suggestion> suggestions = new Suggestion[0];
                // All three ids may be null; the service receives them with the text typed so far
                // and decides which suggestions apply.
                With<IRepositoryService>(x => suggestions = x.GetQuerySuggestions(repositoryId, configurationId, projectId, current));
                return Json(suggestions.ToArray());
            }
            catch (Exception)
            {
                //Do not use HandleAjaxException here. We want to do this work silently in the background. 
                //Queueing builds should not show error messages if suggestions fail. This is not mission critical.
                //We still want it to fail gracefully, just better to do so silently.
                return Json(new Suggestion[0]); 
            }
        }
    }
}
