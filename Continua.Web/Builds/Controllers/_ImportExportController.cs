/*
 * Runs a step-by-step web wizard for importing and exporting project definitions, with each user's
 * wizard state kept by IImportExportService between requests. Index renders the first page in
 * either direction: it checks permissions, loads the stored selections and picks the step to show.
 * ExportStepDetails and ImportStepDetails then answer AJAX posts that move the wizard forward or
 * back. Both step handlers store the posted selections first, then call UpdateModelForExportStep
 * or UpdateModelForImportStep, which load what a step needs and report whether it has anything to
 * show, so steps with nothing to show are skipped. Reaching Finished starts the export or import,
 * and DownloadExport, UploadExportFile and the status-message actions handle the files and
 * progress.
 */
using Continua.Common.Expressions;
using Continua.Common.Services.DataTransferObjects;
using Continua.Common.Services.Faults;
using Continua.Common.SharedResources;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Enums;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Shared.Configuration;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Utils;
using Continua.Stepping.Common;
using Continua.Variables.Common;
using Continua.Web.Builds.Enums;
using Continua.Web.Builds.Models;
using Continua.Web.Utils;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Text.RegularExpressions;
using System.Web.Mvc;

namespace Continua.Web.Builds.Controllers
{
    /// <summary>
    /// Nearly every action that touches wizard state first resolves the current user id, because
    /// stored selections, export content and status messages are all requested by that id.
    /// </summary>
    public class _ImportExportController : AdministrationController
    {
        /// <summary>
        /// Matches each line break, whether \r\n, a lone \r or a lone \n, so a validation message
        /// such as "a\r\nb" becomes "a&lt;br /&gt;b" for HTML display in ImportStepDetails. It is
        /// static and compiled because one instance serves every request.
        /// </summary>
        private static Regex _newlinesReplaceRegex = new Regex(@"(\r\n?|\n)", RegexOptions.Compiled);

        /// <summary>
        /// Renders the wizard page: an id of "import" selects the import wizard, and any other
        /// value selects the export wizard. The step comes from the argument or the query string
        /// and defaults to "1". Enum.TryParse with ignoreCase accepts a step name such as
        /// "FileDetails" or its number. Any numeric string parses even when it names no defined
        /// step; such a step matches no case in the UpdateModelFor...Step methods, which then
        /// return false.
        /// </summary>
        [HttpGet]
        [Breadcrumb("Import / Export", "*Administration")]
        public ActionResult Index(string id, string step)
        {
            Guid? userId = Continua.Web.Helpers.GetUserId(User.Identity);
            if (userId.IsNullOrEmpty())
            {
                // Without a user id no stored selections can be looked up, so the request is
                // refused outright instead of being rendered.
                return new HttpUnauthorizedResult();
            }

            var model = new ImportExportModel();

            if (string.IsNullOrWhiteSpace(step))
            {
                step = Request.QueryString["step"];
            }

            if (string.IsNullOrWhiteSpace(step))
            {
                step = "1";
            }

            try
            {
                // Computed once for both branches: import needs Projects.Edit somewhere, while
                // export accepts that or Configurations.Edit on some configuration.
                bool canEditAnyProject = AnyProjectHasAnyPermission(includeGlobal: true, "Projects.Edit");

                if (id == "import")
                {
                    if (!canEditAnyProject)
                    {
                        ThrowRequiresPermissionError("Projects.Edit");
                    }

                    ImportDetailsModel importDetails = new ImportDetailsModel();

                    With<IImportExportService>(x => importDetails.Selections = x.GetUserImportSelections((Guid)userId));

                    // No stored selections means no file has been uploaded yet, so the wizard
                    // restarts at the first step with empty selections.
                    if (importDetails.Selections == null)
                    {
                        importDetails.Selections = new ImportSelectionDTO();
                        step = "1";
                    }

                    if (!Enum.TryParse(step, true, out ImportWizardStep currentStep))
                    {
                        currentStep = ImportWizardStep.FileAndProjectDetails;
                    }

                    // Later steps depend on the project choice made on the first step. If none is
                    // stored, the user is sent back there and the completed-step record is
                    // cleared, so later steps do not show as done.
                    if (currentStep != ImportWizardStep.FileAndProjectDetails)
                    {
                        if (importDetails.Selections.ProjectDetails == null || importDetails.Selections.ProjectDetails.ProjectImportSelection == ProjectImportOption.None)
                        {
                            currentStep = ImportWizardStep.FileAndProjectDetails;
                            importDetails.Selections.CompletedSteps?.Clear();
                        }
                    }

                    // Index never renders Finished, because UpdateModelForImportStep would start
                    // the import for it; reloading the page at that point shows Options instead.
                    if (currentStep == ImportWizardStep.Finished)
                    {
                        currentStep = ImportWizardStep.Options;
                        step = ((int)currentStep).ToString();
                    }

                    importDetails.CurrentStep = currentStep;

                    // When the requested step has nothing to show, the page falls back to the
                    // highest completed step. For example, with CompletedSteps {1, 2} and nothing
                    // to show at step 4, step 2 is loaded. This fallback is only tried when at
                    // least one step has been completed.
                    if (!UpdateModelForImportStep(importDetails) && importDetails.Selections.CompletedSteps.Any())
                    {
                        int lastStep = importDetails.Selections.CompletedSteps.Count == 0 ? 1 : importDetails.Selections.CompletedSteps.Max();
                        importDetails.CurrentStep = (ImportWizardStep)lastStep;

                        UpdateModelForImportStep(importDetails);
                    }

                    model.ImportDetails = importDetails;
                }
                else
                {
                    if (!canEditAnyProject && !AnyConfigurationHasAnyPermission(true, "Configurations.Edit"))
                    {
                        ThrowRequiresPermissionsError(false, "Configurations.Edit", "Projects.Edit");
                    }

                    var exportDetails = new ExportDetailsModel();

                    // Stored export selections let the wizard resume with the user's earlier
                    // choices.
                    With<IImportExportService>(x => exportDetails.Selections = x.GetUserExportSelections((Guid)userId));

                    // First visit: defaults are set to omit default values and include encrypted
                    // sensitive variables. The format is left empty so the service default is
                    // filled in just below.
                    if (exportDetails.Selections == null)
                    {
                        exportDetails.Selections = new ExportSelectionDTO();
                        exportDetails.Selections.IncludeEncryptedSensitiveVariables = true;
                        exportDetails.Selections.OmitDefaults = true;
                        exportDetails.Selections.IncludeEncryptedSensitiveVariables = true;
                        exportDetails.Selections.ExportFormat = null;
                        step = "1";
                    }

                    // Covers both new selections and stored ones without a format, so the rendered
                    // model always carries a format.
                    if (!exportDetails.Selections.ExportFormat.HasValue)
                    {
                        With<IImportExportService>(x => exportDetails.Selections.ExportFormat = x.GetDefaultExportFormat());
                    }

                    if (!Enum.TryParse(step, true, out ExportWizardStep currentStep))
                    {
                        currentStep = ExportWizardStep.Configurations;
                    }

                    // A stored Finished step must not run again here, because
                    // UpdateModelForExportStep starts the export for it; the file-details step is
                    // shown instead.
                    if (currentStep == ExportWizardStep.Finished)
                    {
                        currentStep = ExportWizardStep.FileDetails;
                        step = ((int)currentStep).ToString();
                    }                   

                    exportDetails.CurrentStep = currentStep;

                    // Unlike the import branch, this fallback always runs when the step is empty;
                    // with no completed steps it uses step 1.
                    if (!UpdateModelForExportStep(exportDetails))
                    {
                        var lastStep = exportDetails.Selections.CompletedSteps.Count == 0 ? 1 : exportDetails.Selections.CompletedSteps.Max();
                        exportDetails.CurrentStep = (ExportWizardStep)lastStep;

                        UpdateModelForExportStep(exportDetails);
                    }

                    model.ExportDetails = exportDetails;
                }
            }
            catch (Exception ex)
            {
                // Errors, including permission failures from the checks above, are reported
                // through HandleException, and the page is still rendered with whatever model was
                // built. A session timeout on a later step restarts the page at step "1". The
                // recursive call cannot repeat this, because its step is already "1".
                HandleException(ex);

                if (step != "1" && ex is FaultException<SessionTimeoutFault>)
                {
                    return Index(id, "1");
                }
            }

            return View("index", model);
        }

