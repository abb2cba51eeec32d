/*
 * Serves the JSON and file responses behind the build page's requeue, promote, refresh,
 * changeset-file and log-download actions. Each action gets its data through With<T>, which runs a
 * lambda against a named service, and copies results into locals declared before the try block.
 * Service failures are caught and turned into an AJAX error object, an error message or a
 * redirect. The requeue and promote dialogs share the same steps: load the configuration, load the
 * build's variable values, then fill in option lists for variables whose choices must be expanded
 * on the server. The posted Promote action then reads the submitted variables back from the form.
 */
using System;
using System.Linq;
using System.ServiceModel;
using System.Collections.Generic;
using System.Web.Mvc;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Common;
using Continua.Shared.Constants;
using Continua.Variables.Common.DataTransferObjects;
using Continua.Web.Builds.Models;
using Continua.Modules.Builds.Common.Services;
using Continua.Common.Services.Faults;
using Continua.Shared.Exceptions;

namespace Continua.Web.Builds.Controllers
{
    /// <summary>
    /// BuildsController intercepts all requests to the Builds tab.
    /// </summary>
    public partial class BuildsController : BuildsModuleController
    {
        #region Requeue Actions

        /// <summary>
        /// Gets the Modal contents for the Requeue Build action, with Configuration Conditions and Variable Options.
        /// </summary>
        [HttpGet]
        public ActionResult RequeueBuildWithOptions(int id)
        {
            // These defaults are what the lambdas overwrite; the response is built from them only
            // after the try block completes without an exception.
            var config = new ConfigurationDTO();
            BuildDTO sourceBuild = null;
            var canSkipConditions = false;
            var tabSequence = string.Empty;

            try
            {
                // Load build
                With<IBuildService>(x => { sourceBuild = x.GetBuildById(id); });

                // Load the configuration for the Build we're going to queue
                With<IConfigurationService>(x =>
                {
                    // The configuration is looked up through the source build, so the build must
                    // be loaded first.
                    config = x.GetConfigurationById(sourceBuild.Configuration.Id);

                    // Skipping conditions is offered only if the configuration has at least one
                    // enabled BeforeQueue condition marked CanSkip, and the user also holds the
                    // Builds.SkipConditions permission on that configuration.
                    var hasSkipConditionsPermission = config.Conditions.Any(c => c.Enabled &&
                        c.Behaviour == ConfigurationConditionBehaviour.CanSkip &&
                        c.Type == Continua.Modules.Builds.Common.Enums.ConfigurationQueueConditionType.BeforeQueue);

                    canSkipConditions = hasSkipConditionsPermission && HasPermission(config, "Builds.SkipConditions");
                });

                // Load the Variables from the Build
                With<IBuildService>(x =>
                {
                    // Variables carry the values used by build id, so the dialog is prefilled with
                    // what the source build ran with.
                    config.Variables = x.GetVariablesForBuild(config, id);

                    var expandableVariables = config.Variables.Where(v => v.ShouldExpandOptionList());

                    if (expandableVariables.Any())
                    {
                        // The expanded prompt lists are fetched once per configuration and matched
                        // to variables by name; a variable with no entry keeps its existing option
                        // list.
                        var expandedVariables = x.GetExpandedVariablePrompts(config.Id);

                        foreach (var expandedVariable in expandableVariables)
                        {
                            if (expandedVariables.ContainsKey(expandedVariable.Name))
                            {
                                var options = expandedVariables[expandedVariable.Name];
                                // Each option pair becomes a label from its key and a value from
                                // its value, kept at the same index in both arrays.
                                expandedVariable.OptionListLabels = options.Select(f => f.Key).ToArray();
                                expandedVariable.OptionListValues = options.Select(g => g.Value).ToArray();

                                // If every option value is null, the values array is dropped and
                                // only labels are kept. For example, options {"A": null, "B":
                                // null} leave labels ["A","B"] and no values.
                                if (expandedVariable.OptionListValues.All(i => i == null))
                                {
                                    expandedVariable.OptionListValues = null;
                                }
                            }
                        }
                    }

                    tabSequence = x.GetQueueOptionsTabSequence(config.Id);
                });
            }
            catch (Exception e)
            {
                // Any failure while loading the build, configuration or variables returns an error
                // JSON instead of a partial dialog.
                return Json(HandleAjaxException(e, false, true, true), JsonRequestBehavior.AllowGet);
            }

            var variablePrompt = Helpers.RenderVariablePrompt(TimeZoneOffsetInfo, config.Variables, false);

            // Get changesets to show
            var changesets = new List<ChangesetDTO>();
            // Reduces the source build's changesets to one per repository.
            foreach (var changeset in sourceBuild.Changesets)
            {
                // We only want the latest changeset per repository
                var repeatedChangeset = changesets.FirstOrDefault(x => x.RepositoryId == changeset.RepositoryId);
                if (repeatedChangeset != null)
                {
                    // A changeset is skipped if it has a lower OrderNumber, or the same
                    // OrderNumber and an earlier Created time. Example: for one repository, orders
                    // 5 then 7 leave only 7; two with order 7 keep the later-created one. A
                    // replaced entry moves to the end of the list.
                    if (changeset.OrderNumber < repeatedChangeset.OrderNumber ||
                        (changeset.OrderNumber == repeatedChangeset.OrderNumber && changeset.Created < repeatedChangeset.Created))
                    {
                        // Ignore this changeset - already do have the same one or a new one in the list
                        continue;
                    }

                    // Replace with the latest changeset for this repository
                    changesets.Remove(repeatedChangeset);
                }

                changesets.Add(changeset);
                
            }

            // The Url targets this same action with the build and configuration ids, and only four
            // changeset fields are serialized for display.
            return Json(
                new
                {
                    Configuration = config,
                    CanSkipConditions = canSkipConditions,
                    VariablePrompt = variablePrompt,
                    Url = Url.Action(nameof(RequeueBuildWithOptions), new { id = sourceBuild.Id, configurationId = config.Id }),
                    BuildNumber = sourceBuild == null ? 0 : sourceBuild.BuildNumber,
                    Version = sourceBuild == null ? string.Empty : sourceBuild.Version,
                    Priority = sourceBuild == null ? BuildPriority.Normal : sourceBuild.Priority,
                    SourceBuildId = sourceBuild == null ? 0 : sourceBuild.Id,
                    Changesets = changesets.Select(x => new
                    {
                        x.Id,
                        x.Comment,
                        x.RepositoryName,
                        x.RepositoryChangeId
                    }),
                    Comment = sourceBuild.StartComment,
                    TabSequence = tabSequence
                },
                JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Gets the Modal contents for the Promote Stage action, with Stage Conditions and Variable Options.
        /// </summary>

        [HttpGet]
        public ActionResult PromoteStage(Guid stageId, string configurationId, int buildId)
        {
            // configurationId may arrive as a standard Guid string; any other text is decoded as
            // the ShortGuid form.
            if (!Guid.TryParse(configurationId, out var configurationIdGuid))
            {
                configurationIdGuid = Shared.Utils.ShortGuid.Decode(configurationId);
            }

            var config = new ConfigurationDTO();
            var build = (BuildDTO)null;

            try
            {
                // Load the configuration for the Build we're going to promote
                With<IConfigurationService>(x => { config = x.GetConfigurationById(configurationIdGuid); });

                // Load the Variables from the Build
                With<IBuildService>(x =>
                {
                    config.Variables = x.GetVariablesForBuild(config, buildId);

                    var expandableVariables = config.Variables.Where(v => v.ShouldExpandOptionList());

                    if (expandableVariables.Any())
                    {
                        var expandedVariables = x.GetExpandedVariablePrompts(config.Id);

                        foreach (var expandedVariable in expandableVariables)
                        {
                            if (expandedVariables.ContainsKey(expandedVariable.Name))
                            {
                                var options = expandedVariables[expandedVariable.Name];
                                expandedVariable.OptionListLabels = options.Select(f => f.Key).ToArray();
                                expandedVariable.OptionListValues = options.Select(g => g.Value).ToArray();

                                if (expandedVariable.OptionListValues.All(i => i == null))
                                {
                                    expandedVariable.OptionListValues = null;
                                }
                            }
                        }
                    }

                    // The build is loaded only to show its stage name, number and version in the
                    // dialog.
                    build = x.GetBuildById(buildId);
                });
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e, false, true, true), JsonRequestBehavior.AllowGet);
            }

            // Falls back to an empty name when the build, its stage list or the matching stage is
            // absent.
            var stageName = build?.Stages?.Where(s => s.Id == stageId).Select(s => s.Name).FirstOrDefault() ?? string.Empty;
            // Passes true here, while the requeue dialog passes false for the same argument.
            var variablePrompt = Helpers.RenderVariablePrompt(TimeZoneOffsetInfo, config.Variables, true);

            return Json(new
            {
                Configuration = config,
                VariablePrompt = variablePrompt,
                Url = Url.Action(nameof(Promote), "builds", new { config.Id, stageId }),
                stageId,
                stageName,
                BuildNumber = build == null ? 0 : build.BuildNumber,
                Version = build == null ? string.Empty : build.Version
            }, JsonRequestBehavior.AllowGet);

        }

