/*
 * Exercises the CI screens end to end against the one shared RunningCI. Each test logs in with a
 * fresh client, creates its own project, walks the pages and posts the wizards' forms, and checks
 * the HTML and JSON that come back. The fixture is shared by the whole collection, so each test
 * uses its own project name. The dashboard and project list hold every test's projects, not just
 * the current one's.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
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
            // The fixture is supplied by xUnit from the CI collection, so every test here sees the
            // same running server.
            _ci = ci;
        }

        [Fact]
        public void AProjectAndAConfigurationMadeThroughTheWizardsAreListed()
        {
            using (var client = _ci.LoggedIn())
            {
                // The name Listed gives the slug listed, which the paths below use.
                var slug = _ci.CreateProject(client, "Listed");
                _ci.CreateConfiguration(client, slug, "Nightly");

                var list = _ci.Page(client, "/ci");
                Assert.Contains(">Listed</a></h2>", list);
                Assert.Contains("<a href=\"/listed/ci/configurations/view/Nightly\">Nightly</a>", list);
                var project = _ci.Page(client, "/listed/ci");
                Assert.Contains("<a href=\"/listed/ci/configurations/view/Nightly\">Nightly</a>", project);
                Assert.Contains("<h1>Nightly</h1>", _ci.Page(client, "/listed/ci/configurations/view/Nightly"));
                // The project wizard's Security step must list the Builds permissions.
                Assert.Contains("<li>Builds: Builds.CheckRepositories, Builds.SkipConditions</li>", _ci.Page(client, "/listed/ci/projectwizard/security"));
                // the configuration wizard's Security step links to the configuration's own access control list
                var id = Regex.Match(_ci.Page(client, "/listed/ci/configwizard/start/Nightly"), "name=\"id\" value=\"([^\"]+)\"").Groups[1].Value;
                var acl = Regex.Match(_ci.Page(client, "/listed/ci/configwizard/security/Nightly"), "<a href=\"([^\"]+)\">Access control lists</a>").Groups[1].Value;
                Assert.Contains("action=\"/administration/accesscontrollists/new/" + id + "\"", _ci.Page(client, acl));

                // CCTray's link to the configuration is on the web's own address.
                var webUrl = Regex.Match(_ci.Page(client, "/ci/cctray"), "<Project name=\"Listed :: Nightly\"[^>]* webUrl=\"([^\"]+)\"").Groups[1].Value;
                // The feed's absolute URL must start with BaseUrl. Cutting BaseUrl off leaves a
                // path the client can fetch as a page.
                Assert.StartsWith(_ci.BaseUrl + "/", webUrl);
                Assert.Contains("id=\"queue-build\"", _ci.Page(client, webUrl.Substring(_ci.BaseUrl.Length)));
            }
        }

        [Fact]
        public void AProjectAndAConfigurationClonedFromTheirPagesKeepTheirStagesAndVariables()
        {
            using (var client = _ci.LoggedIn())
            {
                var slug = _ci.CreateProject(client, "Cloned");
                _ci.CreateConfiguration(client, slug, "Main");
                // The source configuration gets a stage and a variable before cloning, so both
                // copies can be checked for them.
                _ci.SaveStage(client, slug, "Main");
                var variable = RunningCI.FormOf(_ci.Page(client, "/cloned/ci/configwizard/variables/Main"), "new-variable");
                // Posts the new-variable form with every field a browser would send, replacing
                // only configVar.Name with Target.
                _ci.Ajax(client, Regex.Match(variable, "action=\"([^\"]+)\"").Groups[1].Value,
                    RunningCI.Fields(variable).Select(f => f.Key == "configVar.Name" ? new KeyValuePair<string, string>(f.Key, "Target") : f));

                // Each Clone link's script asks for the new name, posts it to the link and opens the page it answers with.
                var project = Regex.Match(_ci.Page(client, "/cloned/ci"), "<a href=\"([^\"]+)\" class=\"cloneProject\" >Clone Project</a>").Groups[1].Value;
                // The answer's projectSlug is fetched as a path, and the page must show the new
                // name in a field.
                Assert.Contains("value=\"Copied\"", _ci.Page(client, (string)JObject.Parse(_ci.Ajax(client, project, "newProjectName", "Copied"))["projectSlug"]));
                var configuration = Regex.Match(_ci.Page(client, "/cloned/ci/configurations/view/Main"), "<a class=\"cloneConfiguration\" href=\"([^\"]+)\">").Groups[1].Value;
                Assert.Contains("value=\"Nightly\"", _ci.Page(client, (string)JObject.Parse(_ci.Ajax(client, configuration, "newConfigurationName", "Nightly"))["configPageUrl"]));
                // {0} becomes stages and then variables. The pair covers Main in the cloned
                // project and the cloned configuration Nightly in the source project.
                foreach (var copy in new[] { "/copied/ci/configwizard/{0}/Main", "/cloned/ci/configwizard/{0}/Nightly" })
                {
                    Assert.Contains("\"Name\":\"Build\"", _ci.Ajax(client, Regex.Match(_ci.Page(client, string.Format(copy, "stages")), "data-load=\"([^\"]+)\"").Groups[1].Value));
                    Assert.Contains("<td class=\"variable-name\">Target</td>", _ci.Page(client, string.Format(copy, "variables")));
                }
            }
        }

        [Fact]
        public void AnEmptyNameComesBackWithItsMessage()
        {
            using (var client = _ci.LoggedIn())
            {
                // Only some fields are posted. The JSON must report IsError with the message, not
                // a success URL.
                var project = JObject.Parse(_ci.Ajax(client, "/ci/projectwizard/start", "Id", Guid.Empty.ToString(), "Name", "", "Slug", "", "Version", "1"));
                Assert.True((bool)project["IsError"]);
                Assert.Equal("The project name is required.", (string)project["ErrorMessage"]);

                var slug = _ci.CreateProject(client, "Unnamed");
                // A configuration with an empty name is rejected by the same kind of answer inside
                // a valid project.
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
                // The project uses the default format 1.0.$Build.Number$ with next build number 1,
                // so the first build is #1 with version 1.0.1.
                var slug = _ci.CreateProject(client, "Queued");
                _ci.CreateConfiguration(client, slug, "Release");
                _ci.SaveStage(client, slug, "Release");

                var html = _ci.QueueAndWait(client, slug, "Release", "from the test", out var id);
                var page = "/queued/ci/builds/view/" + id;
                Assert.Contains("<h1>Release #1 (1.0.1)</h1>", html);
                Assert.Contains("<span class=\"build-state\">Successful</span> (Finished)", html);
                // The builder is shown by the first and last names given at installation.
                Assert.Contains(", by Ada Admin ", html);
                Assert.Contains(": from the test", html);
                // The stage row is matched with its exact line break and indentation.
                Assert.Contains("<td>Build</td>\n                    <td class=\"stage-state\">Successful</td>", html);
                Assert.Contains("Download the log", _ci.Page(client, "/queued/ci/builds/log/" + id));
                Assert.Contains("<a href=\"" + page + "\">#1</a>", _ci.Page(client, "/queued/ci/configurations/history/Release"));
                Assert.Contains("<a href=\"" + page + "\">#1</a>", _ci.Page(client, "/queued/ci/configurations/view/Release"));

                // The dashboard's Queue build link queues a build with the defaults and opens its page.
                var queue = Regex.Match(_ci.Page(client, "/ci"), "<a href=\"(/queued/ci/[^\"]+)\">Queue build</a>").Groups[1].Value;
                // The link's href is HTML-encoded, so it is decoded before the GET. The second
                // build is #2 with version 1.0.2.
                using (var response = client.GetAsync(_ci.BaseUrl + WebUtility.HtmlDecode(queue)).Result)
                    Assert.Contains("<h1>Release #2 (1.0.2)</h1>", response.Content.ReadAsStringAsync().Result);
            }
        }
    }
}
