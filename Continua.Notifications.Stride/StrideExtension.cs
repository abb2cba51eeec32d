/*
 * Registers the Stride notification plug-in, its template provider and its user-preferences
 * plug-in with the server when the extension loads. Also gives the extension's name, description,
 * author and deprecation flag.
 */
using Continua.API.Notifications;
using Continua.API.Server;

namespace Continua.Notifications.Stride
{
    public class StrideExtension : IServerExtension
    {
        public void Register(IServerExtensionLoadContext context)
        {
            context.RegisterPlugInType<NotificationPlugIn>(typeof(StrideNotificationPlugIn));
            context.RegisterPlugInType<ITemplateProvider>(typeof(StrideTemplateProvider));
            context.RegisterPlugInType<NotificationUserPreferencesPlugIn>(typeof(StrideUserPreferencesPlugIn));
        }

        public string ExtensionDescription => "Provides Stride Notifications";

        public string ExtensionName => "Stride Notifications";

        public string ExtensionAuthor => "Sample Vendor Inc";

        public bool IsDeprecated => false;
    }
}
