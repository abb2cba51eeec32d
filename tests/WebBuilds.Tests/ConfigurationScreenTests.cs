/*
 * Exercises the configuration wizard and cleanup screens of the running CI application over HTTP,
 * through the shared RunningCI collection fixture. Each test reads a page, cuts out one form with
 * RunningCI.FormOf, fills it with Filled, and posts it to the form's own action through Ajax. It
 * then reads the page again to check what the server stored. Action and Filled only parse HTML
 * text, and every round trip goes through the fixture's logged-in client.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace WebBuilds.Tests
{
    /// <summary>
    /// The configuration wizard's pages that edit a configuration's parts, through the running application: their
    /// forms filled in and posted as a browser and the pages' script do.
    /// </summary>
    [Collection("CI")]
    public class ConfigurationScreenTests
    {
        private readonly RunningCI _ci;

        public ConfigurationScreenTests(RunningCI ci)
        {
            _ci = ci;
        }

        /// <summary>
        /// Takes the first action attribute in the form text; when there is none, Groups[1].Value
        /// is the empty string.
        /// </summary>
        private static string Action(string form)
        {
            return Regex.Match(form, "action=\"([^\"]+)\"").Groups[1].Value;
        }

        /// <summary>
        /// The form's fields with the values given, by name, in place of those of the page; the expression and lock rows
        /// left blank are dropped, as the Conditions page's script drops them.
        /// </summary>
        private static List<KeyValuePair<string, string>> Filled(string form, params string[] namesAndValues)
        {
            // namesAndValues alternates name and value. A field whose name sits at an even index
            // takes the value after it. A field not given gets -1, and -1 % 2 is -1 in C#; a match
            // at an odd index (a value equal to a field name) is also left as drawn. With ("a",
            // "x"), field "a" is found at 0 and becomes x.
            var fields = RunningCI.Fields(form).Select(f =>
            {
                var i = System.Array.IndexOf(namesAndValues, f.Key);
                return i % 2 == 0 ? new KeyValuePair<string, string>(f.Key, namesAndValues[i + 1]) : f;
            }).ToList();
            // A blank Left or SharedResourceId marks its row as empty, and the key is cut after
            // its last ']'. For example, "condition.Expressions[1].Left" gives the prefix
            // "condition.Expressions[1]".
            var blank = fields.Where(f => Regex.IsMatch(f.Key, @"\]\.(Left|SharedResourceId)$") && f.Value == "").Select(f => f.Key.Substring(0, f.Key.LastIndexOf(']') + 1)).ToList();
            // Every field that starts with such a prefix is removed, so the row's Operator and
            // Right are dropped along with it.
            return fields.Where(f => !blank.Any(b => f.Key.StartsWith(b))).ToList();
        }

        [Fact]
        public void AConditionAddedOnTheConditionsPageIsShownChangedAndDeleted()
        {
            using (var client = _ci.LoggedIn())
            {
                var slug = _ci.CreateProject(client, "Guarded");
                _ci.CreateConfiguration(client, slug, "Nightly");
                var page = "/guarded/ci/configwizard/conditions/Nightly";
                // Only row 0 is filled here; any other expression or lock row left blank on the
                // page is dropped by Filled.
                var form = RunningCI.FormOf(_ci.Page(client, page), "new-condition");
                var added = JObject.Parse(_ci.Ajax(client, Action(form), Filled(form,
                    "condition.Expressions[0].Left", "$Build.Comment$", "condition.Expressions[0].Operator", "Contains", "condition.Expressions[0].Right", "release")));
                // The server answers with the saved condition as JSON, and its Id names the edit
                // and delete forms drawn later.
                Assert.Equal("Before queue", (string)added["Type"]);
                var id = (string)added["Id"];
                var html = _ci.Page(client, page);
                Assert.Contains("<div class=\"condition-expression\">$Build.Comment$ Contains release</div>", html);

                // Each saved condition has its own form, found by "condition-" plus the Id. Only
                // Right changes, and the same Id comes back, so the post updates the condition
                // rather than adding one.
                form = RunningCI.FormOf(html, "condition-" + id);
                Assert.Equal(id, (string)JObject.Parse(_ci.Ajax(client, Action(form), Filled(form, "condition.Expressions[0].Right", "hotfix")))["Id"]);
                html = _ci.Page(client, page);
                Assert.Contains("<div class=\"condition-expression\">$Build.Comment$ Contains hotfix</div>", html);
                Assert.DoesNotContain("Contains release", html);

                // Delete posts the form's fields as they are drawn.
                form = RunningCI.FormOf(html, "delete-condition-" + id);
                Assert.Equal(id, (string)JObject.Parse(_ci.Ajax(client, Action(form), RunningCI.Fields(form)))["Id"]);
                Assert.DoesNotContain("class=\"condition-expression\"", _ci.Page(client, page));
            }
        }

        [Fact]
        public void APromptVariableShowsOnTheQueueFormAndTheValueGivenThereReachesTheBuild()
        {
            using (var client = _ci.LoggedIn())
            {
                var slug = _ci.CreateProject(client, "Prompted");
                _ci.CreateConfiguration(client, slug, "Nightly");
                var form = RunningCI.FormOf(_ci.Page(client, "/prompted/ci/configwizard/variables/Nightly"), "new-variable");
                // Giving the variable a PromptType makes the queue form ask for it; Debug is its
                // default and is overridden below.
                _ci.Ajax(client, Action(form), Filled(form, "configVar.Name", "Target", "configVar.Value", "Debug", "configVar.PromptType", "Text"));

                // The queue form's script draws the prompts it loads into the form, each posted as Variables[name].
                var page = _ci.Page(client, "/prompted/ci/configurations/view/Nightly");
                // The prompts div's data-load URL is fetched as the page's script would fetch it.
                // The X-Requested-With header marks the call as an XMLHttpRequest, so the server
                // answers it as an Ajax request.
                var request = new HttpRequestMessage(HttpMethod.Get, _ci.BaseUrl + Regex.Match(page, "<div id=\"variable-prompts\" data-load=\"([^\"]+)\"").Groups[1].Value);
                request.Headers.Add("X-Requested-With", "XMLHttpRequest");
                // The Variables member of the JSON is HTML, checked here for an input named
                // Target.
                Assert.Contains("name=\"Target\"", (string)JObject.Parse(client.SendAsync(request).Result.Content.ReadAsStringAsync().Result)["Variables"]);
                var queue = RunningCI.FormOf(page, "queue-build");
                // The drawn queue fields plus Variables[Target] are posted. The returned build Id
                // opens that build's variables page, which must show Release rather than the
                // default Debug.
                var build = JObject.Parse(_ci.Ajax(client, Action(queue), RunningCI.Fields(queue).Append(new KeyValuePair<string, string>("Variables[Target]", "Release"))));
                Assert.Contains("<tr><td>Target</td><td>Release</td></tr>", _ci.Page(client, "/prompted/ci/builds/variables/" + (int)build["Id"]));
            }
        }

        [Fact]
        public void TheCleanupPolicyKeepsItsRulesThroughSaveAndTakesANewRule()
        {
            using (var client = _ci.LoggedIn())
            {
                const string page = "/administration/ci/cleanup";
                var rule = RunningCI.FormOf(_ci.Page(client, page), "new-rule");
                // A rule that keeps 10 builds is added before the policy itself is saved.
                _ci.Ajax(client, Action(rule), Filled(rule, "policyRule.ExpiryType", "Builds", "policyRule.ExpiryCount", "10"));
                var policy = RunningCI.FormOf(_ci.Page(client, page), "cleanup-policy");
                // The policy is saved with its fields as drawn, and the answer is the bare text
                // "true". The rule must still be listed afterwards.
                Assert.Equal("true", _ci.Ajax(client, Action(policy), RunningCI.Fields(policy)));
                Assert.Contains("<td>Builds</td>", _ci.Page(client, page));

                // The new-rule form read before the save takes a second rule. Seeing both rules
                // listed shows that the save kept the first.
                _ci.Ajax(client, Action(rule), Filled(rule, "policyRule.ExpiryType", "Days", "policyRule.ExpiryCount", "30"));
                var html = _ci.Page(client, page);
                Assert.Contains("<td>Builds</td>", html);
                Assert.Contains("<td>Days</td>", html);
            }
        }

        [Fact]
        public void AConfigurationOverridesTheInheritedCleanupPolicyWithOneOfItsOwnAndTheServersStays()
        {
            using (var client = _ci.LoggedIn())
            {
                var slug = _ci.CreateProject(client, "Tidied");
                _ci.CreateConfiguration(client, slug, "Main");
                // The server's policy form is read first so it can be compared as text after the
                // configuration has a policy of its own.
                var server = RunningCI.FormOf(_ci.Page(client, "/administration/ci/cleanup"), "cleanup-policy");
                var page = "/" + slug + "/ci/configwizard/cleanup/Main";
                var policy = RunningCI.FormOf(_ci.Page(client, page), "cleanup-policy");
                // Setting policy.Override to true gives the configuration its own policy, and the
                // page then says so.
                Assert.Contains("\"Success\":true", _ci.Ajax(client, Action(policy), Filled(policy, "policy.Override", "true")));
                Assert.Contains("The policy in force is set for this configuration.", _ci.Page(client, page));
                // An identical form means the server-wide policy was left unchanged.
                Assert.Equal(server, RunningCI.FormOf(_ci.Page(client, "/administration/ci/cleanup"), "cleanup-policy"));
            }
        }

        [Fact]
        public void AnInvalidWorkspaceRuleComesBackWithItsMessageFromTheStagesPage()
        {
            using (var client = _ci.LoggedIn())
            {
                var slug = _ci.CreateProject(client, "Ruled");
                _ci.CreateConfiguration(client, slug, "Nightly");
                var form = RunningCI.FormOf(_ci.Page(client, "/ruled/ci/configwizard/stages/Nightly"), "rules");
                var rules = JArray.Parse(_ci.Ajax(client, Action(form), Filled(form, "rules", "Output/**/*.zip > Installers\nsrc/**")));
                Assert.Equal(2, rules.Count);
                Assert.True((bool)rules[0]["IsValid"]);
                Assert.False((bool)rules[1]["IsValid"]);
                Assert.Equal("A workspace rule copies files one way: it has one '<' or '>'.", (string)rules[1]["Message"]);
            }
        }
    }
}
