/*
 * Serves the administration pages and AJAX endpoints for notifications: publishers, subscriptions,
 * templates, publisher plug-in settings, group lookups and publisher validation. Every public
 * action first calls RequirePermission("Administration.Administrator"). Each action then reaches
 * the back end through With<INotificationService> or With<IMembershipService> lambdas, which write
 * results into locals captured from the action. Page actions pass exceptions to HandleException
 * and still render their view with whatever defaults survived, while AJAX actions return
 * Json(HandleAjaxException(e, false)). Private helpers shared by several actions fill in
 * subscription source names, add publisher deprecation text and build PublisherModel objects.
 */
using Continua.API;
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Web.Mvc;
using Continua.Shared;
using Continua.Shared.Extensions;
using Continua.Shared.Exceptions;
using Continua.Common.Services.Contracts;
using Continua.Web.Models;
using Continua.Web.Areas.Administration.Models;
using Continua.Web.PlugIn;
using Continua.API.PlugIns;
using Continua.Common.Services.DataTransferObjects;
using Continua.Common.Notification;

namespace Continua.Web.Controllers
{
    /// <summary>
    /// Authorize on the class covers every action, so the Authorize repeated next to Breadcrumb on
    /// some actions adds nothing beyond it.
    /// </summary>
    [Authorize]
    public class NotificationController : ContinuaController
    {
        /// <summary>
        /// Renders the default view once the permission check returns.
        /// </summary>
        public ActionResult Index()
        {
            // Sits outside any try block, so whatever it throws is not turned into a view or JSON
            // error by this action.
            RequirePermission("Administration.Administrator");

            return View();
        }

