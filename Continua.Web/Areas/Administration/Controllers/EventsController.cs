/*
 * Serves the administration event log and the diagnostics report pages, fetching all data through
 * ICoreService inside this.With callbacks. GetEvents picks which events to load from an optional
 * id, and GetEventLogModel turns each EventDTO into an EventLogModel with encoded, linked message
 * HTML. The GET Index renders the first page with settings from a cookie and the query string,
 * while the POST Index returns the same models as JSON rows for paging and filtering. Page actions
 * report failures through HandleException, and JSON actions return the result of
 * HandleAjaxException instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Web;
using System.Web.Mvc;
using Continua.Common.Services.Contracts;
using Continua.Common.Services.DataTransferObjects;
using Continua.Shared;
using Continua.Shared.DiagnosticsReport;
using Continua.Shared.Extensions;
using Continua.Web.Models;

namespace Continua.Web.Areas.Administration.Controllers
{
    public class EventsController : ContinuaController
    {
        /// <summary>
        /// The id may name either a single event or a source entity, so an event lookup is tried
        /// first and a source lookup second. The unfiltered paged list is the fallback when neither
        /// yields anything. The events argument is reassigned inside the callback, and callers pass
        /// an empty enumeration as the starting value.
        /// </summary>
        private PageableEnumeration<EventDTO> GetEvents(Guid? id, PageableEnumeration<EventDTO> events, Paging paging, bool includeWarnings)
        {
            this.With<ICoreService>(x =>
            {
                var filledEvents = false;

                if (id.HasValue)
                {
                    EventDTO eventDto;
                    if (x.TryGetEventById(id.Value, out eventDto))
                    {
                        // A single found event is wrapped in a fresh enumeration holding one item,
                        // and the paging argument is not applied to it.
                        events = new PageableEnumeration<EventDTO>();
                        events.Items.Add(eventDto);
                        ViewBag.SingleItem = true;
                        filledEvents = true;
                    }
                    else
                    {
                        events = x.GetEventsForSource(id.Value, true, paging, includeWarnings);

                        // A source with no events, or an id matching nothing, leaves filledEvents
                        // false, so the full event list is shown instead.
                        if (events.Any())
                        {
                            // The source shown in the view is the Entity of the first returned
                            // event, which can be null if that event has no entity.
                            ViewBag.SingleSource = events.Select(e => e.Entity).FirstOrDefault();
                            filledEvents = true;
                        }
                    }
                }

                if (!filledEvents)
                {
                    events = x.GetEvents(paging, includeWarnings);
                }
            });

            return events;
        }

        /// <summary>
        /// Builds the view model for one event, optionally highlighting the filter text inside the
        /// message. Route URLs are resolved here, so it needs the controller's Url helper and
        /// request context.
        /// </summary>
        private EventLogModel GetEventLogModel(EventDTO eventDto, string filter = null)
        {
            bool hasEntity = eventDto.Entity != null;

            string entityUrl = hasEntity
                ? Url.RouteUrl("GenericView", new { type = eventDto.Entity.TypeId, id = eventDto.Entity.Id })
                : null;

            string entityName = hasEntity
                ? eventDto.Entity.Name
                : null;

            // The message is HTML-encoded before the line-break and anchor markup are inserted, so
            // the added tags are kept while text from the event is escaped. The ReplaceLinks
            // callback turns the type, id and name it receives into an anchor to the GenericView
            // route.
            var eventMessage = HttpUtility.HtmlEncode(eventDto.Message)
                                   .Replace("\n", "<br />")
                                   .ReplaceLinks((t, i, n) =>
                                                   {
                                                       string resolvedUrl = Url.RouteUrl("genericview", new { type = t, id = i });
                                                       return "<a href=\"" + resolvedUrl + "\">" + n + "</a>";
                                                   });

            // Any message type other than "error", compared case-insensitively, is shown as a
            // warning: "ERROR" gives Error, and "info" gives Warning.
            return new EventLogModel
                       {
                           Id = eventDto.Id,
                           ExportUrl = Url.Action("export", new { id = eventDto.Id }),
                           Date = Helpers.ToClientTime(eventDto.Date, TimeZoneOffsetInfo).ToString("F"),
                           DateString = Helpers.ToHumanizedSummary(eventDto.Date, TimeZoneOffsetInfo, true),
                           HasEntity = eventDto.Entity != null,
                           EntityUrl = entityUrl,
                           EntityName = entityName,
                           Message = filter == null ? eventMessage : eventMessage.HighlightFilterInHtmlText(filter),
                           Resolved = eventDto.Resolved,
                           ResolveUrl = Url.Action("resolveevent", new { id = eventDto.Id }),
                           MessageType = eventDto.MessageType.ToLower() == "error" ? "Error" : "Warning",
                           MessageTypeIcon = eventDto.MessageType.ToLower() == "error" ? "icon-cancel-circle2" : "icon-warning"
                       };
        }

        [Breadcrumb("Event Log")]
        [Authorize]
        [HttpGet]
        public ActionResult Index(Guid? id)
        {
            // Starting with an empty model means the view still gets a valid model when an
            // exception is caught below.
            var events = PageableEnumeration<EventLogModel>.Empty;

            ViewBag.SingleSource = null;
            ViewBag.SingleItem = false;
            ViewBag.IdProvided = id.HasValue;

            try
            {
                RequirePermission("Administration.Administrator");

                // Warnings are shown unless the cookie holds a parseable false value.
                // bool.TryParse ignores case, so "False" hides warnings, while "no" fails to parse
                // and leaves them shown.
                var showWarnings = true;

                if (Request.Cookies["show-event-log-warnings"] != null)
                {
                    bool showWarningCookieValue;

                    if (bool.TryParse(Request.Cookies["show-event-log-warnings"].Value, out showWarningCookieValue))
                    {
                        if (!showWarningCookieValue)
                        {
                            showWarnings = false;
                        }
                    }
                }

                var paging = Paging.Default;
                var filter = Request.QueryString["filter"];

                // Only a non-empty filter query value is copied onto the paging settings.
                if (!string.IsNullOrEmpty(filter))
                {
                    paging.Filter = filter;
                }

                var ev = PageableEnumeration<EventDTO>.Empty;

                ev = GetEvents(id, ev, paging, showWarnings);

                // Projects the DTO page into view models and carries over TotalCount, PageSize and
                // PageNo so the view can render paging. No filter highlighting is applied on this
                // path.
                events = new PageableEnumeration<EventLogModel>(ev.Select(eventDto => GetEventLogModel(eventDto)).ToArray(), ev.TotalCount, ev.PageSize, ev.PageNo);
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }

            return View(events);
        }

        /// <summary>
        /// The grid's data endpoint returns a JSON object with the total count and the current page
        /// of rows. When userData or its ShowWarnings is absent, warnings are included.
        /// </summary>
        [HttpPost]
        public ActionResult Index(Guid? id, int page, int pageSize, string sort, string filter, EventLogUserDataModel userData)
        {
            try
            {
                RequirePermission("Administration.Administrator");

                var paging = new Paging(page, pageSize, sort, filter);

                var events = PageableEnumeration<EventDTO>.Empty;

                events = GetEvents(id, events, paging, userData?.ShowWarnings ?? true);

                // The filter is passed through so matching text is highlighted in each message.
                var result = events.Select(eventDto => GetEventLogModel(eventDto, filter)).ToArray();

                foreach (var eventLogModel in result)
                {
                    // RemoveHtmlXss runs after encoding, linking and highlighting, so it sees the
                    // final message HTML sent to the client.
                    eventLogModel.Message = eventLogModel.Message.RemoveHtmlXss();
                }

                return Json(new { total = events.TotalCount, rows = result });
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex));
            }
        }

        [HttpPost]
        public ActionResult ResolveEvent(Guid id)
        {
            try
            {
                RequirePermission("Administration.Administrator");

                // On success the client receives true, and on failure it receives the
                // HandleAjaxException result.
                this.With<ICoreService>(x => x.ResolveEvent(id));

                return Json(true);
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex));
            }
        }

        [HttpPost]
        public ActionResult ClearEventLog(int exceptLastCount = 0)
        {
            try
            {
                RequirePermission("Administration.Administrator");

                // exceptLastCount defaults to 0 when the request omits it and is passed to the
                // service unchanged.
                this.With<ICoreService>(x => x.ClearEventLog(exceptLastCount));

                return Json(true);
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex));
            }
        }

        [HttpGet]
        public ActionResult Export(Guid id)
        {
            EventDTO eventToExport;
            try
            {
                RequirePermission("Administration.Administrator");

                // The placeholder is overwritten by the service result, and each export field
                // falls back to "(null)" when that result or its message type is null.
                eventToExport = new EventDTO();
                this.With<ICoreService>(x => eventToExport = x.GetEventById(id));
                var eventModel = new ExportEventModel
                {
                    Importance = eventToExport == null || eventToExport.MessageType == null ? "(null)" : eventToExport.MessageType.ToLower() == "error" ? "Error" : "Warning",
                    Message = eventToExport == null ? "(null)" : eventToExport.Message,
                    Date = eventToExport == null ? "(null)" : Helpers.ToClientTime(eventToExport.Date, TimeZoneOffsetInfo).ToLongDateString(),
                    Time = eventToExport == null ? "(null)" : Helpers.ToClientTime(eventToExport.Date, TimeZoneOffsetInfo).ToLongTimeString()
                };

                // The "export" partial view is rendered to a string and served as UTF-8 plain text
                // named from the event id.
                var rendered = RenderPartialViewToString("export", eventModel);
                var file = System.Text.Encoding.UTF8.GetBytes(rendered);

                return File(file, "text/plain", "event-" + eventToExport.Id.ToQuarterString() + ".txt");
            }
            catch (Exception ex)
            {
                HandleException(ex);
                return RedirectToAction("index");
            }
        }

        [HttpGet]
        public ActionResult DownloadLatestDiagnosticsReport()
        {
            try
            {
                ReportFileDetails diagnosticsReport = null;

                this.With<ICoreService>(x =>
                {
                    diagnosticsReport = x.DownloadLatestDiagnosticsReport();
                });

                // A missing report or missing content renders the index view directly with a flash
                // error instead of sending a file.
                if (diagnosticsReport == null || diagnosticsReport.Content == null)
                {
                    Flash(FlashType.Error, "The diagnostics report is empty!");
                    return View("index");
                }

                // ".zip" is appended to the name the service supplies.
                var fileName = diagnosticsReport.FileName + ".zip";
                return File(diagnosticsReport.Content, "application/zip", fileName);
            }
            catch (Exception ex)
            {
                HandleException(ex);
                return RedirectToAction("index");
            }
        }

        [HttpPost]
        public ActionResult GenerateDiagnosticsReport()
        {
            try
            {
                // If the identity is not a ContinuaIdentity or has no user, Guid.Empty is sent as
                // the requesting user.
                var identity = User.Identity as ContinuaIdentity;
                Guid userId = identity?.User?.Id ?? Guid.Empty;

                ReportFileDetails diagnosticsReport = null;

                this.With<ICoreService>(x =>
                {
                    diagnosticsReport = x.GenerateDiagnosticsReport(userId);
                });

                // The client gets true only when the service reports the new report as Generating,
                // and a null result gives false.
                var isInProgress = diagnosticsReport != null && diagnosticsReport.Status == ReportFileStatus.Generating;
                return Json(isInProgress, JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                var ajaxError = HandleAjaxException(ex);
                return Json(ajaxError, JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Summarises the latest diagnostics reports for polling as JSON. AllowGet is required
        /// because MVC's Json result rejects GET requests by default.
        /// </summary>
        [HttpGet]
        public ActionResult GetLatestDiagnosticsReportDetails()
        {
            try
            {
                var diagnosticsReportList = new List<ReportFileDetails>();
                var identity = User.Identity as ContinuaIdentity;
                Guid userId = identity?.User?.Id ?? Guid.Empty;

                this.With<ICoreService>(x =>
                {
                    var reportDetails = x.GetDetailsOfLatestDiagnosticsReports(userId);
                    if (reportDetails != null)
                    {
                        diagnosticsReportList.AddRange(reportDetails);
                    }
                });


                string latestReportCreated = null;
                string latestReportCreatedBy = null;
                var status = ReportFileStatus.Unknown;
                string failedMessage = null;
                string failedFileMessage = null;

                if (diagnosticsReportList.Count > 0)
                {
                    // Reports are processed in list order, and a later entry overwrites the fields
                    // set by an earlier one. Status reflects only the last report that is not
                    // Exists, and it stays Unknown when every report exists or the list is empty.
                    foreach (var diagnosticsReport in diagnosticsReportList)
                    {
                        if (diagnosticsReport.Status == ReportFileStatus.Exists)
                        {
                            latestReportCreated = Helpers.ToHumanizedSummary(diagnosticsReport.Created, TimeZoneOffsetInfo, true);
                            try
                            {
                                // The requester's name is looked up only when one is recorded, and
                                // a failed lookup is ignored so the summary can still be returned.
                                if (diagnosticsReport.RequestedBy != Guid.Empty)
                                {
                                    this.With<IMembershipService>(s =>
                                        latestReportCreatedBy = s.GetUserFullName(diagnosticsReport.RequestedBy));
                                }
                            }
                            catch
                            {
                                continue;
                            }

                        }
                        else
                        {
                            status = diagnosticsReport.Status;
                            if (diagnosticsReport.Status == ReportFileStatus.GenerationErrored)
                            {
                                // An empty or whitespace CurrentAction omits the "while" clause
                                // from the failure message.
                                var action = string.IsNullOrWhiteSpace(diagnosticsReport.CurrentAction) ? string.Empty : " while " + diagnosticsReport.CurrentAction;
                                failedMessage = "An error occurred " + action + " when generating diagnostics report " + diagnosticsReport.FileName;
                                failedFileMessage = diagnosticsReport.Message;
                            }
                        }
                    }
                }

                var result = new
                {
                    latestReportCreated,
                    latestReportCreatedBy,
                    status,
                    statusMessage = failedFileMessage,
                    failedMessage,
                };
                return Json(result, JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                var ajaxError = HandleAjaxException(ex);
                // Unlike the other JSON actions here, this one sets ErrorOverride on the error
                // payload before returning it.
                ajaxError.ErrorOverride = true;
                return Json(ajaxError, JsonRequestBehavior.AllowGet);
            }
        }
    }
}
