/*
 * Registers the Teams notification publisher and its template provider with the server, and
 * supplies the fixed name, description and author that describe this extension.
 */
using Continua.API.Exceptions;
using Continua.API.Extensions;
using Continua.API.Notifications;
using Continua.API.PlugIns;
using Continua.API.Server;
using RestSharp;
using System.CodeDom;
using System.Security.Policy;

namespace Continua.Notifications.Teams
{
	public class TeamsExtension : IServerExtension
	{
        public void Register(IServerExtensionLoadContext context)
        {
			// Maps each host base type to the concrete class registered for it.
			context.RegisterPlugInType<NotificationPlugIn>(typeof(TeamsNotificationPlugIn));
			context.RegisterPlugInType<ITemplateProvider>(typeof(TeamsTemplateProvider));
		}

        public string ExtensionDescription => "Provides Microsoft Teams Notifications";

        public string ExtensionName => "Microsoft Teams Notifications";

        public string ExtensionAuthor => "RentaRel Technologies Pty Ltd";

        public bool IsDeprecated => false;
	}
}
