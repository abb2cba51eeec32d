// Stand-in for the server core: the notification service, answering from publishers, subscriptions and templates
// kept in memory; the publisher plug-ins are the NotificationPlugIn types that the loaded extensions registered (and
// the server's own Private Message), made and validated by the notification manager (stubs/ServerCore.Notifications).
// It sends each event published to the message broker (a build's, a change to a user, group, role, project or
// configuration, an event log entry, a cleanup) to its subscribers.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Continua.API;
using Continua.API.Notifications;
using Continua.API.PlugIns;
using Continua.Common.Enums;
using Continua.Common.Notification;
using Continua.Common.Services.Contracts;
using Continua.Common.Services.DataTransferObjects;
using Continua.Plugins.DTO;
using Continua.Server.Extensions;
using Continua.Server.Notifications;
using Continua.Shared;
using Continua.Shared.Constants;
using Continua.Shared.Data;
using Continua.Shared.Logging;
using Continua.Shared.Messaging;

namespace Continua.Server.Services
{
	public class NotificationService : INotificationService
	{
		private const string ProtectedValueMask = "**********";

		private readonly Table<PublisherDTO> _publishers;
		private readonly Table<SubscriptionDTO> _subscriptions;
		private readonly Table<NotificationTemplateDTO> _templates;
		private readonly MembershipService _membership;
		private readonly PrivateMessageService _privateMessages;
		private readonly NotificationManager _manager;
		private readonly ILogger _log;

		public NotificationService(IDatabaseFactory databaseFactory, MembershipService membership, PrivateMessageService privateMessages, IMessageBroker broker, ILogger log)
		{
			var store = databaseFactory.Store;
			_publishers = store.Table<PublisherDTO>();
			_subscriptions = store.Table<SubscriptionDTO>();
			_templates = store.Table<NotificationTemplateDTO>();
			_membership = membership;
			_privateMessages = privateMessages;
			_manager = new NotificationManager(ExtensionRegistry.Current.PlugIns, new PlugInLog(log));
			_log = log;
			broker.Subscribe(Notify);
		}

		#region Publishers

		public PageableEnumeration<PublisherDTO> GetPublishers(Paging paging)
		{
			return ServiceHelpers.Page(_publishers.All(), paging, p => p.Name);
		}

		public IEnumerable<PlugInDescription> GetPublisherPlugIns()
		{
			var manager = new PlugInManager<NotificationPlugIn>();
			return GetPlugIns().Select(manager.GetPlugInDescriptionFromInstance).ToList();
		}

		public PlugInDescription GetPublisherPlugInByName(string name)
		{
			var plugIn = FindPlugIn(name);
			return plugIn == null ? null : new PlugInManager<NotificationPlugIn>().GetPlugInDescriptionFromInstance(plugIn);
		}

		public IList<string> GetDeprecatedPublisherPlugIns()
		{
			return GetPublisherPlugIns().Where(p => p.Deprecated).Select(p => p.Name).ToList();
		}

		public PublisherDTO SavePublisher(PublisherDTO publisher)
		{
			Validate(publisher);
			if (_publishers.Find(p => p.Id != publisher.Id && string.Equals(p.Name, publisher.Name, StringComparison.OrdinalIgnoreCase)) != null)
			{
				throw ServiceHelpers.Invalid($"A publisher named '{publisher.Name}' already exists.");
			}
			if (publisher.Id == Guid.Empty)
			{
				publisher.Id = Guid.NewGuid();
			}
			else
			{
				GetPublisherById(publisher.Id);
			}
			publisher.IsEditable = true;
			_publishers.Save(publisher.Id, publisher);
			return publisher;
		}

		public PublisherDTO GetPublisherById(Guid id)
		{
			return ServiceHelpers.Require(_publishers.Get(id), "publisher", id);
		}

		public void DeletePublisher(Guid id)
		{
			GetPublisherById(id);
			if (_subscriptions.Find(s => s.PublisherId == id) != null)
			{
				throw ServiceHelpers.Invalid("The publisher has subscriptions; delete them first.");
			}
			_publishers.Remove(id);
		}

