/*
 * Serves the JSON endpoints behind a build's page: the build log, pinning, tagging, queue control,
 * unit test lists and test shelving. Each action gets its data inside a With(...) callback on a
 * build, log, configuration or unit test service, then packs the result into an anonymous object
 * and returns it as JSON. The log has two calls: GetMessagesFromLog loads the first batch, or only
 * the tail, and GetUpdatesFromLog is then posted with the client's last-seen markers to get only
 * what changed. Any exception is passed to HandleAjaxException and returned as a JSON payload, not
 * thrown.
 */
using Continua.Common;
using Continua.Common.Enums;
using Continua.Common.Expressions;
using Continua.Common.Services.DataTransferObjects;
using Continua.Common.SharedResources;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Enums;
using Continua.Modules.Builds.Common.Services;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Shared;
using Continua.Shared.DiagnosticsReport;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using Continua.Shared.Utils;
using Continua.Stepping.Common;
using Continua.Variables.Common;
using Continua.Variables.Common.DataTransferObjects;
using Continua.Web.Builds.Models;
using Continua.Web.Controllers;
using Continua.Web.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Mvc;
using System.Web.UI.HtmlControls;

namespace Continua.Web.Builds.Controllers
{
    public partial class BuildsController : BuildsModuleController
    {
        #region Actions

