/*
 * Registers the HipChat notification plug-in, its template provider and its user-preferences
 * plug-in with the server, each under the base type the host looks it up by, and reports the
 * extension's name, author and deprecated status.
 */
using Continua.API.Exceptions;
using Continua.API.Extensions;
using Continua.API.Notifications;
using Continua.API.PlugIns;
using Continua.API.Server;
using RestSharp;
using StringExtensions = Continua.API.Extensions.StringExtensions;
using Continua.Shared.Utils;
using Newtonsoft.Json;


namespace Continua.Notifications.Hipchat
{
  public class HipChatExtension : IServerExtension
  {
    public void Register(IServerExtensionLoadContext context)
    {
      context.RegisterPlugInType<NotificationPlugIn>(typeof(HipChatNotificationPlugIn));
      context.RegisterPlugInType<ITemplateProvider>(typeof(HipChatTemplateProvider));
      context.RegisterPlugInType<NotificationUserPreferencesPlugIn>(typeof(HipChatUserPreferencesPlugIn));
    }
    public string ExtensionDescription => "Provides HipChat Notifications";
    public string ExtensionName => "HipChat Notifications";
    public string ExtensionAuthor => "RentaRel Technologies Pty Ltd";
    /// <summary>
    /// Reports the extension as deprecated, in line with the Deprecated flag on the notification
    /// plug-in's attribute.
    /// </summary>
    public bool IsDeprecated => true;
  }
}
