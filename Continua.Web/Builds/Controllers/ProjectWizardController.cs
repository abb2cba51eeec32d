/*
 * Drives the project wizard pages and their AJAX endpoints: creating or editing a project, then
 * its repositories, security, cleanup policy, configurations and variables, plus cloning and query
 * suggestions. Most actions resolve the project from the slug through GetProjectDTO or
 * CurrentProject, check a permission with RequirePermission or HasPermission, and then call a
 * service contract through With<T>, whose lambda copies the result into a captured local. GET
 * actions pass errors to HandleException and still render their view with whatever defaults were
 * set, while POST actions return JSON and turn exceptions into an error object through
 * HandleAjaxException. Both clone actions take two calls: the first, without a new name, returns
 * the repository choices, and the second performs the clone and clears PrincipleCache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Text;
using System.Web;
using System.Web.Mvc;
using Continua.API.PlugIns;
using Continua.Common.Services;
using Continua.Common.Services.Contracts;
using Continua.Common.Services.DataTransferObjects;
using Continua.Common.Services.Faults;
using Continua.Modules.Builds.Common.Services;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Enums;
using Continua.Shared;
using Continua.Shared.Exceptions;
using Continua.Shared.Utils;
using Continua.Variables.Common;
using Continua.Variables.Common.DataTransferObjects;
using Continua.Web.Builds.Models;
using Continua.Web.Builds.Utils;
using Continua.Web.Models;
using Continua.Web.PlugIn;
using Continua.Web.Utils;
using Newtonsoft.Json;

namespace Continua.Web.Builds.Controllers
{
    public class ProjectWizardController : WizardController
    {
        #region Install Methods

        /// <summary>
        /// Shows the install view when the project list comes back empty, and otherwise redirects
        /// to Start with the same slug. Only the first page (Paging.Default) is fetched, which is
        /// enough to tell whether any project exists.
        /// </summary>
        public ActionResult FirstInstall(string slug)
        {
            var projects = new List<ProjectDTO>();

            try
            {
                // If the service call throws, projects keeps its empty list, so a failure also
                // leads to the install view.
                With<IProjectService>(x => projects = x.GetProjectsPaged(Paging.Default).ToList());
            }
            catch (Exception e)
            {
                HandleException(e);
            }

            if (projects == null || !projects.Any())
                return View();

            return RedirectToAction("start", new { slug = slug });
        }

        #endregion Install Methods

        #region Project Cleanup Methods

        [HttpPost]
        [Authorize]
        public ActionResult ClearOverriddenConfigurations(string slug)
        {
            var configurationNames = new List<string>();
            try
            {
                var projectDTO = GetProjectDTO(slug);

                // A missing project is raised as a ValidationException so the catch below reports
                // it through the same JSON error path as service faults.
                if (projectDTO == null)
                    throw new ValidationException("Error: Cannot clear versioning overrides as project is missing.");

                List<EntityDTO> authorisedConfigurations = null;

                With<IConfigurationService>(
                    x => authorisedConfigurations = x.ClearVersioningOverridesForProject(projectDTO.Id).ToList());

                // Names are added only when the service returned a non-empty list, so a null
                // result gives the same empty JSON array as no matches.
                if ((authorisedConfigurations != null) && (authorisedConfigurations.Count > 0))
                    configurationNames.AddRange(authorisedConfigurations.Select(x => x.Name));
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e, false, true, true));
            }

            return Json(configurationNames);
        }

        [Authorize]
        [Breadcrumb("Project Wizard")]
        public ActionResult Start(string slug)
        {
            List<EntityDTO> overridingConfigurations;

            ProjectDTO project = null;
            try
            {
                project = GetProjectDTO(slug);

                //If there is a project then we need to edit, otherwise create
                if (project != null)
                {                    
                    //If we're going to allow a user to edit an existing project, we need to check if they have permission to edit the project
                    RequirePermission(project, "Projects.Edit");

                    overridingConfigurations = null;

                    With<IConfigurationService>(x => overridingConfigurations = x.GetOverridingConfigurationsForProject(project.Id).ToList());

                    if (overridingConfigurations != null)
                    {
                        project.OverridingConfigurationNames.AddRange(overridingConfigurations.Select(x => x.Name));
                    }
                }
                else
                {
                    RequirePermission("Projects.Create");

                    // In create mode the view gets a placeholder DTO named "New Project" with slug
                    // "New_Project" instead of null.
                    project = new ProjectDTO("New Project", string.Empty) { Slug = "New_Project" };
                }
            }
            catch (Exception e)
            {
                // If GetProjectDTO or a permission check throws, project may still be null here
                // and the view receives a null model.
                HandleException(e);
            }

            return View(project);
        }

        [HttpPost]
        [Authorize]
        public ActionResult Start(string slug, ProjectDTO projectDTO)
        {
            ProjectDTO project = null;
            try
            {
                With<IProjectService>(x => project = projectDTO.Id == Guid.Empty ? x.AddProject(projectDTO) : x.UpdateProjectAndConfigurations(projectDTO));
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e, false, true, true));
            }

            return Json(new {
                                success = Url.Action("repositories", new { slug = project.Slug }),
                                manage = Url.Action("manage", new { slug = project.Slug })
                            }
                       );
        }

        #endregion Project Cleanup Methods

        #region Repository Methods

        [Authorize]
        [Breadcrumb("Repositories", "Start")]
        public ActionResult Repositories(string slug)
        {
            if (string.IsNullOrEmpty(slug))
                return RedirectToAction("start");

            // The ViewBag entries get empty defaults first so the view can still render if a later
            // step throws and HandleException handles it.
            ViewBag.Repositories = new List<RepositoryModel>();
            ViewBag.IssueTrackers = Enumerable.Empty<string>();
            ViewBag.PlugIns = new PlugInDescription[] { };
            ProjectDTO projectDTO = new ProjectDTO();
            ViewBag.ProjectDTO = projectDTO;

            try
            {
                projectDTO = GetProjectDTO(slug);
                RequirePermission(projectDTO, "Projects.Edit");

                ViewBag.ProjectDTO = projectDTO;

                With<ICoreService>(x =>
                    {
                        int timeout;
                        // Reads the polling frequency and falls back to 60 when the property or
                        // its value is null or the text is not an integer. For example "30" gives
                        // 30, while "abc" or a missing property gives 60.
                        if (!int.TryParse(x.GetServerPropertyByName("Server.Repository.PollingFrequencyInSeconds", "Default")?.Value ?? "60", out timeout))
                            timeout = 60;

                        ViewBag.PollingFrequencyInSeconds = timeout;
                    }
                );

                RepositoryFetchOptions fetchOptions = new RepositoryFetchOptions();
                IEnumerable<RepositoryDTO> repos = Enumerable.Empty<RepositoryDTO>();

                With<IRepositoryService>(x =>
                {
                    fetchOptions.ProjectId = projectDTO.Id;
                    // FetchType.All with the project id is passed with the second argument true,
                    // and the result is materialised with ToList before the lambda returns.
                    fetchOptions.Type = RepositoryFetchOptions.FetchType.All;
                    repos = x.GetRepositories(fetchOptions, true).ToList();
                    ViewBag.PlugIns = x.GetPlugIns();
                }
                );

                // Repositories that belong to no project are global, so editing them needs
                // Administration.ManageCIServer, and checking them needs that or
                // Builds.CheckRepositories. Repositories with a project are always marked editable
                // and checkable, because Projects.Edit was already required above.
                bool hasGlobalEditPerms = HasPermission("Administration.ManageCIServer");
                bool hasGlobalCheckRepositoryPerms = hasGlobalEditPerms || HasPermission("Builds.CheckRepositories");

                ViewBag.Repositories =
                        repos.Select(
                                     r =>
                                         {
                                             bool hasEditPerms = (r.Project == null ? hasGlobalEditPerms : true);
                                             bool hasCheckRepositoryPerms = (r.Project == null ? hasGlobalCheckRepositoryPerms : true);

                                             return GenerateRepositoryModel(r, hasEditPerms, hasCheckRepositoryPerms);
                                         }
                             ).ToList();

                With<IIssueService>(
                    x =>
                    {
                        ViewBag.IssueTrackers =
                            x.GetIssueConnectors().Select(n => n.Name).ToList();
                    }
                );

                ViewBag.RepositoryPollUrl = GetRepositoryPollUrl();
            }
            catch (Exception e)
            {
                HandleException(e);
            }

            return View(projectDTO);
        }

        [HttpPost]
        public ActionResult GetRepositoryPlugIn(string name, Guid? id, bool ignoreProtection = false)
        {
            var model = new PlugInModel(TimeZoneOffsetInfo);

            With<IRepositoryService>(x =>
                {
                    model.PlugInDescription = x.GetPlugInByName(name);

                    if (id.HasValue)
                    {
                        var repo = x.GetRepositoryById(id.Value, false);
                        // Converts the repository's disabled times into the client's time zone
                        // before its plug-in is handed to the renderer. NewRepository and
                        // SaveRepository do the reverse conversion to UTC before saving.
                        RepositoryHelpers.DisabledTimesToClientTime(repo, TimeZoneOffsetInfo);

                        model.PlugIn = repo.PlugIn;
                    }
                }
            );

            IList<PermissionDTO> permissions = GetPermissions();
            // The user's permissions are passed so the renderer has them while building the
            // property view, and IgnoreProtection comes straight from the request.
            var renderer = new PlugInPropertyRenderer(TimeZoneOffsetInfo, model.PlugInDescription, model.PlugIn, permissions, false);
            renderer.Style = RenderStyle.Table;
            renderer.RenderTabsView = true;
            renderer.IgnoreProtection = ignoreProtection;

            return View(renderer);
        }

        //This adds a repository and gets it back with an ID
        [HttpPost]
        public ActionResult NewRepository(string slug, RepositoryDTO repositoryDTO)
        {
            RepositoryModel model;
            try
            {
                RepositoryHelpers.DisabledTimesToUTCTime(repositoryDTO, TimeZoneOffsetInfo);

                With<IRepositoryService>(x => repositoryDTO = x.AddRepository(repositoryDTO));
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e, false, true, true));
            }

            model = GenerateRepositoryModel(repositoryDTO, true, true);

            return Json(model);
        }

        [HttpPost]
        public ActionResult SaveRepository(string slug, RepositoryDTO repository)
        {
            try
            {
                RepositoryHelpers.DisabledTimesToUTCTime(repository, TimeZoneOffsetInfo);

                With<IRepositoryService>(x => repository = x.UpdateRepository(repository));
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e, false, true, true));
            }

            return Json(GenerateRepositoryModel(repository, true, true));
        }

        #endregion Repository Methods

        #region Security Methods

        [Authorize]
        [Breadcrumb("Security", "Start")]
        public ActionResult Security(string slug)
        {
            ProjectDTO project = null;
            IEnumerable<AccessControlListEntryDTO> entries = new AccessControlListEntryDTO[0];
            IEnumerable<EntityDTO> roles = new EntityDTO[0];
            IEnumerable<EntityDTO> entities = new EntityDTO[0];
            var permissionSets = new List<PermissionDTO>();

            if (string.IsNullOrEmpty(slug))
                return RedirectToAction("start");

            try
            {
                project = GetProjectDTO(slug);

                RequirePermission(project, "Projects.Administrator");

                With<IMembershipService>(x =>
                {
                    entries = x.GetAclEntriesForSecurable(project.Id);
                    entities = x.GetSecurityEntities(true, true, true);
                    roles = x.GetRolesAsEntities();
                    permissionSets = x.GetPermissionsForProjects().ToList();
                });

                With<IConfigurationService>(x => permissionSets.AddRange(x.GetPermissionsForConfigurations(true)));
            }
            catch (Exception e)
            {
                HandleException(e);
            }

            // These assignments sit outside the try, so after a failure the view still gets the
            // empty arrays from above and Guid.Empty as the securable id.
            ViewBag.Entities = entities;
            ViewBag.Roles = roles;
            ViewBag.PermissionSets = permissionSets;
            ViewBag.ACLS = entries;
            ViewBag.SecurableEntityId = project != null ? project.Id : Guid.Empty;

            // The same permission list is also serialised with Json.NET into a string so the view
            // can embed it as JSON text.
            var serializer = new JsonSerializer();
            var sb = new StringBuilder();
            using (var writer = new StringWriter(sb))
            {
                serializer.Serialize(writer, permissionSets);
                ViewBag.PermissionSetsJson = sb.ToString();
            }

            return View(project);
        }

        #endregion Security Methods

        #region Repositories Methods

        [HttpPost]
        public ActionResult UpdateRepositoryScope(string slug, Guid id, ScopeChangeType scopeChangeType, Guid? projectId, Guid? configurationId)
        {
            try
            {
                RepositoryDTO repositoryDto = null;
                Guid? newProjectId = null;
                Guid? newConfigId = null;

                if (scopeChangeType != ScopeChangeType.Global)
                    newProjectId = projectId;

                With<IRepositoryService>(x => { repositoryDto = x.UpdateRepositoryScope(id, newProjectId, newConfigId); });

                // After a move to global scope, the edit flag depends on
                // Administration.ManageCIServer. For any other scope it is true.
                bool hasGlobalEditPerms = (scopeChangeType == ScopeChangeType.Global ? HasPermission("Administration.ManageCIServer") : true);
                bool hasCheckRepoPerms = (hasGlobalEditPerms || scopeChangeType == ScopeChangeType.Global ? HasPermission("Builds.CheckRepositories") : true);

                var model = GenerateRepositoryModel(repositoryDto, hasGlobalEditPerms, hasCheckRepoPerms);
                return Json(model);
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e, false, false, true));
            }
        }

        #endregion Repositories Methods

        #region Project Cleanup Methods
        [Authorize]
        [Breadcrumb("Cleanup", "Start")]
        public ActionResult Cleanup(string slug)
        {
            var model = new ProjectCleanupModel();

            try
            {
                var project = GetProjectDTO(slug);
                RequirePermission(project, "Projects.Edit");

                model.Project = project;

                With<IBuildExpirationPolicyService>(x => model.CleanupPolicy = x.GetEffectivePolicyForProject(project.Id));
            }
            catch (Exception e)
            {
                HandleException(e);
            }

            return View(model);
        }

        [HttpPost]
        public ActionResult Cleanup(BuildCleanupPolicyDTO policy, bool saveChanges, bool? runNow)
        {
            try
            {
                // A request whose policy could not be bound is answered with an AjaxError instead
                // of throwing.
                if (policy == null)
                {
                    return Json(new AjaxError("Policy is missing from the request!"));
                }

                if (saveChanges)
                {
                    if (policy.Override != null && policy.Override.Value)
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
                        With<IBuildExpirationPolicyService>(x => x.RemovePolicyForProject(CurrentProjectId, runNow.GetValueOrDefault()));
                    }
                }
                else
                {
                    With<IBuildExpirationPolicyService>(
                        x => x.RunPolicy(configurationId: null, projectId: policy.ProjectId));
                }

                // The project name is HTML-encoded before it goes into the JSON, so a name like
                // "A&B" is sent as "A&amp;B".
                var result = new { success = true, modelName = HttpUtility.HtmlEncode(CurrentProject().Name), manageURL = Url.Action("manage") };
                return Json(result);
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e, false, true, true));
            }
        }
        #endregion Project Cleanup Methods

        #region Configuration Manipulation
        [Authorize]
        [Breadcrumb("Manage", "Start")]
        public ActionResult Manage(string slug)
        {
            if (string.IsNullOrEmpty(slug))
                return RedirectToAction("start");

            IList<ConfigurationDTO> configs = new List<ConfigurationDTO>();
            var project = CurrentProject();

            RequirePermission(project, "Projects.Edit");

            try
            {
                With<IConfigurationService>(x =>
                {
                    configs = x.GetConfigurationsForProject(CurrentProjectId, true);
                }
                );
            }
            catch (Exception e)
            {
                HandleException(e);
            }

            ViewBag.Project = project;

            return View(configs);
        }
        #endregion

        #region Variable Methods
        [Authorize]
        [Breadcrumb("Variables", "Start")]
        public ActionResult Variables(string slug)
        {
            var projectDTO = new ProjectDTO();
            IEnumerable<VariableDTO> applicationVariables = new VariableDTO[0];
            IEnumerable<VariableDTO> environmentVariables = new VariableDTO[0];
            try
            {
                With<IProjectService>(x => projectDTO = x.GetProjectBySlug(slug));

                With<IVariablesService>(x =>
                {
                    var namespaceEntity = new NamedEntityDTO(projectDTO.VariableNamespaceId, "Project");
                    applicationVariables = x.GetApplicationVariables(namespaceEntity);
                    environmentVariables = x.GetEnvironmentVariables(namespaceEntity);
                }
                );

                RequirePermission(projectDTO, "Projects.Edit");
            }
            catch (Exception e)
            {
                HandleException(e);
                return RedirectToAction("index");
            }

            IComparer<string> comparer = new NaturalComparer();

            var projectVariables = projectDTO.Variables.OrderBy(x => x.Name, comparer);
            var appVariables = applicationVariables.OrderBy(x=>x.Name, comparer);
            var environVariables = environmentVariables.OrderBy(x => x.Name, comparer);

            var variables = new List<VariablesModel>();
            // Only the project group is given the project name, so only project variables get the
            // get and delete URLs in ConvertVariableDTOsToModels.
            variables.Add(new VariablesModel("Project", false, ConvertVariableDTOsToModels(projectVariables, projectDTO.Name)));
            variables.Add(new VariablesModel("Application", true, ConvertVariableDTOsToModels(appVariables)));
            variables.Add(new VariablesModel("Environment", true, ConvertVariableDTOsToModels(environVariables)));

            ViewBag.Project = projectDTO;
            ViewBag.Variables = variables;

            return View(variables);
        }

        /// <summary>
        /// Wraps each variable in a VariableModel with the client time zone and returns an empty
        /// list when the input is null. A non-null projectName only switches on the URLs to the
        /// projects controller through the Administration_slug_default route; its text is not
        /// otherwise used.
        /// </summary>
        private IEnumerable<VariableModel> ConvertVariableDTOsToModels(IEnumerable<VariableDTO> variables, string projectName = null)
        {
            var models = new List<VariableModel>();

            if (variables == null)
                return models;

            foreach(var variable in variables)
            {
                var model = new VariableModel(TimeZoneOffsetInfo, variable);

                if (projectName != null)
                {
                    model.GetUrl = Url.RouteUrl("Administration_slug_default", new { controller = "projects", action = "variable", id = variable.Id });
                    model.DeleteUrl = Url.RouteUrl("Administration_slug_default", new { controller = "projects", action = "deletevariable", id = variable.Id });
                }

                models.Add(model);
            }

            return models;
        }
        #endregion Variables Methods

        #region Cloning Methods
        [HttpPost]
        [Authorize]
        public ActionResult CloneConfiguration(string id, string newConfigurationName, Guid? projectId = null, IEnumerable<RepositoryCloneActionDTO> repositoryCloneActions = null, bool clonePermissions = false)
        {
            ConfigurationDTO newConfig = null;
            try
            {
                var project = CurrentProject();

                //if no config name there it is the first call back for cloning so give back the repositories
                if (string.IsNullOrEmpty(newConfigurationName))
                {
                    IEnumerable<RepositoryDTO> repos = null;

                    //Get repositories associated with configuration
                    With<IRepositoryService>(x => repos = x.GetAssociatedRepositoriesByConfigurationName(Slug, id));

                    var model = new CloneConfigurationModel();

                    IComparer<string> comparer = new NaturalComparer();

                    var orderedRepos = repos.OrderBy(x => x.Name, comparer);
                    
                    model.Repositories = orderedRepos.Where(r => r.Configuration != null)
                                                     .Select(r => new EntityDTO(r.Id, r.Name, EntityTypes.Repository)).ToList();

                    model.ProjectRepositories = orderedRepos.Where(r => r.Configuration == null && r.Project != null)
                                                            .Select(r => new EntityDTO(r.Id, r.Name, EntityTypes.Repository)).ToList();

                    //Get all projects that have been returned through the security mechanism and only send back the ones where configurations can be created
                    var projects = new List<SecurableEntityDTO>();

                    try
                    {
                        // This inner catch keeps a failure to list projects from failing the call:
                        // projects stays empty and the model is still returned with no other
                        // projects.
                        With<IProjectService>(s => projects = s.GetAllNotArchivedProjectsAsSecurableEntities().ToList());
                    }
                    catch (Exception e)
                    {
                        HandleException(e);
                    }

                    model.CurrentProject = project;
                    // The current project is excluded, and only projects where the user holds
                    // Configurations.Create are offered as clone targets, sorted by natural order.
                    model.OtherProjects = projects.Where(p => p.Id != project.Id && HasPermission(p, "Configurations.Create")).OrderBy(x => x.Name, comparer).ToList();
                    model.HasGlobalEditPerms = HasPermission("Administration.ManageCIServer");
                    model.HasProjectEditPerms = HasPermission(project, "Projects.Edit");
                    return Json(model);
                }
                else
                {
                    if (!projectId.HasValue)
                        projectId = project.Id;

                    With<IConfigurationService>(x => newConfig = x.CloneConfiguration(Slug, id, newConfigurationName, projectId.Value, repositoryCloneActions, clonePermissions));

                    //Demand permissions should be re-done so that this project can be edited
                    //Clear only Principle cache so that this works for this user
                    PrincipleCache.Default.Clear();
                }
            }
            catch(Exception e)
            {
                var error = HandleAjaxException(e, false, false, false);
                return Json(error);
            }

            return Json(new { configPageUrl = Url.Action("start", "configwizard", new { slug = newConfig.Project.Slug, id = newConfig.Name }) });
        }

        #region Project Cloning

        [HttpPost]
        [Authorize]
        public ActionResult CloneProject(Guid? id, string newProjectName = null, IEnumerable<RepositoryCloneActionDTO> repositoryCloneActions = null, bool clonePermissions = false)
        {   
            ProjectDTO newProject = null;
            try
            {
                //No project id means the current project is cloned
                if (!id.HasValue)
                {
                    var project = CurrentProject();
                    if (project == null)
                    {
                        throw new FaultException<ValidationFault>(new ValidationFault(),
                            new FaultReason("There is no current project to clone"));
                    }

                    id = project.Id;
                }

                if (string.IsNullOrEmpty(newProjectName))
                {
                    IEnumerable<RepositoryDTO> repos = null;

                    var fetchOptions = new RepositoryFetchOptions();
                    fetchOptions.Type = RepositoryFetchOptions.FetchType.Project;
                    // FetchType.Project with this id lists the repositories scoped to the project
                    // being cloned.
                    fetchOptions.ProjectId = id.Value;

                    //Get repositories associated with project
                    With<IRepositoryService>(x => repos = x.GetRepositories(fetchOptions, false));

                    IComparer<string> comparer = new NaturalComparer();

                    // The repositories are projected to EntityDTOs before sorting, so the natural
                    // sort runs on the entity names.
                    var repoModels = repos.Select(r => new EntityDTO(r.Id, r.Name, EntityTypes.Repository)).OrderBy(x => x.Name, comparer).ToList();

                    bool hasEdit = HasPermission("Administration.ManageCIServer");

                    return Json(new { hasEdit = hasEdit, repositories = repoModels });
                }
                else
                {
                    With<IProjectService>(x => newProject = x.CloneProject(id.Value, newProjectName, repositoryCloneActions, clonePermissions));

                    //Demand permissions should be re-done so that this project can be edited
                    //Clear only Principle cache so that this works for this user
                    PrincipleCache.Default.Clear();
                }
            }
            catch (Exception e)
            {
                var error = HandleAjaxException(e, false, false, false);
                return Json(error);
            }

            // The URL points at this wizard's start for the new project's slug and passes the
            // project name as configSlug.
            return Json(new { projectSlug = Url.Action("start", "projectwizard", new { slug = newProject.Slug, configSlug = newProject.Name }) });
        }
        #endregion
        #endregion

        #region Query Methods
        [HttpPost]
        public ActionResult GetQuerySuggestions(string slug, Continua.Modules.Builds.Common.QuerySuggestionFor suggestionsFor, string current)
        {
            IEnumerable<Continua.Stepping.Common.Suggestion> suggestions = new Continua.Stepping.Common.Suggestion[0];

            try
            {
                With<IConfigurationService>(x =>
                {
                    suggestions = x.GetQuerySuggestions(projectId: CurrentProjectId, configurationId: null, suggestionsFor: suggestionsFor, current: current);

                }
                );
            }
            catch (Exception)
            {
                suggestions = new Continua.Stepping.Common.Suggestion[0];
            }

            return Json(suggestions.ToArray());
        }
        #endregion
    }
}
