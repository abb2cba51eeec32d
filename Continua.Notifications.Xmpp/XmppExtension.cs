using Continua.API.Server;
using Continua.API.Notifications;

namespace Continua.Notifications.Xmpp
{
    /// <summary>
    /// Provides XMPP Notification support to a server.
    /// </summary>
    public class XmppExtension : IServerExtension
    {
        /// <summary>
        /// Gets a description of the server extension.
        /// </summary>
        public string ExtensionDescription
        {
            get { return "Provides XMPP Notifications"; }
        }

        /// <summary>
        /// Gets the name of the server extension.
        /// </summary>
        public string ExtensionName
        {
            get { return "XMPP Notifications"; }
        }

        /// <summary>
        /// Gets the author of the server extension.
        /// </summary>
        /// <value>
        /// The extension author.
        /// </value>
        public string ExtensionAuthor
        {
            get { return "RentaRel Technologies Pty Ltd"; }
        }

        /// <summary>
        /// Reports the extension as deprecated, matching the Deprecated flag on the publisher
        /// attribute.
        /// </summary>
        public bool IsDeprecated => true;

        /// <summary>
        /// Register server extensions with the specified context.
        /// </summary>
        /// <param name="context">The context.</param>
        public void Register(IServerExtensionLoadContext context)
        {
            // Maps publishers stored under the name XmppPublisherPlugIn onto
            // XmppNotificationPlugIn, so they still load.
            context.RegisterPlugInTypeRename<NotificationPlugIn>(typeof(XmppNotificationPlugIn), "XmppPublisherPlugIn");

            // Registers the publisher, its templates and the per-user preferences as separate
            // plug-in types.
            context.RegisterPlugInType<NotificationPlugIn>(typeof(XmppNotificationPlugIn));
            context.RegisterPlugInType<ITemplateProvider>(typeof(XmppTemplateProvider));
            context.RegisterPlugInType<NotificationUserPreferencesPlugIn>(typeof(XmppUserPreferencesPlugIn));
        }
    }
}
