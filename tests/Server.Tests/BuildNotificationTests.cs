/*
 * End-to-end tests against a running console server with the Mattermost and Email notification
 * plug-ins installed. ServerWithNotificationPlugIns is a shared class fixture. It copies both
 * plug-in assemblies into Extensions, starts the server, and waits for its "is running" line. It
 * then starts HttpServices.exe on a free port to play the Mattermost server and opens an SMTP
 * Mailbox. Each test seeds data through the HTTP /_store routes and the server's service clients,
 * then triggers events. It polls the posts store, the mailbox or the private messages until the
 * expected notifications arrive. All tests share one server, so each creates its own user and
 * inbox publisher.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Continua.Common.Enums;
using Continua.Common.Services.Contracts;
using Continua.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Enums;
using Continua.Plugins.DTO;
using Continua.Shared;
using Continua.Shared.WCF.Client;
using Newtonsoft.Json.Linq;
using Notifications.Tests;
using Xunit;

namespace Server.Tests
{
    /// <summary>
    /// The console server with the Mattermost and Email notification plug-ins in its extensions folder, the HTTP
    /// services stand-in that plays the Mattermost server, and an SMTP server.
    /// </summary>
    public sealed class ServerWithNotificationPlugIns : IDisposable
    {
        private readonly ServerProgram _program = new ServerProgram();
        private readonly Process _server;
        private readonly Process _http;

        public ServerWithNotificationPlugIns()
        {
            // The plug-ins have to be in Extensions before the server process starts.
            var extensions = Directory.CreateDirectory(Path.Combine(_program.Folder, "Extensions"));
            foreach (var plugIn in new[] { "Continua.Notifications.Mattermost.dll", "Continua.Notifications.Email.dll" })
                File.Copy(Path.Combine(_program.Folder, plugIn), Path.Combine(extensions.FullName, plugIn));
            _server = _program.Start("-c");
            // Reads standard output on a background task so the wait can be capped at one minute.
            // The result is false if the output ends before the line appears.
            var started = Task.Run(() =>
            {
                string line;
                while ((line = _server.StandardOutput.ReadLine()) != null)
                {
                    if (line.Contains("is running"))
                        return true;
                }
                return false;
            });
            Assert.True(started.Wait(TimeSpan.FromMinutes(1)) && started.Result, "The server did not start.");
            // Keeps draining standard output after startup so the server never blocks writing to a
            // full pipe.
            _server.StandardOutput.BaseStream.CopyToAsync(Stream.Null);

            // Port 0 makes the OS pick a free port. The listener is stopped so the child process
            // can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            HttpUrl = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // The port argument is the text after the last colon of HttpUrl.
            _http = Process.Start(new ProcessStartInfo("mono", "HttpServices.exe --port=" + HttpUrl.Split(':').Last()) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
            // Waits for the process's first output line before tests use HttpUrl.
            _http.StandardOutput.ReadLine();
        }

        public string HttpUrl { get; }

        public Mailbox Mailbox { get; } = new Mailbox();

        /// <summary>
        /// Sends a GET when item is null and a JSON POST otherwise, and parses the response as
        /// JSON.
        /// </summary>
        public JToken Http(string route, JObject item = null)
        {
            using (var client = new WebClient { Encoding = Encoding.UTF8 })
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                return JToken.Parse(item == null ? client.DownloadString(HttpUrl + route) : client.UploadString(HttpUrl + route, item.ToString()));
            }
        }

        /// <summary>
        /// Each process is asked to stop with a newline on standard input and is killed if it has
        /// not exited within 5 s (HTTP) or 30 s (server). The program folder and the mailbox are
        /// released afterwards.
        /// </summary>
        public void Dispose()
        {
            _http.StandardInput.WriteLine();
            if (!_http.WaitForExit(5000))
                _http.Kill();
            _server.StandardInput.WriteLine();
            if (!_server.WaitForExit(30000))
                _server.Kill();
            _program.Dispose();
            Mailbox.Dispose();
        }
    }

    public class BuildNotificationTests : IClassFixture<ServerWithNotificationPlugIns>
    {
        private readonly ServerWithNotificationPlugIns _server;

        public BuildNotificationTests(ServerWithNotificationPlugIns server)
        {
            _server = server;
        }

        [Fact]
        public void AFinishedBuildIsSentToTheSubscribedChannelAndUserThroughThePlugInsAndIntoTheUsersInbox()
        {
            // Seeds the team, the channel and the bot account whose token the publisher below
            // authenticates with.
            var team = _server.Http("/_store/mattermost/teams", new JObject { ["name"] = "dev" });
            _server.Http("/_store/mattermost/channels", new JObject { ["team_id"] = team["id"], ["name"] = "builds" });
            _server.Http("/_store/mattermost/users", new JObject { ["username"] = "ci-bot", ["token"] = "tok-1" });
            using (var membership = ServiceClientFactory<IMembershipService>.CreateClient())
                membership.Proxy.CreateUser(new UserDTO { UserName = "grace", FirstName = "Grace", LastName = "Hopper", Email = "grace@example.org", Password = "cobol", Enabled = true });
            // This client runs as the newly created user rather than the default identity.
            using (var notifications = ServiceClientFactory<INotificationService>.CreateClient(new GenericIdentity("grace")))
            {
                var publisher = notifications.Proxy.SavePublisher(new PublisherDTO
                {
                    Name = "Team chat",
                    Enabled = true,
                    PlugIn = new PlugInDTO("Mattermost", new List<PlugInPropertyDTO>
                    {
                        new PlugInPropertyDTO("ServerUrl", _server.HttpUrl + "/"),
                        new PlugInPropertyDTO("PersonalAccessToken", "tok-1"),
                        new PlugInPropertyDTO("TeamName", "dev"),
                        new PlugInPropertyDTO("DefaultChannel", "builds"),
                        new PlugInPropertyDTO("IncludeAttachments", "False")
                    })
                });
                // A channel subscription: it names ChannelOrRoom instead of a User.
                notifications.Proxy.CreateSubscription(new SubscriptionDTO { Name = "Successes", PublisherId = publisher.Id, ChannelOrRoom = "builds", NotificationTypes = new List<string> { "Build Success" } });

                // the user's own subscriptions, by mail (with their Email preferences) and into their inbox
                var mail = notifications.Proxy.SavePublisher(new PublisherDTO { Name = "Mail", Enabled = true, PlugIn = new PlugInDTO("Email", new List<PlugInPropertyDTO>
                {
                    new PlugInPropertyDTO("ServerAddress", "127.0.0.1"), new PlugInPropertyDTO("Port", _server.Mailbox.Port.ToString()),
                    new PlugInPropertyDTO("SecureSocketsMode", "None"), new PlugInPropertyDTO("FromEmail", "ci@ci.test")
                }) });
                var inbox = notifications.Proxy.SavePublisher(new PublisherDTO { Name = "Inbox", Enabled = true, PlugIn = new PlugInDTO("Private Message", null) });
                // Both of the user's own publishers, mail and inbox, subscribe to Build Success.
                foreach (var id in new[] { mail.Id, inbox.Id })
                    notifications.Proxy.CreateSubscription(new SubscriptionDTO { Name = "Mine", PublisherId = id, User = new EntityDTO { Name = "grace" }, NotificationTypes = new List<string> { "Build Success" } });
            }

            ConfigurationDTO configuration;
            using (var projects = ServiceClientFactory<IProjectService>.CreateClient())
            using (var configurations = ServiceClientFactory<IConfigurationService>.CreateClient())
            {
                var project = projects.Proxy.AddProject(new ProjectDTO("Notified", null));
                var name = configurations.Proxy.AddConfigurationDetails(new ConfigurationDetailsDTO { Name = "Main", Enabled = true, Project = new SecurableEntityDTO(project.Id, project.Name, project.Slug) });
                configuration = configurations.Proxy.GetConfigurationByName(project.Id, name);
                configurations.Proxy.UpdateStagesForConfig(configuration.Id, new[] { new StageDefinitionDTO { Name = "Build", Enabled = true } });
            }
            // Registers the web host whose address appears in the links of the expected Mattermost
            // post.
            Services.Call((IServerStatusService s) => { s.RegisterWebHostAndPort("http://localhost:8080"); return true; });
            using (var builds = ServiceClientFactory<IBuildService>.CreateClient())
            {
                var build = builds.Proxy.Start(configuration.Id, BuildPriority.Normal, default(BuildChangesetAssociationOptions), false, false, false, null, null, null, "127.0.0.1");
                // Polls the build every 100 ms, up to 600 times, so for about a minute.
                for (var i = 0; i < 600 && !build.State.IsFinished(); i++)
                {
                    Thread.Sleep(100);
                    build = builds.Proxy.GetBuildById(build.Id);
                }
                Assert.Equal(BuildState.Successful, build.State);
            }

            // the subscribers are sent the build's notification once it has finished
            var posts = ((JArray)_server.Http("/_store/mattermost/posts")).Select(p => (string)p["message"]).ToList();
            // Waits up to about ten seconds for both posts to arrive.
            for (var i = 0; i < 100 && posts.Count < 2; i++)
            {
                Thread.Sleep(100);
                posts = ((JArray)_server.Http("/_store/mattermost/posts")).Select(p => (string)p["message"]).ToList();
            }
            Assert.Equal(2, posts.Count);
            Assert.Contains("validation for publisher **Team chat** was successful", posts[0]);
            Assert.StartsWith("Build [1.0.1](http://localhost:8080/notified/ci/builds/view/1) of configuration [Notified](http://localhost:8080/notified/ci):[Main](http://localhost:8080/notified/ci/configurations/view/Main)", posts[1]);
            Assert.Contains("has a status of **Build Success**", posts[1]);

            const string subject = "Build 1.0.1 of Notified:Main - Build Success";
            // Waits for up to two mails but then selects the build mail by subject, so any other
            // mail does not affect the assertions.
            for (var i = 0; i < 100 && _server.Mailbox.Mails.Count < 2; i++)
                Thread.Sleep(100);
            var mailed = _server.Mailbox.Mails.Single(m => m.Subject == subject);
            Assert.Equal("grace@example.org", mailed.To.Mailboxes.Single().Address);
            Assert.Contains("has a status of Build Success", mailed.TextBody);
            var grace = Services.Call((IMembershipService m) => m.GetUserByUserName("grace"));
            var messages = Services.Call((IPrivateMessageService p) => p.GetPrivateMessagesForUser(grace.Id, Paging.Default)).Items.ToList();
            // The inbox lists the build message first and the test notification second.
            Assert.Equal(new[] { subject, "Continua CI Test Notification" }, messages.Select(m => m.Subject));
            Assert.Contains("has a status of <b>Build Success</b>", messages[0].Message);
        }

        [Fact]
        public void SavingAUserSendsUserUpdatedToItsSubscriberWhoseInboxKeepsAsManyAsTheirPreferencesSay()
        {
            var linus = Services.Call((IMembershipService m) => m.CreateUser(new UserDTO { UserName = "linus", FirstName = "Linus", LastName = "T", Email = "linus@ci.test", Password = "git", Enabled = true }));
            using (var notifications = ServiceClientFactory<INotificationService>.CreateClient())
            {
                var inbox = notifications.Proxy.SavePublisher(new PublisherDTO { Name = "Linus's inbox", Enabled = true, PlugIn = new PlugInDTO("Private Message", null) });
                notifications.Proxy.CreateSubscription(new SubscriptionDTO { Name = "Me", PublisherId = inbox.Id, User = new EntityDTO { Name = "linus" }, NotificationTypes = new List<string> { "User Updated" } });
            }
            // The last argument is 1, and the test asserts that after two updates the inbox holds
            // a single message, the later one.
            Services.Call((IPrivateMessageService p) => p.SavePrivateMessagePreferencesForUser(linus.Id, 0, default(MessageExpiryUnitType), 1));

            foreach (var lastName in new[] { "Torvalds", "Torvalds 2" })
            {
                linus.LastName = lastName;
                Services.Call((IMembershipService m) => m.UpdateUser(linus, "admin"));
                Thread.Sleep(100);
            }
            List<PrivateMessageDTO> messages = null;
            // Keeps polling until the second update's last name shows up, so the first update's
            // message has already had a chance to be dropped.
            for (var i = 0; i < 100 && (messages == null || !messages.Any(m => m.Message.Contains("Torvalds 2"))); i++)
            {
                Thread.Sleep(100);
                messages = Services.Call((IPrivateMessageService p) => p.GetPrivateMessagesForUser(linus.Id, Paging.Default)).Items.ToList();
            }
            Assert.Equal("User linus has been updated", messages.Single().Subject);
            Assert.Contains("Last Name: Torvalds 2", messages.Single().Message);
        }

        [Fact]
        public void AProjectAConfigurationAnEventLogEntryAndACleanupAreSentToTheirSubscriber()
        {
            var ken = Services.Call((IMembershipService m) => m.CreateUser(new UserDTO { UserName = "ken", FirstName = "Ken", LastName = "Thompson", Email = "ken@ci.test", Password = "unix", Enabled = true }));
            using (var notifications = ServiceClientFactory<INotificationService>.CreateClient())
            {
                var inbox = notifications.Proxy.SavePublisher(new PublisherDTO { Name = "Ken's inbox", Enabled = true, PlugIn = new PlugInDTO("Private Message", null) });
                notifications.Proxy.CreateSubscription(new SubscriptionDTO { Name = "Server", PublisherId = inbox.Id, User = new EntityDTO { Name = "ken" },
                    NotificationTypes = new List<string> { "Project Updated", "Configuration Updated", "New Event Log Message", "Cleanup Completed" } });
            }

            var project = Services.Call((IProjectService p) => p.AddProject(new ProjectDTO("Unix", null)));
            Services.Call((IConfigurationService c) => c.AddConfigurationDetails(new ConfigurationDetailsDTO { Name = "Kernel", Enabled = true, Project = new SecurableEntityDTO(project.Id, project.Name, project.Slug) }));
            Services.Call((ICoreService c) => { c.LogError("Web", "The page failed."); return true; });
            // Runs the expiration policy for the new project, which produces the Cleanup Completed
            // notification.
            Services.Call((IBuildExpirationPolicyService c) => { c.RunPolicy(null, project.Id); return true; });

            List<PrivateMessageDTO> messages = null;
            for (var i = 0; i < 100 && (messages == null || messages.Count < 4); i++)
            {
                Thread.Sleep(100);
                messages = Services.Call((IPrivateMessageService p) => p.GetPrivateMessagesForUser(ken.Id, Paging.Default)).Items.ToList();
            }
            // The subjects are sorted before comparing, so the test does not depend on the order
            // the four messages arrive in.
            Assert.Equal(new[] { "Cleanup Completed of project 'Unix'", "Configuration Kernel has been created", "New Event Log Message: Web", "Project Unix has been created" },
                messages.Select(m => m.Subject).OrderBy(x => x));
            Assert.Contains("Configuration <b>Unix:Kernel</b>", messages.Single(m => m.Subject.StartsWith("Configuration")).Message);
            // Zero builds, because nothing has been built in the new project.
            Assert.Contains("The cleanup ran on 0 builds for 1 out of", messages.Single(m => m.Subject.StartsWith("Cleanup")).Message);
        }
    }
}