        /// <summary>
        /// Gets the details notifying the user whether any associated files will be cleaned up if they proceed with the requeue,
        /// this is mainly targeted towards Workflow Stages, but can be used for Unstyled as well.
        /// </summary>

        [HttpGet]
        public ActionResult GetRequeueStageDetails(Guid stageId)
        {
            StageRequeueDetailsDTO stageDetails = null;

            try
            {
                With<IBuildUIService>(x =>
                {
                    // The returned details say which artifacts, reports, logs and other files
                    // requeueing this stage would clean up.
                    stageDetails = x.GetStageRequeueDetails(stageId);

                });
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e, false, true, true), JsonRequestBehavior.AllowGet);
            }

            // The Url lets the client post to RequeueStage for this stage once the user has seen
            // the cleanup details.
            return Json(new
            {
                Url = Url.Action("RequeueStage", "builds", new { stageId }),
                stageId,
                stageDetails.StageName,
                stageDetails.BuildNumber,
                stageDetails.BuildVersion,
                stageDetails.ConfigurationVersion,
                stageDetails.LatestConfigurationVersion,
                stageDetails.ArtifactsCleaned,
                stageDetails.ReportsCleaned,
                stageDetails.LogsCleaned,
                stageDetails.OtherFilesCleaned
            }, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Requeues the Build Stage using its previous configuration
        /// </summary>

        [HttpPost]
        public ActionResult RequeueStage(Guid stageId, int configurationVersion)
        {
            // Defaults to a failed result with an empty status until the service returns its
            // tuple.
            var response = (success: false, status: string.Empty);

            try
            {
                With<IBuildService>(x =>
                {
                    response = x.RequeueStage(stageId, configurationVersion);
                });
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e, false, true, true), JsonRequestBehavior.AllowGet);
            }

