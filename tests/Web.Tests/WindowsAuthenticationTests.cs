/*
 * Checks the Windows sign-in sub-application over HTTP against the shared RunningMixedWeb
 * collection fixture. The first test reads its diagnostic page and the login redirect that issues
 * the auth cookie. The second shows a Windows login refused until a user carrying its SID exists,
 * then signed in, kept apart from other visitors in the output cache, and still linked after an
 * edit that posts no SID. Its steps depend on order: the user must be created before the Windows
 * clients can reach the dashboard.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Web.Tests
{
    /// <summary>
    /// The Windows login side application (032) as the sub-application /windowsauthentication under the IIS stand-in,
    /// which signs the request in as the Windows login of the directory's alice, with the server in Mixed mode.
    /// </summary>
    [Collection("MixedWeb")]
    public class WindowsAuthenticationTests
    {
        /// <summary>
        /// Injected by xUnit from the "MixedWeb" collection, so one server instance serves every
        /// test class in that collection.
        /// </summary>
        private readonly RunningMixedWeb _web;

        public WindowsAuthenticationTests(RunningMixedWeb web)
        {
            _web = web;
        }

        [Fact]
        public void TheTestPageListsTheRequestAndTheLogInSetsTheCookieAndGoesBack()
        {
            // Redirects and cookies are switched off so that the 302, its Location and the raw
            // Set-Cookie header can be asserted instead of followed.
            using (var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }))
            {
                var details = client.GetStringAsync(_web.BaseUrl + "/windowsauthentication/test").Result;
                // Only the start of the logon value is fixed, so whatever follows the colon may
                // vary.
                Assert.Contains("Request.ServerVariables[\"LOGON_USER\"] is <b>127.0.0.1:", details);
                Assert.Contains("Context.Request.IsAuthenticated is <b>True</b>", details);
                Assert.Contains("Request.ServerVariables[\"URL\"] is <b>/windowsauthentication/test</b>", details);

                var response = client.GetAsync(_web.BaseUrl + "/windowsauthentication/?returnUrl=/administration/about").Result;
                Assert.Equal(HttpStatusCode.Found, response.StatusCode);
                // A local returnUrl is kept exactly as given.
                Assert.Equal("/administration/about", response.Headers.Location.OriginalString);
                // Single fails unless exactly one cookie with this name is set.
                var cookie = response.Headers.GetValues("Set-Cookie").Single(c => c.StartsWith("Continua-auth="));
                // The cookie must cover the whole site and must not be readable from script.
                Assert.EndsWith("; path=/; HttpOnly", cookie);

                // An absolute returnUrl to another host is not followed; the redirect falls back
                // to the site root.
                var elsewhere = client.GetAsync(_web.BaseUrl + "/windowsauthentication/?returnUrl=http://example.org/").Result;
                Assert.Equal("/", elsewhere.Headers.Location.OriginalString);
            }
        }

        [Fact]
        public void AWindowsLoginWithAUserOfItsSidIsLoggedInAndOneWithoutIsRefusedAndNoOtherVisitorIsLoggedInAsThem()
        {
            using (var client = _web.NewClient())
            {
                // No user carries this login's SID yet, so the request ends on the login page
                // showing the refusal message.
                var refused = client.GetAsync(_web.BaseUrl + "/administration/about").Result;
                Assert.EndsWith("/account/Login", refused.RequestMessage.RequestUri.ToString());
                Assert.Contains("Continua does not contain a user linked to this Windows account.", refused.Content.ReadAsStringAsync().Result);
            }
            string alice;
            // Enabled is posted twice, "true" then "false", the way an MVC checkbox and its hidden
            // field post when ticked, and no password is given. The Id from the JSON answer is
            // kept for the later edit.
            using (var admin = _web.LoggedIn())
                alice = (string)JObject.Parse(_web.Ajax(admin, "/administration/users/new", "UserName", "alice", "FirstName", "Alice", "LastName", "Tester", "Email", "alice@continua.test",
                    "Password", "", "confirmPassword", "", "Sid", RunningMixedWeb.AliceSid, "Enabled", "true", "Enabled", "false"))["Id"];
            using (var client = _web.NewClient())
            {
                // With the SID now linked, the root redirects to the dashboard under /ci, which
                // names the user in its header link.
                var dashboard = client.GetAsync(_web.BaseUrl + "/").Result;
                Assert.EndsWith("/ci", dashboard.RequestMessage.RequestUri.ToString());
                Assert.Contains("<a href=\"/account/preferences\">Alice Tester</a>", dashboard.Content.ReadAsStringAsync().Result);
            }
            // About is kept in the output cache, but not the response that logs her in there
            using (var client = _web.NewClient())
                Assert.Contains("Alice Tester", client.GetStringAsync(_web.BaseUrl + "/administration/about?from=windows").Result);
            // A visitor without the Windows login asks for the same cached URL and must not see
            // her name.
            using (var stranger = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }))
                Assert.DoesNotContain("Alice Tester", stranger.GetAsync(_web.BaseUrl + "/administration/about?from=windows").Result.Content.ReadAsStringAsync().Result);
            using (var admin = _web.LoggedIn())
            {
                // The admin, signed in separately, gets their own name on the same URL, so the
                // cache does not hand one user's page to another.
                Assert.Contains("Ada Admin", admin.GetStringAsync(_web.BaseUrl + "/administration/about?from=windows").Result);
                // saved from the user list, whose form has no SID, she stays a directory user
                _web.Ajax(admin, "/administration/users/edit", "Id", alice, "UserName", "alice", "FirstName", "Alice", "LastName", "Renamed", "Email", "alice@continua.test",
                    "Password", "", "Enabled", "true", "Enabled", "false");
            }
            // A fresh Windows client shows the new last name, which proves the SID link survived
            // an edit that posted no SID.
            using (var client = _web.NewClient())
                Assert.Contains("Alice Renamed", client.GetStringAsync(_web.BaseUrl + "/").Result);
        }
    }
}
