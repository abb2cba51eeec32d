/*
 * Serves a build's log tab and the AJAX calls that fill it in from the stored log. Both Log
 * actions fetch the build summary, ask IBuildLogService for the state of the log file and log
 * database, put those states in ViewBag, and render the same BuildSectionModel as a partial or
 * full view. The Get*FromLog actions return JSON built from the log file, shaping each DTO through
 * the private Convert*ForJson helpers. The helpers turn stages, actions, executions and messages
 * into anonymous objects with times shown in TimeZoneOffsetInfo, and the message helper also
 * HTML-encodes the text. Errors come back through HandleAjaxException rather than as thrown
 * exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using Continua.Common;
using Continua.Common.Expressions;
using Continua.Common.Services;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Services;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Shared;
using Continua.Shared.Extensions;
using Continua.Shared.Utils;
using Continua.Stepping.Common;
using Continua.Web.Builds.Models;
using System.Text.RegularExpressions;
using Continua.Common.Services.Faults;
using System.ServiceModel;

namespace Continua.Web.Builds.Controllers
{
    public partial class BuildsController : BuildsModuleController
    {
        [HttpPost]
        public ActionResult Log(int id, Guid? stageId)
        {
            try 
            {
                // Only the log part of the summary is requested, because this action just
                // re-renders the log tab and not the full page.
                var fetchOptions = new BuildSummaryFetchOptions { FetchType = BuildSummaryFetchType.Log };
                BuildDTO build = null;
                // The build comes back through the captured local, so it stays null if the service
                // call doesn't assign it.
                With<IBuildUIService>(x => build = x.GetBuildSummaryById(id, fetchOptions));

                var logFileStatus = LogFileStatus.Unknown;
                var logFileSizeInBytes = 0L;
                var logDatabaseStatus = LogDatabaseStatus.Unknown;
                // Both checks run in one service session; the file check returns a status and a
                // byte size as a tuple.
                With<IBuildLogService>(service =>
                {
                    (logFileStatus, logFileSizeInBytes) = service.CheckLogFile(id);
                    logDatabaseStatus = service.CheckLogDataBase(id);
                });

                ViewBag.LogFileStatus = logFileStatus;
                ViewBag.LogDatabaseStatus = logDatabaseStatus;
                var buildSectionModel = new BuildSectionModel(TimeZoneOffsetInfo, build, stageId)
                {
                    ShowStageWarnings = ShowStageWarnings
                };
                string html = RenderPartialViewToString("Partial/_TabLog", buildSectionModel);
                // The client receives the rendered tab HTML inside a JSON object with success set
                // to true.
                var result = new { success = true, html };
                return Json(result);
            }
            catch (Exception ex) 
            {
                // Any failure, including a failed service call or render, becomes JSON from
                // HandleAjaxException instead of an error page.
                return Json(HandleAjaxException(ex, false, true));
            }
        }

        [HttpGet]
        [Breadcrumb("", "view")]
        public ActionResult Log(string slug, int id, Guid? stageId)
        {
            // A model holding only the time zone is built first so that View still has a model if
            // anything below throws.
            var buildSectionModel = new BuildSectionModel(TimeZoneOffsetInfo);
            try
            {
                // The Default and Log fetch types are combined because the full page also needs
                // the version and configuration for its breadcrumbs.
                var fetchOptions = new BuildSummaryFetchOptions { FetchType = BuildSummaryFetchType.Default | BuildSummaryFetchType.Log };
                BuildDTO build = null;
                With<IBuildUIService>(x => build = x.GetBuildSummaryById(id, fetchOptions));

                var logFileStatus = LogFileStatus.Unknown;
                var logDatabaseStatus = LogDatabaseStatus.Unknown;
                var logFileSizeInBytes = 0L;
                With<IBuildLogService>(service =>
                {
                    (logFileStatus, logFileSizeInBytes) = service.CheckLogFile(id);
                    logDatabaseStatus = service.CheckLogDataBase(id);
                });
                ViewBag.LogFileStatus = logFileStatus;
                ViewBag.LogDatabaseStatus = logDatabaseStatus;
                // The byte count is turned into display text here; only this action and
                // GetLogFileStatus put a size on show.
                ViewBag.LogFileSize = FileUtilities.BytesToString(logFileSizeInBytes);

                buildSectionModel = new BuildSectionModel(TimeZoneOffsetInfo, build, stageId)
                {
                    ShowStageWarnings = ShowStageWarnings
                };

                // A PJAX request only swaps the tab content, so it gets the partial HTML and no
                // breadcrumb or configuration setup.
                if (IsPJAXRequest)
                {
                    string tabHtml = RenderPartialViewToString("Partial/_TabLog", buildSectionModel);
                    return Content(tabHtml);
                }
                else
                {
                    SetCurrentConfiguration(build); //done here because the model is the same type used both in this controller's partial action and here, so we want them to use the same data
                    // The breadcrumb version and configuration name are read through
                    // Build.Configuration, which assumes the fetch returned a build with a
                    // configuration.
                    this.SetBreadcrumbData(
                        new BreadcrumbData("view", new { slug, id }, buildSectionModel.Build.Version),
                        new BreadcrumbData("configuration", new { slug, id = buildSectionModel.Build.Configuration.Name }, buildSectionModel.Build.Configuration.Name));
                }
            }
            catch (Exception ex)
            {
                // After HandleException the method falls through and renders the view with
                // whatever model was built before the failure.
                HandleException(ex);
            }

            return View(buildSectionModel);
        }

        private object ConvertStageForJson(StageDTO stageDTO)
        {
            // The display text comes from the enum member name, and the suffix below is added only
            // when all three conditions hold.
            string state = Enum.GetName(typeof(BuildState), stageDTO.State).DeCamelCase();
            if (stageDTO.State == BuildState.SucceededWithErrors && stageDTO.HasWarnings && ShowStageWarnings)
                state += " (with warnings)";

            return new
            {
                Id = stageDTO.Id,
                Name = stageDTO.Name,
                Started = Continua.Web.Helpers.ToShortTimeString(stageDTO.Started, TimeZoneOffsetInfo),
                Finished = Continua.Web.Helpers.ToShortTimeString(stageDTO.Finished, TimeZoneOffsetInfo),
                Elapsed = stageDTO.Elapsed.ToHumanizedSummary(),
                IsSpecial = stageDTO.IsSpecial,
                LastState = state,
                StateClass = Enum.GetName(typeof(BuildState), stageDTO.State).ToLowerInvariant()
            };
        }

        /// <summary>
        /// Collapses an action's executions into one row: earliest start, latest finish, summed
        /// elapsed time and the result of the highest iteration. For example, executions of 1.5 s
        /// and 2 s give a TotalElapsed of 3.5 s. With no executions, TotalElapsed is empty and
        /// Result is "Skipped". The parent ids let the client attach child rows under the right
        /// parent.
        /// </summary>
        private object ConvertActionForJson(ActionDTO actionDTO, string parentRowId = null, Guid? parentItemId = null)
        {
            return new
            {
                Id = actionDTO.Id,
                Name = actionDTO.Name,
                NameEx = actionDTO.NameEx,
                TypeName = actionDTO.TypeName,
                HasChildren = actionDTO.HasChildren,
                FirstStarted = Continua.Web.Helpers.ToShortTimeString(actionDTO.Executions.OrderBy(e => e.Started).Select(e => e.Started).FirstOrDefault(), TimeZoneOffsetInfo),
                LastFinished = actionDTO.Executions.Any(e => !e.Finished.HasValue) ? string.Empty : Continua.Web.Helpers.ToShortTimeString(actionDTO.Executions.OrderByDescending(e => e.Finished).Select(e => e.Finished).FirstOrDefault(), TimeZoneOffsetInfo), // If any are still running, we will give no finished time for the whole action
                TotalElapsed = actionDTO.Executions.Count == 0 ? string.Empty : new TimeSpan(actionDTO.Executions.Sum(e => e.Elapsed.Ticks)).ToHumanizedSummary(),
                Result = actionDTO.Executions.Count == 0 ? "Skipped" : actionDTO.Executions.OrderByDescending(e => e.Iteration).Select(e => Enum.GetName(typeof(SteppingActionResult), e.Result)).FirstOrDefault() ?? string.Empty,
                Executions = actionDTO.Executions.Select(e => ConvertExecutionForJson(e)).ToArray(),
                ParentItemId  = parentItemId,
                ParentRowId = parentRowId
            };
        }

        private object ConvertNewActionForJson(NewActionDTO actionDTO)
        {
            // New actions carry their own parent row and item ids, which are passed on so the
            // client can place them under their parent.
            return ConvertActionForJson(actionDTO, actionDTO.ParentRowId, actionDTO.ParentItemId);
        }

        private object ConvertNewExecutionForJson(NewExecutionDTO executionDTO)
        {
            return ConvertExecutionForJson(executionDTO, executionDTO.ParentRowId, executionDTO.ParentItemId);
        }

        /// <summary>
        /// Shapes one execution; its times use the same time zone as the stage and action rows, so
        /// the columns line up.
        /// </summary>
        private object ConvertExecutionForJson(ExecutionDTO executionDTO, string parentRowId = null, Guid? parentItemId = null)
        {
            return new
            {
                Id = executionDTO.Id,
                Iteration = executionDTO.Iteration,
                IterationText = executionDTO.IterationText,
                Started = Continua.Web.Helpers.ToShortTimeString(executionDTO.Started, TimeZoneOffsetInfo),
                Finished = Continua.Web.Helpers.ToShortTimeString(executionDTO.Finished, TimeZoneOffsetInfo),
                Elapsed = executionDTO.Elapsed.ToHumanizedSummary(),
                HasMessages = executionDTO.HasMessages,
                Result = Enum.GetName(typeof(SteppingActionResult), executionDTO.Result),
                ParentItemId = parentItemId,
                ParentRowId = parentRowId
            };
        }

        private object ConvertMessageForJson(Message steppingMessage, string parentRowId = null, Guid? parentExecutionId = null)
        {
            // Level is the group type plus one for either kind of message group, and 0 for any
            // other message. For example, a group whose GroupType has value 0 gets level 1, and a
            // plain message gets level 0.
            var groupTypeValue = ((int?)(steppingMessage as MessageGroup)?.GroupType ??
                (int?)(steppingMessage as NewMessageGroup)?.GroupType) + 1 ?? 0;

            var messageText = steppingMessage.Text ?? string.Empty;
            var encodedText = string.Empty;
            // Text with the "#HTML:" prefix is sent after the prefix without any encoding, so it
            // reaches the client as raw markup.
            if (messageText.StartsWith("#HTML:"))
                encodedText = messageText.SafeSubstring("#HTML:".Length);
            else
            {
                //we want to encode the breadcrumbs, but only for the log messages that will be visisble in the breadcrumb mode. 
                if (steppingMessage.MessageType.In(MessageStatusType.Verbose, MessageStatusType.Normal) && messageText.IndexOf('\uD83C') >= 0)
                {
                    // After encoding, the &#127838; entity is turned back into the literal
                    // character so the breadcrumb regex can match on it. The regex then wraps its
                    // first capture in a messageBreadcrumb span, and the character is re-encoded
                    // afterward.
                    messageText = EncodeMessageText(messageText)
                        .Replace("&#127838;", "🍞");
                    messageText = _breadcrumbRegEx.Replace(messageText, "<span class=\"messageBreadcrumb\">$1</span>");
                    encodedText = messageText.Replace("🍞", "&#127838;");
                }
                else
                    encodedText = EncodeMessageText(messageText);
            }

            return new
            {
                Id = steppingMessage.Id,
                MessageType = Enum.GetName(typeof(MessageStatusType), steppingMessage.MessageType).ToLowerInvariant(),
                Message = encodedText,
                Level = groupTypeValue,
                ParentExecutionId = parentExecutionId,
                ParentRowId = parentRowId,
                AdditionalMessagesExist = steppingMessage.AdditionalMessagesExist,
                TailCountPlusMessagesExist = steppingMessage.TailCountPlusMessagesExist
            };
        }

        /// <summary>
        /// Encodes text for display as HTML lines. Tabs become three &amp;nbsp; entities, text is
        /// split on \n and rejoined with &lt;br /&gt;, and blank lines are dropped by
        /// RemoveEmptyEntries. Runs of whitespace are then kept visible, and ReplaceLinks turns
        /// recognised links into anchors.
        /// </summary>
        private string EncodeMessageText(string steppingMessageText)
        {
            var encodedText = HttpUtility.HtmlEncode(steppingMessageText ?? string.Empty)
                .Replace("\t", "&nbsp;&nbsp;&nbsp;")
                .Split(new[] { "\n" }, StringSplitOptions.RemoveEmptyEntries);
            for (var i = 0; i < encodedText.Length; i++)
            {
                // The match includes the whitespace character before the run, so "a   b" with
                // three spaces gives three &nbsp; entities. A lone space between words doesn't
                // match and stays a normal space, while leading spaces match from ^ and are all
                // replaced.
                encodedText[i] = Regex.Replace(encodedText[i], "(?:^|\\s)(\\s+)", (match) =>
                {
                    var count = match.ToString().Length;
                    return string.Concat(Enumerable.Repeat("&nbsp;", count));
                });
            }

            var msgText = string.Join("<br />", encodedText);
            // Each link that ReplaceLinks finds becomes an anchor to the "genericview" route, with
            // t and i as route values and n as the link text.
            msgText = msgText.ReplaceLinks((t, i, n) =>
            {
                var url = Url.RouteUrl("genericview", new { t, i });
                return $"<a href=\"{url}\">{n}</a>";
            });

            return msgText;
        }

        private object ConvertNewMessageForJson(NewMessage newSteppingMessage)
        {
            // The message's ParentItemId is passed as the parent execution id, so new messages
            // nest under their execution row.
            return ConvertMessageForJson(newSteppingMessage, newSteppingMessage.ParentRowId, newSteppingMessage.ParentItemId);
        }

        [HttpGet]
        public ActionResult GetLogFileStatus(string slug, int id)
        {
            try
            {
                // Unlike the Log actions, only the file check is made here, since the client only
                // needs the status and size.
                var logFileStatus = LogFileStatus.Unknown;
                long logFileSizeInBytes = 0;
                With<IBuildLogService>(service =>
                {
                    (logFileStatus, logFileSizeInBytes) = service.CheckLogFile(id);
                });

                var fileSize = FileUtilities.BytesToString(logFileSizeInBytes);
                return Json(new { result = logFileStatus, fileSize }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                var ajaxException = HandleAjaxException(ex, false, true);
                // A missing-resource fault is shown with a fixed message saying the clean-up
                // policy removed the log, rather than the generic AJAX error.
                if (ex is FaultException<ResourceMissingFault>)
                {
                    ajaxException.IsError = true;
                    ajaxException.ErrorOverride = true;
                    ajaxException.ErrorMessage = "The log has been removed by the clean up policy.";
                }
                return Json(ajaxException, JsonRequestBehavior.AllowGet);
            }
        }

        [HttpGet]
        public ActionResult GetStagesFromLog(string slug, int id)
        {
            try
            {
                // importSessionGuid holds the current UTC time in round-trip "O" format and is
                // sent back with the stages.
                string importSessionGuid = DateTime.UtcNow.ToString("O");
                IEnumerable<StageDTO> stages = null;
                With<IBuildLogService>(service => {
                    stages = service.GetStagesFromLogFile(id);
                    // A null result is turned into an exception inside the lambda so the catch
                    // below reports it through the normal AJAX error path.
                    if (stages == null)
                        throw new Exception("The log file does not exist or stages are not defined for the log.");
                });

                // The stage projection is lazy and runs when Json serializes the result, so a
                // conversion error surfaces during serialization.
                var result = new { stages = stages.Select(stage => ConvertStageForJson(stage)), importSessionGuid };
                return Json(result, JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                var ajaxException = HandleAjaxException(ex, false, true);
                if (ex is FaultException<ResourceMissingFault>)
                {
                    ajaxException.IsError = true;
                    ajaxException.ErrorOverride = true;
                    ajaxException.ErrorMessage = "The log has been removed by the clean up policy.";
                }
                return Json(ajaxException, JsonRequestBehavior.AllowGet);
            }
        }

        [HttpGet]
        public ActionResult GetActionsFromLog(string slug, int id, Guid stageId, Guid? parentId, Guid? parentExecutionId)
        {
            try
            {
                string importSessionGuid = DateTime.UtcNow.ToString("O");
                IEnumerable<ActionDTO> actions = null;
                With<IBuildLogService>(service => {
                    // Get the execution dtos for the set of actions that are children of the given parent (or top level)
                    actions = service.GetActionsFromLogFile(id, stageId, parentId, parentExecutionId);
                    // A null result is thrown as an exception so it takes the same error path as a
                    // service failure.
                    if (actions == null)
                        throw new Exception("The log file does not exist or the table of stages is missing.");
                });

                var result = new { actions = actions.Select(action => ConvertActionForJson(action)), importSessionGuid };
                return Json(result, JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                // Unlike the stage and status calls, a missing-resource fault here isn't given the
                // clean-up policy message.
                return Json(HandleAjaxException(ex, false, true), JsonRequestBehavior.AllowGet);
            }
        }
    }
}