            // Passes the service's success flag and status through as-is.
            return Json(new { success = response.success, status = response.status });
        }

        /// <summary>
        /// ValidateInput(false) turns off MVC request validation, so posted variable values
        /// containing markup-like text reach this action.
        /// </summary>
        [HttpPost]
        [ValidateInput(false)]
        public ActionResult Promote(Guid id, Guid stageId)
        {
            var build = new BuildDTO();
            ConfigurationDTO config = null;

            try
            {
                // Only an ExpressionFault from loading the configuration is caught here; other
                // exceptions from this call are not handled in this action.
                With<IConfigurationService>(service =>
                {
                    config = service.GetConfigurationById(id);
                });
            }
            catch (FaultException<ExpressionFault> ex)
            {
                var error = new AjaxError { ErrorMessage = $"An error occurred while loading configuration '{id}'.\nDetails: {ex.Message}" };

                return Json(error);
            }

            // Collects every form field whose key begins with "Variables[" (any case) into a
            // name-to-value dictionary.
            var variables = new Dictionary<string, string>();
            for (var i = 0; i < Request.Form.Count; i++)
            {
                var key = Request.Form.Keys[i];
                if (key.StartsWith("Variables[", StringComparison.OrdinalIgnoreCase))
                {
                    // GetValues returns all values posted under the key, so fields with several
                    // values are passed on together.
                    var variableValues = Request.Form.GetValues(i);
                    Helpers.AddPostedVariable(config, variables, key, variableValues);
                }
            }

            try
            {
                // Posted values are checked against the configuration's variables before the stage
                // is promoted.
                ValidateVariables(config?.Variables, variables);

                With<IBuildService>(x =>
                {
                    build = x.PromoteStage(stageId, variables);
                });

                // Runs only after the promotion succeeded and returned a build.
                SetCurrentConfiguration(build);
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e, false, true, true), JsonRequestBehavior.AllowGet);
            }

            // The promoted stage's name is looked up in the returned build, giving an empty string
            // if the stage is not found.
            var stage = build.Stages.FirstOrDefault(s => s.Id == stageId);
            var stageName = stage == null ? string.Empty : stage.Name;

            return Json(new
            {
                build.Id,
                build.BuildNumber,
                build.Version,
                stageName
            });
        }

        #endregion Requeue Actions

        #region Header Actions

        /// <summary>
        /// Returns re-rendered partial views and counters so the client can refresh a build's
        /// header, stages and details without reloading the page.
        /// </summary>
        [HttpPost]
        public JsonResult StageRefresh(int id, bool viewPage = false, bool commentsPage = false)
        {
            try
            {
                var build = (BuildDTO)null;

                // Don't fetch a new page of changesets unless viewing details
                // Also allows us to avoid wiping out the list of stages for builds with a very large number of changesets
                var fetchOptions = new BuildSummaryFetchOptions
                {
                    FetchType = viewPage ? BuildSummaryFetchType.Summary | BuildSummaryFetchType.Config | BuildSummaryFetchType.ChangeSet : BuildSummaryFetchType.Summary | BuildSummaryFetchType.Config,
                };

                // Only request comments if we're viewing details page or displaying a card with a comments section
                if (commentsPage)
                {
                    fetchOptions.FetchType |= BuildSummaryFetchType.Comments;
                }

                // Changeset paging applies only on the details page, the only case that fetches
                // changesets.
                var changesetsSummaryPaging = viewPage ? _changesetSummaryPaging : null;

                With<IBuildUIService>(x =>
                {
                    build = x.GetBuildSummaryById(id, fetchOptions, changesetsSummaryPaging);
                });

                var stagesModel = new BuildSectionModel(TimeZoneOffsetInfo, build) { ShowStageWarnings = ShowStageWarnings };

                // Clear metrics for stage refreshes, since they're quite expensive queries and not required for stage refresh page or build tiles
                if (!viewPage)
                {
                    // Metrics are dropped from the model whenever the details page is not being
                    // refreshed.
                    stagesModel.Build.Metrics.Clear();
                }

                // The pin/tag panel shows only on the details page for a build whose summary state
                // is Finished or whose state is Paused.
                var viewPinTag = viewPage && (build.SummaryState == BuildSummaryState.Finished || build.State == BuildState.Paused) ? true : false;

                // The details-only columns are null outside the details page, and comments are
                // rendered when either the details or the comments view asks for them.
                var resultData = new
                {
                    Model = true,
                    build.Version,
                    Finished = build.Finished.HasValue,
                    Stages = RenderPartialViewToString("Partial/_Stages", stagesModel),
                    LeftColumnOne = viewPage ? RenderPartialViewToString("Partial/_DetailsStatus", stagesModel) : null,
                    Controls = RenderPartialViewToString("Partial/_BuildControlButtons", stagesModel),
                    LeftColumnTwo = viewPage ? RenderPartialViewToString("Partial/_DetailsSummary", stagesModel) : null,
                    LeftColumnThree = viewPage ? RenderPartialViewToString("Partial/_DetailsTests", stagesModel) : null,
                    LeftColumnFour = viewPage ? RenderPartialViewToString("Partial/_DetailsChanges", stagesModel) : null,
                    LeftColumnFive = viewPage && viewPinTag ? RenderPartialViewToString("Partial/_DetailsPinTag", stagesModel) : null,
                    Comments = (viewPage || commentsPage) ? GenerateComments(build) : null,
                    Counters = new
                    {
                        build.ArtifactCount,
                        build.ChangesetCount,
                        build.CommentCount,
                        build.IssueCount,
                        build.ReportCount,
                        stagesModel.UnitTestSummary.ErroredTests,
                        stagesModel.UnitTestSummary.NewFailedTests,
                        stagesModel.UnitTestSummary.TotalTests,
                        StatusHistory = stagesModel.StatusHistory.Count(),
                        build.VariableCount
                    }
                };

                return Json(resultData);
            }
            catch (Exception e)
            {
                // Unlike the GET actions, errors here are returned without AllowGet because this
                // action is POST only.
                return Json(HandleAjaxException(e, false, true, true));
            }
        }

        #endregion Summary Header Actions

        #region Build Action Events

        [Authorize]
        [HttpPost]
        public ActionResult ChangesetFiles(Guid id)
        {
            var changeset = new ChangesetDTO();
            var result = string.Empty;

            try
            {
                With<IRepositoryService>(x =>
                {
                    // Loads the changeset so its file list can be rendered as HTML.
                    changeset = x.GetChangesetById(id, true);
                });

                result = RenderPartialViewToString("Partial/_ChangesetFiles", changeset.Files);
            }
            catch (Exception e)
            {
                // On failure the exception is handled and an empty string is returned as the
                // content.
                HandleException(e);
            }

            return Content(result);
        }

        #endregion Build Action Events

        #region Build logs

        [HttpPost]
        public ActionResult GenerateLog(int id, bool regenerateIfErrored = false)
        {
            var status = string.Empty;
            try
            {
                // The status string comes straight from the log service and is returned alongside
                // success = true.
                With<IBuildLogService>(s => status = s.GenerateLogFile(id, regenerateIfErrored));
                return Json(new{ success = true, status});
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e, false, true, true));
            }
        }


        /// <summary>
        /// Downloads the generated build log file for the specified stage using a memory acceptable streaming method.
        /// </summary>
        [HttpGet]
        [Authorize]
        public ActionResult DownloadLog(int id)
        {
            string filePath;
            System.IO.Stream logFileStream = null;
            var fileLength = 0L;
            string fileName = null;
            try
            {
                filePath = null;
                // The service returns the path, length and download name in one tuple; the path
                // must be set before the stream is requested.
                With<IBuildLogService>(b =>
                {
                    (filePath, fileLength, fileName) = b.GetLogFileDetails(id);
                });

                // A blank path is turned into a fault so it goes through the catch handling below.
                if (string.IsNullOrWhiteSpace(filePath))
                {
                    throw new ResourceNotFoundException("The log file path is empty!").AsFault();
                }

                // StreamedResponse makes the service return the file as a stream rather than a
                // buffered message.
                With<IFileStreamingService>(b =>
                {
                    logFileStream = b.GetLogFileStream(id, filePath);
                }, transferMode: TransferMode.StreamedResponse);
            }
            catch (FaultException<ResourceMissingFault> fault)
            {
                // A missing resource sends the user back to the referring page, or to the site
                // root if there is none.
                HandleException(fault);
                if (Request.UrlReferrer == null)
                {
                    return Redirect("/");
                }

                return Redirect(Request.UrlReferrer.ToString());
            }
            catch (Exception e)
            {
                // Any other error returns to the referrer, or to this build's view page when there
                // is no referrer.
                HandleException(e);
                if (Request.UrlReferrer == null)
                {
                    return RedirectToAction("view", new { id });
                }

                return Redirect(Request.UrlReferrer.ToString());

            }

            // A null stream with no exception also redirects, but no error is recorded.
            if (logFileStream == null)
            {
                if (Request.UrlReferrer == null)
                {
                    return RedirectToAction("view", new { id });
                }

                return Redirect(Request.UrlReferrer.ToString());
            }

            // Turning off output buffering lets the file be written to the client as it is read
            // instead of held in memory first.
            Response.BufferOutput = false;
            // Content-Length is sent only for a positive length, so an unknown or zero length
            // leaves the header out.
            if (fileLength > 0)
                Response.AddHeader("Content-Length", fileLength.ToString());
            // FileStreamResult writes the stream to the response and disposes it afterwards; the
            // name falls back to buildlog.txt.
            return new FileStreamResult(logFileStream, "text/plain") { FileDownloadName = fileName ?? "buildlog.txt" };
        }

        #endregion Build Logs
    }
}