        /// <summary>
        /// Load all log messages for the given build
        /// </summary>
        [HttpGet]
        public ActionResult GetMessagesFromLog(string slug, int id, Guid executionId, int? parentId, int? numberOfMessagesLoadedAlready, bool loadAll = false, bool loadTailOnly = false)
        {
            // Any failure below, including one inside the service callback, is caught at the end
            // and returned as a JSON error payload.
            try
            {
                // Row offset into the log. A client that has already shown 200 messages sends 200,
                // so the next batch starts after them; null means start at row 0.
                var startRow = numberOfMessagesLoadedAlready ?? 0;

                // Retrieve the time the log is current up to
                var logTime = DateTime.UtcNow.ToString("O");

                // Retrieve the log messages for the build
                IList<Message> steppingMessages = null;
                // The callback assigns steppingMessages, which is captured from outside, so the
                // list is read only after With returns.
                With((IBuildLogService service) =>
                {
                    // Check if we only want to load the tail of the log (last X lines)
                    if (loadTailOnly)
                    {
                        // Get the tail of the log
                        steppingMessages = service.GetTailMessages(id, executionId, parentId);

                        // Insert a message to say that something has been "snipped"
                        var longBar = new string('-', 30);
                        // Sequence number for the snip marker. With no parentId it is
                        // Int64.MaxValue, and with parentId 5 it is Int64.MaxValue - 5, so each
                        // parent gets its own marker value.
                        var sequenceCutOff = Int64.MaxValue - (parentId ?? 0);
                        // Inserted at index 0, so the returned list opens with the snip line and
                        // then the tail messages.
                        steppingMessages.Insert(0, new Message(sequenceCutOff, parentId, MessageStatusType.Snip, $"✂ {longBar} SNIP {longBar}"));
                    }
                    else
                    {
                        // We do a max number items (batch size) as well as loadAll since we want to load all messages but not all at once since this can be too much depending on data and network speed, both initially and later when we subscribe
                        // Note: If we are loading all messages then we set batch size to all (-1) 
                        var messageBatchSize = loadAll ? -1 : _maxLogMessageBatchSize;
                        // With loadAll the size is -1 and the service is asked for every message
                        // from startRow. Otherwise at most _maxLogMessageBatchSize rows are
                        // returned.
                        steppingMessages = service.GetMessages(id, executionId, parentId, startRow, messageBatchSize);
                    }
                });

                // If we got no messages (can happen if there are async issues with build log) instantiate an empty list
                if (steppingMessages == null)
                {
                    // An empty list still produces a valid Messages array, so the client gets an
                    // empty array and not null.
                    steppingMessages = new List<Message>();
                }

                // Convert the messages for the client
                var messages = new
                {
                    Messages = steppingMessages.Select(m => ConvertMessageForJson(m)),
                    Time = logTime,
                };

                // Return all messages
                return Json(messages, JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                // Errors come back as JSON with GET allowed, which is the same shape and verb rule
                // as the success path.
                return Json(HandleAjaxException(ex, false, true, true), JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Get any log messages and repeater updates created since this method was last called
        /// </summary>
        [HttpPost]
        public ActionResult GetUpdatesFromLog(string slug, int id, LogItemsToUpdateDTO itemsToUpdate)
        {
            // Retrieve the time the log is current up to
            var logTime = DateTime.UtcNow.ToString("O");

            // logTime is read before this block, so the Time sent back is never later than the
            // data read below, and the CommunicationException branch can reuse it.
            try
            {
                // Setup references in which to retrieve data
                object newMessages = null;
                // These are typed object because each only carries a service result into the
                // anonymous JSON response.
                object newStages = null;
                object newExecutions = null;
                object newActions = null;

                // Stays false unless the build is read and its Finished value is set.
                var buildFinished = false;

                // Each query is given the client's last-seen marker and its in-progress list, so
                // only new records and updates to unfinished ones come back.
                With((IBuildLogService service) =>
                {
                    // Retrieve all active build stages
                    newStages = service.GetUpdatedOrNewStagesForBuild(id, itemsToUpdate.LastStage, itemsToUpdate.StagesInProgress);

                    // Retrieve all build executions
                    newExecutions = service.GetUpdatedOrNewExecutionsForBuild(id, itemsToUpdate.LastExecution, itemsToUpdate.ExecutionsInProgress);

                    // Retrieve all build actions
                    newActions = service.GetUpdatedOrNewActionsForBuild(id, itemsToUpdate.LastAction, itemsToUpdate.ActionsInProgress);

                    // Retrieve all new build messages
                    newMessages = service.GetUpdatedOrNewMessagesForBuild(id, itemsToUpdate.LastMessage, int.MaxValue);

                    // The build is read again on every poll, so the client learns of completion in
                    // the same response that carries the last messages.
                    var build = service.GetBuildById(id);
                    // A build counts as finished once Finished holds a value, whatever its
                    // outcome.
                    buildFinished = build.Finished.HasValue;
                });

                // Construct an object which can be sent back to the client
                var logItems = new
                {
                    NewStages = newStages,
                    NewActions = newActions,
                    NewExecutions = newExecutions,
                    NewMessages = newMessages,
                    Time = logTime,
                    BuildFinished = buildFinished
                };

                // Return any new log messages, etc
                return Json(logItems, JsonRequestBehavior.AllowGet);
            }
            catch (CommunicationException)
            {
                // No longer able to contact the Continua CI server
                //  Build must have been deleted
                // Notify the client
                var logItems = new
                {
                    NewStages = new
                    {
                    },
                    NewActions = new
                    {
                    },
                    NewExecutions = new
                    {
                    },
                    NewMessages = new
                    {
                    },
                    Time = logTime,
                    BuildFinished = false
                };

                // Return any new log messages, etc
                return Json(logItems, JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                // Any failure other than a lost connection is returned through the shared AJAX
                // error handler.
                return Json(HandleAjaxException(ex, false, true, true), JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Asks the build service to end the build's quiet period, then returns true as JSON.
        /// </summary>
        [HttpPost]
        public ActionResult EndQuietPeriod(int id)
        {
            try
            {
                // Only the build id goes to the service, and nothing is read back.
                With((IBuildService x) => { x.EndQuietPeriod(id); });

                // true is sent only after the service call returns without throwing.
                return Json(true);
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex, false, true, true));
            }
        }

        /// <summary>
        /// Asks the build service to skip the queue conditions for this build, and returns true
        /// once that call returns.
        /// </summary>
        [HttpPost]
        public ActionResult SkipQueueConditions(int id)
        {
            try
            {
                With((IBuildService x) => { x.SkipQueueConditions(id); });

                return Json(true);
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex, false, true, true));
            }
        }

        /// <summary>
        /// Returns one page of unit tests for a build, filtered by the posted search criteria,
        /// along with the total count so the grid can page.
        /// </summary>
        [HttpPost]
        public ActionResult PagedUnitTests(int id, int page, int pageSize, string sort, string filter, UnitTestSearchCriteria userData)
        {
            try
            {
                // Starts from the empty enumeration, so the response always has data and
                // TotalCount even if the callback assigns nothing.
                var unitTests = PageableEnumeration<UnitTestDTO>.Empty;
                // The grid's page, page size, sort and filter arguments become the single Paging
                // object that the service reads.
                var paging = new Paging(page, pageSize, sort, filter);
                With((IBuildUIService x) => { unitTests = x.GetUnitTestsForBuild(id, userData, paging); });

                // TotalCount is serialized under its own name next to data, which holds only the
                // current page.
                var results = new
                {
                    data = unitTests,
                    unitTests.TotalCount
                };

                return Json(results);
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex, false, true, true));
            }
        }

        /// <summary>
        /// The same as PagedUnitTests, but returns summary rows from
        /// GetUnitTestsSummaryForBuildPaged.
        /// </summary>
        [HttpPost]
        public ActionResult PagedUnitTestsSummary(int id, int page, int pageSize, string sort, string filter, UnitTestSearchCriteria userData)
        {
            try
            {
                IPageableEnumeration<UnitTestSummaryDTO> unitTests = PageableEnumeration<UnitTestSummaryDTO>.Empty;
                var paging = new Paging(page, pageSize, sort, filter);
                With((IBuildUIService x) => { unitTests = x.GetUnitTestsSummaryForBuildPaged(id, userData, paging); });

                var results = new
                {
                    data = unitTests,
                    unitTests.TotalCount
                };

                return Json(results);
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex, false, true, true));
            }
        }

