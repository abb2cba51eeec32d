/*
 * Requeues a stage of a finished build through the build page's own form, the way its script does,
 * then checks that the build finishes successfully again and that its pin details can be read. The
 * running application comes from the shared "CI" collection fixture, which also supplies logged-in
 * clients and the request helpers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace WebBuilds.Tests
{
    /// <summary>
    /// The build page's stage controls, through the running application: their forms as drawn, filled and posted as
    /// the page's script does.
    /// </summary>
    [Collection("CI")]
    public class BuildPageTests
    {
        private readonly RunningCI _ci;

        public BuildPageTests(RunningCI ci)
        {
            _ci = ci;
        }

        [Fact]
        public void AStageRequeuedFromTheBuildPageRunsAgainAndTheBuildFinishesAgain()
        {
            using (var client = _ci.LoggedIn())
            {
                var slug = _ci.CreateProject(client, "Rerun");
                _ci.CreateConfiguration(client, slug, "Nightly");
                _ci.SaveStage(client, slug, "Nightly");
                var html = _ci.QueueAndWait(client, slug, "Nightly", "first run", out var id);
                Assert.Contains("(Finished)", html);

                // The script fills the form's versions and url from the requeue details, then posts the form.
                var form = RunningCI.FormOf(html, "requeue-stage-[0-9a-f-]+");
                // The details address comes from the form's data-details attribute and is
                // HTML-decoded before use, because attribute values escape characters such as &.
                var request = new HttpRequestMessage(HttpMethod.Get, _ci.BaseUrl + WebUtility.HtmlDecode(Regex.Match(form, "data-details=\"([^\"]+)\"").Groups[1].Value));
                // The header makes the request look like the page script's call.
                request.Headers.Add("X-Requested-With", "XMLHttpRequest");
                var details = JObject.Parse(client.SendAsync(request).Result.Content.ReadAsStringAsync().Result);
                Assert.Equal("Build", (string)details["StageName"]);
                var fields = RunningCI.Fields(form);
                // The form's fields lack the configuration version, so the value from the details
                // is added before posting.
                fields.Add(new KeyValuePair<string, string>("configurationVersion", (string)details["ConfigurationVersion"]));
                var requeued = JObject.Parse(_ci.Ajax(client, (string)details["Url"], fields));
                Assert.True((bool)requeued["success"], (string)requeued["status"]);

                var page = "/" + slug + "/ci/builds/view/" + id;
                var watch = Stopwatch.StartNew();
                // The test polls every 500 ms for up to a minute. If the build never reaches
                // "(Finished)", the loop ends and the next assertion fails instead of the test
                // hanging.
                while (!(html = _ci.Page(client, page)).Contains("(Finished)") && watch.Elapsed < TimeSpan.FromMinutes(1))
                    Thread.Sleep(500);
                Assert.Contains("<span class=\"build-state\">Successful</span> (Finished)", html);
                // Two successful entries are expected: one from the first run and one from the
                // requeued stage.
                Assert.Equal(2, Regex.Matches(_ci.Page(client, "/" + slug + "/ci/builds/timeline/" + id), ": Successful</li>").Count);

                // A build pinned without a comment still gives its pin details.
                _ci.Ajax(client, "/" + slug + "/ci/builds/pinbuild/" + id);
                Assert.Contains("\"PinnedBy\":\"System\"", _ci.Ajax(client, "/" + slug + "/ci/configurations/getpinnedbuilddetails/" + id));
            }
        }
    }
}
