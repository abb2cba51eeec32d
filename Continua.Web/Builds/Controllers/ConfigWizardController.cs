/*
 * Drives the multi-step configuration wizard for the current project. Page actions load a
 * configuration by name, check a permission, fill ViewBag with lookup data and render a
 * ConfigurationWizardModel. AJAX POST actions save or delete sub-items such as triggers, build
 * event handlers, variables, conditions, reports, repositories and cleanup policies, and answer
 * with JSON. Every service call goes through With<T> with a lambda that writes its result into a
 * captured local. On failure, page actions call HandleException and still render the view with the
 * defaults set before the try, while AJAX actions return the result of HandleAjaxException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using Continua.API.PlugIns;
using Continua.Common;
using Continua.Common.Enums;
using Continua.Common.Expressions;
using Continua.Common.Expressions.DataTransferObjects;
using Continua.Common.Services.Contracts;
using Continua.Common.Services.DataTransferObjects;
using Continua.Common.Services.Faults;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Enums;
using Continua.Modules.Builds.Common.Services;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Enums;
using Continua.Shared.Constants;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Stepping.Common;
using Continua.Variables.Common;
using Continua.Variables.Common.DataTransferObjects;
using Continua.Web.Builds.Models;
using Continua.Web.Builds.Utils;
using Continua.Web.Models;
using Continua.Web.PlugIn;
using Continua.Web.Utils;
using Newtonsoft.Json;
using Continua.Shared.Utils;
using System.Text;
using System.IO;

namespace Continua.Web.Builds.Controllers
{
    /// <summary>
    /// Most actions take the configuration name in the "id" route value and resolve it against
    /// CurrentProjectId through GetConfigByName. Several POST actions ignore their bound id
    /// parameter and read "id" straight from RouteData, so a value posted in the form body cannot
    /// redirect the save to another configuration.
    /// </summary>
    public class ConfigWizardController : WizardController
    {
        /// <summary>
        /// Resolves a configuration by name within CurrentProjectId. The optional flags are passed
        /// straight through to the service, so callers get the lighter form unless they ask
        /// otherwise: Events asks for build event handlers and Variables asks for overridden
        /// variables to be marked. The empty DTO created first is what is returned if the lambda
        /// never assigns.
        /// </summary>
        private ConfigurationDTO GetConfigByName(string name, bool includeStages = false, bool includeBuildEventHandlers = false, bool markOverriddenVariables = false)
        {
            ConfigurationDTO config = new ConfigurationDTO();
            With<IConfigurationService>(x => { config = x.GetConfigurationByName(CurrentProjectId, name, includeStages, includeBuildEventHandlers, markOverriddenVariables); });
            return config;
        }

        /// <summary>
        /// Starts at false, so the answer stays false unless the core service call sets it; the
        /// Stages page uses this to set a ViewBag flag.
        /// </summary>
        private bool RemoteLicensesInstalled()
        {
            bool hasRemoteLicensesInstalled = false;

            With<ICoreService>(x => { hasRemoteLicensesInstalled = x.RemoteLicensesInstalled(); });

            return hasRemoteLicensesInstalled;
        }

        [HttpGet, ActionName("start"), Breadcrumb("Configuration Wizard")]
        public ActionResult Start(string id /* (configuration name) */)
        {
            ConfigurationWizardModel model = new ConfigurationWizardModel();

            try
            {
                // Placeholder used as-is for a new configuration. In the edit branch it is
                // replaced wholesale, including its Project reference.
                ConfigurationDTO config = new ConfigurationDTO("New Configuration", string.Empty);
                var project = GetProjectDTO();
                config.Project = new SecurableEntityDTO(project.Id, project.Name, project.Slug);

                //if no configuration is specified then we are creating a new configuration
                if (string.IsNullOrEmpty(id))
                {
                    // Creating needs ConfigurationsCreate on the project, because no configuration
                    // exists yet to check against. Editing needs ConfigurationsEdit on the loaded
                    // configuration.
                    RequirePermission(project, PermissionConstants.ConfigurationsCreate);
                    // The unsaved configuration has no permissions of its own, so it takes the
                    // project's permissions for the view to test against.
                    config.Permissions = project.Permissions;
                    config.EnableQueueBuildButton = true;
                    config.EnableQuickStartBuildButton = true;
                    config.EnableRequeueBuildButton = true;
                    config.DefaultForceRepositoryCheck = true;
                    config.DailyBuildNumberResetNumber = -1;
                    config.DefaultAccumulateChanges = true;
                }
                else
                {
                    // Replaces the placeholder, so the create-only defaults above do not apply
                    // when editing.
                    config = GetConfigByName(id);
                    RequirePermission(config, PermissionConstants.ConfigurationsEdit);
                }

                // Runs for both branches and overwrites whatever the loaded DTO carried in these
                // four project fields.
                config.ProjectVersion = project.Version;
                config.ProjectVersionFormat = project.VersionFormat;
                config.ProjectDecrementBuildNumberOnDiscard = project.DecrementBuildNumberOnDiscard;
                config.ProjectDailyBuildNumberResetNumber = project.DailyBuildNumberResetNumber;

                //initialize fields
                if (string.IsNullOrEmpty(id))
                {
                    // Only for a new configuration. When the project has no version format, the
                    // configuration is seeded with one that ends in the $Build.BuildNumber$
                    // expression. When the project has no version, or a negative one, the
                    // configuration's version starts at 0.
                    if (config.ProjectVersionFormat == null)
                    {
                        config.VersionFormat = "1.0.0.$Build.BuildNumber$";
                    }

                    if (config.ProjectVersion == null || config.ProjectVersion < 0)
                    {
                        config.Version = 0;
                    }
                }

                model.Configuration = config;
            }
            catch (Exception e)
            {
                // The view is still rendered. model.Configuration is then null if the failure came
                // before the assignment above.
                HandleException(e);
            }

            return View(model);
        }


        [HttpPost, ActionName("start")]
        public ActionResult Start(string slug, Guid id, ConfigurationDetailsDTO configuration)
        {
            try
            {
                var project = CurrentProject();
                // Attaches the current project and its permissions to the posted details before
                // they are sent to the service; the client does not supply them.
                configuration.Project = new SecurableEntityDTO(project.Id, project.Name, project.Slug, project.Permissions);
                configuration.Id = id;
                string configurationName = string.Empty;

                With<IConfigurationService>(x =>
                {
                    configurationName = configuration.Id == Guid.Empty ?
                        x.AddConfigurationDetails(configuration) :
                        x.SaveConfigurationDetails(configuration);
                });

                // The client follows RedirectURL itself, because the reply to this AJAX post is
                // JSON, not an HTTP redirect.
                return Json(new
                {
                    Success = true,
                    RedirectURL = Url.Action("repositories", new { id = configurationName }),
                    BreadcrumbURL = Url.Action("view", "configurations", new { id = configurationName })
                });
            }
            catch (Exception e)
            {
                return Json(this.HandleAjaxException(e));
            }
        }

        [HttpPost]
        public ActionResult Enable(string slug, Guid id)
        {
            try
            {
                // Enables the configuration whose Guid is given and replies with plain true on
                // success.
                With<IConfigurationService>(x => { x.EnableConfiguration(id); });

                return Json(true);
            }
            catch (Exception e)
            {
                return Json(this.HandleAjaxException(e));
            }
        }

        [Breadcrumb("Repositories", "Start")]
        public ActionResult Repositories(string id)
        {
            ConfigurationWizardModel wizardModel = new ConfigurationWizardModel();
            ViewBag.Repositories = new List<RepositoryModel>();
            ViewBag.IssueTrackers = new List<string>();
            ViewBag.Project = null;
            ViewBag.Configurations = new List<ConfigurationDTO>();
            ViewBag.PlugIns = new PlugInDescription[0];

            // This lookup sits outside the try below, so HandleException does not see its
            // failures.
            With<ICoreService>(x =>
            {
                int pollingFrequency;
                // A missing property falls back to "60", and text that cannot be parsed also falls
                // back to 60 seconds. For example, a stored value of "300" becomes a five-minute
                // TimeSpan and is shown as its humanized summary.
                if (!int.TryParse(x.GetServerPropertyByName("Server.Repository.PollingFrequencyInSeconds", "Default")?.Value ?? "60", out pollingFrequency))
                {
                    pollingFrequency = 60;
                }
                // Zero is treated as a special case and shown as the never/manual text rather than
                // as a zero-length interval.
                ViewBag.DefaultPollingFrequency = pollingFrequency == 0
                    ? "Never - manual or by external call"
                    : TimeSpan.FromSeconds(pollingFrequency).ToHumanizedSummary(TimeFormat.Semantic);
            });

            try
            {
                // Only the configuration itself is shown in the configuration list for this step.
                ConfigurationDTO configuration = GetConfigByName(id);

                RequirePermission(configuration, PermissionConstants.ConfigurationsEdit);

                wizardModel.Configuration = configuration;
                ViewBag.Configurations = new List<ConfigurationDTO> { configuration };

                var project = GetProjectDTO();

                ViewBag.ProjectDTO = project;

                With<IRepositoryService>(x =>
                {
                    var repositoryOptions = new RepositoryFetchOptions();
                    repositoryOptions.ConfigurationId = configuration.Id;
                    repositoryOptions.ProjectId = project.Id;
                    // Asks for repositories at configuration, project and global scope, so the
                    // step lists both the repositories owned by this configuration and the shared
                    // ones it may assign.
                    repositoryOptions.Type = RepositoryFetchOptions.FetchType.ConfigAndProjectAndGlobal;

                    var repos = x.GetRepositories(repositoryOptions, true);

                    // Computed once here and reused for every repository in the lambda below.
                    var permissions = GetRepositoryPermissions(project);

                    //convert to a list as some of the operations below on enumerables will modify their underlying sets!
                    ViewBag.Repositories = repos.Select((RepositoryDTO r) =>
                    {
                        // Scope decides which permission applies. A repository with no Project is
                        // global and uses the global edit right. One with a Project but no
                        // Configuration is project-level and uses the project right. One tied to a
                        // configuration is always editable here, because the user already passed
                        // ConfigurationsEdit above.
                        bool hasEditPerms = r.Project == null
                            ? permissions.HasGlobalEditPerms
                            : r.Configuration == null
                                ? permissions.HasProjectEditPerms
                                : true;

                        // Same scope rules as the edit flag, but for the right to check a
                        // repository for changes.
                        bool hasCheckRepoPerms = r.Project == null
                            ? permissions.HasGlobalCheckRepositoryPerms
                            : r.Configuration == null
                                ? permissions.HasProjectCheckRepositoryPerms
                                : true;


                        // The configuration is passed so the generated model can show whether each
                        // repository is assigned to it.
                        return GenerateRepositoryModel(r, hasEditPerms, hasCheckRepoPerms, configuration /* for config context assignment */, project.Slug);
                    }).ToList();

                    ViewBag.PlugIns = x.GetPlugIns();
                });

                With<IIssueService>(x =>
                {
                    // Only the connector names are sent to the view.
                    ViewBag.IssueTrackers = x.GetIssueConnectors().Select(n => n.Name).ToList();
                });

                ViewBag.RepositoryPollUrl = GetRepositoryPollUrl();
            }
            catch (Exception e)
            {
                HandleException(e);
            }

            return View(wizardModel);
        }

        /// <summary>
        /// Works out the two rights, edit and check repositories, at global, project and
        /// configuration scope for the repositories step. The check right is implied by the edit
        /// right at the same scope. With a null project, both project flags stay false. The
        /// configuration-scope flags are fixed at true.
        /// </summary>
        private RepositoryEditingPermissions GetRepositoryPermissions(ProjectDTO project)
        {
            //get user permissions
            bool hasGlobalEditPerms = this.HasPermission(PermissionConstants.AdministrationManageCIServer);
            // For example, a user with BuildsCheckRepositories but without
            // AdministrationManageCIServer may check global repositories but not edit them.
            bool hasGlobalCheckRepositoryPerms = hasGlobalEditPerms || this.HasPermission(PermissionConstants.BuildsCheckRepositories);

            bool hasProjectEditPerms = false;
            bool hasProjectCheckRepositoryPerms = false;
            if (project != null)
            {
                hasProjectEditPerms = this.HasPermission(project, PermissionConstants.ProjectsEdit);
                hasProjectCheckRepositoryPerms = hasProjectEditPerms || this.HasPermission(project, PermissionConstants.BuildsCheckRepositories);
            }

            bool hasConfigEditPerms = true;
            bool hasConfigCheckRepositoryPerms = true;

            return new RepositoryEditingPermissions(hasGlobalEditPerms, hasProjectEditPerms, hasConfigEditPerms,
                hasGlobalCheckRepositoryPerms, hasProjectCheckRepositoryPerms, hasConfigCheckRepositoryPerms);
        }

        public ActionResult Labels(string id)
        {
            ConfigurationWizardModel wizardModel = new ConfigurationWizardModel();
            try
            {
                ConfigurationDTO configuration = GetConfigByName(id);
                wizardModel.Configuration = configuration;
            }
            catch (Exception e)
            {
                HandleException(e);
            }

            return View(wizardModel);
        }

        [Breadcrumb("Stages", "Start")]
        public ActionResult Stages(string id)
        {
            // Set before the try so the view has the flag even when loading fails.
            ViewBag.RemoteLicensesInstalled = false;
            ConfigurationWizardModel wizardModel = new ConfigurationWizardModel();

            try
            {
                ConfigurationDTO configuration = GetConfigByName(id);
                wizardModel.Configuration = configuration;
                // The model is assigned before the permission check, so it is already filled when
                // RequirePermission throws.
                RequirePermission(configuration, PermissionConstants.ConfigurationsEdit);

                ViewBag.RemoteLicensesInstalled = RemoteLicensesInstalled();
            }
            catch (Exception e)
            {
                HandleException(e);
            }

            return View(wizardModel);
        }

        [HttpPost]
        public ActionResult GetSupportedTaggingActionTypes(string slug, Guid Id)
        {
            try
            {
                var result = new { supportedTaggingActionTypes = Enumerable.Empty<string>(), CanTagExistingTagChanges = false };
                if (Id != Guid.Empty)
                {
                    List<TaggingActionType> taggingActionTypes = new List<TaggingActionType>();
                    bool canTagExistingTagChanges = false;
                    With<IConfigurationService>(x =>
                    {
                        taggingActionTypes = x.GetSupportedTaggingActionTypes(Id);
                        canTagExistingTagChanges = x.CanTagExistingTagChanges(Id);
                    });
                    // Reassigning result works because both anonymous objects have the same
                    // property names and types, with the enum values sent as their names.
                    result = new { supportedTaggingActionTypes = taggingActionTypes.Select(x => x.ToString()), CanTagExistingTagChanges = canTagExistingTagChanges };
                }
                return Json(result);
            }
            catch (Exception e)
            {
                return Json(this.HandleAjaxException(e));
            }
        }

        [HttpPost]
        public ActionResult BuildEventHandler(string slug, Guid id, Guid configId)
        {
            BuildEventHandlerDTO buildEventHandlerDTO = new BuildEventHandlerDTO();
            try
            {
                With<IConfigurationService>(x =>
                {
                    buildEventHandlerDTO = x.GetBuildEventHandlerByCloneId(id, configId);
                });
            }
            catch (Exception e)
            {
                return Json(this.HandleAjaxException(e));
            }

            return Json(buildEventHandlerDTO);
        }


        [HttpPost]
        public ActionResult SaveBuildEventHandler(string slug, string id, BuildEventHandlerDTO buildEventHandlerDTO)
        {
            try
            {
                // The bound id is replaced by the route's configuration name, which is then passed
                // to the service together with CurrentProjectId.
                id = (string)Request.RequestContext.RouteData.Values["id"];
                // Captured before the save because the returned DTO carries the stored Id. Sending
                // both lets the client find the row it posted and update it.
                var originalId = buildEventHandlerDTO.Id; // May have been changed by the client to an existing one for a clone

                With<IConfigurationService>(x =>
                {
                    buildEventHandlerDTO = x.SaveBuildEventHandler(CurrentProjectId, id, buildEventHandlerDTO);
                });

                // The reply has the same shape as each item built by BuildEventHandlerList, so the
                // client can treat saved and listed handlers alike.
                return Json(new
                {
                    Id = buildEventHandlerDTO.Id,
                    OriginalId = originalId,
                    Enabled = buildEventHandlerDTO.Enabled,
                    CloneId = buildEventHandlerDTO.CloneId,
                    RunOrder = buildEventHandlerDTO.RunOrder,
                    Name = buildEventHandlerDTO.Name,
                    PlugInName = buildEventHandlerDTO.PlugIn.Name,
                    Description = buildEventHandlerDTO.Description,
                    BuildEventDescription = buildEventHandlerDTO.BuildEventDescription,
                    BuildStatusDescription = buildEventHandlerDTO.BuildStatusDescription
                });
            }
            catch (Exception e)
            {
                return Json(this.HandleAjaxException(e));
            }
        }

        [HttpPost]
        public ActionResult DeleteBuildEventHandler(string slug, Guid id, Guid configId)
        {
            BuildEventHandlerDTO buildEventHandler = new BuildEventHandlerDTO();
            try
            {
                With<IConfigurationService>(x =>
                {
                    buildEventHandler = x.DeleteBuildEventHandler(id, configId);
                });
            }
            catch (Exception e)
            {
                return Json(this.HandleAjaxException(e));
            }
            return Json(buildEventHandler);
        }

        [Breadcrumb("Triggers", "Start")]
        public ActionResult Triggers(string slug, string id)
        {
            ViewBag.PlugIns = new PlugInDescription[0];
            ConfigurationWizardModel wizardModel = new ConfigurationWizardModel();

            try
            {
                var configuration = GetConfigByName(id);
                RequirePermission(configuration, PermissionConstants.ConfigurationsEdit);

                wizardModel.Configuration = configuration;

                // The null check lets a configuration with no trigger list through.
                if (configuration.Triggers != null)
                {
                    foreach (TriggerDTO trigger in configuration.Triggers)
                    {
                        // Descriptions may hold dates, so they are reformatted for the client's
                        // time zone before display, the same way SaveTrigger formats its reply.
                        trigger.Description = DatePickerUtils.FormatStringWithDate(TimeZoneOffsetInfo, trigger.Description);
                    }
                }

                var variables = new List<VariableDTO>();
                // Configuration variables are added first, then project variables, then
                // application variables, before the list is made distinct by name.
                variables.AddRange(configuration.Variables);

                With<IVariablesService>(x =>
                {
                    variables.AddRange(x.GetProjectVariables(CurrentProjectId));
                    variables.AddRange(x.GetApplicationVariables());
                });

                // One entry per name, then sorted by name in descending order, so for example
                // "Zeta" comes before "Alpha".
                variables = variables.DistinctBy(v => v.Name)
                    .OrderByDescending(v => v.Name)
                    .ToList();

                ViewBag.Variables = variables;

                With<ITriggerService>(x =>
                {
                    // Trigger plug-ins are fetched for this configuration's id.
                    ViewBag.PlugIns = x.GetPlugIns(configuration.Id);
                });

                With<IRepositoryService>(x =>
                {
                    // Gives the trigger editors the configuration's repositories that can take
                    // part in branch-aware triggering.
                    ViewBag.BranchAwareRepos = x.GetBranchAwareReposForConfig(configuration.Id);
                });

            }
            catch (Exception e)
            {
                HandleException(e);
            }

            return View(wizardModel);
        }

        [Breadcrumb("Events", "Start")]
        [ActionName("Events")]
        public ActionResult BuildEventHandlers(string id)
        {
            ViewBag.PlugIns = new PlugInDescription[0];
            ConfigurationWizardModel wizardModel = new ConfigurationWizardModel();

            try
            {
                var configuration = GetConfigByName(id, includeStages: false, includeBuildEventHandlers: true);
                RequirePermission(configuration, PermissionConstants.ConfigurationsEdit);

                wizardModel.Configuration = configuration;

                With<IBuildEventHandlerService>(x =>
                {
                    ViewBag.PlugIns = x.GetPlugIns(configuration.Id);
                });
            }
            catch (Exception e)
            {
                HandleException(e);
            }

            return View(wizardModel);
        }

        /// <summary>
        /// Get BuildEventHandlerList
        /// 
        /// This function was written explicitly for the initial loading of the Events tab of the Config Wizard.
        /// </summary>
        /// <param name="id">Configuration Id</param>
        /// <returns></returns>
        [HttpPost]
        public ActionResult BuildEventHandlerList(Guid id)
        {

            try
            {
                ConfigurationDTO configuration = null;

                With<IConfigurationService>(x =>
                {
                    configuration = x.GetConfigurationById(id, false, false, true);
                });

                RequirePermission(configuration, PermissionConstants.ConfigurationsEdit);

                // Each handler is flattened to the same fields SaveBuildEventHandler returns, with
                // the configuration id added. OriginalId equals Id here because nothing has been
                // edited yet. Total is the count of handlers.
                var bevts = new
                {
                    bevts = configuration.BuildEventHandlers.Select(x => new {
                        Id = x.Id,
                        OriginalId = x.Id,
                        Enabled = x.Enabled,
                        CloneId= x.CloneId == Guid.Empty ? x.Id : x.CloneId,
                        RunOrder = x.RunOrder,
                        Name = x.Name,
                        PlugInName = x.PlugIn.Name,
                        Description = x.Description,
                        BuildEventDescription = x.BuildEventDescription,
                        BuildStatusDescription = x.BuildStatusDescription,
                        ConfigId = configuration.Id
                    }).ToArray(),
                    Total = configuration.BuildEventHandlers.Count
                }; 

                return Json(bevts); 
            }
            catch (Exception e)
            {
                return Json(this.HandleAjaxException(e));
            }
        }


        [HttpPost]
        public ActionResult Trigger(string slug, Guid id)
        {
            try
            {
                TriggerDTO trigger = new TriggerDTO();

                With<IConfigurationService>(x =>
                {
                    trigger = x.GetTrigger(id);
                });

                return Json(trigger);
            }
            catch (Exception e)
            {
                return Json(this.HandleAjaxException(e));
            }
        }


        [HttpPost]
        public ActionResult SaveTrigger(string slug, string id, TriggerDTO triggerDTO)
        {
            try
            {
                // As in SaveBuildEventHandler, the configuration name comes from the route, not
                // from the bound parameter.
                id = (string)Request.RequestContext.RouteData.Values["id"];

                With<IConfigurationService>(x => { triggerDTO = x.SaveTrigger(CurrentProjectId, id, triggerDTO); });

                // Converted once so the last-ran and last-changed strings below can use the
                // client's local date and time.
                DateTime? lastExecutedClientTime = triggerDTO.LastExecuted.ToClientTime(TimeZoneOffsetInfo);
                DateTime? lastModifiedClientTime = triggerDTO.LastModified.ToClientTime(TimeZoneOffsetInfo);

                return Json(new
                {
                    Id = triggerDTO.Id,
                    PlugInName = triggerDTO.PlugIn.Name,
                    Name = triggerDTO.Name,
                    Description = DatePickerUtils.FormatStringWithDate(TimeZoneOffsetInfo, triggerDTO.Description),
                    Enabled = triggerDTO.Enabled,
                    LastExecuted = triggerDTO.LastExecuted.ToHumanizedSummary(TimeZoneOffsetInfo, true),
                    LastModified = triggerDTO.LastModified.ToHumanizedSummary(TimeZoneOffsetInfo, true),
                    TimeLastRan = lastExecutedClientTime.HasValue ? lastExecutedClientTime.Value.ToShortDateString() + " " + lastExecutedClientTime.Value.ToShortTimeString() : "Never",
                    TimeLastChanged = lastModifiedClientTime.HasValue ? lastModifiedClientTime.Value.ToShortDateString() + " " + lastModifiedClientTime.Value.ToShortTimeString() : "Never"
                });
            }
            catch (Exception e)
            {
                return Json(this.HandleAjaxException(e));
            }
        }


        [HttpPost]
        public ActionResult DeleteTrigger(string slug, Guid id)
        {
            try
            {
                TriggerDTO trigger = new TriggerDTO();

                With<IConfigurationService>(x => { trigger = x.DeleteTrigger(id); });

                return Json(trigger);
            }
            catch (Exception e)
            {
                return Json(this.HandleAjaxException(e));
            }
        }


        [HttpPost]
        public ActionResult GetTriggerPlugIn(string slug, string name, Guid? id, Guid? configId, bool ignoreProtection = false)
        {
            PlugInModel model = new PlugInModel(TimeZoneOffsetInfo);

            try
            {
                With<ITriggerService>(x =>
                {
                    model.PlugInDescription = x.GetPlugInByName(configId.Value, name);
                });

                //If we are just viewing a plugin, then get the existing plug-in.
                if (id.HasValue)
                {
                    With<IConfigurationService>(x =>
                    {
                        model.PlugIn = x.GetTrigger(id.Value).PlugIn;
                    });
                }
            }
            catch (Exception e)
            {
                HandleException(e);
            }
            // The renderer is built after the try, so a form view is returned even when loading
            // failed. It then gets whatever model fields were set before the error.
            IList<PermissionDTO> permissions = GetPermissions();
            PlugInPropertyRenderer renderer = new PlugInPropertyRenderer(this.TimeZoneOffsetInfo, model.PlugInDescription, model.PlugIn, permissions);
            renderer.Style = RenderStyle.Table;
            renderer.RenderTabsView = true; // Triggers are always displayed with tabbed view
            renderer.IgnoreProtection = ignoreProtection; // newly imported configs must not ignore it, or might delete existing password
            return View(renderer);
        }

        [HttpPost]
        public ActionResult GetBuildEventHandlerPlugIn(string slug, string name, Guid? id, Guid? configId, bool ignoreProtection = false)
        {
            PlugInModel model = new PlugInModel(TimeZoneOffsetInfo);

            try
            {
                // configId is required for both lookups, so a missing value is turned into an
                // ArgumentNullException, which goes to HandleException.
                if (!configId.HasValue)
                {
                    throw new ArgumentNullException("configId");
                }

                With<IBuildEventHandlerService>(x =>
                {
                    model.PlugInDescription = x.GetPlugInByName(configId.Value, name);
                });

                //If we are just viewing a plugin, then get the existing plug-in.
                if (id.HasValue)
                {
                    With<IConfigurationService>(x =>
                    {
                        model.PlugIn = x.GetBuildEventHandlerByCloneId(id.Value, configId.Value).PlugIn;
                    });
                }
            }
            catch (Exception e)
            {
                HandleException(e);
            }
            IList<PermissionDTO> permissions = GetPermissions();
            PlugInPropertyRenderer renderer = new PlugInPropertyRenderer(this.TimeZoneOffsetInfo, model.PlugInDescription, model.PlugIn, permissions);
            renderer.Style = RenderStyle.Table;
            renderer.RenderTabsView = true; // Build Event Handlers are always displayed with tabbed view
            renderer.IgnoreProtection = ignoreProtection; // newly imported configs must not ignore it, or might delete existing password
            return View(renderer);
        }

        //Get Variables Method
        public ActionResult Variable(Guid id, Guid configId)
        {
            try
            {
                VariableModel variableModel = new VariableModel(TimeZoneOffsetInfo);
                ConfigurationDTO configuration = new ConfigurationDTO();
                With<IConfigurationService>(x =>
                {
                    configuration = x.GetConfigurationById(configId);
                    var variable = configuration.Variables.Where(v => v != null).FirstOrDefault(y => y.Id == id);
                    variableModel = ConvertVariableDTOToModel(variable, configuration.Id, false,
                        configuration.Variables.Where(v => v != null).Select(v => v.DisplayOrder).DefaultIfEmpty(0).Max(),
                        variable.Required, variable.ReadOnly, variable.ReadOnlyOnPromotion
                        );
                });

                return Json(variableModel);
            }
            catch (Exception e)
            {
                return Json(this.HandleAjaxException(e));
            }
        }

        [Breadcrumb("Variables", "Start")]
        public ActionResult Variables(string slug, string id)
        {
            ConfigurationWizardModel wizardModel = new ConfigurationWizardModel();
            List<VariablesModel> allVariables = new List<VariablesModel>();
            int maxDisplayOrder = 0;
            try
            {
                ConfigurationDTO configuration = GetConfigByName(id, markOverriddenVariables: true);
                RequirePermission(configuration, PermissionConstants.ConfigurationsEdit);
                wizardModel.Configuration = configuration;

                // The configuration's variable namespace is passed to the project and variables
                // services along with the group name "Configuration".
                var currentNamespace = new NamedEntityDTO(configuration.VariableNamespaceId, "Configuration");
                var project = new ProjectDTO();
                var applicationVariables = new List<VariableDTO>();
                var environmentVariables = new List<VariableDTO>();

                With<IProjectService>(x =>
                {
                    project = x.GetProjectBySlug(slug, true, currentNamespace);
                });

                With<IVariablesService>(x =>
                {
                    applicationVariables = x.GetApplicationVariables(currentNamespace).ToList();
                    environmentVariables = x.GetEnvironmentVariables(currentNamespace).ToList();
                });

                var naturalComparer = new NaturalComparer();

                // Configuration variables are sorted by DisplayOrder, with ties broken by name
                // through NaturalComparer. The other three groups are sorted by name only.
                var configVars = configuration.Variables.Where(v => v != null).OrderBy(x => x.DisplayOrder).ThenBy(x => x.Name, naturalComparer).Select(v => v);

                // ViewBag.MaxDisplayOrder is 0 when there are no configuration variables,
                // otherwise the largest DisplayOrder among them.
                maxDisplayOrder= configVars.Count() < 1 ? 0 : configVars.Max(v => v.DisplayOrder);

                allVariables.Add(
                    new VariablesModel(
                        @namespace: "Configuration", 
                        readOnly: false,
                        variables: ConvertVariableDTOsToModels(configVars, configuration.Id) 
                    )
                );

                allVariables.Add(
                    new VariablesModel(
                        @namespace:  "Project", 
                        readOnly: true,
                        variables: ConvertVariableDTOsToModels(
                                project.Variables.OrderBy(x => x.Name, naturalComparer).ToList()
                        )
                    ) 
                );

                allVariables.Add(
                    new VariablesModel(
                        @namespace: "Application",
                        readOnly: true,
                        variables: ConvertVariableDTOsToModels(
                            applicationVariables.OrderBy(x => x.Name, naturalComparer).ToList()
                        )
                    ) 
                );

                allVariables.Add(
                    new VariablesModel(
                        @namespace:  "Environment", 
                        readOnly: true,
                        variables: ConvertVariableDTOsToModels(
                            environmentVariables.OrderBy(x => x.Name, naturalComparer).ToList()
                        )
                    ) 
                );
            }
            catch (Exception e)
            {
                HandleException(e);
            }

            // Set after the catch, so after a failure the view gets the groups built before the
            // error, possibly none.
            ViewBag.Variables = allVariables;
            ViewBag.MaxDisplayOrder = maxDisplayOrder;

            return View(wizardModel);
        }


        private void ValidateVariableValidationExpressions(ConfigurationVariableDTO configVar)
        {
            if (configVar?.ValidationExpressions == null)
            {
                return;
            }

            foreach (VariablePromptValidationExpressionDTO expressionDTO in configVar.ValidationExpressions)
            {
                if (string.IsNullOrWhiteSpace(expressionDTO.Expression))
                {
                    throw new ValidationException("The custom prompt validation regular expression is required.").AsFault();
                }

                if (!expressionDTO.Expression.IsValidRegex())
                {
                    throw new ValidationException("The custom prompt validation regular expression is not a valid regular expression.").AsFault();
                }
            }
        }


        [HttpPost]
        public ActionResult CreateVariable(Guid id, ConfigurationVariableDTO configVar)
        {
            int maxDisplayOrder;

            try
            {
                ValidateVariableValidationExpressions(configVar);
                UpdateValuesForMultipleOptionPrompts(configVar);

                maxDisplayOrder = 0;

                With<IConfigurationService>(x =>
                {
                    var config = x.GetConfigurationById(id);
                    var configVars = config.Variables.Select(v => v).Where(v => v != null);

                    if (configVars.Any())
                    {
                        // The maximum display order is read before the add. It is raised
                        // afterwards if the new variable's order is higher; for example, with
                        // existing orders 1, 2 and 3 and a new variable at 4, the client gets 4.
                        maxDisplayOrder = configVars.Max(v => v.DisplayOrder);
                    }

                    configVar = x.AddConfigurationVariable(configVar, config.Id, config.Name);

                    if (configVar.DisplayOrder > maxDisplayOrder)
                    {
                        maxDisplayOrder = configVar.DisplayOrder;
                    }
                });

                // The masking flag is true here, whereas UpdateVariable and Variable pass false.
                return Json(ConvertVariableDTOToModel(configVar, id, true, maxDisplayOrder, configVar.Required, configVar.ReadOnly, configVar.ReadOnlyOnPromotion));
            }
            catch (Exception e)
            {
                return Json(this.HandleAjaxException(e));
            }
        }


        private static void UpdateValuesForMultipleOptionPrompts(ConfigurationVariableDTO configVar)
        {
            if (!(configVar.PromptType.In(Continua.API.PlugIns.PlugInPropertyType.MultipleSelection, Continua.API.PlugIns.PlugInPropertyType.RadioButtons)))
            {
                configVar.OptionListLabels = null;
                configVar.OptionListValues = null;
                return;
            }

            if (configVar.OptionListLabels != null && configVar.OptionListLabels.Length == 1 && !string.IsNullOrEmpty(configVar.OptionListLabels[0]))
            {
                // Splits on "\n", drops empty entries and trims each part. For example,
                // "Debug\r\nRelease\n" becomes ["Debug", "Release"], because trimming removes the
                // carriage returns.
                List<string> labels = configVar.OptionListLabels[0].Split(new string[] { "\n" }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim()).ToList();

                // Labels are numeric-checked only when no separate values were posted and the
                // element is a number, since only then do the labels become the underlying values.
                // For example, "1.5\nabc" fails and names "abc". decimal.TryParse uses the current
                // culture's number format.
                if (configVar.OptionListValues == null && configVar.ElementType == ElementType.Number)
                {
                    // Validate that all support values are numbers even if they don't have values defined.
                    //number types, if values defined, then we will not validate
                    List<string> invalidValues = new List<string>();
                    foreach (var label in labels)
                    {
                        decimal val;
                        if (!decimal.TryParse(label, out val))
                        {
                            invalidValues.Add(label);
                        }
                    }

                    if (invalidValues.Count > 0)
                    {
                        throw new ValidationException("The following prompt options are not valid numbers: " +  invalidValues.ToCommaDelimitedList(IEnumerableExtensions.Quotes.Double, true)).AsFault();
                    }
                }

                //One empty selection is added to the front of the list if in any radio, multi- select or combo-box
                //type and selection is not required.
                if (configVar.PromptType == Continua.API.PlugIns.PlugInPropertyType.RadioButtons  && !configVar.Required  )
                {
                    // For example, optional radio-button labels ["Debug", "Release"] become ["",
                    // "Debug", "Release"], giving an empty first choice.
                    labels.Insert(0, string.Empty);
                }
                
                configVar.OptionListLabels = labels.ToArray();
            }

            if (configVar.OptionListValues != null && configVar.OptionListValues.Length == 1 && !string.IsNullOrEmpty(configVar.OptionListValues[0]))
            {
                // Same split and trim as for labels. Number elements check every value, whatever
                // the labels hold.
                List<string> values = configVar.OptionListValues[0].Split(new string[] { "\n" }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim()).ToList();

                if (configVar.ElementType == ElementType.Number)
                {
                    var invalidValues = new List<string>();
                    foreach (string val in values)
                    {
                        decimal actualVal;
                        if (!decimal.TryParse(val, out actualVal))
                        {
                            invalidValues.Add(val);
                        }
                    }

                    if (invalidValues.Count > 0)
                    {
                        throw new ValidationException("The following prompt option values are not valid numbers: " + invalidValues.ToCommaDelimitedList(IEnumerableExtensions.Quotes.Double, true)).AsFault();
                    }
                }

                //One empty selection is added to the front of the list if in any radio, multi- select or combo-box
                //type and selection is not required.
                if (configVar.PromptType == Continua.API.PlugIns.PlugInPropertyType.RadioButtons  && !configVar.Required )
                {
                    // Inserted under the same condition as the blank label, so labels and values
                    // stay the same length when both were posted.
                    values.Insert(0, string.Empty);
                }
                
                configVar.OptionListValues = values.ToArray();
            }

            // Hidden values are allowed, but at least a value must be used somewhere as the underlying value
            if (configVar.OptionListValues != null && configVar.Required)
            {
                // Only a required variable is checked, so the blank entry added for optional radio
                // buttons never triggers this error.
                if (configVar.OptionListValues.All(x => string.IsNullOrWhiteSpace(x)))
                {
                    throw new ValidationException("The variable is required, but all option values are empty. Enter at least one option value or hide the Values box.").AsFault();
                }
            }

            //multiple select needs to format the values correctly
            if (configVar.PromptType == Continua.API.PlugIns.PlugInPropertyType.MultipleSelection && !string.IsNullOrEmpty(configVar.Value))
            {
                // A multiple-selection default is typed one choice per line and stored as
                // comma-separated, double-quoted items with inner quotes doubled. For example, the
                // lines a and b"c become "a","b""c".
                var values = configVar.Value.Split(new string[] { "\n" }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim()).ToArray();
                configVar.Value = string.Join(",", values.Select(x => string.Format(@"""{0}""", x.Replace(@"""", @""""""))));
            }
        }


        [HttpPost]
        public ActionResult DeleteVariable(Guid id, Guid configId)
        {
            try
            {
                With<IConfigurationService>(x => { x.DeleteConfigurationVariable(id, configId); });

                return Json(true);
            }
            catch (Exception e)
            {
                return Json(this.HandleAjaxException(e));
            }
        }


        [HttpPost]
        public ActionResult UpdateVariable(Guid id, ConfigurationVariableDTO configVar)
        {
            int maxDisplayOrder;
            ConfigurationVariableDTO retConfigVar;
            try
            {
                ValidateVariableValidationExpressions(configVar);

                // Here the route "id" is parsed as a configuration Guid, not a name. A value that
                // is not a Guid makes the Guid constructor throw, and the catch turns that into an
                // AJAX error.
                id = new Guid((string)Request.RequestContext.RouteData.Values["id"]);

                retConfigVar = null;

                UpdateValuesForMultipleOptionPrompts(configVar);

                maxDisplayOrder = 0;

                With<IConfigurationService>(x =>
                {
                    var config = x.GetConfigurationById(id);
                    var configVars = config.Variables.Select(v => v).Where(v => v != null);

                    if (configVars.Any())
                    {
                        maxDisplayOrder = configVars.Max(v => v.DisplayOrder);
                    }

                    // The maximum is taken before the update and raised if the updated variable
                    // now has a higher order, as in CreateVariable.
                    retConfigVar = x.UpdateConfigurationVariable(configVar, config.Id, config.Name);

                    if (retConfigVar.DisplayOrder > maxDisplayOrder)
                    {
                        maxDisplayOrder = retConfigVar.DisplayOrder;
                    }
                });

                // The returned model uses the Required and ReadOnly flags posted by the client,
                // not those on the DTO the service returned.
                return Json(ConvertVariableDTOToModel(retConfigVar, id, false, maxDisplayOrder, configVar.Required, configVar.ReadOnly, configVar.ReadOnlyOnPromotion));
            }
            catch (Exception e)
            {
                return Json(this.HandleAjaxException(e));
            }
        }

        private IEnumerable<VariableModel> ConvertVariableDTOsToModels(IEnumerable<VariableDTO> variables, Guid? configurationId = null)
        {
            var models = new List<VariableModel>();

            if (variables != null)
            {
                foreach (var variable in variables)
                {
                    int? maxDisplayOrder = variable is ConfigurationVariableDTO ? (int?)(variable as ConfigurationVariableDTO).DisplayOrder : null;
                    var configVar = variable as ConfigurationVariableDTO;

                    bool maskSensitiveValues = configVar?.MaskValue ?? false;
                    bool required = configVar?.Required ?? false;
                    bool readOnlyOnPromotion = configVar?.ReadOnlyOnPromotion ?? false;
                    bool readOnly = configVar?.ReadOnly ?? false;

                    models.Add(ConvertVariableDTOToModel(variable, configurationId, maskSensitiveValues, maxDisplayOrder, required,  readOnly, readOnlyOnPromotion));
                }
            }

            return models;
        }

        private VariableModel ConvertVariableDTOToModel(VariableDTO variableDTO, Guid? configurationId, bool maskSensitiveValues, int? maxDisplayOrder, bool required,
            bool readOnly, bool readOnlyOnPromotion)
        {
            var model = new VariableModel(TimeZoneOffsetInfo, variableDTO);

            if (configurationId != null)
            {
                model.GetUrl = Url.Action("Variable", new { id = variableDTO.Id, configId = configurationId });
                model.DeleteUrl = Url.Action("deleteVariable", new { id = variableDTO.Id, configId = configurationId });
            }

            //Handle Prompting
            if (variableDTO is ConfigurationVariableDTO)
            {
                var configVar = variableDTO as ConfigurationVariableDTO;

                var promptType = configVar.PromptType.ToString();
                model.PromptType = promptType;
                model.OptionListLabels = configVar.OptionListLabels;

                // Values identical to the labels, in count and in order, are sent as null, so the
                // client shows a separate values list only when they differ. For example, labels
                // ["a", "b"] with values ["a", "b"] give null, while values ["1", "2"] are kept.
                if (configVar.OptionListValues == null ||
                    (
                        configVar.OptionListLabels != null
                        && configVar.OptionListLabels.Length == configVar.OptionListValues.Length
                        && configVar.OptionListLabels.SequenceEqual(configVar.OptionListValues)
                    )
                )
                {
                    model.OptionListValues = null;
                }
                else
                {
                    model.OptionListValues = configVar.OptionListValues;
                }

                // The display order is shown only for prompting, non-boolean variables with an
                // order of 1 or more. Anything else gets an empty string.
                model.DisplayOrder = string.IsNullOrEmpty(promptType) || configVar.ElementType == ElementType.Boolean || configVar.DisplayOrder < 1 ? string.Empty : configVar.DisplayOrder.ToString();
                model.HasPrompt = true;
                model.MaxDisplayOrder = maxDisplayOrder;
                model.Required = required;
                model.ReadOnlyOnPromotion = readOnlyOnPromotion;
                model.ReadOnly = readOnly;
                model.ExpandExpressionsInOptions = configVar.ExpandExpressionsInOptions;
                model.ValidationExpressions = new List<VariablePromptValidationExpressionDTO>(configVar.ValidationExpressions);
            }

            if (maskSensitiveValues && model.MaskValue)
            {
                model.Value = "**********";
            }

            return model;
        }

        [Breadcrumb("Dependencies", "Start")]
        public ActionResult Dependencies(string id)
        {
            ConfigurationWizardModel wizardModel = new ConfigurationWizardModel();
            try
            {
                ConfigurationDTO configuration = GetConfigByName(id);
                wizardModel.Configuration = configuration;
            }
            catch (Exception e)
            {
                HandleException(e);
            }

            return View(wizardModel);
        }

        [Breadcrumb("Security", "Start")]
        public ActionResult Security(string id)
        {
            ConfigurationWizardModel wizardModel = new ConfigurationWizardModel();
            IEnumerable<AccessControlListEntryDTO> entries = new AccessControlListEntryDTO[0];
            IEnumerable<EntityDTO> roles = new EntityDTO[0];
            IEnumerable<EntityDTO> entities = new EntityDTO[0];
            IEnumerable<PermissionDTO> permissionSets = new PermissionDTO[0];
            string permissionSetsJson = null;
            // Left as a new random Guid if loading fails before configId is reassigned from the
            // configuration.
            Guid configId = Guid.NewGuid();

            try
            {
                ConfigurationDTO configuration = GetConfigByName(id);
                RequirePermission(configuration, PermissionConstants.ConfigurationsAdministrator);

                wizardModel.Configuration = configuration;
                configId = configuration.Id;

                With<IMembershipService>(x =>
                {
                    entries = x.GetAclEntriesForSecurable(configuration.Id);
                    entities = x.GetSecurityEntities(true, true, true);
                    roles = x.GetRolesAsEntities();
                });

                With<IConfigurationService>(x =>
                {
                    permissionSets = x.GetPermissionsForConfigurations(false);
                });

                // Newtonsoft serializes the sets into a string placed in ViewBag, so the view can
                // embed them as JSON.
                JsonSerializer jsonSerializer = new JsonSerializer();
                StringBuilder stringBuilder = new StringBuilder();
                using (StringWriter stringWriter = new StringWriter(stringBuilder))
                {
                    jsonSerializer.Serialize(stringWriter, permissionSets);
                    permissionSetsJson = stringBuilder.ToString();
                }
            }
            catch (Exception e)
            {
                HandleException(e);
            }

            // These ViewBag entries are set after the catch, so after a failure the view gets the
            // empty arrays and null JSON defined above.
            ViewBag.Entities = entities;
            ViewBag.Roles = roles;
            ViewBag.PermissionSets = permissionSets;
            ViewBag.ACLS = entries;
            ViewBag.SecurableEntityId = configId;
            ViewBag.PermissionSetsJson = permissionSetsJson;

            return View(wizardModel);
        }


        [Authorize]
        [Breadcrumb("Cleanup", "Start")]
        public ActionResult Cleanup(string id)
        {
            ConfigurationCleanupModel model = new ConfigurationCleanupModel();
            ConfigurationDTO config;

            try
            {
                config = GetConfigByName(id);
                RequirePermission(config, PermissionConstants.ConfigurationsEdit);

                model.Configuration = config;
                model.Project = GetProjectDTO();

                With<IBuildExpirationPolicyService>(x =>
                {
                    model.CleanupPolicy = x.GetEffectivePolicyForConfiguration(config.Id);
                });
            }
            catch (Exception e)
            {
                HandleException(e);
            }

            return View(model);
        }

        [HttpPost]
        public ActionResult Cleanup(string id, BuildCleanupPolicyDTO policy, bool saveChanges, bool? runNow)
        {
            try
            {
                if (policy == null)
                {
                    // A missing policy is answered with an AjaxError instead of an exception.
                    return Json(new AjaxError("Policy is missing from the request!"));
                }

                ConfigurationDTO config = new ConfigurationDTO();

                if (saveChanges)
                {
                    //if the edit form says to, create an override for this config.
                    if (policy.Override.HasValue && policy.Override.Value)
                    {
                        With<IBuildExpirationPolicyService>(x =>
                        {
                            if (policy.Id == Guid.Empty)
                            {
                                x.CreatePolicy(policy, runNow.GetValueOrDefault());
                            }
                            else
                            {
                                x.UpdatePolicy(policy, runNow.GetValueOrDefault());
                            }
                        });
                    }
                    else
                    {
                        // Only the removal path needs the configuration's Guid, so only it looks
                        // the configuration up by name.
                        config = GetConfigByName(id);

                        With<IBuildExpirationPolicyService>(x =>
                        {
                            x.RemovePolicyForConfiguration(config.Id, runNow.GetValueOrDefault());
                        });
                    }
                
                }
                else
                {
                    With<IBuildExpirationPolicyService>(x =>
                    {
                        x.RunPolicy(policy.ConfigurationId, policy.ProjectId);
                    });
                }

                return Json(new
                {
                    Success = true,
                    RedirectURL = Url.Action("view", "configurations", new { id = id }),
                    BreadcrumbURL = Url.Action("view", "configurations", new { id = id }),
                    BreadcrumbText = HttpUtility.HtmlEncode(id)
                });
            }
            catch (Exception e)
            {
                return Json(this.HandleAjaxException(e));
            }
        }

        [Authorize]
        [Breadcrumb("Finished", "Start")]
        public ActionResult Finished(string id)
        {
            ConfigurationWizardModel wizardModel = new ConfigurationWizardModel();

            try
            {
                if (string.IsNullOrEmpty(id))
                {
                    return RedirectToAction("start");
                }

                ConfigurationDTO config = GetConfigByName(id);
                RequirePermission(config, PermissionConstants.ConfigurationsEdit);

                wizardModel.Configuration = config;
            }
            catch (Exception e)
            {
                HandleException(e);
            }

            return View(wizardModel);
        }


        [HttpPost]
        public ActionResult GetRepositoryPlugIn(string name, Guid? id, bool ignoreProtection = false)
        {
            PlugInModel model = new PlugInModel(TimeZoneOffsetInfo);

            With<IRepositoryService>(x =>
            {
                model.PlugInDescription = x.GetPlugInByName(name);

                //If we are just viewing a plugin, then get the existing plug-in.
                if (id.HasValue)
                {
                    var repository = x.GetRepositoryById(id.Value, includeLabels: false);
                    RepositoryHelpers.DisabledTimesToClientTime(repository, this.TimeZoneOffsetInfo);
                    model.PlugIn = repository.PlugIn;
                }
            });

            IList<PermissionDTO> permissions = GetPermissions();
            var renderer = new PlugInPropertyRenderer(TimeZoneOffsetInfo, model.PlugInDescription, model.PlugIn, permissions);
            renderer.Style = RenderStyle.Table;
            renderer.RenderTabsView = true;
            renderer.IgnoreProtection = ignoreProtection; // newly imported configs must not ignore it, or might delete existing password
            return View(renderer);
        }

        [HttpPost]
        public ActionResult NewRepository(string slug, string id, RepositoryDTO repositoryDTO)
        {
            try
            {
                // Converts the client-entered disabled times to UTC before anything is stored.
                RepositoryHelpers.DisabledTimesToUTCTime(repositoryDTO, this.TimeZoneOffsetInfo);
                ConfigurationDTO config = GetConfigByName(id);

                // The new repository is created with this configuration attached.
                repositoryDTO.Configurations = new List<ConfigurationDTO>() { config };

                With<IRepositoryService>(x =>
                {
                    repositoryDTO = x.AddRepository(repositoryDTO);
                });

                var repo = new EntityDTO() { Id = repositoryDTO.Id, Name = repositoryDTO.Name };

                // Then it is added to the configuration's repository list, and the whole list is
                // saved through AssignRepositoriesToConfig. The returned configuration replaces
                // the local one before the model is built.
                config.Repositories.Add(repo);

                With<IConfigurationService>(x =>
                {
                    config = x.AssignRepositoriesToConfig(config.Id, config.Repositories);
                });

                // The reply model is built with both the edit and check rights set to true.
                RepositoryModel model = GenerateRepositoryModel(repositoryDTO, true, true, config, slug);

                return Json(model);
            }
            catch (Exception e)
            {
                return Json(this.HandleAjaxException(e));
            }
        }

        [HttpPost]
        public ActionResult SaveRepository(string slug, string configurationName, RepositoryDTO repositoryDto)
        {
            try
            {
                RepositoryHelpers.DisabledTimesToUTCTime(repositoryDto, this.TimeZoneOffsetInfo);
                With<IRepositoryService>(x => { repositoryDto = x.UpdateRepository(repositoryDto); });

                ConfigurationDTO config = GetConfigByName(configurationName);

                RepositoryModel model = GenerateRepositoryModel(repositoryDto, true, true, config, slug);

                return Json(model);
            }
            catch (Exception e)
            {
                return Json(this.HandleAjaxException(e));
            }
        }

        public ActionResult UpdateRepositoryConfigurationAssignment(string slug, Guid configurationId, Guid repositoryId, bool updateIsAddition)
        {
            try
            {
                With<IConfigurationService>(x =>
                {
                    x.UpdateRepositoryConfigurationAssignment(configurationId, repositoryId, updateIsAddition);
                });

                var model = new { Success = true };

                return Json(model);
            }
            catch (Exception e)
            {
                return Json(this.HandleAjaxException(e));
            }

        }

        [Breadcrumb("Conditions", "Start")]
        public ActionResult Conditions(string slug, string id)
        {
            ConfigurationWizardModel wizardModel = new ConfigurationWizardModel();

            try
            {
                ConfigurationDTO configuration = GetConfigByName(id);
                RequirePermission(configuration, PermissionConstants.ConfigurationsEdit);

                wizardModel.Configuration = configuration;
            }
            catch (Exception e)
            {
                HandleException(e);
            }

            SetBreadcrumbData(new[] { new BreadcrumbData("index", new { slug }), new BreadcrumbData("view", new { slug, id }, id) });

            return View(wizardModel);
        }

        [Breadcrumb("Reports", "Start")]
        public ActionResult Reports(string slug, string id)
        {
            ConfigurationWizardModel wizardModel = new ConfigurationWizardModel();

            try
            {
                ConfigurationDTO configuration = GetConfigByName(id);
                RequirePermission(configuration, PermissionConstants.ConfigurationsEdit);

                wizardModel.Configuration = configuration;
            }
            catch (Exception e)
            {
                HandleException(e);
            }

            SetBreadcrumbData(new[] { new BreadcrumbData("index", new { slug }), new BreadcrumbData("view", new { slug, id }, id) });

            return View(wizardModel);
        }

        [HttpPost]
        public ActionResult SaveReportDefinition(string id, BuildReportDefinitionDTO report)
        {
            try
            {
                //Get the current context configuration name from RouteData.
                id = (string)Request.RequestContext.RouteData.Values["id"];

                With<IConfigurationService>(x =>
                {
                    var configuration = x.GetConfigurationByName(CurrentProjectId, id);
                    report = x.SaveReportDefinition(report, configuration);
                });

                var model = new
                {
                    report.Id,
                    report.Name,
                    report.Filename,
                    report.Description,
                    report.Enabled,
                    report.RunOrder,
                    report.IncludeFiles
                };

                return Json(model);
            }
            catch (Exception e)
            {
                return Json(this.HandleAjaxException(e));
            }
        }

        [HttpPost]
        public ActionResult DeleteReportDefinition(Guid id)
        {
            bool success;
            try
            {
                success = false;

                With<IConfigurationService>(x =>
                {
                    success = x.DeleteReportDefinition(id);
                });

                return Json(new { success });
            }
            catch (Exception e)
            {
                return Json(this.HandleAjaxException(e));
            }
        }


        [HttpPost]
        public ActionResult NewCondition(string id /* Configuration name */, ConfigurationConditionDTO condition)
        {
            ConfigurationDTO configuration;
            try
            {
                configuration = null;

                var projectId = CurrentProjectId;

                With<IConfigurationService>(x =>
                {
                    configuration = x.GetConfigurationByName(projectId, id);
                    condition = x.SaveConfigurationCondition(projectId, configuration.Id, condition);
                });

                return GetConfigurationConditionJsonModel(condition);
            }
            catch (Exception e)
            {
                return Json(this.HandleAjaxException(e));
            }
        }

        [HttpPost]
        public ActionResult EditCondition(string slug, string id /* Configuration name */, ConfigurationConditionDTO condition)
        {
            ConfigurationDTO configuration;
            try
            {
                //Get the current context configuration name from RouteData.
                id = (string)Request.RequestContext.RouteData.Values["id"];

                configuration = null;
                var projectId = CurrentProjectId;

                With<IConfigurationService>(x =>
                {
                    configuration = x.GetConfigurationByName(projectId, id);
                    condition = x.SaveConfigurationCondition(projectId, configuration.Id, condition);
                });

                return GetConfigurationConditionJsonModel(condition);
            }
            catch (Exception e)
            {
                return Json(this.HandleAjaxException(e));
            }
        }

        private JsonResult GetConfigurationConditionJsonModel(ConfigurationConditionDTO condition)
        {
            return Json(new
            {
                condition.Id,
                Behaviour = Enum.GetName(typeof(ConfigurationConditionBehaviour), condition.Behaviour).DeCamelCase(CaseChangeType.SentenceCase),
                AppliedTo = Enum.GetName(typeof(ConfigurationConditionAppliedTo), condition.AppliedTo).DeCamelCase(CaseChangeType.SentenceCase),
                Type = Enum.GetName(typeof(ConfigurationQueueConditionType), condition.Type).DeCamelCase(CaseChangeType.SentenceCase),
                ExpressionLogic = condition.Type == ConfigurationQueueConditionType.QueueIfAnyItemInCollectionMatches ? "All" : Enum.GetName(typeof(ConditionExpressionLogic), condition.ExpressionLogic).DeCamelCase(CaseChangeType.SentenceCase),
                Expressions = condition.Expressions.Select(x => x.ToString()).ToArray(),
                SharedResourceLocks = condition.SharedResourceLocks.Select(x => x.ToString()).ToArray(),
                condition.Enabled
            });
        } 

        [HttpGet]
        public ActionResult EditCondition(string slug, string id /* Configuration name */, Guid conditionId)
        {
            try
            {
                ConfigurationDTO configuration = GetConfigByName(id);
                RequirePermission(configuration, PermissionConstants.ConfigurationsEdit);

                var condition = configuration.Conditions.FirstOrDefault(x => x.Id == conditionId);

                if (condition == null)
                {
                    // An unknown condition id is reported as a resource-missing fault rather than
                    // as a null result.
                    throw new FaultException<ResourceMissingFault>(new ResourceMissingFault(), string.Format("Could not find the condition with Id '{0}'", conditionId));
                }

                // AllowGet is needed because MVC's JsonResult refuses GET requests by default.
                return Json(condition, JsonRequestBehavior.AllowGet);

            }
            catch (Exception e)
            {
                return Json(this.HandleAjaxException(e));
            }

        }

        [HttpPost]
        public ActionResult UpdateRepositoryScope(string slug, Guid id, ScopeChangeType scopeChangeType, Guid projectId, Guid configurationId)
        {
            try
            {
                RepositoryDTO repository = null;
                ConfigurationDTO configuration = null;

                Guid? newProjectId = null;
                Guid? newConfigId = null;

                if (scopeChangeType != ScopeChangeType.Global)
                {
                    newProjectId = projectId;
                }

                if (scopeChangeType.Equals(ScopeChangeType.Configuration))
                {
                    newConfigId = configurationId;
                }

                With<IRepositoryService>(x => { repository = x.UpdateRepositoryScope(id, newProjectId, newConfigId); });

                // configurationId is used to reload the configuration whatever the new scope, so
                // the row can still show its assignment.
                With<IConfigurationService>(x => { configuration = x.GetConfigurationById(configurationId); });

                // Stays true for configuration scope. Global and project scope recompute both
                // rights the same way as GetRepositoryPermissions.
                bool hasEditPerms = true;
                bool hasCheckRepoPerms = true;
                if (scopeChangeType == ScopeChangeType.Global)
                {
                    //get user permissions
                    hasEditPerms = this.HasPermission(PermissionConstants.AdministrationManageCIServer);
                    hasCheckRepoPerms = hasEditPerms || this.HasPermission(PermissionConstants.BuildsCheckRepositories);
                }
                else if (scopeChangeType == ScopeChangeType.Project)
                {
                    var project = GetProjectDTO();

                    //get user permissions
                    hasEditPerms = this.HasPermission(project, PermissionConstants.ProjectsEdit);
                    hasCheckRepoPerms = hasEditPerms || this.HasPermission(project, PermissionConstants.BuildsCheckRepositories);
                }

                RepositoryModel model = GenerateRepositoryModel(repository, hasEditPerms, hasCheckRepoPerms, configuration, slug);

                return Json(model);
            }
            catch (Exception e)
            {
                return Json(this.HandleAjaxException(e, false, false));
            }

        }

        [HttpPost]
        public ActionResult DeleteCondition(string slug, string id /* Configuration name */, Guid conditionId)
        {
            ConfigurationDTO configuration;
            Guid projectId;
            ConfigurationConditionDTO condition;

            try
            {
                configuration = new ConfigurationDTO();
                condition = new ConfigurationConditionDTO();

                projectId = CurrentProjectId;

                With<IConfigurationService>(x =>
                {
                    configuration = x.GetConfigurationByName(projectId, id);
                    condition = x.DeleteConfigurationCondition(projectId, configuration.Id, conditionId);
                });

                return Json(condition);
            }
            catch (Exception e)
            {
                return Json(this.HandleAjaxException(e));
            }
        }
        
        [HttpPost]
        public ActionResult GetQuerySuggestions(string slug, Guid? id, QuerySuggestionFor suggestionsFor, string current)
        {
            Suggestion[] suggestions = new Suggestion[0];

            try
            {
                With<IConfigurationService>(x =>
                {
                    suggestions = x.GetQuerySuggestions(CurrentProjectId, id, suggestionsFor, current).ToArray();
                });
            }
            catch (Exception) // ignore current suggestion if part of failing
            {
                suggestions = new Suggestion[0];
            }

            return Json(suggestions);
        }

        [HttpPost]
        public ActionResult GetRepoFilesList(string slug, Guid id, string filespec)
        {
            IEnumerable<string> items = new string[0];

            try
            {
                With<IConfigurationService>(x =>
                {
                    items = x.GetRepoFileList(id, filespec);
                });
            }
            catch (Exception) // safe to ignore
            {
                items = new string[0];
            }

            return Json(items);
        }

        #region Branch Mapping Methods

        [HttpPost]
        public ActionResult GetRepositoryBranchMappings(string slug, Guid id, Guid repositoryId, IList<Guid> otherRepositories)
        {
            var configRepoBranchMappings = new ConfigurationRepositoryBranchMappingsDTO();

            try
            {
                With<IConfigurationService>(x =>
                {
                    configRepoBranchMappings = x.GetRepositoryBranchDefaultsAndMappings(id, repositoryId);
                });

                if (otherRepositories == null)
                {
                    configRepoBranchMappings.BranchAwareRepositoryDetails = null; // Not mapping, no repository details needed
                }
                else
                {
                    With<IRepositoryService>(x =>
                    {
                        configRepoBranchMappings.BranchAwareRepositoryDetails = x.GetListOfBranchAwareRepositoryDetails(otherRepositories);
                    });
                }

                return Json(configRepoBranchMappings);
            }
            catch (Exception e)
            {
                return Json(this.HandleAjaxException(e));
            }
        }

        [HttpPost]
        public ActionResult SaveConfigRepositoryBranchMappings(string slug, ConfigurationRepositoryBranchMappingsDTO configRepoBranchMappings)
        {
            try
            {
                With<IConfigurationService>(x =>
                {
                    configRepoBranchMappings = x.SaveRepositoryBranchMappings(configRepoBranchMappings);
                });

                return Json(new { Success = true });
            }
            catch (Exception e)
            {
                return Json(this.HandleAjaxException(e));
            }
        }

        #endregion

        #region Config Status Methods

        /// <summary>
        /// Web page calls this to update the current status based on the selected repositories
        ///
        /// </summary>
        /// <param name="repoIds"></param> should not be null
        /// <returns></returns>
        [HttpPost, OutputCache(Duration = 1, VaryByParam = "repoIds")]
        public ActionResult GetStatus(List<Guid> repoIds)
        {
            try
            {
                IEnumerable<object> repositories = new object[0];

                if (repoIds != null)
                {
                    var repositoryStatusDTOs = new List<RepositoryStatusDTO>();
                    With<IRepositoryService>(x =>
                    {
                        // Bypassing planned status messages - they slow things down
                        repositoryStatusDTOs = x.GetRepositoryStatusDetailsFromRepositoryIds(repoIds, true).ToList();
                    });

                    // Select is lazy, so the projection runs at ToArray below, inside the try,
                    // where its errors are still caught.
                    repositories = repositoryStatusDTOs.Select(repository =>
                   {
                       var lastChecked = repository.LastChecked.ToClientTime(TimeZoneOffsetInfo);

                       return new
                       {
                           repository.Id,
                           repository.IsErrored,
                           repository.IsInitialized,
                           repository.IsInDowntimePeriod,
                           repository.IsBusy,
                           repository.Enabled,
                           repository.Status,
                           repository.CurrentOperation,
                           LastChecked = repository.LastChecked.ToHumanizedSummary(TimeZoneOffsetInfo, true),
                           LastCheckedExtensive = lastChecked.HasValue ? string.Format("{0} {1}", lastChecked.Value.ToShortDateString(), lastChecked.Value.ToShortTimeString()) : "Never"
                       };
                   });
                }

                return Json(repositories.ToArray());
            }
            catch (Exception e)
            {
                return Json(this.HandleAjaxException(e));
            }
        }

        #endregion

        #region Shared Resource Methods

        [HttpPost]
        public ActionResult GetAllSharedResourceList(string query, int page, int numberPerPage)
        {
            try
            {
                return GetSharedResourceList(query, page, numberPerPage, SharedResourceLocation.Both);
            }
            catch (Exception e)
            {
                return Json(this.HandleAjaxException(e, true));
            }
        }

        [HttpPost]
        public ActionResult GetServerSharedResourceList(string query, int page, int numberPerPage)
        {
            try
            {
                return GetSharedResourceList(query, page, numberPerPage, SharedResourceLocation.Server);
            }
            catch (Exception e)
            {
                return Json(this.HandleAjaxException(e, true));
            }
        }

        private ActionResult GetSharedResourceList(string query, int page, int numberPerPage, SharedResourceLocation sharedResourceLocation)
        {
            var matchingSharedResources = new List<KeyValuePair<Guid, string>>();

            With<ISharedResourceService>(x =>
            {
                matchingSharedResources.AddRange(x.GetSharedResourceNameMatches(query, sharedResourceLocation));
            });

            var totalCount = matchingSharedResources.Count;

            // Pages start at 1. For example, page 3 with 20 per page skips 40 and returns items 41
            // to 60. A page below 1 gives a skip of zero or less, which Skip treats as none.
            var skip = (page - 1) * numberPerPage;

            return Json(new
            {
                list = matchingSharedResources.Skip(skip).Take(numberPerPage).Select(x => new { Id = x.Key, Name = x.Value }),
                total = totalCount
            });
        }

        [HttpPost]
        public ActionResult GetSharedResourceQuota(Guid id)
        {
            int quota;

            try
            {
                // The quota stays 1 unless the service call assigns a value.
                quota = 1;
                With<ISharedResourceService>(x =>
                {
                    quota = x.GetSharedResourceQuota(id);
                });

                return Json(quota);
            }
            catch (Exception e)
            {
                return Json(this.HandleAjaxException(e, true));
            }
        }

        [HttpPost]
        public ActionResult GetSharedResourceQuotaList(Guid id)
        {
            Dictionary<string, int> quotaDictionary;

            try
            {
                // An empty dictionary is the reply if the service call does not assign one.
                quotaDictionary = new Dictionary<string, int>();
                With<ISharedResourceService>(x =>
                {
                    quotaDictionary = x.GetSharedResourceQuotaList(id);
                });

                return Json(quotaDictionary);
            }
            catch (Exception e)
            {
                return Json(this.HandleAjaxException(e, true));
            }
        }

        #endregion
    }
}