		public bool EnablePublisher(Guid id, bool enable)
		{
			var publisher = GetPublisherById(id);
			publisher.Enabled = enable;
			return publisher.Enabled;
		}

		/// <summary>
		/// The publisher needs a name and a plug-in that finds its properties valid; the plug-in then validates itself
		/// for the calling user, which sends that user a test message.
		/// </summary>
		public bool Validate(PublisherDTO publisher)
		{
			ServiceHelpers.RequireText(publisher.Name, "The publisher name");
			KeepProtectedValues(publisher);
			var plugIn = CreatePlugIn(publisher.PlugIn);
			IUser caller = null;
			INotificationUserPreferencesPlugIn preferences = null;
			var callerName = ServiceHelpers.CallerName;
			if (callerName != null)
			{
				var user = _membership.GetUserEntity(callerName);
				caller = user;
				preferences = CreatePreferencesPlugIn(_membership.GetUserNotificationPlugInPreferences(user.Id, plugIn.GetPluginName()));
			}
			try
			{
				return _manager.Validate(plugIn, publisher.Id, publisher.Name, caller, preferences);
			}
			catch (Exception e)
			{
				throw ServiceHelpers.Invalid(e.Message);
			}
		}

		/// <summary>
		/// A saved publisher's protected value (a token, say) is drawn as its mask in a locked field: posted back as the
		/// mask, or not at all, it keeps the value stored.
		/// </summary>
		private void KeepProtectedValues(PublisherDTO publisher)
		{
			var stored = _publishers.Get(publisher.Id);
			var plugIn = FindPlugIn(publisher.PlugIn?.Name);
			if (stored == null || plugIn == null || stored.PlugIn.Name != publisher.PlugIn.Name)
			{
				return;
			}
			foreach (var property in stored.PlugIn.Properties.Where(p => plugIn.GetProtectedPropertyValue(p.Name, out _)))
			{
				var posted = publisher.PlugIn.Properties.FirstOrDefault(p => string.Equals(p.Name, property.Name, StringComparison.OrdinalIgnoreCase));
				if (posted == null)
				{
					publisher.PlugIn.Properties.Add(new PlugInPropertyDTO(property.Name, property.Value));
				}
				else if (posted.Value == ProtectedValueMask)
				{
					posted.Value = property.Value;
				}
			}
		}

		/// <summary>
		/// Messages are not queued by this server, so every publisher's queue is empty.
		/// </summary>
		public IDictionary<Guid, PublisherMetrics> GetUpdatedPublisherMetrics(IDictionary<Guid, int> nonces)
		{
			return (nonces ?? new Dictionary<Guid, int>()).Keys.Where(id => _publishers.Get(id) != null).ToDictionary(id => id, id => new PublisherMetrics());
		}

		public IEnumerable<PublisherLiteDTO> GetLitePublishers(bool enabledOnly)
		{
			var deprecated = GetPublisherPlugIns().Where(p => p.Deprecated).ToDictionary(p => p.Name, p => p.DeprecatedDescription);
			return _publishers.Where(p => !enabledOnly || p.Enabled).OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
				.Select(p => new PublisherLiteDTO { Id = p.Id, Name = p.Name, DeprecatedText = p.PlugIn != null && deprecated.ContainsKey(p.PlugIn.Name) ? deprecated[p.PlugIn.Name] : null })
				.ToList();
		}

		public string GetChannelFieldNameByPublisherId(Guid publisherId)
		{
			var plugIn = FindPlugIn(GetPublisherById(publisherId).PlugIn?.Name);
			string channelFieldName, defaultChannel, channelServiceName;
			return plugIn != null && plugIn.CanSendToChannelOrRoom(out channelFieldName, out defaultChannel, out channelServiceName) ? channelFieldName : null;
		}

		#endregion

		#region Subscriptions

		public PageableEnumeration<SubscriptionDTO> GetGroupAndChannelSubscriptions(Paging paging)
		{
			return ServiceHelpers.Page(_subscriptions.Where(s => s.User == null).Select(Describe), paging, s => s.Name);
		}

		public PageableEnumeration<SubscriptionDTO> GetSubscriptionsForUser(string userName, Paging paging)
		{
			var user = _membership.GetUserByUserName(userName);
			return ServiceHelpers.Page(_subscriptions.Where(s => s.User != null && s.User.Id == user.Id).Select(Describe), paging, s => s.Name);
		}

