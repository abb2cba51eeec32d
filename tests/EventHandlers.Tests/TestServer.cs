using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Continua.Modules.Builds.API.EventHandlers;
using Continua.ServerCore.EventHandlers;
using Newtonsoft.Json.Linq;

namespace Continua.EventHandlers.Tests
{
    /// <summary>
    /// The server stand-in's builds module with one project, configuration (stages Build and Test) and git repository
    /// of two changesets, and the HTTP services stand-in the handlers' URL settings point at. The HTTP services run as
    /// their own program: under Mono, System.Web's HttpUtility (which they use) swaps the process's configuration
    /// system, and the encryption keys of the protected settings could no longer be read in this process.
    /// </summary>
    internal sealed class TestServer : IDisposable
    {
        public const string FirstCommit = "1f0c5a2e9b7d4c3a8e6f1b2d3c4a5e6f7a8b9c0d";
        public const string LastCommit = "9e8d7c6b5a4f3e2d1c0b9a8f7e6d5c4b3a2f1e0d";

        private readonly string _root = Path.Combine(Path.GetTempPath(), "EventHandlers.Tests." + Guid.NewGuid().ToString("N"));

        private readonly Process _http;

        public TestServer()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            HttpUrl = "http://127.0.0.1:" + port;
            _http = Process.Start(new ProcessStartInfo("mono", "HttpServices.exe --port=" + port)
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            });
            _http.StandardOutput.ReadLine();

            Host = new BuildEventHandlerHost(Data);
            var project = Data.AddProject("Widgets");
            Configuration = project.AddConfiguration("Main");
            Configuration.AddStage("Build");
            Configuration.AddStage("Test");
            Repository = Data.AddRepository("widgets", "git", "https://127.0.0.1/acme/widgets.git");
            Repository.AddChangeset(FirstCommit, "master", "Add the widget");
            Configuration.Repositories.Add(Repository);
        }

        /// <summary>
        /// http://127.0.0.1:port of the HTTP services stand-in.
        /// </summary>
        public string HttpUrl { get; }

        public BuildServerData Data { get; } = new BuildServerData();

        public BuildEventHandlerHost Host { get; }

        public Configuration Configuration { get; }

        public Repository Repository { get; }

        public T AddHandler<T>(string plugInName) where T : BuildEventHandlerPlugIn
        {
            return (T)Host.AddEventHandler(Configuration, plugInName).PlugIn;
        }

        /// <summary>
        /// A build of the configuration made of both changesets of the repository.
        /// </summary>
        public Build NewBuild()
        {
            var build = Data.CreateBuild(Configuration, Path.Combine(_root, "ws"), Path.Combine(_root, "artifacts"));
            build.Changesets.Add(new BuildChangeset(Repository.Id, 2, Repository.AddChangeset(LastCommit, "master", "Fix the widget")));
            build.LinkUrl = "http://127.0.0.1/ui/builds/" + build.Id;
            return build;
        }

        /// <summary>
        /// What the HTTP services hold in the collection, e.g. "github/statuses".
        /// </summary>
        public JArray Held(string collection)
        {
            return (JArray)Call("GET", "/_store/" + collection, null);
        }

        public JObject Hold(string collection, JObject item)
        {
            return (JObject)Call("POST", "/_store/" + collection, item);
        }

        /// <summary>
        /// The requests the HTTP services received.
        /// </summary>
        public JArray Received()
        {
            return (JArray)Call("GET", "/_received", null);
        }

        /// <summary>
        /// The next requests to paths starting with pathPrefix are answered with the status and body.
        /// </summary>
        public void Fail(string pathPrefix, int status, string message, int times = 10)
        {
            Call("POST", "/_fail", new JObject { ["Path"] = pathPrefix, ["Status"] = status, ["Body"] = new JObject { ["message"] = message }, ["Times"] = times });
        }

        private JToken Call(string method, string path, JToken body)
        {
            using (var client = new WebClient { Encoding = Encoding.UTF8 })
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                var answer = body == null ? client.DownloadString(HttpUrl + path) : client.UploadString(HttpUrl + path, method, body.ToString());
                return JToken.Parse(answer);
            }
        }

        public string Log(Build build)
        {
            return string.Join("\n", build.Log.Messages.Select(m => m.MessageType + ": " + m.Text));
        }

        public void Dispose()
        {
            _http.StandardInput.WriteLine();
            if (!_http.WaitForExit(5000))
                _http.Kill();
            if (Directory.Exists(_root))
                Directory.Delete(_root, true);
        }
    }
}
