// Part of the server stand-in (stubs/ServerCore.Notifications): the server's notification manager as the plug-ins
// meet it: it creates publishers and user preferences from stored property values, validates publishers, builds
// the message of an event with the default templates of the publisher's template provider, and sends messages
// through a sender of the publisher (one attempt each; the result says whether and when to retry).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using Continua.API;
using Continua.API.Exceptions;
using Continua.API.Notifications;
using Continua.API.PlugIns;
using Continua.Shared.Utils;

namespace Continua.Server.Notifications
{
	public class NotificationManager
	{
		private readonly PlugInTypeRegistry _registry;
		private readonly ISimpleLogger _log;

		public NotificationManager(PlugInTypeRegistry registry, ISimpleLogger log)
		{
			_registry = registry;
			_log = log;
		}

		/// <summary>
		/// A new publisher of the registered notification plug-in of this name, with the stored property values.
		/// </summary>
		public NotificationPlugIn CreatePublisher(string plugInName, IDictionary<string, string> properties)
		{
			var plugIn = Create<NotificationPlugIn>(plugInName, p => p.GetPluginName());
			SetProperties(plugIn, properties);
			plugIn.Loaded(false);
			return plugIn;
		}

		/// <summary>
		/// A user's preferences for the registered notification plug-in of this name, with the stored property values.
		/// </summary>
		public NotificationUserPreferencesPlugIn CreateUserPreferences(string plugInName, IDictionary<string, string> properties)
		{
			var plugIn = Create<NotificationUserPreferencesPlugIn>(plugInName, p => p.GetPluginName());
			SetProperties(plugIn, properties);
			plugIn.Loaded(false);
			return plugIn;
		}

		private T Create<T>(string plugInName, Func<T, string> getName) where T : class
		{
			foreach (var type in _registry.GetPlugInTypes<T>())
			{
				var plugIn = (T)Activator.CreateInstance(type);
				if (string.Equals(getName(plugIn), plugInName, StringComparison.OrdinalIgnoreCase))
					return plugIn;
			}
			throw new ArgumentException($"No {typeof(T).Name} named '{plugInName}' is registered.");
		}