        [HttpPost]
        public ActionResult SavePublisher(PublisherDTO publisher)
        {
            try
            {
                RequirePermission("Administration.Administrator");

                // do not allow to set the project but the edit property dialog added a line for it.
                publisher.Project = null;

                // Stays null when the save returns null or a publisher without a PlugIn, and
                // ConvertPublisherToModel then leaves the deprecation fields unset.
                PlugInDescription publisherPluginDescription = null;
                With<INotificationService>(x =>
                {
                    // The posted DTO is replaced by the service's return value, so the JSON model
                    // reflects what the service returned rather than what the client posted.
                    publisher = x.SavePublisher(publisher);
                    if (publisher?.PlugIn != null)
                    {
                        publisherPluginDescription = x.GetPublisherPlugInByName(publisher.PlugIn.Name);
                    }
                });

                var model = ConvertPublisherToModel(publisher, publisherPluginDescription);
                return Json(model);
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e, false));
            }
        }

        [HttpPost]
        public ActionResult EditPublisher(Guid id)
        {
            // Checked before the try block, so a failure here is not converted to an AJAX error
            // object by this action.
            RequirePermission("Administration.Administrator");

            PublisherDTO publisher = null;

            //Try to get the Publisher
            try
            {
                With<INotificationService>(x =>
                {
                    publisher = x.GetPublisherById(id);
                });
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e, false));
            }

            // Returns the raw DTO, not a PublisherModel as SavePublisher does; a null from the
            // service is serialised as null.
            return Json(publisher);
        }

        [HttpPost]
        public ActionResult DeletePublisher(Guid id)
        {
            try
            {
                RequirePermission("Administration.Administrator");

                With<INotificationService>(x =>
                {
                    x.DeletePublisher(id);
                });

                // A successful delete always answers true; any failure goes to the catch and
                // becomes the AJAX error object instead.
                return Json(true, JsonRequestBehavior.AllowGet);
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e, false));
            }
        }

        [Authorize, Breadcrumb("Publishers")]
        public ActionResult Publishers(string slug)
        {
            RequirePermission("Administration.Administrator");

            // The model stays null if GetPublishers throws, while ViewBag.PlugIns is preset to an
            // empty array so the view always has a plug-in list.
            IEnumerable<PublisherDTO> publishers = null;
            ViewBag.PlugIns = new PlugInDescription[0];
            Paging paging;

            try
            {
                // The "filter" query-string value is copied into the paging only when non-empty,
                // so a missing or blank filter keeps the default.
                paging = Paging.Default;
                var query = Request.QueryString["filter"];

                if (!string.IsNullOrEmpty(query))
                {
                    paging.Filter = query;
                }

                With<INotificationService>(x =>
                {
                    publishers = x.GetPublishers(paging);
                    ViewBag.PlugIns = x.GetPublisherPlugIns();
                });
            }
            catch (Exception e)
            {
                HandleException(e);
            }

            // The slug parameter is not used; the view is looked up under the Publishers folder.
            return View("Publishers/Publishers", publishers);
        }

        [HttpPost]
        public ActionResult PublisherMetrics(IDictionary<string, int> publisherIdHashCodes)
        {
            // Keys are publisher ids as strings and values are int hash codes, one per publisher.
            RequirePermission("Administration.Administrator");

            IDictionary<string, object> metrics = null;
            try
            {
                // Keys that are not Guids are dropped, and each remaining key is parsed a second
                // time because the first parse result is discarded, so the Guid.Empty branch is
                // never taken. Example: {"abc": 5, "<a guid>": 7} yields one entry. Two distinct
                // strings that parse to the same Guid (different case or braces) make ToDictionary
                // throw, which ends in the generic catch.
                var publisherGuidHashCodes = publisherIdHashCodes
                    .Where(x => Guid.TryParse(x.Key, out var _))
                    .ToDictionary(i => Guid.TryParse(i.Key, out var parsedId) ? parsedId : Guid.Empty,
                                  i => i.Value);
                // With no valid ids the service is not called and the client gets a JSON null.
                if (publisherGuidHashCodes.Count < 1)
                {
                    return Json(null);
                }

                IDictionary<Guid, PublisherMetrics> publisherGuidMetrics = null;
                With<INotificationService>(x =>
                {
                    // The service receives the client's hash codes together with the ids; whatever
                    // dictionary it returns is what gets mapped below.
                    publisherGuidMetrics = x.GetUpdatedPublisherMetrics(publisherGuidHashCodes);
                });
                // A null result from the service leaves metrics null, so the response is a JSON
                // null.
                metrics = publisherGuidMetrics?.ToDictionary(i => i.Key.ToString(),
                                                            i => (object)new
                                                            {
                                                                // Millisecond durations become TimeSpans shown
                                                                // through ToHumanizedSummary, and rates are rounded
                                                                // to two places away from zero, so 1.125 becomes
                                                                // 1.13. The JSON key AverageErrorPerMinutes differs
                                                                // from the source property name, and clients see
                                                                // only the anonymous type's names. Nonce is the
                                                                // metrics object's hash code, the same int type this
                                                                // action accepts per publisher.
                                                                MessagesInQueue = i.Value.MessagesInQueue,
                                                                MessagesInRetryQueue = i.Value.MessagesInRetryQueue,
                                                                AverageMessageQueueDuration = TimeSpan.FromMilliseconds(i.Value.AverageMessageQueueDurationInMilliseconds).ToHumanizedSummary(),
                                                                AverageMessageSendingDuration = TimeSpan.FromMilliseconds(i.Value.AverageMessageSendingDurationInMilliseconds).ToHumanizedSummary(),
                                                                AverageMessagesSentPerSecond = Math.Round(i.Value.AverageMessagesSentPerSecond, 2, MidpointRounding.AwayFromZero),
                                                                AverageMessagesSentPerMinute = Math.Round(i.Value.AverageMessagesSentPerMinute, 2, MidpointRounding.AwayFromZero),
                                                                PausedFor = TimeSpan.FromMilliseconds(i.Value.PausedForInMilliseconds).ToHumanizedSummary(),
                                                                AverageErrorPerMinutes = Math.Round(i.Value.AverageErrorsPerMinute, 2, MidpointRounding.AwayFromZero),
                                                                Nonce = i.Value.GetHashCode()
                                                            }
                                            );
            }
            catch (TimeoutException)
            {
                // A timeout is answered with a JSON null, the same as having no data, instead of
                // an error object.
                return Json(null);
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e, false));
            }

            return Json(metrics);
        }

        [Authorize, Breadcrumb("Subscriptions")]
        public ActionResult Subscriptions()
        {
            // Checked outside the try block, unlike the service calls below.
            RequirePermission("Administration.Administrator");

            // Every collection starts empty so the view and the ViewBag entries still get usable
            // values if any service call throws.
            PageableEnumeration<SubscriptionDTO> subscriptions = PageableEnumeration<SubscriptionDTO>.Empty;
            List<NotificationSourceDTO> sources = new List<NotificationSourceDTO>();
            List<NotificationTypeDTO> notificationTypes = new List<NotificationTypeDTO>();
            List<PublisherLiteDTO> publishers = new List<PublisherLiteDTO>();
            List<GroupDTO> groups = new List<GroupDTO>();
            
            try
            {
                With<INotificationService>(x =>
                {
                    subscriptions = x.GetGroupAndChannelSubscriptions(Paging.Default);
                    notificationTypes = x.GetCategorisedNotificationTypes().ToList();
                    // include disabled publishers so they can be seen on the subscriptions
                    publishers = x.GetLitePublishers(false).ToList();
                    sources = x.GetSources().ToList();
                });
                
                // Groups come from the membership service and are sorted by name for the view.
                With<IMembershipService>(x =>
                {
                    groups = x.GetGroups().OrderBy(y => y.Name).ToList();
                });
                
                // Runs only after both service calls, because it needs the sources fetched in the
                // first lambda.
                ApplySourceNamesToSubscriptions(subscriptions, sources);
            }
            catch (Exception e)
            {
                HandleException(e);
            }

            ViewBag.groups = groups;
            ViewBag.sources = sources;
            ViewBag.notifTypes = notificationTypes;
            ViewBag.publishers = publishers;

            // The DTOs are wrapped in SubscriptionModel while keeping the original total, page
            // size and page number. Unlike PagedGroupSubscriptions, no deprecation text is added
            // here.
            var subModels = new PageableEnumeration<SubscriptionModel>(subscriptions.Items.Select(
                s => new SubscriptionModel(s)),
                subscriptions.TotalCount, subscriptions.PageSize, subscriptions.PageNo);
            return View("Subscriptions/Subscriptions", subModels);
        }

        /// <summary>
        /// Flattens the source types of all sources. For each subscription, it copies the name of
        /// the first source type whose Id matches the subscription's Source.Id onto that DTO,
        /// changing it in place. Subscriptions with no match keep their current name. Each
        /// subscription must have a non-null Source. The flattened sequence is deferred and is
        /// re-enumerated for every subscription.
        /// </summary>
        private static void ApplySourceNamesToSubscriptions(IEnumerable<SubscriptionDTO> subscriptions, List<NotificationSourceDTO> sources)
        {
            var notificationSources = sources.SelectMany(x => x.SourceTypes);

            foreach (SubscriptionDTO sub in subscriptions)
            {
                var sourceType = notificationSources.FirstOrDefault(x => x.Id == sub.Source.Id);

                if (sourceType != null)
                {
                    sub.Source.Name = sourceType.Name;
                }
            }
        }

        [HttpPost]
        public ActionResult EditSubscription(Guid id)
        {
            try
            {
                RequirePermission("Administration.Administrator");

                SubscriptionDTO subscription = null;

                With<INotificationService>(x =>
                {
                    subscription = x.GetSubscriptionById(id);
                });

                // The model is built from whatever the service returned for the id.
                var model = new SubscriptionModel(subscription);
                return Json(model);
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e, false));
            }
        }

        [HttpPost]
        public ActionResult UpdateSubscription(SubscriptionDTO subscription)
        {
            try
            {
                RequirePermission("Administration.Administrator");
                var publishers = new Dictionary<string, PublisherLiteDTO>();
                List<NotificationSourceDTO> sources = null;

                With<INotificationService>(x =>
                {
                    // An empty Guid marks a new subscription, so it is created; any other id
                    // updates the existing one.
                    if (subscription.Id == Guid.Empty)
                    {
                        subscription = x.CreateSubscription(subscription);
                    }
                    else
                    {
                        subscription = x.UpdateSubscription(subscription);
                    }

                    if (subscription == null)
                    {
                        // A null result is raised as a fault inside the lambda and reaches the
                        // outer catch, which returns it as an AJAX error.
                        throw new ResourceNotFoundException("Result was null when saving the subscription!").AsFault();
                    }

                    sources = x.GetSources().ToList();
                    // The channel field name is looked up from the saved subscription's publisher
                    // id and stored on the DTO before the model is built.
                    subscription.ChannelFieldName = x.GetChannelFieldNameByPublisherId(subscription.PublisherId);
                    // Publishers are keyed by Name for AddDeprecatedMessage, and disabled ones are
                    // included. Two publishers with the same name would make ToDictionary throw.
                    publishers = x.GetLitePublishers(false).ToDictionary(a => a.Name, b => b);

                });

                // The single subscription is wrapped in a list so it can reuse the same helper the
                // list views use.
                ApplySourceNamesToSubscriptions(new List<SubscriptionDTO> () { subscription }, sources);

                var model = new SubscriptionModel(subscription);

                AddDeprecatedMessage(model, publishers);

                return Json(model);
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e, false));
            }
        }

        [Authorize, Breadcrumb("Edit", "Templates")]
        public ActionResult ViewTemplates(string slug, string id, string notificationType)
        {
            // Defaults keep the view and ViewBag populated when the service calls fail.
            List<NotificationTemplateDTO> templates = new List<NotificationTemplateDTO>();
            List<NotificationModelPropertyDTO> properties = new List<NotificationModelPropertyDTO>();
            IList<string> templateFormats = new List<string>();

            try
            {
                // Inside the try block here, so whatever it throws is passed to HandleException.
                RequirePermission("Administration.Administrator");
                With<INotificationService>(x =>
                {
                    // The id route value selects the template formats and templates, and
                    // notificationType selects both the templates and the model properties listed
                    // for editing.
                    templateFormats = x.GetNotificationTemplateFormats(id);
                    templates = x.GetNotificationTemplatesByType(id, notificationType).ToList();
                    properties = x.GetNotificationModelProperties(notificationType).ToList();
                });

            }
            catch (Exception e)
            {
                HandleException(e);
            }

            ViewBag.Properties = properties;
            ViewBag.NotificationType = notificationType;
            ViewBag.TemplateFormats = templateFormats;
            return View("Templates/ViewTemplates", templates);
        }

        [Authorize, Breadcrumb("Templates")]
        public ActionResult Templates(string slug)
        {
            List<string> allNotificationTypes = new List<string>();
            List<NotificationTemplateDTO> savedTemplates = new List<NotificationTemplateDTO>();
            IDictionary<string, List<string>> templateFormats = new Dictionary<string, List<string>>();
            IList<string> deprecatedPublisherTypes = new List<string>();

            try
            {
                RequirePermission("Administration.Administrator");
                With<INotificationService>(x =>
                {
                    // Collects all notification type names, the formats per type, the saved
                    // templates (called with false) and the deprecated publisher plug-in names.
                    allNotificationTypes = x.GetNotificationTypes().ToList();
                    templateFormats = x.GetNotificationTemplateFormatDictonary();
                    savedTemplates = x.GetNotificationTemplates(false).ToList();
                    deprecatedPublisherTypes = x.GetDeprecatedPublisherPlugIns();
                });

            }
            catch (Exception e)
            {
                HandleException(e);
            }

            ViewBag.TemplateFormats = templateFormats;
            ViewBag.SavedTemplates = savedTemplates;
            ViewBag.DeprecatedPublisherTypes = deprecatedPublisherTypes;

            // The model is only the list of type names; everything else reaches the view through
            // ViewBag.
            return View("Templates/Templates", allNotificationTypes);
        }

        /// <summary>
        /// ValidateInput(false) turns off MVC request validation, so template text containing
        /// markup-like content is not rejected before reaching the action.
        /// </summary>
        [HttpPost, ValidateInput(false)]
        public ActionResult UpdateTemplate(string id, NotificationTemplateDTO template)
        {
            // Starts as an empty DTO and is replaced by the service's result.
            NotificationTemplateDTO templateDTO = new NotificationTemplateDTO();
            try
            {
                RequirePermission("Administration.Administrator");

                With<INotificationService>(x =>
                {
                    templateDTO = x.UpdateTemplate(template);
                });
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e, false));
            }

            // The template's Id is returned under the key "index", and its format is returned as a
            // string.
            return Json(new { index = templateDTO.Id, type = templateDTO.NotificationType, format = templateDTO.TemplateFormat.ToString() });
        }

        [HttpPost, ValidateInput(false)]
        public ActionResult RevertTemplate(Guid? id)
        {
            NotificationTemplateDTO template;
            try
            {
                RequirePermission("Administration.Administrator");

                // A missing id is reported by throwing ArgumentNullException, which the catch
                // below returns as an AJAX error.
                if (id != null)
                {
                    template = null;

                    With<INotificationService>(x =>
                    {
                        template = x.RevertTemplate(id.Value);
                    });

                    return Json(new { type = template.NotificationType, content = template.TemplateContent, format = template.TemplateFormat.ToString() });
                }
                throw new ArgumentNullException("id");
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e, false));
            }
        }

        [HttpPost]
        public ActionResult ResetTemplate(Guid? id, string notificationType, string plugInName, string templateFormat)
        {
            NotificationTemplateDTO template;
            try
            {
                RequirePermission("Administration.Administrator");

                template = null;

                With<INotificationService>(x =>
                {
                    // The nullable id is passed straight through, together with the type, plug-in
                    // name and format strings.
                    template = x.GetTemplate(id, notificationType, plugInName, templateFormat);
                });

                return Json(new { type = template.NotificationType, content = template.TemplateContent, format = template.TemplateFormat.ToString() });
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e, false));
            }
        }

        [HttpPost]
        public ActionResult ViewPlugIn(string name, Guid? id)
        {
            // Runs before the try block, while service failures below go to HandleException and
            // the view is still rendered.
            RequirePermission("Administration.Administrator");

            // The model starts with only the time-zone info, so PlugInDescription and PlugIn stay
            // unset if the service throws.
            var model = new PlugInModel(TimeZoneOffsetInfo);

            try
            {
                With<INotificationService>(x =>
                {
                    // The plug-in description comes from the name; the stored plug-in settings are
                    // loaded only when an existing publisher id is given.
                    model.PlugInDescription = x.GetPublisherPlugInByName(name);

                    if (id.HasValue)
                    {
                        model.PlugIn = x.GetPublisherById(id.Value).PlugIn;
                    }
                });
            }
            catch (Exception e)
            {
                HandleException(e);
            }

            IList<PermissionDTO> permissions = GetPermissions();

            // The renderer gets the description, the current plug-in values and the user's
            // permissions, and is drawn as a table with tabs.
            var renderer = new PlugInPropertyRenderer(TimeZoneOffsetInfo, model.PlugInDescription, model.PlugIn, permissions, false);
            renderer.Style = RenderStyle.Table;
            renderer.RenderTabsView = true;

            return View(renderer);
        }

        [HttpPost]
        public ActionResult DisableSubscription(Guid id, bool disabled)
        {
            // Returns whatever bool the service reports; the false default is used only if the
            // lambda never assigns it.
            bool result = false;
            try
            {
                RequirePermission("Administration.Administrator");

                With<INotificationService>(x =>
                {
                    result = x.DisableSubscription(id, disabled);
                });

                return Json(result);
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e, false));
            }
        }

        [HttpPost]
        public ActionResult DeleteSubscription(Guid id)
        {
            try
            {
                RequirePermission("Administration.Administrator");

                With<INotificationService>(x =>
                {
                    x.DeleteSubscription(id);
                });

                return Json(true, JsonRequestBehavior.AllowGet);
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e, false));
            }
        }

        [HttpPost]
        public ActionResult PagedGroupSubscriptions(int page, int pageSize, string sort, string filter)
        {
            try
            {
                RequirePermission("Administration.Administrator");

                // Page, size, sort and filter come directly from the client request.
                var paging = new Paging(page, pageSize, sort, filter);

                PageableEnumeration<SubscriptionDTO> subscriptions = PageableEnumeration<SubscriptionDTO>.Empty;
                List<NotificationSourceDTO> sources = new List<NotificationSourceDTO>();
                var publishers = new Dictionary<string, PublisherLiteDTO>();

                With<INotificationService>(x =>
                {
                    subscriptions = x.GetGroupAndChannelSubscriptions(paging);
                    sources = x.GetSources().ToList();
                    // Keyed by publisher name so each subscription row can be matched through its
                    // PublisherName.
                    publishers = x.GetLitePublishers(false).ToDictionary(a => a.Name, b => b);
                });

                ApplySourceNamesToSubscriptions(subscriptions, sources);

                // Source names are applied first, so the models are built from the updated DTOs.
                var subscriptionModelList = subscriptions.Select(s => new SubscriptionModel(s)).ToList();

                foreach (var subscriptionModel in subscriptionModelList)
                {
                    AddDeprecatedMessage(subscriptionModel, publishers);
                }

                // Uses the lower-case keys items and total, whereas PagedPublishers answers with
                // Items and TotalItemCount.
                return Json(new { items = subscriptionModelList, total = subscriptions.TotalCount });
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e, false));
            }
        }

        /// <summary>
        /// Looks the publisher up by the subscription's PublisherName. If there is no entry, the
        /// entry is null, or its DeprecatedText is empty, the model is left unchanged. Otherwise
        /// the text becomes the alert message, or is appended after ". " when an alert already
        /// exists. Example: "Publisher disabled" plus "Use the new publisher" gives "Publisher
        /// disabled. Use the new publisher". A null PublisherName makes the Dictionary lookup
        /// throw.
        /// </summary>
        private static void AddDeprecatedMessage(SubscriptionModel subscriptionModel, IDictionary<string, PublisherLiteDTO> publishers)
        {
            if (!(publishers.TryGetValue(subscriptionModel.PublisherName, out var publisherLiteDto)) || publisherLiteDto == null)
            {
                return;
            }

            if (string.IsNullOrEmpty(publisherLiteDto.DeprecatedText))
            {
                return;
            }

            subscriptionModel.PublisherAlertMessage = string.IsNullOrWhiteSpace(subscriptionModel.PublisherAlertMessage)
                ? publisherLiteDto.DeprecatedText
                : subscriptionModel.PublisherAlertMessage + ". " + publisherLiteDto.DeprecatedText;
        }

        /// <summary>
        /// An iterator, so no conversion happens until the sequence is enumerated; in
        /// PagedPublishers that happens when the JSON result is serialised after the action
        /// returns, outside its catch block. Plug-ins are matched by publisher.PlugIn.Name, and a
        /// missing match passes null so no deprecation fields are set.
        /// </summary>
        private IEnumerable<PublisherModel> ConvertPublishersToModels(IPageableEnumeration<PublisherDTO> publishers, IDictionary<string, PlugInDescription> publisherPluginDictionary)
        {
            foreach (var publisher in publishers)
            {
                publisherPluginDictionary.TryGetValue(publisher.PlugIn.Name, out var publisherPlugin);

                var publisherModel = ConvertPublisherToModel(publisher, publisherPlugin);

                yield return publisherModel;
            }
        }

        /// <summary>
        /// When a plug-in description is present, its Deprecated flag is copied, and its
        /// description is used or a fixed default sentence when blank. The description is set even
        /// when Deprecated is false.
        /// </summary>
        private static PublisherModel ConvertPublisherToModel(PublisherDTO publisher, PlugInDescription publisherPlugin)
        {
            var publisherModel = new PublisherModel(publisher);

            if (publisherPlugin != null)
            {
                publisherModel.Deprecated = publisherPlugin.Deprecated;
                publisherModel.DeprecatedDescription = string.IsNullOrWhiteSpace(publisherPlugin.DeprecatedDescription) ?
                    "This publisher is deprecated and will be removed in a future release." : publisherPlugin.DeprecatedDescription;
            }

            return publisherModel;
        }

        [HttpPost]
        public ActionResult PagedPublishers(int page, int pageSize, string sort, string filter)
        {
            try
            {
                RequirePermission("Administration.Administrator");

                var paging = new Paging(page, pageSize, sort, filter);

                IPageableEnumeration<PublisherDTO> publishers = PageableEnumeration<PublisherDTO>.Empty;
                var plugIns = new Dictionary<string, PlugInDescription>();

                With<INotificationService>(x =>
                {
                    publishers = x.GetPublishers(paging);
                    // Plug-in descriptions are keyed by name; duplicate names would make
                    // ToDictionary throw.
                    plugIns = x.GetPublisherPlugIns().ToDictionary(a => a.Name, b => b);
                });

                var models = ConvertPublishersToModels(publishers, plugIns);

                return Json(new { Items = models, TotalItemCount = publishers.TotalCount });
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e, false));
            }
        }

        [HttpPost]
        public ActionResult EnablePublisher(Guid id, bool enabled)
        {
            bool result = false;
            try
            {
                RequirePermission("Administration.Administrator");

                With<INotificationService>(x =>
                {
                    // Returns the service's bool result for enabling or disabling the publisher.
                    result = x.EnablePublisher(id, enabled);
                });

                return Json(result);
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e, false));
            }
        }

        [HttpPost]
        public ActionResult Groups(string current)
        {
            try
            {
                RequirePermission("Administration.Administrator");

                IEnumerable<string> groups = null;

                // Asks for the first page of at most 20 groups sorted by Name, filtered by the
                // text the user has typed so far.
                var paging = new Paging(1, 20, "Name", current);

                With<IMembershipService>(x =>
                {
                    // The Select is deferred and runs when the loop below enumerates it, after the
                    // lambda has returned.
                    groups = x.GetGroupsPaged(paging).Select(g => g.Name);
                });

                var result = new List<Dictionary<string, string>>();

                // Each group name becomes a dictionary such as {"Type": "group", "Value":
                // "Admins"}.
                foreach (var group in groups)
                {
                    var model = new Dictionary<string, string>();
                    model.Add("Type", "group");
                    model.Add("Value", group);

                    result.Add(model);
                }

                return Json(result);
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e, false));
            }
        }

        [HttpPost]
        public ActionResult Validate(PublisherDTO dto)
        {
            // The service decides validity; the false default is returned only if the lambda never
            // assigns it.
            bool valid;

            try
            {
                RequirePermission("Administration.Administrator");

                valid = false;
                With<INotificationService>(x =>
                {
                    valid = x.Validate(dto);
                });

                return Json(valid);
            }
            catch (Exception e)
            {
                var error = HandleAjaxException(e, false);

                // Validation faults are marked with IsError and ErrorOverride, while other
                // exceptions are returned exactly as HandleAjaxException built them.
                if (e is System.ServiceModel.FaultException<Continua.Common.Services.Faults.ValidationFault>)
                {
                    error.IsError = true;
                    error.ErrorOverride = true;
                }

                return Json(error);
            }
        }
    }
}
