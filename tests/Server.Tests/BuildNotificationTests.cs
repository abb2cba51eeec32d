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
using Continua.Common.Services.Contracts;
using Continua.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Enums;
using Continua.Plugins.DTO;
using Continua.Shared.WCF.Client;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Server.Tests
{
    /// <summary>
    /// The console server with the Mattermost notification plug-in in its extensions folder, and the HTTP services
    /// stand-in that plays the Mattermost server.
    /// </summary>
    public sealed class ServerWithMattermost : IDisposable
    {
        private readonly ServerProgram _program = new ServerProgram();
        private readonly Process _server;
        private readonly Process _http;

        public ServerWithMattermost()
        {
            var extensions = Directory.CreateDirectory(Path.Combine(_program.Folder, "Extensions"));
            File.Copy(Path.Combine(_program.Folder, "Continua.Notifications.Mattermost.dll"), Path.Combine(extensions.FullName, "Continua.Notifications.Mattermost.dll"));
            _server = _program.Start("-c");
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
            _server.StandardOutput.BaseStream.CopyToAsync(Stream.Null);

            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            HttpUrl = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            _http = Process.Start(new ProcessStartInfo("mono", "HttpServices.exe --port=" + HttpUrl.Split(':').Last()) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
            _http.StandardOutput.ReadLine();
        }

        public string HttpUrl { get; }

        public JToken Http(string route, JObject item = null)
        {
            using (var client = new WebClient { Encoding = Encoding.UTF8 })
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                return JToken.Parse(item == null ? client.DownloadString(HttpUrl + route) : client.UploadString(HttpUrl + route, item.ToString()));
            }
        }

        public void Dispose()
        {
            _http.StandardInput.WriteLine();
            if (!_http.WaitForExit(5000))
                _http.Kill();
            _server.StandardInput.WriteLine();
            if (!_server.WaitForExit(30000))
                _server.Kill();
            _program.Dispose();
        }
    }

    public class BuildNotificationTests : IClassFixture<ServerWithMattermost>
    {
        private readonly ServerWithMattermost _server;

        public BuildNotificationTests(ServerWithMattermost server)
        {
            _server = server;
        }

        [Fact]
        public void AFinishedBuildIsPostedToTheSubscribedChannelThroughThePlugIn()
        {
            var team = _server.Http("/_store/mattermost/teams", new JObject { ["name"] = "dev" });
            _server.Http("/_store/mattermost/channels", new JObject { ["team_id"] = team["id"], ["name"] = "builds" });
            _server.Http("/_store/mattermost/users", new JObject { ["username"] = "ci-bot", ["token"] = "tok-1" });
            using (var membership = ServiceClientFactory<IMembershipService>.CreateClient())
                membership.Proxy.CreateUser(new UserDTO { UserName = "grace", FirstName = "Grace", LastName = "Hopper", Email = "grace@example.org", Password = "cobol", Enabled = true });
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
                notifications.Proxy.CreateSubscription(new SubscriptionDTO { Name = "Successes", PublisherId = publisher.Id, ChannelOrRoom = "builds", NotificationTypes = new List<string> { "Build Success" } });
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
            using (var builds = ServiceClientFactory<IBuildService>.CreateClient())
            {
                var build = builds.Proxy.Start(configuration.Id, BuildPriority.Normal, default(BuildChangesetAssociationOptions), false, false, false, null, null, null, "127.0.0.1");
                for (var i = 0; i < 600 && !build.State.IsFinished(); i++)
                {
                    Thread.Sleep(100);
                    build = builds.Proxy.GetBuildById(build.Id);
                }
                Assert.Equal(BuildState.Successful, build.State);
            }

            // the subscribers are sent the build's notification once it has finished
            var posts = ((JArray)_server.Http("/_store/mattermost/posts")).Select(p => (string)p["message"]).ToList();
            for (var i = 0; i < 100 && posts.Count < 2; i++)
            {
                Thread.Sleep(100);
                posts = ((JArray)_server.Http("/_store/mattermost/posts")).Select(p => (string)p["message"]).ToList();
            }
            Assert.Equal(2, posts.Count);
            Assert.Contains("validation for publisher **Team chat** was successful", posts[0]);
            Assert.StartsWith("Build [1.0.1]() of configuration [Notified]()", posts[1]);
            Assert.Contains("has a status of **Build Success**", posts[1]);
        }
    }
}