		public PageableEnumeration<SubscriptionDTO> GetGroupSubscriptionsForUser(string userName, Paging paging)
		{
			var groups = new HashSet<string>(_membership.GetUserGroupMembership(userName, false), StringComparer.OrdinalIgnoreCase);
			return ServiceHelpers.Page(_subscriptions.Where(s => s.Group != null && groups.Contains(s.Group.Name)).Select(Describe), paging, s => s.Name);
		}

		public SubscriptionDTO GetSubscriptionById(Guid id)
		{
			return Describe(ServiceHelpers.Require(_subscriptions.Get(id), "subscription", id));
		}

		public SubscriptionDTO CreateSubscription(SubscriptionDTO subscription)
		{
			ValidateSubscription(subscription);
			subscription.Id = Guid.NewGuid();
			_subscriptions.Save(subscription.Id, subscription);
			return Describe(subscription);
		}

		public SubscriptionDTO UpdateSubscription(SubscriptionDTO subscription)
		{
			GetSubscriptionById(subscription.Id);
			ValidateSubscription(subscription);
			_subscriptions.Save(subscription.Id, subscription);
			return Describe(subscription);
		}

		public bool DisableSubscription(Guid id, bool disable)
		{
			var subscription = ServiceHelpers.Require(_subscriptions.Get(id), "subscription", id);
			subscription.Disabled = disable;
			return subscription.Disabled;
		}

		public void DeleteSubscription(Guid id)
		{
			ServiceHelpers.Require(_subscriptions.Remove(id), "subscription", id);
		}

		#endregion

		#region Sources, types and templates

		public IList<NotificationSourceDTO> GetSources()
		{
			return new List<NotificationSourceDTO>
			{
				new NotificationSourceDTO
				{
					Name = "Server",
					SourceTypes = new List<EntityDTO> { new EntityDTO(WellKnownID.Application.Securable, "Server") }
				}
			};
		}

		public IEnumerable<NotificationTypeDTO> GetCategorisedNotificationTypes()
		{
			return EventTypes().Select(t => new NotificationTypeDTO
			{
				Name = t.Description(),
				Category = t.ToString().StartsWith("Build", StringComparison.Ordinal) ? "Builds" : "Server",
				Description = t.Description()
			}).ToList();
		}

		public IEnumerable<string> GetNotificationTypes()
		{
			return EventTypes().Select(t => t.Description()).ToList();
		}

		public IList<PlugInDescription> GetNotificationPreferencePlugIns()
		{
			var manager = new PlugInManager<NotificationUserPreferencesPlugIn>();
			return ExtensionRegistry.Current.PlugIns.GetPlugInTypes<NotificationUserPreferencesPlugIn>()
				.Select(t => AddPublisherOptions(manager.GetPlugInDescriptionFromInstance((NotificationUserPreferencesPlugIn)Activator.CreateInstance(t)), t))
				.ToList();
		}

		/// <summary>
		/// Gives each property that names publishers the publishers of the plug-in its tag filter names, by id.
		/// </summary>
		private PlugInDescription AddPublisherOptions(PlugInDescription description, Type plugInType)
		{
			foreach (var property in description.Properties)
			{
				var attribute = plugInType.GetProperty(property.PropertyName, BindingFlags.Public | BindingFlags.Instance).GetCustomAttribute<PlugInPropertyAttribute>(true);
				if (attribute.ValueOptionsGetterType == typeof(PublisherNameValueOptionsGetter))
				{
					property.ValueOptions = _publishers.Where(p => string.Equals(p.PlugIn?.Name, attribute.ValueOptionsGetterTagFilter, StringComparison.OrdinalIgnoreCase))
						.OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
						.Select(p => new PlugInPropertyValueOption(p.Id.ToString(), p.Name, p.PlugIn.Name))
						.ToList();
				}
			}
			return description;
		}

		public IList<string> GetNotificationTemplateFormats(string plugInName)
		{
			return FindPlugIn(plugInName)?.GetTemplateFormats() ?? new List<string>();
		}

