// Part of the server stand-in (stubs/ServerCore.Notifications): the contexts the server hands the notification
// plug-ins when it validates them, starts their senders and sends messages through them, and its logger.
using System;
using Continua.API;
using Continua.API.Notifications;
using Continua.API.PlugIns;
using Continua.Shared.Logging;
using DotLiquid;

namespace Continua.Server.Notifications
{
	/// <summary>
	/// Writes what the plug-ins log to the server's log.
	/// </summary>
	public class NotificationLogger : ISimpleLogger
	{
		public void Debug(string category, string format, params object[] args)
		{
			Log.Write.Debug(category, format, args);
		}

		public void Error(string category, string format, params object[] args)
		{
			Log.Write.Error(category, format, args);
		}
	}

	public class NotificationPlugInStartUpContext : INotificationPlugInStartUpContext
	{
		public NotificationPlugInStartUpContext(ISimpleLogger log)
		{
			Log = log;
		}

		public ISimpleLogger Log { get; }
	}

	public class NotificationPlugInValidationContext : INotificationPlugInValidationContext
	{
		public NotificationPlugInValidationContext(ISimpleLogger log, IUser user, INotificationUserPreferencesPlugIn userPreferencesPlugIn)
		{
			Log = log;
			User = user;
			UserPreferencesPlugIn = userPreferencesPlugIn;
		}

		/// <summary>
		/// The preferences of the validating user for the plug-in being validated, or null.
		/// </summary>
		public INotificationUserPreferencesPlugIn UserPreferencesPlugIn { get; }

		public IUser User { get; }

		public ISimpleLogger Log { get; }
	}

	public class NotificationPlugInExecutionContext : INotificationPlugInExecutionContext
	{
		public NotificationPlugInExecutionContext(ISimpleLogger log, INotificationUserPreferencesPlugIn userPreferencesPlugIn)
		{
			Log = log;
			UserPreferencesPlugIn = userPreferencesPlugIn;
		}

		/// <summary>
		/// Renders the Liquid template with the model's public properties (see NotificationModelConverter).
		/// </summary>
		public string GenerateMessage(string templateString, INotificationModel model, Func<string, string> encodeValues = null)
		{
			return Template.Parse(templateString).Render(NotificationModelConverter.Convert(model, encodeValues));
		}

		public ISimpleLogger Log { get; }

		/// <summary>
		/// The recipient's preferences for the sending plug-in when the message is for a user, otherwise null.
		/// </summary>
		public INotificationUserPreferencesPlugIn UserPreferencesPlugIn { get; }
	}
}
