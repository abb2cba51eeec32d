/*
 * Starts a complete CI system for the tests and gives them helpers that drive its pages over HTTP.
 * The constructor launches the HTTP services process, then a copy of the server whose config gets
 * a base port and is run through the config updater, then a copy of the web site under the web
 * host process. It waits for each one to listen or report that it is running before going on, and
 * then creates the administrator. Every process goes into one list so that Dispose can kill them
 * in reverse order and delete the temporary folder holding both copies. The helpers share BaseUrl
 * and post through cookie-carrying clients, so one logged-in client can walk a whole wizard.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;
using static Web.Tests.Hosting;

namespace WebBuilds.Tests
{
    /// <summary>
    /// The web with its CI screens as the README starts it: a copy of the server (`mono Continua.Server.Service.exe -c`,
    /// its keys written by the AppConfigUpdater), then a copy of the web under the IIS stand-in, each a process on free
    /// ports of 127.0.0.1, and the HTTP stand-in that event handlers call. The first administrator is made through the
    /// installation page, as on a fresh server.
    /// </summary>
    public sealed class RunningCI : IDisposable
    {
        public const string AdminUserName = "admin";
        public const string AdminPassword = "s3cret";

        /// <summary>
        /// Every started process, in start order. Dispose walks the list backwards, so the web host
        /// stops before the server and the services process.
        /// </summary>
        private readonly List<Process> _processes = new List<Process>();
        /// <summary>
        /// A unique folder for each instance, so leftover or parallel runs never share copies.
        /// Dispose deletes it recursively.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "webbuilds-tests-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// If any step of Start throws, the processes already launched would outlive the failed
        /// fixture, so Dispose runs before the exception is rethrown unchanged.
        /// </summary>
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

        public string ServicesUrl { get; private set; }

        private void Start()
        {
            var servicesPort = FreePorts(1);
            ServicesUrl = "http://127.0.0.1:" + servicesPort;
            var services = StartProcess(Path.Combine(Output("stubs/HttpServices"), "HttpServices.exe"), "--port=" + servicesPort, null);
            // Both redirected streams are drained in the background. A child process blocks on its
            // writes once an unread pipe fills.
            services.StandardOutput.BaseStream.CopyToAsync(Stream.Null);
            services.StandardError.BaseStream.CopyToAsync(Stream.Null);
            WaitForPort(servicesPort);

            var server = Path.Combine(_folder, "server");
            Copy(Output("Continua.Server.Service"), server);
            var serverExe = Path.Combine(server, "Continua.Server.Service.exe");
            var basePort = FreePorts(25);
            // The same base port goes into the server's config here and into the web's Web.config
            // later, so the web reaches the server's endpoints.
            SetAppSetting(serverExe + ".config", "Continua.Endpoints.Port", basePort.ToString());
            // The updater gets the quoted exe path and runs in the server folder. Closing its
            // standard input gives end-of-input to any read it makes. The server is launched only
            // after the updater exits, so the server reads the finished config.
            using (var updater = StartProcess(Path.Combine(Output("AppConfigUpdater"), "AppConfigUpdater.exe"), "\"" + serverExe + "\"", server))
            {
                updater.StandardInput.Close();
                updater.WaitForExit();
            }

            var serverProcess = StartProcess(serverExe, "-c", server);
            // Reads the server's output line by line on a pool thread until a line contains "is
            // running". End of output, when the process has exited, yields false.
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
            // Waits up to one minute. A timeout, or an exit without the message, fails Start with
            // whatever the server wrote to standard error.
            if (!started.Wait(TimeSpan.FromMinutes(1)) || !started.Result)
                throw new InvalidOperationException("The server did not start: " + serverProcess.StandardError.ReadToEnd());
            // Standard output is handed to the drain only now, because the reader task used it
            // until the start message appeared.
            serverProcess.StandardOutput.BaseStream.CopyToAsync(Stream.Null);
            serverProcess.StandardError.BaseStream.CopyToAsync(Stream.Null);

            var web = Path.Combine(_folder, "web");
            var source = Path.Combine(Repository, "Continua.Web");
            // Only these folders and the two files below are copied from the web project in the
            // repository.
            foreach (var folder in new[] { "bin", "Views", "Areas", "Content", "Scripts", "Errors" })
                Copy(Path.Combine(source, folder), Path.Combine(web, folder));
            File.Copy(Path.Combine(source, "Global.asax"), Path.Combine(web, "Global.asax"));
            File.Copy(Path.Combine(source, "Web.config"), Path.Combine(web, "Web.config"));
            SetAppSetting(Path.Combine(web, "Web.config"), "Continua.Endpoints.Port", basePort.ToString());

            var webPort = FreePorts(1);
            BaseUrl = "http://127.0.0.1:" + webPort;
            // The web root is quoted because the temporary path may contain spaces.
            var host = StartProcess(Path.Combine(Output("stubs/WebHost"), "WebHost.exe"), "--root=\"" + web + "\" --port=" + webPort + " --no-input", null);
            host.StandardOutput.BaseStream.CopyToAsync(Stream.Null);
            host.StandardError.BaseStream.CopyToAsync(Stream.Null);
            WaitForPort(webPort);

            // Runs last, once the web port answers, because it goes through the web's pages.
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
                // The page is fetched first, as a browser would, so any cookies it sets are in the
                // client before the post.
                client.GetStringAsync(BaseUrl + "/install").Wait();
                var installed = client.PostAsync(BaseUrl + "/install", Form(
                    "UserName", AdminUserName, "FirstName", "Ada", "LastName", "Admin", "Email", "admin@ci.test",
                    "Password", AdminPassword, "passwordConfirm", AdminPassword, "submit", "Next")).Result;
                // HttpClient follows the redirect after the post, so the final request URI must be
                // the configuration step.
                Assert.EndsWith("/install/configuration", installed.RequestMessage.RequestUri.ToString());
                // The start-up records are requested as an AJAX post, and their JSON must contain
                // "status":6.
                Assert.Contains("\"status\":6", Ajax(client, "/install/getstartuprecords"));
            }
        }

        public HttpClient NewClient()
        {
            // Each client has its own cookie container, so a log-in in one client never affects
            // another.
            return new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() }) { Timeout = TimeSpan.FromMinutes(2) };
        }

        /// <summary>
        /// A client logged in as the administrator through the log-in form, landing on the project list.
        /// </summary>
        public HttpClient LoggedIn()
        {
            var client = NewClient();
            // The client follows the redirect after log-in. Ending on /ci shows that the returnURL
            // was honoured.
            var response = client.PostAsync(BaseUrl + "/account/login", Form("userName", AdminUserName, "password", AdminPassword, "returnURL", "/ci")).Result;
            Assert.EndsWith("/ci", response.RequestMessage.RequestUri.ToString());
            return client;
        }

        /// <summary>
        /// Takes names and values in turn. For example, Form("a","1","b","2") gives a=1&amp;b=2.
        /// Duplicate names are kept in order. An odd count throws IndexOutOfRangeException when
        /// reading the last value.
        /// </summary>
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
            return Ajax(client, path, Form(namesAndValues));
        }

        public string Ajax(HttpClient client, string path, IEnumerable<KeyValuePair<string, string>> fields)
        {
            return Ajax(client, path, new FormUrlEncodedContent(fields));
        }

        /// <summary>
        /// The X-Requested-With header marks the post as an XMLHttpRequest. The status code is not
        /// checked, so an error answer comes back as its body.
        /// </summary>
        public string Ajax(HttpClient client, string path, HttpContent content)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, BaseUrl + path) { Content = content };
            request.Headers.Add("X-Requested-With", "XMLHttpRequest");
            using (var response = client.SendAsync(request).Result)
                return response.Content.ReadAsStringAsync().Result;
        }

        /// <summary>
        /// The form with that id in the page.
        /// </summary>
        public static string FormOf(string html, string id)
        {
            // The opening tag must start with id="..." as its first attribute. Singleline and the
            // lazy .*? let the match span lines and stop at the first closing form tag.
            var form = Regex.Match(html, "<form id=\"" + id + "\".*?</form>", RegexOptions.Singleline);
            Assert.True(form.Success, "No form " + id + " in " + html);
            return form.Value;
        }

        /// <summary>
        /// The fields of the form's HTML as a browser sends them: checked boxes only, a text area's text, a selection's
        /// chosen option (or its first); nothing for a disabled field.
        /// </summary>
        public static List<KeyValuePair<string, string>> Fields(string html)
        {
            var fields = new List<KeyValuePair<string, string>>();
            // For an input, group 1 holds its attributes. For select or textarea, group 2 is the
            // tag name (the backreference pairs it with the same closing tag), group 3 holds the
            // attributes and group 4 the inner HTML.
            foreach (Match field in Regex.Matches(html, "<input\\b([^>]*)>|<(select|textarea)\\b([^>]*)>(.*?)</\\2>", RegexOptions.Singleline))
            {
                var attributes = Attributes(field.Groups[1].Success ? field.Groups[1].Value : field.Groups[3].Value);
                // Fields with no name, or with a disabled attribute, send nothing.
                if (!attributes.TryGetValue("name", out var name) || attributes.ContainsKey("disabled"))
                    continue;
                string value;
                if (field.Groups[1].Success)
                {
                    var type = attributes.TryGetValue("type", out var t) ? t : "text";
                    // && binds tighter than ||, so the checked test applies only to checkboxes and
                    // radios. File, submit and button inputs are always left out.
                    if ((type == "checkbox" || type == "radio") && !attributes.ContainsKey("checked") || type == "file" || type == "submit" || type == "button")
                        continue;
                    // A checked box or radio with no value attribute sends "on". Any other input
                    // without a value sends an empty string. For example, a hidden input with
                    // value="x" sends x.
                    value = attributes.TryGetValue("value", out var v) ? v : type == "checkbox" || type == "radio" ? "on" : "";
                }
                else if (field.Groups[2].Value == "textarea")
                {
                    // One line break right after the opening tag is dropped, as HTML parsing does,
                    // and then entities are decoded.
                    value = WebUtility.HtmlDecode(Regex.Replace(field.Groups[4].Value, "^\\r?\\n", ""));
                }
                else
                {
                    var options = Regex.Matches(field.Groups[4].Value, "<option\\b([^>]*)>").Cast<Match>().Select(o => Attributes(o.Groups[1].Value)).ToList();
                    var chosen = options.FirstOrDefault(o => o.ContainsKey("selected")) ?? options.FirstOrDefault();
                    // A select with no options adds nothing.
                    if (chosen == null)
                        continue;
                    value = chosen.TryGetValue("value", out var v) ? v : "";
                }
                fields.Add(new KeyValuePair<string, string>(name, value));
            }
            return fields;
        }

        private static Dictionary<string, string> Attributes(string tag)
        {
            // Names are runs of word characters, dots, colons or hyphens, each with an optional
            // double-quoted value. A bare attribute such as disabled gets an empty string, because
            // an unmatched group's Value is empty. When a name repeats, the first one wins.
            return Regex.Matches(tag, "([\\w.:-]+)(?:\\s*=\\s*\"([^\"]*)\")?").Cast<Match>()
                .GroupBy(a => a.Groups[1].Value).ToDictionary(a => a.Key, a => WebUtility.HtmlDecode(a.First().Groups[2].Value));
        }

        /// <summary>
        /// Makes a project through the project wizard's first page, with its version format and next build number, and
        /// gives its slug.
        /// </summary>
        public string CreateProject(HttpClient client, string name, string versionFormat = "1.0.$Build.Number$", string nextBuildNumber = "1")
        {
            var form = Page(client, "/ci/projectwizard/start");
            // Checks that the wizard page shows the Slug field before the post.
            Assert.Contains("name=\"Slug\"", form);
            // The slug is the lower-cased name, so the name Listed gives the slug listed. The
            // answer's success field must be that slug's repositories step.
            var created = JObject.Parse(Ajax(client, "/ci/projectwizard/start", "Id", Guid.Empty.ToString(), "Name", name, "Slug", name.ToLowerInvariant(),
                "Description", "", "VersionFormat", versionFormat, "Version", nextBuildNumber, "DailyBuildNumberResetNumber", "0", "DecrementBuildNumberOnDiscard", "false"));
            Assert.Equal("/" + name.ToLowerInvariant() + "/ci/projectwizard/repositories", (string)created["success"]);
            return name.ToLowerInvariant();
        }

        public void CreateConfiguration(HttpClient client, string slug, string name)
        {
            Assert.Contains("id=\"configuration-details\"", Page(client, "/" + slug + "/ci/configwizard/start"));
            // Enabled is posted twice, true and then false, the way a checked box and a hidden
            // field of the same name send it. RedirectURL must be the repositories step for this
            // configuration's name.
            var created = JObject.Parse(Ajax(client, "/" + slug + "/ci/configwizard/start", "id", Guid.Empty.ToString(), "Name", name, "Description", "",
                "Enabled", "true", "Enabled", "false"));
            Assert.Equal("/" + slug + "/ci/configwizard/repositories/" + name, (string)created["RedirectURL"]);
        }

        /// <summary>
        /// Saves one stage, Build, as the stage editor of the Stages page does.
        /// </summary>
        public void SaveStage(HttpClient client, string slug, string configuration)
        {
            var stages = Page(client, "/" + slug + "/ci/configwizard/stages/" + configuration);
            // The workflow's load URL comes from the Stages page's data-load attribute. The save
            // URL is the same path with /load/ replaced by /save/.
            var load = Regex.Match(stages, "data-load=\"(/" + slug + "/administration/ci/workflow/load/[^\"]+)\"").Groups[1].Value;
            var workflow = JObject.Parse(Ajax(client, load));
            // A new configuration must start with no stages.
            Assert.Empty(workflow["stages"]);
            // The load's timestamp goes back as loadDateTimeTicks. stagesJson holds one enabled
            // Build stage, and its Actions field is itself a JSON string of an empty array.
            var saved = JObject.Parse(Ajax(client, load.Replace("/load/", "/save/"), "loadDateTimeTicks", (string)workflow["timestamp"],
                "stagesJson", "[{\"Name\":\"Build\",\"Order\":0,\"Enabled\":true,\"Actions\":\"[]\"}]"));
            Assert.True((bool)saved["success"]);
        }

        /// <summary>
        /// Queues a build from the configuration page's form and gives its page once it shows the build finished.
        /// </summary>
        public string QueueAndWait(HttpClient client, string slug, string configuration, string comment, out int id)
        {
            Assert.Contains("id=\"queue-build\"", Page(client, "/" + slug + "/ci/configurations/view/" + configuration));
            var build = JObject.Parse(Ajax(client, "/" + slug + "/ci/configurations/queueconfiguration/" + configuration, "Priority", "Normal", "ChangesetAssociation", "Latest",
                "ForceRepositoryCheck", "false", "DefaultAccumulateChanges", "true", "SkipQueueConditions", "false", "Comment", comment));
            // The queued build's Id from the JSON answer is both returned and used for the page
            // path.
            id = (int)build["Id"];
            var page = "/" + slug + "/ci/builds/view/" + id;
            var watch = Stopwatch.StartNew();
            string html;
            // Polls every half second for "(Finished)". After one minute the last page is returned
            // even if the build has not finished, so the caller's assertions decide the outcome.
            while (!(html = Page(client, page)).Contains("(Finished)") && watch.Elapsed < TimeSpan.FromMinutes(1))
                Thread.Sleep(500);
            return html;
        }

        /// <summary>
        /// The page at the path, which must come back with 200 OK.
        /// </summary>
        public string Page(HttpClient client, string path)
        {
            using (var response = client.GetAsync(BaseUrl + path).Result)
            {
                // The body is read before the status check so that a failure message includes it.
                var html = response.Content.ReadAsStringAsync().Result;
                Assert.True(response.StatusCode == HttpStatusCode.OK, path + " answered " + response.StatusCode + ": " + html);
                return html;
            }
        }

        public void Dispose()
        {
            // Goes in reverse start order. An InvalidOperationException from the exit checks or
            // Kill is ignored, and every process is still disposed.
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
                // A folder that was never created throws DirectoryNotFoundException, which is an
                // IOException, so it is ignored just like files that are still in use.
                Directory.Delete(_folder, true);
            }
            catch (IOException)
            {
            }
        }

        private Process StartProcess(string program, string arguments, string workingDirectory)
        {
            // Every program runs under mono with its path quoted. The working directory defaults
            // to the program's own folder. All three streams are redirected, so callers must read
            // or drain them.
            var startInfo = new ProcessStartInfo("mono", "\"" + program + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = workingDirectory ?? Path.GetDirectoryName(program)
            };
            var process = Process.Start(startInfo);
            // The process is recorded at once, so Dispose stops it even if a later step of Start
            // fails.
            _processes.Add(process);
            return process;
        }
    }

    /// <summary>
    /// Test classes marked [Collection("CI")] share one RunningCI. xUnit creates it before their
    /// first test and disposes it after their last.
    /// </summary>
    [CollectionDefinition("CI")]
    public class CICollection : ICollectionFixture<RunningCI>
    {
    }
}