		public IDictionary<string, List<string>> GetNotificationTemplateFormatDictonary()
		{
			return GetPlugIns().ToDictionary(p => p.GetPluginName(), p => p.GetTemplateFormats().ToList());
		}

		/// <summary>
		/// The templates the user changed, and with the defaults every other template of each plug-in.
		/// </summary>
		public IEnumerable<NotificationTemplateDTO> GetNotificationTemplates(bool includeDefaults)
		{
			return includeDefaults ? GetPlugIns().SelectMany(p => GetNotificationTypes().SelectMany(t => GetNotificationTemplatesByType(p.GetPluginName(), t))).ToList() : _templates.All();
		}

		/// <summary>
		/// The plug-in's template of the event in each of its formats that has one: the one the user changed, or else
		/// the default of the plug-in's template provider.
		/// </summary>
		public IEnumerable<NotificationTemplateDTO> GetNotificationTemplatesByType(string plugInName, string notificationType)
		{
			return GetNotificationTemplateFormats(plugInName).Select(f => GetTemplate(null, notificationType, plugInName, f)).Where(t => t.TemplateContent != null).ToList();
		}

		/// <summary>
		/// What a template of the event can use: the properties of the model the server raises it with, a nested
		/// model's by their path (Project.Name).
		/// </summary>
		public IEnumerable<NotificationModelPropertyDTO> GetNotificationModelProperties(string notificationType)
		{
			var eventType = NotificationEventTypeExtensions.FromDescription(notificationType);
			var modelType = eventType == NotificationEventType.UserUpdated ? typeof(UserNotificationModel)
				: eventType == NotificationEventType.NewEventLogMessage ? typeof(EventLogNotificationModel)
				: eventType.ToString().StartsWith("Cleanup", StringComparison.Ordinal) ? typeof(CleanupNotificationModel)
				: eventType.ToString().StartsWith("Build", StringComparison.Ordinal) ? typeof(BuildNotificationModel)
				: eventType == NotificationEventType.NotDefined ? null : typeof(EntityNotificationModel);
			return modelType == null ? new List<NotificationModelPropertyDTO>() : ModelProperties(modelType, string.Empty).ToList();
		}

		private static IEnumerable<NotificationModelPropertyDTO> ModelProperties(Type modelType, string path)
		{
			foreach (var property in modelType.GetProperties())
			{
				var description = property.GetCustomAttribute<DescriptionAttribute>();
				if (description == null)
				{
					continue;
				}
				var isList = property.PropertyType.IsGenericType;
				var type = isList ? property.PropertyType.GetGenericArguments()[0] : property.PropertyType;
				yield return new NotificationModelPropertyDTO { Name = path + property.Name, Type = (isList ? "List of " : string.Empty) + type.Name, Description = description.Description };
				if (type.Namespace == modelType.Namespace && type.IsClass)
				{
					foreach (var nested in ModelProperties(type, path + property.Name + "."))
					{
						yield return nested;
					}
				}
			}
		}

		/// <summary>
		/// Saves the template the user changed in place of the plug-in's default or their earlier change.
		/// </summary>
		public NotificationTemplateDTO UpdateTemplate(NotificationTemplateDTO template)
		{
			ServiceHelpers.RequireText(template.NotificationType, "The notification type");
			ServiceHelpers.RequireText(template.PlugInName, "The plug-in");
			if (template.Id == Guid.Empty)
			{
				template.Id = FindChangedTemplate(template.NotificationType, template.PlugInName, template.TemplateFormat)?.Id ?? Guid.NewGuid();
			}
			template.IsDefault = false;
			_templates.Save(template.Id, template);
			return template;
		}

		/// <summary>
		/// Drops the user's change to the template; gives the default template now used in its place.
		/// </summary>
		public NotificationTemplateDTO RevertTemplate(Guid id)
		{
			var template = ServiceHelpers.Require(_templates.Remove(id), "template", id);
			return GetTemplate(null, template.NotificationType, template.PlugInName, template.TemplateFormat);
		}

