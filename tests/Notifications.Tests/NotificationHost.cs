/*
 * A shared xUnit collection fixture. It starts the HTTP services process once and points the Slack
 * and Stride extensions at it through environment variables. It then loads the seven extension
 * assemblies into a registry and builds the NotificationManager that every test uses. Build gives
 * the fixed build model whose values the tests assert against, and Publish turns that model into a
 * message and sends it in one step. Dispose stops the service process.
 */
using System;
using System.Collections.Generic;
using Continua.API.Notifications;
using Continua.Server.Notifications;
using Xunit;

namespace Notifications.Tests
{
    /// <summary>
    /// The server's notification side with the seven extensions loaded, and the HTTP services stand-in on
    /// 127.0.0.1 that the publishers are pointed at (Slack's and Stride's fixed URLs through their settings).
    /// </summary>
    public sealed class NotificationHost : IDisposable
    {
        public NotificationHost()
        {
            Services = new HttpServicesProcess();
            // These variables are set before any publisher is created. The Slack address ends in
            // "/api", which matches the "/api/chat.postMessage" path used in the Slack failures.
            Environment.SetEnvironmentVariable("CONTINUA_SLACK_API_URL", Services.BaseUrl + "/api");
            Environment.SetEnvironmentVariable("CONTINUA_STRIDE_API_URL", Services.BaseUrl);

            Registry = new PlugInTypeRegistry();
            // Each listed type only selects the assembly that is loaded, and the registry finds
            // the plug-ins in that assembly.
            foreach (var extension in new[]
                     {
                         typeof(Continua.Notifications.Stride.StrideExtension), typeof(Continua.Notifications.Slack.SlackExtension),
                         typeof(Continua.Notifications.Mattermost.MattermostExtension), typeof(Continua.Notifications.Xmpp.XmppExtension),
                         typeof(Continua.Notifications.Email.ContinuaEmailExtension), typeof(Continua.Notifications.Teams.TeamsExtension),
                         typeof(Continua.Notifications.Hipchat.HipChatExtension)
                     })
                Registry.Load(extension.Assembly);
            Manager = new NotificationManager(Registry, new NotificationLogger());
        }

        public HttpServicesProcess Services { get; }

        public PlugInTypeRegistry Registry { get; }

        public NotificationManager Manager { get; }

        /// <summary>
        /// Tests pass this user as the one who validates a publisher.
        /// </summary>
        public static readonly User Admin = new User { UserName = "admin", FullName = "Ada Admin", Email = "admin@ci.test" };

        /// <summary>
        /// A new model is returned on every call, so a test may change a value, such as StartedBy,
        /// without affecting the others.
        /// </summary>
        public static BuildNotificationModel Build(NotificationEventType eventType)
        {
            return new BuildNotificationModel(eventType)
            {
                Version = "1.4.2",
                ConfigName = "Nightly",
                Project = new ProjectModel { Name = "Web" },
                StartedBy = "alice",
                BuildUrl = "http://ci.test/builds/42",
                ProjectUrl = "http://ci.test/projects/7",
                ConfigurationUrl = "http://ci.test/configurations/9"
            };
        }

        /// <summary>
        /// Creates the publisher from its stored values and sends the event's message through it, as the server
        /// does for a subscription.
        /// </summary>
        public NotificationSendResult Publish(NotificationPlugIn publisher, Guid publisherId, NotificationEventType eventType, User user = null,
            string channelOrRoom = null, INotificationUserPreferencesPlugIn userPreferences = null)
        {
            // A null channelOrRoom leaves the publisher to use its default channel or room.
            var message = Manager.CreateMessage(publisher, publisherId, "Builds", Build(eventType), user, channelOrRoom);
            // The preferences callback ignores the user it is given and returns the same
            // preferences, which are null when none were passed. There is one message, so its
            // result is the first entry.
            return Manager.Send(publisher, publisherId, new[] { message }, u => userPreferences)[0];
        }

        public void Dispose()
        {
            Services.Dispose();
        }
    }

    /// <summary>
    /// Putting the test classes in one named collection gives them a single shared
    /// NotificationHost. xUnit also does not run tests in parallel within a collection, which keeps
    /// each constructor's store reset from clearing another test's data.
    /// </summary>
    [CollectionDefinition("Notifications")]
    public class NotificationsCollection : ICollectionFixture<NotificationHost>
    {
    }
}
