/*
 * Makes the Slack classes known to the server. Register hands the load context three pairs, each
 * pairing an API plug-in type with the concrete class that implements it: the notification
 * plug-in, the template provider and the user preferences plug-in. The other members return fixed
 * descriptive text and a false deprecation flag.
 */
using Continua.API.Notifications;
using Continua.API.Server;

namespace Continua.Notifications.Slack
{
    public class SlackExtension : IServerExtension
    {
        public void Register(IServerExtensionLoadContext context)
        {
            context.RegisterPlugInType<NotificationPlugIn>(typeof(SlackNotificationPlugIn));
            context.RegisterPlugInType<ITemplateProvider>(typeof(SlackTemplateProvider));
            context.RegisterPlugInType<NotificationUserPreferencesPlugIn>(typeof(SlackUserPreferencesPlugIn));
        }
        
        public string ExtensionDescription
        {
            get { return "Provides Slack Notifications"; }
        }
        
        public string ExtensionName
        {
            get { return "Slack Notifications"; }
        }
        
        public string ExtensionAuthor
        {
            get { return "RentaRel Technologies Pty Ltd"; }
        }

        public bool IsDeprecated
        {
            get { return false; }
        }
        
    }
}