        [HttpGet]
        [Breadcrumb("Import / Export")]
        public ActionResult Import(string id)
        {
            return Index("import", id);
        }

        /// <summary>
        /// Shortcut that passes its id argument on to Index as the export wizard step.
        /// </summary>
        [HttpGet]
        [Breadcrumb("Import / Export")]
        public ActionResult Export(string id)
        {
            return Index("export", id);
        }

        /// <summary>
        /// Redirects to the project wizard's manage page for the given project. When no project is
        /// given, it uses the project in the user's stored export selections. If no project with a
        /// slug is found, the browser is sent back to the referring page.
        /// </summary>
        [HttpGet]
        public ActionResult ManageConfigurations(Guid? projectId)
        {
            if (projectId.IsNullOrEmpty())
            {
                Guid? userId = Continua.Web.Helpers.GetUserId(User.Identity);
                if (userId.IsNullOrEmpty())
                {
                    throw new UnauthorizedAccessException("No user is logged in");
                }

                ExportSelectionDTO exportSelections = null;
                With<IImportExportService>(x => exportSelections = x.GetUserExportSelections((Guid)userId));

                if (exportSelections != null)
                {
                    projectId = exportSelections.ProjectId;
                }
            }

            ProjectDTO project = null;
            if (!projectId.IsNullOrEmpty())
            {
                With<IProjectService>(s => project = s.GetProjectById((Guid)projectId));
            }

            if (string.IsNullOrWhiteSpace(project?.Slug))
            {
                return Redirect(Request.UrlReferrer.ToString());
            }

            return RedirectToAction("manage", "projectwizard", new { id = project?.Slug });
        }