		/// <summary>
		/// Sets each value as the form saves it: a protected property through SetProtectedPropertyValue (the plug-in
		/// encrypts it), any other from its text, with its property's defaults for the ones not given.
		/// </summary>
		public static void SetProperties(IPlugIn plugIn, IDictionary<string, string> properties)
		{
			var values = new Dictionary<string, string>(properties, StringComparer.OrdinalIgnoreCase);
			foreach (var property in plugIn.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
			{
				var attribute = property.GetCustomAttribute<PlugInPropertyAttribute>(true);
				if (!values.TryGetValue(property.Name, out var value))
				{
					if (attribute?.Default == null)
						continue;
					value = attribute.Default;
				}

				if (plugIn.SetProtectedPropertyValue(property.Name, value))
					continue;
				property.SetValue(plugIn, FromText(property.PropertyType, value));
			}
		}

		private static object FromText(Type type, string value)
		{
			if (type == typeof(string))
				return value;
			if (type.IsArray)
			{
				// A text area's lines are its items; a multiple selection's items are separated by commas.
				var separators = type.GetElementType() == typeof(string) ? new[] { "\r\n", "\n" } : new[] { ",", "\r\n", "\n" };
				var items = (value ?? string.Empty).Split(separators, StringSplitOptions.RemoveEmptyEntries).Select(v => FromText(type.GetElementType(), v.Trim())).ToArray();
				var array = Array.CreateInstance(type.GetElementType(), items.Length);
				Array.Copy(items, array, items.Length);
				return array;
			}
			if (type.IsEnum)
				return Enum.Parse(type, value, true);
			if (typeof(Enumeration).IsAssignableFrom(type))
				return type.GetFields(BindingFlags.Public | BindingFlags.Static).Select(f => f.GetValue(null)).OfType<Enumeration>()
					.First(e => e.Value.ToString() == value || string.Equals(e.Name, value, StringComparison.OrdinalIgnoreCase));
			return TypeDescriptor.GetConverter(type).ConvertFromInvariantString(value);
		}

		/// <summary>
		/// Validates the publisher as the validating user (who may have preferences for it): the plug-in sends a test
		/// message. Throws a ValidationException when the publisher is not valid.
		/// </summary>
		public bool Validate(NotificationPlugIn plugIn, Guid publisherId, string publisherName, IUser user, INotificationUserPreferencesPlugIn userPreferencesPlugIn = null)
		{
			if (!plugIn.IsValid(out var errorMessage))
				throw new ValidationException(errorMessage);
			return plugIn.Validate(new NotificationPlugInValidationContext(_log, user, userPreferencesPlugIn), publisherId, publisherName);
		}

		/// <summary>
		/// The message of an event for a user or, without one, for a channel or room (the publisher's default when
		/// none is given), carrying the default templates of the publisher's template provider for the event.
		/// </summary>
		public NotificationMessage CreateMessage(NotificationPlugIn plugIn, Guid publisherId, string publisherName, INotificationModel model, IUser user = null, string channelOrRoom = null)
		{
			var message = new NotificationMessage(publisherId, publisherName) { Model = model, User = user, Subject = model.Subject };
			if (user == null && plugIn.CanSendToChannelOrRoom(out _, out var defaultChannel, out var channelServiceName))
			{
				message.ChannelOrRoom = string.IsNullOrWhiteSpace(channelOrRoom) ? defaultChannel : channelOrRoom;
				message.ChannelServiceName = channelServiceName;
			}

			message.Templates = GetDefaultTemplates(plugIn.GetPluginName(), model.NotificationType);
			return message;
		}

		/// <summary>
		/// The default templates of the event from the template provider of the plug-in of this name, by format.
		/// </summary>
		public IDictionary<string, string> GetDefaultTemplates(string plugInName, NotificationEventType eventType)
		{
			var templates = new Dictionary<string, string>();
			foreach (var providerType in _registry.GetPlugInTypes<ITemplateProvider>())
			{
				var provider = (ITemplateProvider)Activator.CreateInstance(providerType);
				if (!string.Equals(provider.GetPluginName(), plugInName, StringComparison.OrdinalIgnoreCase))
					continue;
				foreach (var format in provider.GetTemplateFormats())
				{
					if (provider.GetDefaultTemplate(format, eventType, out var template))
						templates[format] = template;
				}
			}
			return templates;
		}

		/// <summary>
		/// Sends the messages through one sender of the publisher, each once, with the recipient's preferences when
		/// it is for a user; gives each message's result. Without a client, every message fails.
		/// </summary>
		public IList<NotificationSendResult> Send(NotificationPlugIn plugIn, Guid publisherId, IEnumerable<INotificationMessage> messages,
			Func<IUser, INotificationUserPreferencesPlugIn> getUserPreferences = null)
		{
			var sender = plugIn.CreateSender(publisherId);
			var results = new List<NotificationSendResult>();
			if (!sender.CreateClient(new NotificationPlugInStartUpContext(_log)))
			{
				return messages.Select(m => new NotificationSendResult($"The {plugIn.GetPluginName()} publisher could not create a client.")).ToList();
			}

			try
			{
				foreach (var message in messages)
				{
					var userPreferences = message.User == null ? null : getUserPreferences?.Invoke(message.User);
					message.LastAttemptTime = DateTime.UtcNow;
					var result = sender.SendMessage(new NotificationPlugInExecutionContext(_log, userPreferences), message);
					if (!result.Success)
						_log.Error("Notification Manager", "Publisher '{0}' failed to send a message: {1}", message.PublisherName, result.ErrorMessage);
					results.Add(result);
				}
			}
			finally
			{
				sender.CloseClient();
			}
			return results;
		}
	}
}
