using Continua.API.Notifications;
using Continua.API.Server;

namespace Continua.Notifications.Email
{
	/// <summary>
	///     Email publisher extension.
	/// </summary>
	public class ContinuaEmailExtension : IServerExtension
	{
		#region Implementation of IServerExtension

		/// <summary>
		///     Registers the plugins and extensions provided by this plugin.
		/// </summary>
		/// <param name="context">Context of the registration.</param>
		public void Register(IServerExtensionLoadContext context)
		{
			// Register the various plugin types
			context.RegisterPlugInType<NotificationPlugIn>(typeof(EmailNotificationPlugIn));
			// The rename maps configurations saved under the older "EmailPublisherPlugIn" name
			// onto this type, so existing publishers keep loading.
			context.RegisterPlugInTypeRename<NotificationPlugIn>(typeof(EmailNotificationPlugIn), "EmailPublisherPlugIn");
            // The template provider must be registered for the "Plain Text" and "Html" template
            // formats that the sender looks up by name.
            context.RegisterPlugInType<ITemplateProvider>(typeof(EmailTemplateProvider));
			// The sender only sends when the user preferences plug-in in its context is this type;
			// without it, every message fails.
			context.RegisterPlugInType<NotificationUserPreferencesPlugIn>(typeof(EmailUserPreferencesPlugIn));
		}

		/// <summary>
		///     Gets the extension description.
		/// </summary>
		public string ExtensionDescription
		{
			// Shown to administrators in the extension list.
			get { return "Provides Email Notifications"; }
		}

		/// <summary>
		///     Gets the extension name.
		/// </summary>
		public string ExtensionName
		{
			get { return "Email Notifications"; }
		}

		/// <summary>
		///     Gets the extension Author.
		/// </summary>
		public string ExtensionAuthor
		{
			// Reported as the extension author.
			get { return "RentaRel Technologies Pty Ltd"; }
		}

		/// <summary>
		///     Gets whether the extension is deprecated.
		/// </summary>
		public bool IsDeprecated
		{
			get { return false; }
		}

		#endregion
	}
}