        /// <summary>
        /// AJAX helper that lists a project's configurations for the export page, ordered by name
        /// with NaturalComparer. Each entry is marked exportable only when the user holds
        /// Configurations.Edit on it. Errors come back as JSON from HandleAjaxException rather than
        /// as an HTTP error.
        /// </summary>
        [HttpPost]
        public ActionResult ProjectConfigurations(Guid projectId)
        {
            var exportDetails = new ExportDetailsModel();

            try
            {
                IEnumerable<SecurableEntityDTO> configurations = Enumerable.Empty<SecurableEntityDTO>();
                With<IConfigurationService>(s => configurations = s.GetSecurableConfigurationEntitiesForProject(projectId, true));
                exportDetails.Configurations = configurations.OrderBy(c => c.Name, new NaturalComparer())
                                                             .Select(c => new EntityModelForImport(c.Id, c.Name) { CanExport = HasPermission(c, "Configurations.Edit") })
                                                             .ToList();

                return Json(exportDetails);
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex));
            }
        }

        /// <summary>
        /// Handles one AJAX move of the export wizard. A direction of None reloads the posted step;
        /// Next and Previous move one step and keep moving while the reached step has nothing to
        /// show. The posted selections are stored before any step is evaluated, so a later failure
        /// still leaves the user's latest choices saved.
        /// </summary>
        [HttpPost]
        public ActionResult ExportStepDetails(ExportSelectionDTO selections, ExportWizardStep currentStep, WizardStepDirection direction = WizardStepDirection.None)
        {
            try
            {
                Guid? userId = Continua.Web.Helpers.GetUserId(User.Identity);
                if (userId.IsNullOrEmpty())
                {
                    throw new UnauthorizedAccessException("No user is logged in");
                }

                var exportDetails = new ExportDetailsModel();
                exportDetails.Selections = selections;

                // Selections count as belonging to a new project when the client flags a
                // configuration change or when the stored project id differs from the posted one.
                bool selectionsAssociatedWithDifferentProject = selections.ConfigurationsChanged;
                if (!selectionsAssociatedWithDifferentProject)
                {
                    Guid previousProjectId = Guid.Empty;
                    With<IImportExportService>(x => previousProjectId = x.GetExportProjectId((Guid)userId));

                    selectionsAssociatedWithDifferentProject = previousProjectId != selections.ProjectId;
                }

                // A different project invalidates the file name and every chosen repository,
                // variable and shared resource, since they were picked for the old project. The
                // format is cleared so the service default is applied below.
                if (selectionsAssociatedWithDifferentProject)
                {
                    selections.FileName = null;
                    selections.RepositoryIds?.Clear();
                    selections.VariableIds?.Clear();
                    selections.SharedResourceIds?.Clear();

                    ProjectDTO project = null;
                    With<IProjectService>(s => project = s.GetProjectById(selections.ProjectId));

                    selections.ProjectName = project?.Name;
                    selections.ConfigurationsChanged = false;
                    selections.ExportFormat = null;
                }

                // Applies the default format together with the same option defaults Index sets for
                // new selections.
                if (!selections.ExportFormat.HasValue)
                {
                    With<IImportExportService>(x => selections.ExportFormat = x.GetDefaultExportFormat());
                    selections.OmitDefaults = true; 
                    selections.IncludeEncryptedSensitiveVariables = true; 
                }

                With<IImportExportService>(x => x.StoreUserExportSelections((Guid)userId, selections));

                // Moving Next marks the step being left as completed, and moving Previous unmarks
                // it. The Contains checks keep each step number in CompletedSteps at most once.
                int step = (int)currentStep;
                if (direction == WizardStepDirection.Next && !selections.CompletedSteps.Contains(step))
                {
                    selections.CompletedSteps.Add(step);
                }

                if (direction == WizardStepDirection.Previous && selections.CompletedSteps.Contains(step))
                {
                    selections.CompletedSteps.Remove(step);
                }

                // Walks from step to step until one has content. For example, moving Next from
                // step 2 tries step 3; if UpdateModelForExportStep returns false, 3 is removed
                // from CompletedSteps and step 4 is tried. The walk stops at the first step with
                // content, or when the step number reaches 5 going forward or 1 going back. In
                // that second case it returns the reached step even though it has nothing to show.
                bool finished = false;
                while (!finished)
                {
                    if (direction != WizardStepDirection.None)
                    {
                        // Each pass moves the step number by one in the chosen direction.
                        currentStep = (ExportWizardStep)(direction == WizardStepDirection.Next ? (int)currentStep + 1 : (int)currentStep - 1); 
                    }
                    
                    exportDetails.CurrentStep = currentStep;

                    finished = UpdateModelForExportStep(exportDetails);

                    step = (int)currentStep;
                    if (!finished)
                    {
                        if (selections.CompletedSteps.Contains(step))
                        {
                            selections.CompletedSteps.Remove(step);
                        }

                        // With direction None there is no step to move to, so after one try an
                        // empty step is returned as it is.
                        if (direction == WizardStepDirection.None || (direction == WizardStepDirection.Next && (int)currentStep >= 5) || (direction == WizardStepDirection.Previous && (int)currentStep <= 1))
                        {
                            break;
                        }
                    }
                }

                return Json(exportDetails);
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex));
            }
        }

        /// <summary>
        /// Asks the service to check the part of the selections that belongs to the step being
        /// left. If that part is null, or the step has no case here, the preset result (false with
        /// a generic message) is returned. Options and Finished always pass, and message carries
        /// the explanation to display.
        /// </summary>
        private bool ValidateSelections(Guid userId, ImportWizardStep currentStep, ImportSelectionDTO selections, out string message)
        {
            (bool, string) result = (false, "Invalid wizard step or selections!");

            switch(currentStep)
            {
                case ImportWizardStep.FileAndProjectDetails:
                    if (selections.ProjectDetails != null)
                    {
                        With<IImportExportService>(x => result = x.ValidateProjectImportSelections(userId, selections.ProjectDetails));
                    }
                    break;

                case ImportWizardStep.Configurations:
                    if (selections.Configurations != null)
                    {
                        With<IImportExportService>(x => result = x.ValidateConfigurationImportSelections(userId, selections.ProjectDetails, selections.Configurations));
                    }
                    break;

                case ImportWizardStep.Repositories:
                    if (selections.Repositories != null)
                    {
                        With<IImportExportService>(x => result = x.ValidateRepositoryImportSelections(userId, selections.Repositories, selections.Configurations));
                    }
                    break;

                case ImportWizardStep.Variables:
                    if (selections.Variables != null)
                    {
                        With<IImportExportService>(x => result = x.ValidateVariableImportSelections(userId, selections.ProjectDetails, selections.Configurations, selections.Variables));
                    }
                    break;

                case ImportWizardStep.SharedResources:
                    if (selections.SharedResources != null)
                    {
                        With<IImportExportService>(x => result = x.ValidateSharedResourceSelections(userId, selections.SharedResources));
                    }
                    break;

                case ImportWizardStep.IssueConnectors:
                    if (selections.IssueConnectors != null)
                    {
                        With<IImportExportService>(x => result = x.ValidateIssueConnectorSelections(userId, selections.IssueConnectors));
                    }
                    break;

                case ImportWizardStep.Options:
                    result = (true, string.Empty);
                    break;

                case ImportWizardStep.Finished:
                    result = (true, string.Empty);
                    break;
            }

            bool validSelections;
            (validSelections, message) = result;

            return validSelections;
        }

        /// <summary>
        /// Handles one AJAX move of the import wizard the same way as ExportStepDetails. The
        /// difference is that a Next move is first validated for the step being left; if invalid,
        /// the move is refused with a message and the current step stays in place.
        /// </summary>
        [HttpPost]
        public ActionResult ImportStepDetails(ImportSelectionDTO selections, ImportWizardStep currentStep, WizardStepDirection direction = WizardStepDirection.None)
        {
            Guid userId;
            try
            {
                Guid? userIdN = Continua.Web.Helpers.GetUserId(User.Identity);
                if (userIdN.IsNullOrEmpty())
                {
                    throw new UnauthorizedAccessException("No user is logged in");
                }

                userId = (Guid)userIdN;

                // If import file is missing then validate import project details and reset other selections

                if (string.IsNullOrWhiteSpace(selections.FileName))
                {
                    (selections, currentStep) = ResetProjectDetails(userId, selections, currentStep);
                }
                else if (currentStep == ImportWizardStep.FileAndProjectDetails)
                {
                    // We don't want to keep track of changes to steps so only store wizard selections from the entry screen
                    selections = new ImportSelectionDTO() { FileName = selections.FileName, ProjectDetails = selections.ProjectDetails };
                }

                // Stored before validation and navigation, so the choices on the current page
                // survive even when the move is refused. On the first step only the file name and
                // project details are kept, because the replacement object built above carries
                // nothing else.
                With<IImportExportService>(x => x.StoreUserImportSelections(userId, selections));

                if (selections == null)
                {
                    selections = new ImportSelectionDTO();
                }

                var importDetails = new ImportDetailsModel();
                importDetails.Selections = selections;

                // Validation runs only for Next; Previous and None move or reload without checks,
                // so a user can always go back from an invalid page.
                if (direction == WizardStepDirection.Next && !ValidateSelections(userId, currentStep, selections, out string message))
                {
                    importDetails.CurrentStep = currentStep;
                    // Line breaks in the service's message become HTML breaks for display; a null
                    // message stays null.
                    importDetails.ValidationMessage = message == null ? null : _newlinesReplaceRegex.Replace(message, "<br />");
                    return Json(importDetails);
                }

                int step = (int)currentStep;
                if (direction == WizardStepDirection.Next && !selections.CompletedSteps.Contains(step))
                {
                    selections.CompletedSteps.Add(step);
                }

                if (direction == WizardStepDirection.Previous && selections.CompletedSteps.Contains(step))
                {
                    selections.CompletedSteps.Remove(step);
                }

                // Same walk as in ExportStepDetails, but with a forward bound of step number 8.
                // UpdateModelForImportStep returns false even after starting the import at
                // Finished, so from there the walk stops only through this bound.
                bool finished = false;
                while (!finished)
                {
                    if (direction != WizardStepDirection.None)
                    {
                        currentStep = (ImportWizardStep)(direction == WizardStepDirection.Next ? (int)currentStep + 1 : (int)currentStep - 1);
                    }

                    importDetails.CurrentStep = currentStep;

                    finished = UpdateModelForImportStep(importDetails);

                    step = (int)currentStep;
                    if (!finished)
                    {
                        if (selections.CompletedSteps.Contains(step))
                        {
                            selections.CompletedSteps.Remove(step);
                        }

                        if (direction == WizardStepDirection.None || (direction == WizardStepDirection.Next && (int)currentStep >= 8) || (direction == WizardStepDirection.Previous && (int)currentStep <= 1))
                        {
                            break;
                        }
                    }
                }

                return Json(importDetails);
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex));
            }
        }

        /// <summary>
        /// Used when the posted selections carry no file name: the stored selections replace the
        /// posted ones. oldProjectDetails holds the posted project details, captured before that
        /// replacement. On the first step, their project choices are copied over the stored ones so
        /// edits made on that page are kept. The lambda assigns to the captured parameters, and the
        /// possibly changed pair is returned afterwards.
        /// </summary>
        private (ImportSelectionDTO, ImportWizardStep) ResetProjectDetails(Guid userId, ImportSelectionDTO selections, ImportWizardStep currentStep)
        {
            With<IImportExportService>(x =>
            {
                ImportSelectionDTO oldSelections = x.GetUserImportSelections(userId);
                var oldProjectDetails = selections.ProjectDetails;

                if (oldSelections != null)
                {
                    selections = oldSelections;

                    // Copies only the project choice, names, slugs and overwrite flags; all other
                    // stored project details, such as those filled in when the file was parsed,
                    // stay as stored.
                    if (currentStep == ImportWizardStep.FileAndProjectDetails && oldProjectDetails != null)
                    {
                        if (selections.ProjectDetails == null)
                        {
                            selections.ProjectDetails = new ImportProjectDetailsDTO();
                        }

                        selections.ProjectDetails.ProjectImportSelection = oldProjectDetails.ProjectImportSelection;
                        selections.ProjectDetails.NewProjectSlug = oldProjectDetails.NewProjectSlug;
                        selections.ProjectDetails.NewProjectName = oldProjectDetails.NewProjectName;
                        selections.ProjectDetails.OverwriteProjectName = oldProjectDetails.OverwriteProjectName;
                        selections.ProjectDetails.OverwriteProjectDetails = oldProjectDetails.OverwriteProjectDetails;
                        selections.ProjectDetails.OverwriteProjectPermissions = oldProjectDetails.OverwriteProjectPermissions;
                        selections.ProjectDetails.OverwriteConfigurationPermissions = oldProjectDetails.OverwriteConfigurationPermissions;
                        selections.ProjectDetails.ExistingProjectSlug = oldProjectDetails.ExistingProjectSlug;
                    }
                }

                // Past the first step, a posted project choice that is missing or None sends the
                // user back to the first step and clears the completed steps.
                if (currentStep != ImportWizardStep.FileAndProjectDetails)
                {
                    if (oldProjectDetails == null || oldProjectDetails.ProjectImportSelection == ProjectImportOption.None)
                    {
                        currentStep = ImportWizardStep.FileAndProjectDetails;
                        selections.CompletedSteps?.Clear();
                    }
                }
            });

            return (selections, currentStep);
        }

        /// <summary>
        /// Loads what the export step in model.CurrentStep needs into the model and returns whether
        /// the step has anything to show; callers skip steps that return false. The Finished case
        /// starts the export instead and returns true. Throws UnauthorizedAccessException when no
        /// user is logged in.
        /// </summary>
        private bool UpdateModelForExportStep(ExportDetailsModel model)
        {
            var selections = model.Selections;
            var currentStep = model.CurrentStep;

            bool resultsReturned = false;

            Guid? userId = Continua.Web.Helpers.GetUserId(User.Identity);
            if (userId.IsNullOrEmpty())
            {
                throw new UnauthorizedAccessException("No user is logged in");
            }

            switch (currentStep)
            {
                case ExportWizardStep.Configurations:

                    IList<ProjectDTO> projects = null;
                    // Only projects whose configurations carry the listed permissions are offered.
                    // Each one is flagged with whether the user may export it and whether they
                    // hold Projects.Administrator on it.
                    With<IProjectService>(s => projects = s.GetListOfProjectsWhereConfigurationsHavePermissions("Projects.Edit", "Configurations.Edit"));

                    model.Projects = projects.Select(p => new EntityModelForImport(p.Id, p.Name, p.Slug) {
                        CanExport = HasPermission(p, "Projects.Edit"),
                        CanAdministrate = HasPermission(p, "Projects.Administrator")
                    }).ToList();

                    if (projects != null && projects.Count > 0)
                    {
                        // An empty ProjectId means no project has been picked yet, so the first
                        // listed project is preselected. A stored id that is no longer in the list
                        // makes the step count as empty.
                        ProjectDTO project = (selections.ProjectId == Guid.Empty) ? projects.FirstOrDefault() : projects.FirstOrDefault(p => p.Id == selections.ProjectId);
                        if (project == null)
                        {
                            return false;
                        }

                        IEnumerable<SecurableEntityDTO> configurations = Enumerable.Empty<SecurableEntityDTO>();
                        With<IConfigurationService>(s => configurations = s.GetSecurableConfigurationEntitiesForProject(project.Id, false));

                        model.Configurations = configurations.OrderBy(c => c.Name, new NaturalComparer())
                                                             .Select(c => new EntityModelForImport(c.Id, c.Name) { CanExport = HasPermission(c, "Configurations.Edit") })
                                                             .ToList();

                        // Writes the chosen project back into the selections, so later steps and
                        // the stored state refer to it.
                        selections.ProjectId = project.Id;
                        selections.ProjectName = project.Name;

                        resultsReturned = true;
                    }
                    break;

                case ExportWizardStep.Repositories:

                    IList<RepositoryScopeDTO> repositories = null;

                    // Related items are only looked up when there is something to relate them to:
                    // the project itself or at least one configuration. When project details are
                    // excluded, Guid.Empty is passed in place of the project id.
                    if (selections.IncludeProjectDetails || selections.ConfigurationIds.Count > 0)
                    {
                        var projectId = selections.IncludeProjectDetails ? selections.ProjectId : Guid.Empty;
                        With<IConfigurationService>(s => repositories = s.GetRelatedRepositories(projectId, selections.ConfigurationIds));
                    }

                    if (repositories != null && repositories.Count > 0)
                    {
                        model.Repositories = repositories.OrderBy(c => c.Name, new NaturalComparer()).ToList();
                        // Tells the view whether project-level items may be chosen, by checking
                        // Projects.Edit on the selected project.
                        With<IProjectService>(s => model.CanExportProjectItems = s.DoesProjectHavePermissions(selections.ProjectId, "Projects.Edit"));
                        resultsReturned = true;
                    }
                    
                    break;

                case ExportWizardStep.Variables:

                    IList<VariableDescriptionDTO> variables = null;

                    // Same lookup rule as the repositories step: project id only when project
                    // details are included, otherwise Guid.Empty.
                    if (selections.IncludeProjectDetails || selections.ConfigurationIds.Count > 0)
                    {
                        var projectId = selections.IncludeProjectDetails ? selections.ProjectId : Guid.Empty;
                        With<IConfigurationService>(s => variables = s.GetRelatedVariables(projectId, selections.ConfigurationIds));
                    }

                    if (variables != null && variables.Count > 0)
                    {
                        model.Variables = variables.OrderBy(c => c.Name, new NaturalComparer()).ToList();
                        With<IProjectService>(s => model.CanExportProjectItems = s.DoesProjectHavePermissions(selections.ProjectId, "Projects.Edit"));
                        resultsReturned = true;
                    }

                    break;

                // Same lookup as for repositories and variables, but no project permission flag is
                // set for shared resources.
                case ExportWizardStep.SharedResources:

                    IList<SharedResourceDescriptionDTO> sharedResources = null;

                    if (selections.IncludeProjectDetails || selections.ConfigurationIds.Count > 0)
                    {
                        var projectId = selections.IncludeProjectDetails ? selections.ProjectId : Guid.Empty;
                        With<IConfigurationService>(s => sharedResources = s.GetRelatedSharedResources(projectId, selections.ConfigurationIds));
                    }

                    if (sharedResources != null && sharedResources.Count > 0)
                    {
                        model.SharedResources = sharedResources.OrderBy(c => c.Name, new NaturalComparer()).ToList();
                        resultsReturned = true;
                    }

                    break;

                case ExportWizardStep.FileDetails:

                    // A name is suggested only when none is set, so a name the user typed survives
                    // revisits of this step. The suggestion includes the project name, passed
                    // through PathUtilities.ReplaceInvalidPathChars with '_' as the replacement,
                    // followed by the local date as yyyy-MM-dd. With no project name, that part is
                    // left out.
                    if (string.IsNullOrWhiteSpace(selections.FileName))
                    {
                        ProjectDTO project = null;
                        With<IProjectService>(s => project = s.GetProjectById(selections.ProjectId));
                        selections.ProjectName = project?.Name;

                        string projectNamePart = string.IsNullOrWhiteSpace(selections.ProjectName) ? string.Empty : $"of ‘{PathUtilities.ReplaceInvalidPathChars(selections.ProjectName, '_', false)}’ ";
                        // For a project named Web, the part before the date reads "of ‘Web’ ",
                        // ending in a space.
                        selections.FileName = $"ContinuaCI Export {projectNamePart}{DateTime.Now.Date:yyyy-MM-dd}";
                    }

                    resultsReturned = true;
                    break;

                // Starts the export with these selections; the finished file is fetched later
                // through DownloadExport.
                case ExportWizardStep.Finished:
                    With<IImportExportService>(x => x.StartExport(selections, (Guid)userId));
                    resultsReturned = true;
                    break;
            }

            return resultsReturned;
        }        

        /// <summary>
        /// Import counterpart of UpdateModelForExportStep. Each data step asks the service what the
        /// uploaded file contains for that section, puts the list into the selections, and reports
        /// true only for a non-empty list. Finished starts the import and returns false.
        /// </summary>
        private bool UpdateModelForImportStep(ImportDetailsModel model)
        {
            var selections = model.Selections;
            var currentStep = model.CurrentStep;

            bool resultsReturned = false;
            
            Guid? userId = Continua.Web.Helpers.GetUserId(User.Identity);
            if (userId.IsNullOrEmpty())
            {
                throw new UnauthorizedAccessException("No user is logged in");
            }

            switch (currentStep)
            {
                case ImportWizardStep.Configurations:

                    With<IImportExportService>(x =>
                    {
                        // The returned list replaces whatever the client posted for this section,
                        // and a null or empty list makes the step count as empty.
                        IList<ImportEntitySelectionDTO> previousConfigurations = x.GetImportedConfigurationDetails(selections, (Guid)userId);
                        model.Selections.Configurations = previousConfigurations;
                        resultsReturned = previousConfigurations != null && previousConfigurations.Count > 0;
                    });
                    break;

                case ImportWizardStep.Repositories:

                    With<IImportExportService>(x =>
                    {
                        IList<ImportEntitySelectionDTO> repositories = x.GetImportedRepositoryDetails(selections, (Guid)userId);
                        model.Selections.Repositories = repositories;
                        resultsReturned = repositories != null && repositories.Count > 0;
                    });
                    break;

                case ImportWizardStep.Variables:

                    With<IImportExportService>(x =>
                    {
                        IList<ImportEntitySelectionDTO> variables = x.GetImportedVariableDetails(selections, (Guid)userId);
                        model.Selections.Variables = variables;
                        resultsReturned = variables != null && variables.Count > 0;
                    });
                    break;

                case ImportWizardStep.SharedResources:

                    // Offered only to users holding Administration.ManageCIServer; for anyone else
                    // the step counts as empty and is skipped.
                    if (!HasPermission("Administration.ManageCIServer"))
                    {
                        resultsReturned = false;
                    }
                    else
                    {
                        With<IImportExportService>(x =>
                        {
                            IList<ImportEntitySelectionDTO> sharedResources = x.GetImportedSharedResourceDetails(selections, (Guid)userId);
                            model.Selections.SharedResources = sharedResources;
                            resultsReturned = sharedResources != null && sharedResources.Count > 0;
                        });
                    }
                    break;

                case ImportWizardStep.IssueConnectors:

                    // Same permission rule as the shared resources step.
                    if (!HasPermission("Administration.ManageCIServer"))
                    {
                        resultsReturned = false;
                    }
                    else
                    {
                        With<IImportExportService>(x =>
                        {
                            IList<ImportEntitySelectionDTO> issueConnectors = x.GetImportedIssueConnectorDetails(selections, (Guid)userId);
                            model.Selections.IssueConnectors = issueConnectors;
                            resultsReturned = issueConnectors != null && issueConnectors.Count > 0;
                        });
                    }
                    break;

                case ImportWizardStep.Options:

                    // The options step has content only when the service returns encryption
                    // details for the upload.
                    With<IImportExportService>(x =>
                    {
                        EncryptionDetailsDTO encryption = x.GetImportedEncryptionDetails((Guid)userId);
                        model.Selections.EncryptionDetails = encryption;
                        resultsReturned = encryption != null;
                    });
                    break;

                case ImportWizardStep.Finished:

                    // resultsReturned stays false here, so callers treat Finished as a step with
                    // nothing to show.
                    With<IImportExportService>(x => x.StartImport(selections, (Guid)userId));
                    break;
            }

            return resultsReturned;
        }

        /// <summary>
        /// Sends the generated export file for the user's stored selections. Any failure is logged,
        /// and the export page is rendered again at the file-details step, whose name Index parses
        /// back into that step.
        /// </summary>
        [HttpGet]
        [Authorize]
        public ActionResult DownloadExport()
        {
            string fileName = string.Empty;

            try
            {
                Guid? userId = Continua.Web.Helpers.GetUserId(User.Identity);
                if (userId.IsNullOrEmpty())
                {
                    throw new UnauthorizedAccessException("No user is logged in");
                }

                var exportDetails = new ExportDetailsModel();

                With<IImportExportService>(x => exportDetails.Selections = x.GetUserExportSelections((Guid)userId));

                // Both checks guard the values read just below: without stored selections or a
                // format there is no file name or extension to use.
                if (exportDetails.Selections == null)
                {
                    throw new ValidationException("No export selections user have been made");
                }

                if (!exportDetails.Selections.ExportFormat.HasValue)
                {
                    throw new ValidationException("No export format has been selected");
                }

                fileName = exportDetails.Selections.FileName;
                var exportFormat = exportDetails.Selections.ExportFormat.Value;

                // Get export content for user
                string exportFileContents = string.Empty;

                try
                {
                    // Passes a 20-minute time span to With for this call, which fetches the
                    // generated content.
                    With<IImportExportService>(x => exportFileContents = x.GetExportContent((Guid)userId), new TimeSpan(0, 20, 0));
                    
                    // Empty content is treated as an expired session, so the user gets a message
                    // instead of an empty file.
                    if (string.IsNullOrEmpty(exportFileContents))
                    {
                        throw new ValidationException("Export content not found - session has expired!");
                    }
                }
                catch(Exception ex)
                {
                    Log.Debug($"An exception occurred while getting export file '{fileName}' content for user {userId}: {ex.ToDetailedString()}");

                    HandleException(ex);
                    // Returns the page directly, so the outer catch does not handle this failure a
                    // second time.
                    return Index("export", ExportWizardStep.FileDetails.ToString());
                }

                // The content is sent as UTF-8 bytes, matching the charset in the content type.
                var byteArray = System.Text.Encoding.UTF8.GetBytes(exportFileContents);

                var extension = exportFormat == ExportFormat.JSON ? ".json" : ".yaml";
                // The extension is added only when missing, compared without regard to case:
                // "build" becomes "build.json" for JSON, while "build.JSON" is kept as it is. Any
                // format other than JSON gets the YAML extension and content type.
                var fileNameToUse = fileName.EndsWith(extension, StringComparison.InvariantCultureIgnoreCase) ? fileName : fileName + extension;
                var contentType = exportFormat == ExportFormat.JSON ? "application/json; charset=utf-8" : "text/x-yaml; charset=utf-8";
                return File(byteArray, contentType, fileNameToUse);
            }
            catch (Exception ex)
            {
                Log.Debug("An exception occurred while downloading export file '" + fileName + "': " + ex.ToDetailedString());

                HandleException(ex);
                return Index("export", ExportWizardStep.FileDetails.ToString());
            }
        }
        
        /// <summary>
        /// Receives an uploaded export file for import, parses it through the service, and stores
        /// it as the start of a fresh import. Every outcome is returned as JSON with the project
        /// details and file name, plus an error text on failure, so the client always gets the same
        /// fields. The separate try blocks let each stage report its own error prefix.
        /// </summary>
        [HttpPost]
        [Authorize]
        public ActionResult UploadExportFile()
        {
            Guid userId;

            ImportProjectDetailsDTO details = new ImportProjectDetailsDTO();
            string fileName = string.Empty;

            try
            {
                Guid? userIdN = Continua.Web.Helpers.GetUserId(User.Identity);
                if (userIdN.IsNullOrEmpty())
                {
                    throw new UnauthorizedAccessException("No user is logged in");
                }

                userId = (Guid)userIdN;
            }
            catch (Exception ex)
            {
                return Json(new { project = details, fileName, error = "Authorisation error: " + ex.Message });
            }
            
            try
            {
                // Only the first uploaded file is read.
                if (Request.Files.Count < 1)
                {
                    return Json(new { project = details, fileName, error = "No files were uploaded" });
                }

                var file = Request.Files[0];
                if (file == null)
                {
                    return Json(new { project = details, fileName, error = "File is missing" });
                }

                fileName = file.FileName;

                if (file.ContentLength < 1)
                {
                    return Json(new { project = details, fileName, error = "File is empty" });
                }

                // Reads exactly ContentLength bytes from the upload stream and decodes them as
                // UTF-8.
                var data = new System.IO.BinaryReader(file.InputStream).ReadBytes(file.ContentLength);
                string importedContent = System.Text.Encoding.UTF8.GetString(data);

                With<IImportExportService>(x => details = x.ParseImportedFile(importedContent, userId));

                // details keeps what the service returned, so the client still receives whatever
                // the parser filled in alongside the error.
                if (!details.ImportSuccess)
                {
                    return Json(new { project = details, fileName, error = "Failed to parse imported file content" });
                }

                // ImportTime is the current time converted to the client's time zone and formatted
                // as a short time.
                details.ImportTime = Continua.Web.Helpers.ToClientTime(DateTime.UtcNow, TimeZoneOffsetInfo).ToShortTimeString();
            }
            catch (Exception ex)
            {
                return Json(new { project = details, fileName, error = "Error reading file content: " + ex.Message });
            }

            try
            {
                // The new selections hold only the file name and the parsed project details,
                // replacing any earlier import wizard state for this user.
                var selections = new ImportSelectionDTO() { FileName = fileName, ProjectDetails = details };
                With<IImportExportService>(x => x.StoreUserImportSelections(userId, selections));
            }
            catch (Exception ex)
            {
                return Json(new { project = details, fileName, error = "Error storing file selection: " + ex.Message });
            }

            return Json(new { project = details, fileName });
        }

        #region Data retrieval

        /// <summary>
        /// Serves the project search box: a page of projects matching query on which the user holds
        /// Projects.Edit, returned as the total count plus slug and name pairs.
        /// </summary>
        [HttpPost]
        public ActionResult GetProjectList(string query, int page, int numberPerPage)
        {
            try
            {
                Shared.PageableEnumeration<ProjectDTO> matchingProjects = null;

                var projectPaging = new Shared.Paging(page, numberPerPage);
                projectPaging.Filter = query;
                With<IProjectService>(x => matchingProjects = x.GetProjectsPaged(projectPaging, "Projects.Edit"));

                return Json(new { Total = matchingProjects.TotalCount, Results = from x in matchingProjects.Items select new { slug = x.Slug, name = x.Name } });
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex, true));
            }
        }

        /// <summary>
        /// Returns the name of the project with the given slug after RequirePermission checks
        /// Projects.Edit on it; a missing name is sent as an empty string.
        /// </summary>
        [HttpPost]
        public ActionResult GetProject(string slug)
        {
            ProjectDTO project;

            try
            {
                project = null;
                With<IProjectService>(x => project = x.GetProjectBySlug(slug, false));

                RequirePermission(project, "Projects.Edit");

                return Json(project?.Name ?? string.Empty);
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex));
            }
        }        

        /// <summary>
        /// Polls import progress. previousTimestamp is parsed with RoundtripKind, so an ISO 8601
        /// value ending in Z keeps its UTC kind; a blank or unparsable value is passed on as null.
        /// The user check sits outside the try, so a missing user raises an exception instead of
        /// returning a JSON error.
        /// </summary>
        [HttpPost]
        public ActionResult GetImportStatusMessages(string previousTimestamp)
        {
            Guid? userId = Continua.Web.Helpers.GetUserId(User.Identity);
            if (userId.IsNullOrEmpty())
            {
                throw new UnauthorizedAccessException("No user is logged in");
            }

            try
            {
                IList<ImportStatusMessage> statusMessages = null;

				DateTime? previousTimestampUtc = null;
				if (!string.IsNullOrWhiteSpace(previousTimestamp) && DateTime.TryParse(previousTimestamp, null, System.Globalization.DateTimeStyles.RoundtripKind, out DateTime prevTS))
				{
					previousTimestampUtc = prevTS;
				}

				With<IImportExportService>(x => statusMessages = x.GetImportStatusMessages((Guid)userId, previousTimestampUtc));

                return Json(statusMessages);
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex));
            }
        }

		/// <summary>
		/// Export counterpart of GetImportStatusMessages, with the same timestamp parsing and the
		/// same user check outside the try.
		/// </summary>
		[HttpPost]
		public ActionResult GetExportStatusMessages(string previousTimestamp)
		{
			Guid? userId = Continua.Web.Helpers.GetUserId(User.Identity);
			if (userId.IsNullOrEmpty())
			{
				throw new UnauthorizedAccessException("No user is logged in");
			}

			try
			{
                IList<ExportStatusMessage> statusMessages = null;

                DateTime? previousTimestampUtc = null;
				if (!string.IsNullOrWhiteSpace(previousTimestamp) && DateTime.TryParse(previousTimestamp, null, System.Globalization.DateTimeStyles.RoundtripKind, out DateTime prevTS))
				{
					previousTimestampUtc = prevTS;
				}

				With<IImportExportService>(x => statusMessages = x.GetExportStatusMessages((Guid)userId, previousTimestampUtc));

				return Json(statusMessages);
			}
			catch (Exception ex)
			{
				return Json(HandleAjaxException(ex));
			}
		}

        #endregion
    }
}
