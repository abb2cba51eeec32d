using System;
using System.Diagnostics;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace WebBuilds.Tests
{
    /// <summary>
    /// The CI screens through the running application: pages fetched and the wizards' forms posted as a browser and the
    /// pages' script do.
    /// </summary>
    [Collection("CI")]
    public class ScreenTests
    {
        private readonly RunningCI _ci;

        public ScreenTests(RunningCI ci)
        {
            _ci = ci;
        }

        /// <summary>
        /// Makes a project through the project wizard's first page and gives its slug.
        /// </summary>
        private string CreateProject(HttpClient client, string name)
        {
            var form = _ci.Page(client, "/ci/projectwizard/start");
            Assert.Contains("name=\"Slug\"", form);
            var created = JObject.Parse(_ci.Ajax(client, "/ci/projectwizard/start", "Id", Guid.Empty.ToString(), "Name", name, "Slug", name.ToLowerInvariant(),
                "Description", "", "VersionFormat", "1.0.$Build.Number$", "Version", "1", "DailyBuildNumberResetNumber", "0", "DecrementBuildNumberOnDiscard", "false"));
            Assert.Equal("/" + name.ToLowerInvariant() + "/ci/projectwizard/repositories", (string)created["success"]);
            return name.ToLowerInvariant();
        }

        private void CreateConfiguration(HttpClient client, string slug, string name)
        {
            Assert.Contains("id=\"configuration-details\"", _ci.Page(client, "/" + slug + "/ci/configwizard/start"));
            var created = JObject.Parse(_ci.Ajax(client, "/" + slug + "/ci/configwizard/start", "id", Guid.Empty.ToString(), "Name", name, "Description", "",
                "Enabled", "true", "Enabled", "false"));
            Assert.Equal("/" + slug + "/ci/configwizard/repositories/" + name, (string)created["RedirectURL"]);
        }

        [Fact]
        public void AProjectAndAConfigurationMadeThroughTheWizardsAreListed()
        {
            using (var client = _ci.LoggedIn())
            {
                var slug = CreateProject(client, "Listed");
                CreateConfiguration(client, slug, "Nightly");

                var list = _ci.Page(client, "/ci");
                Assert.Contains(">Listed</a></h2>", list);
                Assert.Contains("<a href=\"/listed/ci/configurations/view/Nightly\">Nightly</a>", list);
                var project = _ci.Page(client, "/listed/ci");
                Assert.Contains("<a href=\"/listed/ci/configurations/view/Nightly\">Nightly</a>", project);
                Assert.Contains("<h1>Nightly</h1>", _ci.Page(client, "/listed/ci/configurations/view/Nightly"));
            }
        }

        [Fact]
        public void AnEmptyNameComesBackWithItsMessage()
        {
            using (var client = _ci.LoggedIn())
            {
                var project = JObject.Parse(_ci.Ajax(client, "/ci/projectwizard/start", "Id", Guid.Empty.ToString(), "Name", "", "Slug", "", "Version", "1"));
                Assert.True((bool)project["IsError"]);
                Assert.Equal("The project name is required.", (string)project["ErrorMessage"]);

                var slug = CreateProject(client, "Unnamed");
                var configuration = JObject.Parse(_ci.Ajax(client, "/" + slug + "/ci/configwizard/start", "id", Guid.Empty.ToString(), "Name", "", "Enabled", "true"));
                Assert.True((bool)configuration["IsError"]);
                Assert.Equal("The configuration name is required.", (string)configuration["ErrorMessage"]);
            }
        }

        [Fact]
        public void AQueuedBuildRunsTheStageSavedOnTheStagesPageAndFinishesOnItsBuildPage()
        {
            using (var client = _ci.LoggedIn())
            {
                var slug = CreateProject(client, "Queued");
                CreateConfiguration(client, slug, "Release");
                var stages = _ci.Page(client, "/queued/ci/configwizard/stages/Release");
                var load = Regex.Match(stages, "data-load=\"(/queued/administration/ci/workflow/load/[^\"]+)\"").Groups[1].Value;
                var workflow = JObject.Parse(_ci.Ajax(client, load));
                Assert.Empty(workflow["stages"]);
                var saved = JObject.Parse(_ci.Ajax(client, load.Replace("/load/", "/save/"), "loadDateTimeTicks", (string)workflow["timestamp"],
                    "stagesJson", "[{\"Name\":\"Build\",\"Order\":0,\"Enabled\":true,\"Actions\":\"[]\"}]"));
                Assert.True((bool)saved["success"]);
                Assert.Contains("id=\"queue-build\"", _ci.Page(client, "/queued/ci/configurations/view/Release"));

                var build = JObject.Parse(_ci.Ajax(client, "/queued/ci/configurations/queueconfiguration/Release", "Priority", "Normal", "ChangesetAssociation", "Latest",
                    "ForceRepositoryCheck", "false", "DefaultAccumulateChanges", "true", "SkipQueueConditions", "false", "Comment", "from the test"));
                var page = "/queued/ci/builds/view/" + (int)build["Id"];
                var watch = Stopwatch.StartNew();
                string html;
                while (!(html = _ci.Page(client, page)).Contains("(Finished)") && watch.Elapsed < TimeSpan.FromMinutes(1))
                    Thread.Sleep(500);
                Assert.Contains("<h1>Release #1 (1.0.1)</h1>", html);
                Assert.Contains("<span class=\"build-state\">Successful</span> (Finished)", html);
                Assert.Contains(": from the test", html);
                Assert.Contains("<td>Build</td>\n                    <td class=\"stage-state\">Successful</td>", html);
                Assert.Contains("Download the log", _ci.Page(client, "/queued/ci/builds/log/" + (int)build["Id"]));
                Assert.Contains("<a href=\"" + page + "\">#1</a>", _ci.Page(client, "/queued/ci/configurations/history/Release"));
            }
        }
    }
}
