/*
 * Registers the Mattermost notification, template and user-preference plug-in types with the
 * extension load context, and supplies this extension's name, description, author and deprecation
 * flag.
 */
using Continua.API.Notifications;
using Continua.API.Server;

namespace Continua.Notifications.Mattermost
{
    public class MattermostExtension : IServerExtension
    {
        public void Register(IServerExtensionLoadContext context)
        {
            // Each call pairs a plug-in base type or interface with the concrete class registered
            // for it.
            context.RegisterPlugInType<NotificationPlugIn>(typeof(MattermostNotificationPlugIn));
            context.RegisterPlugInType<ITemplateProvider>(typeof(MattermostTemplateProvider));
            context.RegisterPlugInType<NotificationUserPreferencesPlugIn>(typeof(MattermostUserPreferencesPlugIn));
        }

        public string ExtensionDescription => "Provides Mattermost Notifications";

        public string ExtensionName => "Mattermost Notifications";

        public string ExtensionAuthor => "Sample Vendor Inc";

        public bool IsDeprecated => false;
    }
}
