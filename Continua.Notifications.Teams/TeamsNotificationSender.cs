/*
 * Sends notifications to a Teams incoming webhook. The constructor takes the decrypted webhook URL
 * and message format from the plug-in. CreateClient builds a TeamsSender from them. SendMessage
 * picks or renders a body, posts it through that sender and converts the sender's pause times into
 * millisecond delays on the result. CreateClient must run before SendMessage, which uses the
 * sender it creates, and CloseClient releases it.
 */
using System;

using Continua.API.Exceptions;
using Continua.API.Extensions;
using Continua.API.Notifications;
using Continua.API.PlugIns;
using Continua.Shared.Utils;

namespace Continua.Notifications.Teams
{
	public class TeamsNotificationSender : NotificationSender
	{
		private TeamsMessageFormat _defaultMessageFormat;
		private Guid _publisherId;
		private string _webhookUrl;

		TeamsSender _teamsSender;

		/// <summary>
		/// A plug-in that is not a TeamsNotificationPlugIn leaves every field at its default, so
		/// the null URL later makes CreateClient return false.
		/// </summary>
		public TeamsNotificationSender(NotificationPlugIn plugIn, Guid publisherId)
		{
			var teamsPlugIn = plugIn as TeamsNotificationPlugIn;
			if (teamsPlugIn == null) return;
			_webhookUrl = teamsPlugIn.WebhookUrl.Decrypt();
			_defaultMessageFormat = teamsPlugIn.MessageFormat;
			_publisherId = publisherId;
		}

		/// <summary>
		/// Returns false only for a blank URL. A malformed URL still returns true, because
		/// TeamsSender.CreateClient only logs that error.
		/// </summary>
		public override bool CreateClient(INotificationPlugInStartUpContext context)
		{
			if (string.IsNullOrWhiteSpace(_webhookUrl))
			{
				context.Log.Debug("Teams Notification Sender",
					"Attempted to create Teams incoming webhook client without providing a Webhook URL");
				return false;
			}
			_teamsSender = new TeamsSender(context.Log, _publisherId);
			_teamsSender.CreateClient(_webhookUrl, _defaultMessageFormat);
			return true;
		}

		public override NotificationSendResult SendMessage(INotificationPlugInExecutionContext context,
			INotificationMessage message)
		{
			var result = new NotificationSendResult();
			var messageFormat = _defaultMessageFormat;
			string body = message.PlainBody;
			// A ready plain body takes precedence. Otherwise the 'Text' template is used for the
			// Text format and 'Card' for every other format, with values escaped for JSON because
			// TeamsSender posts the body as JSON.
			if (body == null && message.Model != null)
			{
				var templateName = (messageFormat == TeamsMessageFormat.Text) ? "Text" : "Card";
				if (message.Templates.ContainsKey(templateName))
				{
					body = context.GenerateMessage(message.Templates[templateName], message.Model,
						JsonUtils.EscapeValue);
				}
			}
			// With no body, an error description is sent instead, e.g. "Model not supplied when
			// sending Teams message to 'Unknown user'" when both the model and the user are null.
			if (body == null)
			{
				body = (message.Model != null ? "Template not found for model '" + message.Model.Name + "'" : "Model not supplied");
				body += " when sending Teams message to '" + (message.User?.UserName ?? "Unknown user") + "'";
			}
			try
			{
				context.Log.Debug("Teams Notification Sender", "Sending Teams message '" + body + "'");
				var teamsResponse = _teamsSender.SendMessage(body);
				// Pause times are absolute UTC instants, so subtracting now gives the delay, e.g.
				// a pause ending 10 s from now yields about 10000 ms.
				if (teamsResponse.FloodControlPauseUntilTime != null)
				{
					result.FloodControlRetryDelayInMilliseconds =
						(int)(teamsResponse.FloodControlPauseUntilTime.Value - DateTime.UtcNow).TotalMilliseconds;
				}
				if (teamsResponse.PublisherPauseUntilTime != null)
				{
					result.PublisherRetryDelayInMilliseconds =
						(int)(teamsResponse.PublisherPauseUntilTime.Value - DateTime.UtcNow).TotalMilliseconds;
				}
				result.Retry = teamsResponse.Retry;
				if (!teamsResponse.Result)
				{
					result.ErrorMessage = "Error sending Teams message '" + body + "': " + teamsResponse.ErrorMessage;
					return result;
				}
			}
			catch (Exception oException)
			{
				// Any exception thrown while sending becomes a failed result instead of
				// propagating to the caller.
				result.ErrorMessage = "Error sending Teams message '" + body + "': " + oException.Message;
				return result;
			}
			context.Log.Debug("Teams Notification Sender", "Teams notification sent");
			result.Success = true;
			return result;
		}

		public override void CloseClient()
		{
			if (_teamsSender != null)
			{
				_teamsSender.Dispose();
			}
		}
	}
}
