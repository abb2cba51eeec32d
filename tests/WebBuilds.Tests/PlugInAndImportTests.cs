/*
 * Drives the wizard's plug-in pages (event handlers, repositories, reports) and the administration
 * import/export wizard against the running CI application. Each form is read as the browser draws
 * it and posted as the page's script would post it. Plug-in properties are fetched from the
 * loadPlugIn URL found in the form's script and appended to the form text, so Filled sees them as
 * fields. The tests then queue builds and check what reached the echo service, the build's changes
 * and reports, and the project rebuilt by import. Import and export advance one step at a time
 * through Step, which rejects any error the server reports and returns the next step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace WebBuilds.Tests
{
    /// <summary>
    /// The configuration wizard's plug-in pages and the administration's import/export screen through the running
    /// application: each page's form read as a browser shows it and posted as its script posts it.
    /// </summary>
    [Collection("CI")]
    public class PlugInAndImportTests
    {
        /// <summary>
        /// Base path of the import/export screens; Step and the wizard page requests append an
        /// action or a step number to it.
        /// </summary>
        private const string ImportExport = "/administration/ci/importexport/";

        private readonly RunningCI _ci;

        public PlugInAndImportTests(RunningCI ci)
        {
            _ci = ci;
        }

        /// <summary>
        /// The form's fields as drawn (with the plug-in's properties the page loads into it), the user's entries in place
        /// of the drawn values; each entry must be a field of the form.
        /// </summary>
        private static List<KeyValuePair<string, string>> Filled(string html, IDictionary<string, string> entries)
        {
            // An entry with no matching field on the page fails the test at once instead of being
            // posted unnoticed.
            Assert.All(entries.Keys, name => Assert.Contains("name=\"" + name + "\"", html));
            // Every drawn field with an entry's name is removed before the entries are appended. A
            // name drawn twice is therefore posted once, with the user's value.
            return RunningCI.Fields(html).Where(f => !entries.ContainsKey(f.Key)).Concat(entries).ToList();
        }

        private static string Action(string form)
        {
            // Takes the form's first action attribute, or "" when it has none.
            return Regex.Match(form, "action=\"([^\"]+)\"").Groups[1].Value;
        }

        [Fact]
        public void AQueuedBuildOfTheProjectsVersionRunsTheHttpRequestHandlerAddedOnTheEventsPage()
        {
            using (var client = _ci.LoggedIn())
            {
                // The later checks expect these arguments to give the first build number 5 and
                // version 2.1.5.
                var slug = _ci.CreateProject(client, "Hooked", "2.1.$Build.Number$", "5");
                _ci.CreateConfiguration(client, slug, "Notified");
                _ci.SaveStage(client, slug, "Notified");

                // Choosing the type loads the plug-in's properties, as PropertyRenderer draws them, into the form; the
                // Build Status list keeps the option drawn selected.
                var events = RunningCI.FormOf(_ci.Page(client, "/hooked/ci/configwizard/events/Notified"), "new-event-handler");
                // Captures the load URL and the configuration id from the type list's onchange
                // script.
                var load = Regex.Match(events, "continua.loadPlugIn\\('([^']+)', \\{ name: this.value, configId: '([^']+)' \\}");
                // The answer is the properties' HTML. It is appended to the form below so that its
                // plugIn_ fields are read and filled along with the rest.
                var properties = _ci.Ajax(client, load.Groups[1].Value, "name", "HTTP Request", "configId", load.Groups[2].Value);
                var entries = new Dictionary<string, string>
                {
                    ["plugIn"] = "HTTP Request",
                    ["Name"] = "Notify",
                    ["plugIn_ServerUrl"] = "",
                    ["plugIn_Resource"] = "/echo/hooks/$Configuration.Slug$/$Build.Number$",
                    ["plugIn_Method"] = "POST",
                    ["plugIn_DataFormat"] = "Json",
                    ["plugIn_RequestBody"] = "{ \"version\": \"$Build.Version$\" }",
                    ["plugIn_BuildEvent"] = "11"
                };
                // The first post leaves the Server URL empty and must come back with the
                // required-field message instead of being saved.
                Assert.Equal("The Server URL is required.", (string)JObject.Parse(_ci.Ajax(client, Action(events), Filled(events + properties, entries)))["ErrorMessage"]);
                // ServicesUrl is the fixture's echo service, which records every request it
                // receives.
                entries["plugIn_ServerUrl"] = _ci.ServicesUrl;
                var saved = JObject.Parse(_ci.Ajax(client, Action(events), Filled(events + properties, entries)));
                Assert.Equal("HTTP Request", (string)saved["PlugInName"]);
                Assert.Contains("<td class=\"event-handler-name\">Notify</td>", _ci.Page(client, "/hooked/ci/configwizard/events/Notified"));
                // The handler list, fetched by configuration id, must hold exactly the one saved
                // handler.
                var handlers = JObject.Parse(_ci.Ajax(client, "/hooked/ci/configwizard/buildeventhandlerlist/" + load.Groups[2].Value));
                Assert.Equal("Notify", (string)Assert.Single(handlers["bevts"])["Name"]);

                // During the build the handler expands its variables: $Configuration.Slug$ becomes
                // "notified", $Build.Number$ becomes 5 and $Build.Version$ becomes 2.1.5.
                var html = _ci.QueueAndWait(client, slug, "Notified", "hooked", out _);
                Assert.Contains("<span class=\"build-state\">Successful</span> (Finished)", html);
                using (var web = new WebClient())
                {
                    // The echo's record of received requests is read and the one with the expanded
                    // path is picked; Single fails if none or several match.
                    var received = JArray.Parse(web.DownloadString(_ci.ServicesUrl + "/_received")).Single(r => (string)r["Path"] == "/echo/hooks/notified/5");
                    Assert.Equal("POST", (string)received["Method"]);
                    // The body arrives as a JSON string, so it is parsed again to read the
                    // expanded version.
                    Assert.Equal("2.1.5", (string)JObject.Parse((string)received["Body"])["version"]);
                }
            }
        }

        [Fact]
        public void ARepositoryAddedOnTheRepositoriesPageIsUsedByTheConfigurationAndItsChangeAndReportShowOnTheBuild()
        {
            // A uniquely named temporary folder serves as the repository, and the finally block
            // deletes it whatever the test's outcome.
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "webbuilds-sources-" + Guid.NewGuid().ToString("N"))).FullName;
            try
            {
                using (var client = _ci.LoggedIn())
                {
                    var slug = _ci.CreateProject(client, "Sourced");
                    _ci.CreateConfiguration(client, slug, "Main");

                    var form = RunningCI.FormOf(_ci.Page(client, "/sourced/ci/configwizard/repositories/Main"), "new-repository");
                    // The Folder plug-in is loaded by name only, with no configuration id.
                    var properties = _ci.Ajax(client, Regex.Match(form, "continua.loadPlugIn\\('([^']+)'").Groups[1].Value, "name", "Folder");
                    var saved = JObject.Parse(_ci.Ajax(client, Action(form), Filled(form + properties,
                        new Dictionary<string, string> { ["plugIn"] = "Folder", ["Name"] = "sources", ["plugIn_Path"] = folder })));
                    // A repository added from a configuration's page must come back selected for
                    // that configuration; the whole answer serves as the failure message.
                    Assert.True((bool)saved["IsSelected"], saved.ToString());

                    var listed = _ci.Page(client, "/sourced/ci/configwizard/repositories/Main");
                    Assert.Contains("<td class=\"repository-name\">sources</td>", listed);
                    Assert.Contains("<td><a href=\"/sourced/ci\">Sourced</a>: <a href=\"/sourced/ci/configurations/view/Main\">Main</a></td>", listed);
                    Assert.Contains("id=\"queue-build\"", _ci.Page(client, "/sourced/ci/configurations/view/Main"));

                    // A file added to the folder is a change once the repository is checked; the build of it shows the change and the report.
                    File.WriteAllText(Path.Combine(folder, "readme.txt"), "Sourced");
                    // Singleline lets .*? span lines. Starting from the sources row, the first
                    // inline post form whose action contains checknow is captured whole.
                    var check = Regex.Match(_ci.Page(client, "/administration/ci/repositories"), "<td class=\"repository-name\">.*?>sources</a></td>.*?(<form class=\"inline\" method=\"post\" action=\"[^\"]*checknow.*?</form>)", RegexOptions.Singleline).Groups[1].Value;
                    // Checking the repository now records the new file as a change before the
                    // build is queued.
                    Assert.Equal("true", _ci.Ajax(client, Action(check), RunningCI.Fields(check)));
                    var report = RunningCI.FormOf(_ci.Page(client, "/sourced/ci/configwizard/reports/Main"), "new-report");
                    _ci.Ajax(client, Action(report), Filled(report, new Dictionary<string, string> { ["report.Name"] = "Coverage", ["report.Filename"] = "coverage/index.html" }));
                    // The build's Id, returned through the out parameter, opens its changes and
                    // reports pages.
                    _ci.QueueAndWait(client, "sourced", "Main", "sourced", out var id);
                    var changes = _ci.Page(client, "/sourced/ci/builds/changes/" + id);
                    Assert.Contains("<td>sources</td>", changes);
                    // The change is listed under the account name of the process running the
                    // tests.
                    Assert.Contains("<td>" + Environment.UserName + "</td>", changes);
                    // The link's query is HTML-encoded inside the attribute, so it is decoded
                    // before being requested.
                    var changeset = _ci.Page(client, WebUtility.HtmlDecode(Regex.Match(changes, "href=\"(/sourced/ci/repositories/changeset/[^\"]+)\"").Groups[1].Value));
                    Assert.Contains("<li>Added readme.txt</li>", changeset);
                    Assert.Contains(">Coverage</a>", _ci.Page(client, "/sourced/ci/builds/reports/" + id));
                    // The history page links to an export of the history, whose XML must name the
                    // repository.
                    var history = Regex.Match(_ci.Page(client, "/sourced/ci/configurations/history/Main"), "<a class=\"export-history\" href=\"([^\"]+)\"").Groups[1].Value;
                    Assert.Contains("<repositoryName>sources</repositoryName>", _ci.Page(client, history));
                }
            }
            finally
            {
                // The delete is recursive, so the readme.txt written earlier does not block it.
                Directory.Delete(folder, true);
            }
        }

        /// <summary>
        /// Posts the wizard's step and gives the step the server answers with.
        /// </summary>
        private int Step(HttpClient client, string action, IEnumerable<KeyValuePair<string, string>> fields)
        {
            // Both messages must be null for the step to pass; CurrentStep is the step the wizard
            // moves on to.
            var result = JObject.Parse(_ci.Ajax(client, ImportExport + action, fields));
            Assert.Null((string)result["ErrorMessage"]);
            Assert.Null((string)result["ValidationMessage"]);
            return (int)result["CurrentStep"];
        }

        [Fact]
        public void AnExportedProjectIsImportedBackAsANewProjectWithItsConditionAndReportThroughTheImportExportScreen()
        {
            using (var client = _ci.LoggedIn())
            {
                var slug = _ci.CreateProject(client, "Shipped");
                _ci.CreateConfiguration(client, slug, "Main");
                _ci.SaveStage(client, slug, "Main");
                var condition = RunningCI.FormOf(_ci.Page(client, "/shipped/ci/configwizard/conditions/Main"), "new-condition");
                // The lock fields are left out of the post entirely, so no shared resource lock
                // row is sent.
                _ci.Ajax(client, Action(condition), Filled(condition, new Dictionary<string, string> { ["condition.Expressions[0].Left"] = "$Build.Comment$", ["condition.Expressions[0].Operator"] = "Contains", ["condition.Expressions[0].Right"] = "release" })
                    .Where(f => !f.Key.StartsWith("condition.SharedResourceLocks")));
                var report = RunningCI.FormOf(_ci.Page(client, "/shipped/ci/configwizard/reports/Main"), "new-report");
                _ci.Ajax(client, Action(report), Filled(report, new Dictionary<string, string> { ["report.Name"] = "Coverage", ["report.Filename"] = "coverage/index.html" }));

                // Choosing the project lists its configurations through the page's script; each answer names the next step.
                var export = RunningCI.FormOf(_ci.Page(client, ImportExport + "export"), "export");
                // The project's id is the value of the option labelled Shipped in the project
                // list.
                var project = Regex.Match(export, "<option value=\"([^\"]+)\"[^>]*>Shipped</option>").Groups[1].Value;
                // Asks for the project's configurations, as the script does when a project is
                // chosen. Each configuration's Id is posted below as a separate ConfigurationIds
                // value.
                var configurations = JObject.Parse(_ci.Ajax(client, ImportExport + "projectconfigurations", "projectId", project))["Configurations"];
                // The drawn ConfigurationIds are replaced with those ids, and
                // ConfigurationsChanged is set to true as the script would set it.
                var step = Step(client, "exportstepdetails", Filled(export, new Dictionary<string, string> { ["selections.ProjectId"] = project, ["selections.ConfigurationsChanged"] = "true" })
                    .Where(f => f.Key != "selections.ConfigurationIds")
                    .Concat(configurations.Select(c => new KeyValuePair<string, string>("selections.ConfigurationIds", (string)c["Id"]))));
                // Each later step posts its page's form unchanged, until the server reports step
                // 6.
                while (step < 6)
                    step = Step(client, "exportstepdetails", RunningCI.Fields(RunningCI.FormOf(_ci.Page(client, ImportExport + "export/" + step), "export")));
                byte[] file;
                using (var download = client.GetAsync(_ci.BaseUrl + ImportExport + "downloadexport").Result)
                {
                    // The download's file name, read from the filename* parameter, must end in
                    // .json.
                    Assert.EndsWith(".json", download.Content.Headers.ContentDisposition.FileNameStar);
                    file = download.Content.ReadAsByteArrayAsync().Result;
                }
                // exported as a configuration with a version format of its own would be, numbered on from 5
                var document = JObject.Parse(Encoding.UTF8.GetString(file));
                // With the format 4.0.$Build.Number$ and Version 5, the imported configuration's
                // first build is expected as #5 (4.0.5).
                document["Configurations"][0]["VersionFormat"] = "4.0.$Build.Number$";
                document["Configurations"][0]["Version"] = 5;
                file = Encoding.UTF8.GetBytes(document.ToString());

                // The file is uploaded from the import page, then a new project is chosen and each step posted until the import.
                var upload = RunningCI.FormOf(_ci.Page(client, ImportExport + "import"), "import-file");
                // The file is sent as multipart form data under the field name "file", as the
                // upload form sends it.
                var uploaded = JObject.Parse(_ci.Ajax(client, Action(upload), new MultipartFormDataContent { { new ByteArrayContent(file), "file", "shipped.json" } }));
                Assert.Null((string)uploaded["error"]);
                // The upload's answer proposes the original project name, which the first import
                // step overrides.
                Assert.Equal("Shipped", (string)uploaded["project"]["NewProjectName"]);
                var entries = new Dictionary<string, string> { ["selections.ProjectDetails.ProjectImportSelection"] = "CreateNew", ["selections.ProjectDetails.NewProjectName"] = "Unshipped" };
                // entries is cleared after every post, so only step 1 gets CreateNew and the name
                // Unshipped. The later steps, up to step 8, post their forms as drawn.
                for (step = 1; step < 8; entries.Clear())
                    step = Step(client, "importstepdetails", Filled(RunningCI.FormOf(_ci.Page(client, ImportExport + "import/" + step), "import"), entries));

                // The import must have created the unshipped project with configuration Main,
                // along with its condition and its report.
                Assert.Contains("<a href=\"/unshipped/ci/configurations/view/Main\">Main</a>", _ci.Page(client, "/ci"));
                Assert.Contains("<div class=\"condition-expression\">$Build.Comment$ Contains release</div>", _ci.Page(client, "/unshipped/ci/configwizard/conditions/Main"));
                Assert.Contains("<td>Coverage</td>", _ci.Page(client, "/unshipped/ci/configwizard/reports/Main"));
                // The queued build's heading shows the number and version expected from the edited
                // file.
                Assert.Contains("<h1>Main #5 (4.0.5)</h1>", _ci.QueueAndWait(client, "unshipped", "Main", "release", out _));
            }
        }
    }
}