		/// <summary>
		/// The saved template of the id (an empty id is none), or the template of the event, plug-in and format: the
		/// one the user changed, or else the default (its content null when the plug-in has none).
		/// </summary>
		public NotificationTemplateDTO GetTemplate(Guid? id, string notificationType, string plugInName, string templateFormat)
		{
			if (id.HasValue && id.Value != Guid.Empty)
			{
				return ServiceHelpers.Require(_templates.Get(id.Value), "template", id.Value);
			}
			var changed = FindChangedTemplate(notificationType, plugInName, templateFormat);
			if (changed != null)
			{
				return changed;
			}
			_manager.GetDefaultTemplates(plugInName, NotificationEventTypeExtensions.FromDescription(notificationType)).TryGetValue(templateFormat ?? string.Empty, out var content);
			return new NotificationTemplateDTO { NotificationType = notificationType, PlugInName = plugInName, TemplateFormat = templateFormat, TemplateContent = content, IsDefault = true };
		}

		private NotificationTemplateDTO FindChangedTemplate(string notificationType, string plugInName, string templateFormat)
		{
			return _templates.Find(t => t.NotificationType == notificationType && t.PlugInName == plugInName && t.TemplateFormat == templateFormat);
		}

		#endregion

		private static IEnumerable<NotificationEventType> EventTypes()
		{
			return Enum.GetValues(typeof(NotificationEventType)).Cast<NotificationEventType>().Where(t => t != NotificationEventType.NotDefined);
		}

		private static IEnumerable<NotificationPlugIn> GetPlugIns()
		{
			return ExtensionRegistry.Current.PlugIns.GetPlugInTypes<NotificationPlugIn>().Select(t => (NotificationPlugIn)Activator.CreateInstance(t));
		}

