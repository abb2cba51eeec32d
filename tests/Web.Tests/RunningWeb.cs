/*
 * A shared fixture that brings up the whole web stack as separate processes, in order. It starts
 * the HTTP services process and waits for its port. It then copies and configures the server, runs
 * the AppConfigUpdater on it, and starts it, waiting for "is running". Next it copies the web and
 * the Windows authentication site, starts them under WebHost and waits for the web port. Last,
 * Install creates the administrator. Every process goes into _processes, and Dispose kills them in
 * reverse order and deletes the copies. The subclass only changes the authentication mode and the
 * Windows user, and the two collection definitions share one instance of each across their tests.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Xunit;
using static Web.Tests.Hosting;

namespace Web.Tests
{
    /// <summary>
    /// The web front end as the README starts it: the HTTP services stand-in, then a copy of the server with the Slack
    /// extension in its Extensions folder (`mono Continua.Server.Service.exe -c`, its keys written by the
    /// AppConfigUpdater), then a copy of the web under the IIS stand-in, each a process on free ports of 127.0.0.1.
    /// The first administrator is made through the installation page, as on a fresh server.
    /// </summary>
    public class RunningWeb : IDisposable
    {
        /// <summary>
        /// The administrator's credentials, created by Install and used as LoggedIn's defaults.
        /// </summary>
        public const string AdminUserName = "admin";
        public const string AdminPassword = "s3cret";

        /// <summary>
        /// Processes in start order; Dispose walks this list backwards.
        /// </summary>
        private readonly List<Process> _processes = new List<Process>();
        /// <summary>
        /// Holds the server, web and Windows authentication copies; Dispose deletes it.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "web-tests-" + Guid.NewGuid().ToString("N"));
        private readonly string _authenticationMode;
        private readonly string _windowsUser;

        public RunningWeb() : this("Continua", null)
        {
        }

        /// <summary>
        /// The server in the authentication mode, and the IIS stand-in signing each request in as the Windows user.
        /// </summary>
        protected RunningWeb(string authenticationMode, string windowsUser)
        {
            _authenticationMode = authenticationMode;
            _windowsUser = windowsUser;
            // If Start throws partway, Dispose kills the processes already started and removes the
            // copies before rethrowing. The constructor never returns an object in that case, so
            // no caller could dispose it.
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

        public string ServicesUrl { get; private set; }

        private void Start()
        {
            // The services process is started and awaited first because the server is given its
            // URL with "/api" through CONTINUA_SLACK_API_URL.
            var servicesPort = FreePorts(1);
            ServicesUrl = "http://127.0.0.1:" + servicesPort;
            StartProcess(Path.Combine(Output("stubs/HttpServices"), "HttpServices.exe"), "--port=" + servicesPort, null, null);
            WaitForPort(servicesPort);

            var server = Path.Combine(_folder, "server");
            Copy(Output("Continua.Server.Service"), server);
            Directory.CreateDirectory(Path.Combine(server, "Extensions"));
            foreach (var file in new[] { "Continua.Notifications.Slack.dll", "RestSharp.dll" })
                File.Copy(Path.Combine(Output("Continua.Notifications.Slack"), file), Path.Combine(server, "Extensions", file), true);
            var serverExe = Path.Combine(server, "Continua.Server.Service.exe");
            // A run of 25 free ports. Its first port is written as Continua.Endpoints.Port into
            // both the server's config and the web's Web.config, so both sides use the same base
            // port.
            var basePort = FreePorts(25);
            SetAppSetting(serverExe + ".config", "Continua.Endpoints.Port", basePort.ToString());
            SetAppSetting(serverExe + ".config", "Continua.Authentication.Mode", _authenticationMode);
            // Runs with the server folder as working directory. Standard input is closed so the
            // tool cannot wait on it, and the tool must finish writing its keys before the server
            // starts.
            using (var updater = StartProcess(Path.Combine(Output("AppConfigUpdater"), "AppConfigUpdater.exe"), "\"" + serverExe + "\"", server, null))
            {
                updater.StandardInput.Close();
                updater.WaitForExit();
            }

            var serverProcess = StartProcess(serverExe, "-c", server, ServicesUrl + "/api");
            // Reads the server's output line by line until a line contains "is running". It
            // returns false if the output ends first, and the wait is bounded at one minute.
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
            // Once started, the rest of the server's output is drained into Stream.Null so that a
            // full output pipe cannot block the server.
            serverProcess.StandardOutput.BaseStream.CopyToAsync(Stream.Null);

            var web = Path.Combine(_folder, "web");
            var source = Path.Combine(Repository, "Continua.Web");
            // Only these folders plus Global.asax and Web.config are copied from the web project,
            // not its sources.
            foreach (var folder in new[] { "bin", "Views", "Areas", "Content", "Scripts", "Errors" })
                Copy(Path.Combine(source, folder), Path.Combine(web, folder));
            File.Copy(Path.Combine(source, "Global.asax"), Path.Combine(web, "Global.asax"));
            File.Copy(Path.Combine(source, "Web.config"), Path.Combine(web, "Web.config"));
            SetAppSetting(Path.Combine(web, "Web.config"), "Continua.Endpoints.Port", basePort.ToString());
            var windowsAuthentication = Path.Combine(_folder, "windowsauthentication");
            var windowsSource = Path.Combine(Repository, "Continua.Web.WindowsAuthentication");
            Copy(Path.Combine(windowsSource, "bin"), Path.Combine(windowsAuthentication, "bin"));
            File.Copy(Path.Combine(windowsSource, "Global.asax"), Path.Combine(windowsAuthentication, "Global.asax"));
            File.Copy(Path.Combine(windowsSource, "Web.config"), Path.Combine(windowsAuthentication, "Web.config"));

            var webPort = FreePorts(1);
            BaseUrl = "http://127.0.0.1:" + webPort;
            // The web is served at the root and the Windows authentication site under
            // /windowsauthentication. --windows-user is added only when a user was given, and
            // --no-input is always passed.
            var host = StartProcess(Path.Combine(Output("stubs/WebHost"), "WebHost.exe"), "--root=\"" + web + "\" --root=\"" + windowsAuthentication +
                "\" --vpath=/windowsauthentication" + (_windowsUser == null ? "" : " --windows-user=\"" + _windowsUser + "\"") + " --port=" + webPort + " --no-input", null, null);
            // Both output streams are drained for the same reason as the server's.
            host.StandardOutput.BaseStream.CopyToAsync(Stream.Null);
            host.StandardError.BaseStream.CopyToAsync(Stream.Null);
            WaitForPort(webPort);

            // Install runs only after the web port accepts connections.
            Install();
        }

        /// <summary>
        /// Creates the administrator on the installation page, then asks for the start-up records as the page that
        /// follows does, which moves the server from Online to Running.
        /// </summary>
        private void Install()
        {
            // The installation page must still show its UserName field, which holds only on a
            // fresh server. Posting it must redirect to /install/configuration, and the start-up
            // records answer must contain "status":6.
            using (var client = NewClient())
            {
                Assert.Contains("name=\"UserName\"", client.GetStringAsync(BaseUrl + "/install").Result);
                var installed = client.PostAsync(BaseUrl + "/install", Form(
                    "UserName", AdminUserName, "FirstName", "Ada", "LastName", "Admin", "Email", "admin@ci.test",
                    "Password", AdminPassword, "passwordConfirm", AdminPassword, "submit", "Next")).Result;
                Assert.EndsWith("/install/configuration", installed.RequestMessage.RequestUri.ToString());
                var records = Ajax(client, "/install/getstartuprecords");
                Assert.Contains("\"status\":6", records);
            }
        }

        public HttpClient NewClient()
        {
            // Each client has its own cookie container, so logins do not leak between clients. The
            // two-minute timeout covers slow first requests.
            return new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() }) { Timeout = TimeSpan.FromMinutes(2) };
        }

        /// <summary>
        /// A client logged in as the user (the administrator when none is given).
        /// </summary>
        public HttpClient LoggedIn(string userName = AdminUserName, string password = AdminPassword)
        {
            var client = NewClient();
            // HttpClient follows the redirect, so RequestUri is the final page. Ending at
            // /administration/about means the login succeeded, while a wrong password stays on
            // /account/login.
            var response = client.PostAsync(BaseUrl + "/account/login", Form("userName", userName, "password", password, "returnURL", "/administration/about")).Result;
            Assert.EndsWith("/administration/about", response.RequestMessage.RequestUri.ToString());
            return client;
        }

        public static FormUrlEncodedContent Form(params string[] namesAndValues)
        {
            var pairs = new List<KeyValuePair<string, string>>();
            // Values are taken as name and value pairs, two at a time, so an odd count fails on
            // the last name. A repeated name such as "Enabled" is kept as two separate pairs in
            // order.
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
            // The response status is not checked, so error answers come back as text like any
            // other. The response is disposed after its body is read.
            using (var response = client.SendAsync(request).Result)
                return response.Content.ReadAsStringAsync().Result;
        }

        public void Dispose()
        {
            // Reverse order stops the web host first and the services process last. Each process
            // is killed if still running and given up to 10 seconds to exit, and an
            // InvalidOperationException from a process is ignored.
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
                // An IOException leaves the folder in place rather than failing the tear-down.
                Directory.Delete(_folder, true);
            }
            catch (IOException)
            {
            }
        }

        private Process StartProcess(string program, string arguments, string workingDirectory, string slackApiUrl)
        {
            // The program path is quoted, but arguments are appended as given, so callers quote
            // any path inside them.
            var startInfo = new ProcessStartInfo("mono", "\"" + program + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = workingDirectory ?? Path.GetDirectoryName(program)
            };
            if (slackApiUrl != null)
                startInfo.EnvironmentVariables["CONTINUA_SLACK_API_URL"] = slackApiUrl;
            var process = Process.Start(startInfo);
            _processes.Add(process);
            return process;
        }
    }

    /// <summary>
    /// The web in Mixed mode, each request signed in as the Windows login of the test directory's user alice (Debian's
    /// slapd on 127.0.0.1, started by .ci/run with tests/CoreEntities.Tests/ldap/start-slapd.sh; port LDAP_TEST_PORT,
    /// default 10389), whose domain is the directory's address.
    /// </summary>
    public sealed class RunningMixedWeb : RunningWeb
    {
        public const string AliceSid = "S-1-5-21-1004336348-1177238915-682003330-1105";

        public RunningMixedWeb() : base("Mixed", "127.0.0.1:" + (Environment.GetEnvironmentVariable("LDAP_TEST_PORT") ?? "10389") + "\\alice")
        {
        }
    }

    /// <summary>
    /// Tests marked [Collection("Web")] share one RunningWeb started once for the collection;
    /// "MixedWeb" does the same with RunningMixedWeb.
    /// </summary>
    [CollectionDefinition("Web")]
    public class WebCollection : ICollectionFixture<RunningWeb>
    {
    }

    [CollectionDefinition("MixedWeb")]
    public class MixedWebCollection : ICollectionFixture<RunningMixedWeb>
    {
    }
}
