// Stand-in for the server core: the notification service, answering from publishers, subscriptions and templates
// kept in memory; the publisher plug-ins are the NotificationPlugIn types that the loaded extensions registered, made
// and validated by the notification manager (stubs/ServerCore.Notifications).
using System;
using System.Collections.Generic;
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

namespace Continua.Server.Services
{
	public class NotificationService : INotificationService
	{
		private readonly Table<PublisherDTO> _publishers;
		private readonly Table<SubscriptionDTO> _subscriptions;
		private readonly Table<NotificationTemplateDTO> _templates;
		private readonly MembershipService _membership;
		private readonly NotificationManager _manager;

		public NotificationService(IDatabaseFactory databaseFactory, MembershipService membership, ILogger log)
		{
			var store = databaseFactory.Store;
			_publishers = store.Table<PublisherDTO>();
			_subscriptions = store.Table<SubscriptionDTO>();
			_templates = store.Table<NotificationTemplateDTO>();
			_membership = membership;
			_manager = new NotificationManager(ExtensionRegistry.Current.PlugIns, new PlugInLog(log));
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

		public IEnumerable<NotificationTemplateDTO> GetNotificationTemplates(bool includeDefaults)
		{
			return _templates.Where(t => includeDefaults || !t.IsDefault);
		}

		public IEnumerable<NotificationTemplateDTO> GetNotificationTemplatesByType(string plugInName, string notificationType)
		{
			return _templates.Where(t => t.PlugInName == plugInName && t.NotificationType == notificationType);
		}

		public IEnumerable<NotificationModelPropertyDTO> GetNotificationModelProperties(string notificationType)
		{
			return new List<NotificationModelPropertyDTO>();
		}

		public NotificationTemplateDTO UpdateTemplate(NotificationTemplateDTO template)
		{
			ServiceHelpers.RequireText(template.NotificationType, "The notification type");
			ServiceHelpers.RequireText(template.PlugInName, "The plug-in");
			if (template.Id == Guid.Empty)
			{
				template.Id = Guid.NewGuid();
			}
			template.IsDefault = false;
			_templates.Save(template.Id, template);
			return template;
		}

		public NotificationTemplateDTO RevertTemplate(Guid id)
		{
			return ServiceHelpers.Require(_templates.Remove(id), "template", id);
		}

		public NotificationTemplateDTO GetTemplate(Guid? id, string notificationType, string plugInName, string templateFormat)
		{
			if (id.HasValue)
			{
				return ServiceHelpers.Require(_templates.Get(id.Value), "template", id.Value);
			}
			return _templates.Find(t => t.NotificationType == notificationType && t.PlugInName == plugInName && t.TemplateFormat == templateFormat)
				?? new NotificationTemplateDTO { NotificationType = notificationType, PlugInName = plugInName, TemplateFormat = templateFormat, IsDefault = true };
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
			return _manager.CreatePublisher(plugInDTO.Name, values);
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