		private static NotificationPlugIn FindPlugIn(string name)
		{
			return GetPlugIns().FirstOrDefault(p => string.Equals(p.GetPluginName(), name, StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>
		/// A new instance of the named plug-in with the publisher's property values set.
		/// </summary>
		private NotificationPlugIn CreatePlugIn(PlugInDTO plugInDTO)
		{
			var description = GetPublisherPlugInByName(plugInDTO?.Name);
			if (description == null)
			{
				throw ServiceHelpers.Invalid($"There is no publisher plug-in named '{plugInDTO?.Name}'.");
			}
			// A value that its property's pattern refuses gets the message the form shows for it.
			var values = ToDictionary(plugInDTO.Properties);
			var refused = description.Properties.FirstOrDefault(p => !string.IsNullOrEmpty(p.CustomValidationRegex) && values.TryGetValue(p.PropertyName, out var value) && !string.IsNullOrEmpty(value) && !Regex.IsMatch(value, p.CustomValidationRegex));
			if (refused != null)
			{
				throw ServiceHelpers.Invalid(refused.Name + refused.CustomValidationMessage);
			}
			var plugIn = _manager.CreatePublisher(plugInDTO.Name, values);
			if (plugIn is PrivateMessageNotificationPlugIn privateMessage)
			{
				privateMessage.Inboxes = _privateMessages;
			}
			return plugIn;
		}

		/// <summary>
		/// A new instance of the user preferences plug-in of the same name with the user's values set, or null.
		/// </summary>
		private NotificationUserPreferencesPlugIn CreatePreferencesPlugIn(PlugInDTO preferences)
		{
			try
			{
				return _manager.CreateUserPreferences(preferences.Name, ToDictionary(preferences.Properties));
			}
			catch (ArgumentException)
			{
				return null;
			}
		}

		internal static IDictionary<string, string> ToDictionary(IEnumerable<PlugInPropertyDTO> values)
		{
			var properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			foreach (var value in values ?? new List<PlugInPropertyDTO>())
			{
				properties[value.Name] = value.Value;
			}
			return properties;
		}

		private void ValidateSubscription(SubscriptionDTO subscription)
		{
			ServiceHelpers.RequireText(subscription.Name, "The subscription name");
			var publisher = GetPublisherById(subscription.PublisherId);
			if (subscription.User == null && subscription.Group == null && string.IsNullOrWhiteSpace(subscription.ChannelOrRoom))
			{
				throw ServiceHelpers.Invalid("A subscription needs a user, a group or a channel.");
			}
			if (subscription.User != null)
			{
				// the user's own subscriptions name the user only
				var user = subscription.User.Id == Guid.Empty ? _membership.GetUserByUserName(subscription.User.Name) : _membership.GetUserById(subscription.User.Id);
				subscription.User.Id = user.Id;
				subscription.User.Name = user.UserName;
			}
			if (subscription.Group != null && subscription.Group.Id == Guid.Empty)
			{
				// the form's group "(none)"
				subscription.Group = null;
			}
			if (subscription.Group != null)
			{
				subscription.Group.Name = _membership.GetGroupById(subscription.Group.Id).Name;
			}
			var types = GetNotificationTypes().ToList();
			var unknown = (subscription.NotificationTypes ?? new List<string>()).FirstOrDefault(t => !types.Contains(t));
			if (unknown != null)
			{
				throw ServiceHelpers.Invalid($"There is no notification type '{unknown}'.");
			}
			subscription.PublisherName = publisher.Name;
		}

		/// <summary>
		/// Fills in the publisher's name and state as they are now.
		/// </summary>
		private SubscriptionDTO Describe(SubscriptionDTO subscription)
		{
			var publisher = _publishers.Get(subscription.PublisherId);
			subscription.PublisherName = publisher?.Name;
			subscription.PublisherStatus = publisher == null ? PublisherStatus.Missing : publisher.Enabled ? PublisherStatus.Ok : PublisherStatus.Disabled;
			subscription.ChannelFieldName = publisher == null ? null : GetChannelFieldNameByPublisherId(publisher.Id);
			return subscription;
		}

		/// <summary>
		/// Sends the event's message to each enabled subscription to it, through its enabled publisher: to the subscribed
		/// user or to each member of the subscribed group, each with their preferences for the publisher's plug-in, or to
		/// the subscription's channel or room. A template the user changed stands in for the plug-in's default.
		/// </summary>
		private void Notify(INotificationModel model)
		{
			foreach (var subscription in _subscriptions.Where(s => !s.Disabled && s.NotificationTypes != null && s.NotificationTypes.Contains(model.Name)))
			{
				var publisher = _publishers.Get(subscription.PublisherId);
				if (publisher == null || !publisher.Enabled)
				{
					continue;
				}
				try
				{
					var plugIn = CreatePlugIn(publisher.PlugIn);
					var messages = new List<NotificationMessage>();
					if (subscription.User != null || subscription.Group != null)
					{
						var userIds = new HashSet<Guid>(subscription.User != null ? new[] { subscription.User.Id } : _membership.GetGroupMembers(subscription.Group.Id.ToString(), null).Members.Select(m => m.Id));
						foreach (var user in _membership.GetUsers().Where(u => userIds.Contains(u.Id)))
						{
							messages.Add(_manager.CreateMessage(plugIn, publisher.Id, publisher.Name, model, new User { UserName = user.UserName, FullName = user.FullName, Email = user.Email }));
						}
					}
					else
					{
						messages.Add(_manager.CreateMessage(plugIn, publisher.Id, publisher.Name, model, null, subscription.ChannelOrRoom));
					}
					foreach (var template in _templates.Where(t => t.PlugInName == plugIn.GetPluginName() && t.NotificationType == model.Name))
					{
						messages.ForEach(m => m.Templates[template.TemplateFormat] = template.TemplateContent);
					}
					_manager.Send(plugIn, publisher.Id, messages,
						user => CreatePreferencesPlugIn(_membership.GetUserNotificationPlugInPreferences(_membership.GetUserByUserName(user.UserName).Id, plugIn.GetPluginName())));
				}
				catch (Exception e)
				{
					_log.Error("Notifications", "The subscription '{0}' could not be notified of '{1}': {2}", subscription.Name, model.Subject, e.Message);
				}
			}
		}

		private class PlugInLog : ISimpleLogger
		{
			private readonly ILogger _log;

			public PlugInLog(ILogger log)
			{
				_log = log;
			}

			public void Debug(string category, string format, params object[] args)
			{
				_log.Debug(category, format, args);
			}

			public void Error(string category, string format, params object[] args)
			{
				_log.Error(category, format, args);
			}
		}
	}
}
