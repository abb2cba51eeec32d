// Stand-in for the server core: the server's own notification type, Private Message, which puts an event's message
// into the recipient's inbox on the server (the account's Private Messages page), the templates it words the message
// with, and the user's preferences for it: how long their inbox keeps its messages (the private message service
// applies them).
using System;
using System.Collections.Generic;
using System.Net;
using Continua.API.Notifications;
using Continua.API.PlugIns;
using Continua.Common.Enums;
using MessageType = Continua.Common.PrivateMessages.PrivateMessageType;

namespace Continua.Server.Services
{
	[Serializable]
	[PlugIn("Publisher", Name)]
	public class PrivateMessageNotificationPlugIn : NotificationPlugIn
	{
		public const string Name = "Private Message";

		/// <summary>
		/// The inboxes the messages go to; the notification service hands them to each publisher it makes.
		/// </summary>
		[NonSerialized]
		internal PrivateMessageService Inboxes;

		public override string GetPluginName()
		{
			return Name;
		}

		public override void Loaded(bool deserialized)
		{
		}

		public override IList<string> GetTemplateFormats()
		{
			return PrivateMessageTemplateProvider.TemplateFormats;
		}

		public override NotificationSender CreateSender(Guid publisherId)
		{
			return new PrivateMessageNotificationSender(Inboxes);
		}

		/// <summary>
		/// Puts a test message into the validating user's inbox.
		/// </summary>
		public override bool Validate(INotificationPlugInValidationContext context, Guid publisherId, string publisherName)
		{
			if (context.User != null)
			{
				Inboxes.Deliver(context.User.UserName, "Continua CI Test Notification", $"If you can read this, validation for publisher <b>{WebUtility.HtmlEncode(publisherName)}</b> was successful", MessageType.Info);
			}
			return true;
		}
	}

	public class PrivateMessageNotificationSender : NotificationSender
	{
		private readonly PrivateMessageService _inboxes;

		public PrivateMessageNotificationSender(PrivateMessageService inboxes)
		{
			_inboxes = inboxes;
		}

		public override bool CreateClient(INotificationPlugInStartUpContext context)
		{
			return _inboxes != null;
		}

		/// <summary>
		/// Puts the message, worded by its Html template with the model's values encoded, into the user's inbox.
		/// </summary>
		public override NotificationSendResult SendMessage(INotificationPlugInExecutionContext context, INotificationMessage message)
		{
			if (message.User == null)
			{
				return new NotificationSendResult("A private message is sent to a user only.");
			}
			var body = message.HtmlBody;
			if (string.IsNullOrEmpty(body))
			{
				body = message.Templates.TryGetValue(PrivateMessageTemplateProvider.MessageHtml, out var template)
					? context.GenerateMessage(template, message.Model, WebUtility.HtmlEncode)
					: $"Template not found for model '{message.Model.Name}'";
			}
			_inboxes.Deliver(message.User.UserName, message.Subject ?? message.Model.Subject, body, (MessageType)message.Model.MessageType);
			return new NotificationSendResult(true);
		}
	}

	public class PrivateMessageTemplateProvider : ITemplateProvider
	{
		public const string MessageHtml = "Html";

		public static List<string> TemplateFormats = new List<string> { MessageHtml };

		public string GetPluginName()
		{
			return PrivateMessageNotificationPlugIn.Name;
		}

		public IList<string> GetTemplateFormats()
		{
			return TemplateFormats;
		}

		/// <summary>
		/// A template for each event the server raises: a build's, a user, group, role, project or configuration changed, an
		/// event log entry and a cleanup.
		/// </summary>
		public bool GetDefaultTemplate(string templateFormat, NotificationEventType eventType, out string template)
		{
			template = null;
			if (templateFormat != MessageHtml)
			{
				return false;
			}
			switch (eventType)
			{
				case NotificationEventType.UserUpdated:
					template = "User <b>{{UserName}}</b> has been {{ChangeType | downcase}}.<br />First Name: {{FirstName}}<br />Last Name: {{LastName}}<br />Email: {{Email}}";
					break;
				case NotificationEventType.GroupUpdated:
					template = "Group <b>{{DisplayName}}</b> has been {{ChangeType | downcase}}.{% if Description != null and Description != \"\" %}<br />Group Description: {{Description}}{% endif %}<br />Number of Members: {{MemberCount}}{% if MemberCount > 0 %}<br />Members: {{MemberList}}{% endif %}";
					break;
				case NotificationEventType.RoleUpdated:
					template = "Role <b>{{DisplayName}}</b> has been {{ChangeType | downcase}}.{% if Description != null and Description != \"\" %}<br />Role Description: {{Description}}{% endif %}";
					break;
				case NotificationEventType.ProjectUpdated:
					template = "Project <b>{{DisplayName}}</b> has been {{ChangeType | downcase}}.{% if Description != null and Description != \"\" %}<br />Project Description: {{Description}}{% endif %}";
					break;
				case NotificationEventType.ConfigurationUpdated:
					template = "Configuration <b>{{Project.Name}}:{{DisplayName}}</b> has been {{ChangeType | downcase}}.{% if Description != null and Description != \"\" %}<br />Configuration Description: {{Description}}{% endif %}";
					break;
				case NotificationEventType.NewEventLogMessage:
					template = "A new event has been added to the event log by {{Category}}: {{Detail}}";
					break;
				case NotificationEventType.CleanupStarted:
					template = "Cleanup {{ScopeDescription}} started at {{Started | date: \"G\"}}.";
					break;
				case NotificationEventType.CleanupCompleted:
					template = "Cleanup {{ScopeDescription}} completed at {{Completed | date: \"G\"}} after {{Duration}}.<br />The cleanup ran on {{Metrics.BuildsToClean}} builds for {{Metrics.ConfigurationsToClean}} out of {{Metrics.TotalNonArchivedConfigurations}} configurations.<br />{{Metrics.BuildsCleaned}} builds were removed.";
					break;
				default:
					if (eventType.ToString().StartsWith("Build", StringComparison.Ordinal))
					{
						template = "Build <b>{{Version}}</b> of configuration '{{Project.Name}}:{{ConfigName}}' which was started by {{StartedBy}} has a status of <b>{{Name}}</b>.";
					}
					break;
			}
			return template != null;
		}
	}

	[PlugIn("Notification User Preferences", PrivateMessageNotificationPlugIn.Name)]
	[Serializable]
	public class PrivateMessageUserPreferencesPlugIn : NotificationUserPreferencesPlugIn
	{
		public override void Loaded(bool deserialized)
		{
		}

		[PlugInProperty("", "Delete messages older than", Type = PlugInPropertyType.Integer, Default = "0", Order = 1, Description = "0 keeps messages however old they are.")]
		public int ExpiryCount { get; set; }

		[PlugInProperty("", "Unit", Type = PlugInPropertyType.DropdownList, Default = nameof(MessageExpiryUnitType.Days), Order = 2, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
		public MessageExpiryUnitType ExpiryUnitType { get; set; }

		[PlugInProperty("", "Keep at most", Type = PlugInPropertyType.Integer, Default = "0", Order = 3, Description = "The number of messages kept; 0 keeps them all.")]
		public int MaximumCount { get; set; }

		public override string GetPluginName()
		{
			return PrivateMessageNotificationPlugIn.Name;
		}
	}
}
