using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Xunit;
using static Web.Tests.Hosting;

namespace WebBuilds.Tests
{
    /// <summary>
    /// The web with its CI screens as the README starts it: a copy of the server (`mono Continua.Server.Service.exe -c`,
    /// its keys written by the AppConfigUpdater), then a copy of the web under the IIS stand-in, each a process on free
    /// ports of 127.0.0.1. The first administrator is made through the installation page, as on a fresh server.
    /// </summary>
    public sealed class RunningCI : IDisposable
    {
        public const string AdminUserName = "admin";
        public const string AdminPassword = "s3cret";

        private readonly List<Process> _processes = new List<Process>();
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "webbuilds-tests-" + Guid.NewGuid().ToString("N"));

        public RunningCI()
        {
            try
            {
                Start();
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        public string BaseUrl { get; private set; }

        private static string Repository
        {
            get
            {
                var folder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                while (!File.Exists(Path.Combine(folder.FullName, "Continua.sln")))
                    folder = folder.Parent;
                return folder.FullName;
            }
        }

        private static string Output(string project)
        {
            var configuration = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\')).Name;
            return Path.Combine(Repository, project, "bin", configuration);
        }

        private void Start()
        {
            var server = Path.Combine(_folder, "server");
            Copy(Output("029_ContinuaServerService"), server);
            var serverExe = Path.Combine(server, "Continua.Server.Service.exe");
            var basePort = FreePorts(25);
            SetAppSetting(serverExe + ".config", "Continua.Endpoints.Port", basePort.ToString());
            using (var updater = StartProcess(Path.Combine(Output("005_AppConfigUpdater"), "AppConfigUpdater.exe"), "\"" + serverExe + "\"", server))
            {
                updater.StandardInput.Close();
                updater.WaitForExit();
            }

            var serverProcess = StartProcess(serverExe, "-c", server);
            var started = Task.Run(() =>
            {
                string line;
                while ((line = serverProcess.StandardOutput.ReadLine()) != null)
                {
                    if (line.Contains("is running"))
                        return true;
                }
                return false;
            });
            if (!started.Wait(TimeSpan.FromMinutes(1)) || !started.Result)
                throw new InvalidOperationException("The server did not start: " + serverProcess.StandardError.ReadToEnd());
            serverProcess.StandardOutput.BaseStream.CopyToAsync(Stream.Null);
            serverProcess.StandardError.BaseStream.CopyToAsync(Stream.Null);

            var web = Path.Combine(_folder, "web");
            var source = Path.Combine(Repository, "031_ContinuaWeb");
            foreach (var folder in new[] { "bin", "Views", "Areas", "Content", "Scripts", "Errors" })
                Copy(Path.Combine(source, folder), Path.Combine(web, folder));
            File.Copy(Path.Combine(source, "Global.asax"), Path.Combine(web, "Global.asax"));
            File.Copy(Path.Combine(source, "Web.config"), Path.Combine(web, "Web.config"));
            SetAppSetting(Path.Combine(web, "Web.config"), "Continua.Endpoints.Port", basePort.ToString());

            var webPort = FreePorts(1);
            BaseUrl = "http://127.0.0.1:" + webPort;
            var host = StartProcess(Path.Combine(Output("stubs/WebHost"), "WebHost.exe"), "--root=\"" + web + "\" --port=" + webPort + " --no-input", null);
            host.StandardOutput.BaseStream.CopyToAsync(Stream.Null);
            host.StandardError.BaseStream.CopyToAsync(Stream.Null);
            WaitForPort(webPort);

            Install();
        }

        /// <summary>
        /// Creates the administrator on the installation page, then asks for the start-up records as the page that
        /// follows does, which moves the server from Online to Running.
        /// </summary>
        private void Install()
        {
            using (var client = NewClient())
            {
                client.GetStringAsync(BaseUrl + "/install").Wait();
                var installed = client.PostAsync(BaseUrl + "/install", Form(
                    "UserName", AdminUserName, "FirstName", "Ada", "LastName", "Admin", "Email", "admin@ci.test",
                    "Password", AdminPassword, "passwordConfirm", AdminPassword, "submit", "Next")).Result;
                Assert.EndsWith("/install/configuration", installed.RequestMessage.RequestUri.ToString());
                Assert.Contains("\"status\":6", Ajax(client, "/install/getstartuprecords"));
            }
        }

        public HttpClient NewClient()
        {
            return new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() }) { Timeout = TimeSpan.FromMinutes(2) };
        }

        /// <summary>
        /// A client logged in as the administrator through the log-in form, landing on the project list.
        /// </summary>
        public HttpClient LoggedIn()
        {
            var client = NewClient();
            var response = client.PostAsync(BaseUrl + "/account/login", Form("userName", AdminUserName, "password", AdminPassword, "returnURL", "/ci")).Result;
            Assert.EndsWith("/ci", response.RequestMessage.RequestUri.ToString());
            return client;
        }

        public static FormUrlEncodedContent Form(params string[] namesAndValues)
        {
            var pairs = new List<KeyValuePair<string, string>>();
            for (var i = 0; i < namesAndValues.Length; i += 2)
                pairs.Add(new KeyValuePair<string, string>(namesAndValues[i], namesAndValues[i + 1]));
            return new FormUrlEncodedContent(pairs);
        }

        /// <summary>
        /// Posts the form as the pages' script does (an XMLHttpRequest) and gives the JSON answer.
        /// </summary>
        public string Ajax(HttpClient client, string path, params string[] namesAndValues)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, BaseUrl + path) { Content = Form(namesAndValues) };
            request.Headers.Add("X-Requested-With", "XMLHttpRequest");
            using (var response = client.SendAsync(request).Result)
                return response.Content.ReadAsStringAsync().Result;
        }

        /// <summary>
        /// The page at the path, which must come back with 200 OK.
        /// </summary>
        public string Page(HttpClient client, string path)
        {
            using (var response = client.GetAsync(BaseUrl + path).Result)
            {
                var html = response.Content.ReadAsStringAsync().Result;
                Assert.True(response.StatusCode == HttpStatusCode.OK, path + " answered " + response.StatusCode + ": " + html);
                return html;
            }
        }

        public void Dispose()
        {
            foreach (var process in Enumerable.Reverse(_processes))
            {
                try
                {
                    if (!process.HasExited)
                        process.Kill();
                    process.WaitForExit(10000);
                }
                catch (InvalidOperationException)
                {
                }
                process.Dispose();
            }
            try
            {
                Directory.Delete(_folder, true);
            }
            catch (IOException)
            {
            }
        }

        private Process StartProcess(string program, string arguments, string workingDirectory)
        {
            var startInfo = new ProcessStartInfo("mono", "\"" + program + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = workingDirectory ?? Path.GetDirectoryName(program)
            };
            var process = Process.Start(startInfo);
            _processes.Add(process);
            return process;
        }
    }

    [CollectionDefinition("CI")]
    public class CICollection : ICollectionFixture<RunningCI>
    {
    }
}