        /// <summary>
        /// Replaces nothing client-side: it sends the parsed tags to the service and returns the
        /// saved tag list's count and first-ordered item.
        /// </summary>
        [HttpPost]
        public ActionResult TagBuild(int id, string tagString)
        {
            try
            {
                // A null tagString skips the service call, so the response reports zero tags.
                var savedTags = new string[0];

                if (tagString != null)
                {
                    // Tags are split on spaces and line breaks, dropping empties. For example "v1
                    // beta\r\nrc" gives v1, beta and rc.
                    var tags = tagString.Split(new[] {' ', '\n', '\r'}, StringSplitOptions.RemoveEmptyEntries);

                    // savedTags takes whatever array the service returns, not the parsed input.
                    With((IBuildService x) => { savedTags = x.TagBuild(id, tags, false); });
                }

                var naturalOrder = new NaturalComparer();
                // Takes the first entry under NaturalComparer's ordering, or null when no tags
                // were saved.
                var lastTagItem = savedTags.OrderBy(t => t, naturalOrder).FirstOrDefault();

                // Success carries the build id. LastNonEmptyIndex is the count minus one, so it is
                // -1 when no tags were saved.
                var response = new
                {
                    Success = id,
                    LastTagItem = lastTagItem,
                    TagCount = savedTags.Count(),
                    LastNonEmptyIndex = savedTags.Count() - 1
                };

                return Json(response);
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex, false, true, true));
            }
        }

        /// <summary>
        /// id is passed as the configuration key, together with CurrentProjectId, to fetch that
        /// configuration's tags.
        /// </summary>
        [HttpPost]
        public ActionResult GetAvailableTags(string id)
        {
            try
            {
                var allTags = new List<BuildTagDTO>();

                With((IConfigurationService x) => { allTags = x.GetTagsForConfiguration(CurrentProjectId, id); });

                var naturalOrder = new NaturalComparer();
                // The tags are sorted by name with NaturalComparer before serializing.
                return Json(allTags.OrderBy(t => t.Name, naturalOrder));
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex, false, true, true));
            }
        }

        /// <summary>
        /// Pins the build, then reads it back so the response holds the stored pin user, time and
        /// comment.
        /// </summary>
        [HttpPost]
        public ActionResult PinBuild(int id, string comment)
        {
            BuildDTO build = null;

            try
            {
                With((IBuildService x) =>
                {
                    x.PinBuild(id, comment);

                    // The build is re-read after PinBuild inside the same callback, so the values
                    // match what was saved.
                    build = x.GetBuildById(id);
                });

                // A build with no PinUser is reported as pinned by "System". The pin time is
                // converted with TimeZoneOffsetInfo before it is formatted.
                return Json(new
                {
                    Id = id,
                    PinUser = build.PinUser == null ? "System" : build.PinUser.Name,
                    PinTime = build.Pinned.ToClientTime(TimeZoneOffsetInfo).ToString(),
                    build.PinComment
                });
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex, false, true, true));
            }
        }

        [HttpPost]
        public ActionResult UnpinBuild(int id, string comment)
        {
            try
            {
                // Only the id reaches the service. The comment parameter is not passed on.
                With((IBuildService x) => { x.UnpinBuild(id); });

                return Json(new
                {
                    Id = id,
                });
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex, false, true, true));
            }
        }

        /// <summary>
        /// Builds a shelve request from the posted test identity and options, stores it, and
        /// returns the build's unit test URL for the same testType.
        /// </summary>
        [HttpPost]
        public ActionResult ShelveTest(Guid? id, string assembly, string @namespace, string fixture, ShelveScope scope, ShelveFor shelveFor, string comment, int buildId, string testType)
        {
            try
            {
                var shelve = new ShelveUnitTestDTO(id, assembly, @namespace, fixture, scope, shelveFor, comment, buildId);

                // ShelveUnitTest receives the whole DTO, including the build id the request came
                // from.
                With<IUnitTestService>(x => x.ShelveUnitTest(shelve));

                return Json(Url.Action("unittests", new {id = buildId, testType}));
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex, false, true, true));
            }
        }

        /// <summary>
        /// Returns the string form of UnitTestShelvedFor's result for the given test in this build.
        /// </summary>
        [HttpPost]
        public ActionResult UnShelveTestCheck(Guid? id, string assembly, string @namespace, string fixture, int buildId)
        {
            try
            {
                String result = null;

                With<IUnitTestService>(x =>
                {
                    var res = x.UnitTestShelvedFor(id, assembly, @namespace, fixture, buildId);
                    result = res.ToString();
                });

                return Json(result);
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex, false, true, true));
            }
        }

        /// <summary>
        /// Unshelves the test and returns the URL the client should go to next.
        /// </summary>
        [HttpPost]
        public ActionResult UnShelveTest(Guid? id, string assembly, string @namespace, string fixture, int buildId, string testType)
        {
            try
            {
                var redirectUrl = Url.Action("unittests", new {id = buildId, testType});

                var hasMoreShelvedTests = false;

                With<IUnitTestService>(x => { hasMoreShelvedTests = x.UnShelveUnitTest(id, assembly, @namespace, fixture, buildId); });

                // When the test list was filtered to "Shelved" and none remain, the URL drops
                // testType and points at the unfiltered unit test list.
                if (!hasMoreShelvedTests && testType == "Shelved")
                {
                    redirectUrl = Url.Action("unittests", new {id = buildId});
                }

                return Json(redirectUrl);
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex, false, true, true));
            }
        }

        /// <summary>
        /// Returns the shelve details for a test as strings. If nothing is found, every field stays
        /// an empty string.
        /// </summary>
        [HttpPost]
        public ActionResult GetShelveInfo(Guid? id, string assembly, string @namespace, string fixture, int buildId)
        {
            try
            {
                UnitTestShelveDTO shelveInfo = null;
                var project = string.Empty;
                var configuration = string.Empty;
                var shelvedBy = string.Empty;
                var shelvedOn = string.Empty;
                var shelveFor = string.Empty;
                var note = string.Empty;

                With<IUnitTestService>(x =>
                {
                    shelveInfo = x.GetShelveInfo(id, assembly, @namespace, fixture, buildId);
                });

                if (shelveInfo != null)
                {
                    // Gives the label "Project" when the shelve holds a project and null
                    // otherwise, and the configuration line below works the same way.
                    project = shelveInfo.Project != null ? "Project" : null;

                    configuration = shelveInfo.Configuration != null ? "Configuration" : null;

                    shelvedBy = shelveInfo.ShelvedBy.Name;

                    // The shelve time is converted to the client's zone before formatting, as in
                    // PinBuild.
                    shelvedOn = shelveInfo.ShelvedOn.ToClientTime(TimeZoneOffsetInfo).ToString();

                    shelveFor = shelveInfo.ShelvedFor.ToString();

                    note = shelveInfo.Comment;
                }

                var result = new
                {
                    Project = project,
                    Configuration = configuration,
                    ShelvedBy = shelvedBy,
                    ShelvedOn = shelvedOn,
                    ShelvedFor = shelveFor,
                    Note = note
                };

                return Json(result);
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex, false, true, true));
            }
        }


        #endregion Actions

        #region Unit Test Responses

        /// <summary>
        /// Returns a test's error text and stack trace, both ready to put into HTML.
        /// </summary>
        [HttpPost]
        public ActionResult GetErrorMessageForUnitTest(Guid? id)
        {
            try
            {
                UnitTestMessageDTO message = null;

                if (id.HasValue)
                {
                    // With no id, the service is never called and both fields come back empty.
                    With((IUnitTestService x) => { message = x.GetErrorMessageForUnitTest(id.Value); });
                }

                string errText = string.Empty;
                if (!string.IsNullOrWhiteSpace(message?.Message))
                {
                    // Newlines become <br /> first, and then RemoveHtmlXss runs on the combined
                    // string.
                    errText = message.Message.Replace("\n", "<br />").RemoveHtmlXss();
                }

                string stackTrace = string.Empty;
                if (!string.IsNullOrWhiteSpace(message?.StackTrace))
                {
                    stackTrace = message.StackTrace.Replace("\n", "<br />").RemoveHtmlXss();
                }

                // A stack trace that matches the error text, ignoring case, is blanked so the same
                // text is not returned twice.
                if (!string.IsNullOrWhiteSpace(stackTrace) && stackTrace.Equals(errText, StringComparison.OrdinalIgnoreCase))
                {
                    stackTrace = string.Empty;
                }
                
                var response = new
                {
                    ErrText = errText,
                    StackTrace = stackTrace
                };

                return Json(response);
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex, false, true, true));
            }
        }
        #endregion Unit Test Responses
        
        #region Helper Methods
        /// <summary>
        /// Shared paging argument, built with the same page-then-size argument order that the paged
        /// unit test actions use.
        /// </summary>
        private readonly Paging _changesetSummaryPaging = new Paging(1, 10);

        private static readonly Regex _breadcrumbRegEx = new Regex("##🍞([^\uD83C]*)🍞##", RegexOptions.Compiled);

        /// <summary>
        /// Returns quietly when the build or its configuration is null, and otherwise passes the
        /// configuration's id, name and permissions to the overload.
        /// </summary>
        private void SetCurrentConfiguration(BuildDTO build)
        {
            if (build == null || build.Configuration == null)
                return;

            SetCurrentConfiguration(build.Configuration.Id, build.Configuration.Name, build.Configuration.Permissions);
        }

        #endregion Helper Methods
    }
}
