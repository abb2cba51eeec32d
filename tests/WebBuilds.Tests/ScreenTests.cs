using System;
using System.Net.Http;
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

        [Fact]
        public void AProjectAndAConfigurationMadeThroughTheWizardsAreListed()
        {
            using (var client = _ci.LoggedIn())
            {
                var slug = _ci.CreateProject(client, "Listed");
                _ci.CreateConfiguration(client, slug, "Nightly");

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

                var slug = _ci.CreateProject(client, "Unnamed");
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
                var slug = _ci.CreateProject(client, "Queued");
                _ci.CreateConfiguration(client, slug, "Release");
                _ci.SaveStage(client, slug, "Release");

                var html = _ci.QueueAndWait(client, slug, "Release", "from the test", out var id);
                var page = "/queued/ci/builds/view/" + id;
                Assert.Contains("<h1>Release #1 (1.0.1)</h1>", html);
                Assert.Contains("<span class=\"build-state\">Successful</span> (Finished)", html);
                Assert.Contains(": from the test", html);
                Assert.Contains("<td>Build</td>\n                    <td class=\"stage-state\">Successful</td>", html);
                Assert.Contains("Download the log", _ci.Page(client, "/queued/ci/builds/log/" + id));
                Assert.Contains("<a href=\"" + page + "\">#1</a>", _ci.Page(client, "/queued/ci/configurations/history/Release"));
            }
        }
    }
}
