/*
 * Gives a notification plugin template rendering against a model with optional value encoding, a
 * logger and the user preferences plugin.
 */
using Continua.API.PlugIns;
using System;

namespace Continua.API.Notifications
{
	public interface INotificationPlugInExecutionContext
	{
		string GenerateMessage(string templateString, INotificationModel model, Func<string, string> encodeValues = null);

		ISimpleLogger Log { get; }

		INotificationUserPreferencesPlugIn UserPreferencesPlugIn { get; }
    }
}
