using System.Linq;
using System.Net;
using System.Net.Http;
using Xunit;

namespace Web.Tests
{
    /// <summary>
    /// The Windows login side application (032) as the sub-application /windowsauthentication under the IIS stand-in,
    /// which signs the request in as RunningWeb.WindowsUser.
    /// </summary>
    [Collection("Web")]
    public class WindowsAuthenticationTests
    {
        private readonly RunningWeb _web;

        public WindowsAuthenticationTests(RunningWeb web)
        {
            _web = web;
        }

        [Fact]
        public void TheTestPageListsTheRequestAndTheLogInSetsTheCookieAndGoesBack()
        {
            using (var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }))
            {
                var details = client.GetStringAsync(_web.BaseUrl + "/windowsauthentication/test").Result;
                Assert.Contains("Request.ServerVariables[\"LOGON_USER\"] is <b>CITEST\\ada</b>", details);
                Assert.Contains("Request.ServerVariables[\"URL\"] is <b>/windowsauthentication/test</b>", details);

                var response = client.GetAsync(_web.BaseUrl + "/windowsauthentication/?returnUrl=/administration/about").Result;
                Assert.Equal(HttpStatusCode.Found, response.StatusCode);
                Assert.Equal("/administration/about", response.Headers.Location.OriginalString);
                var cookie = response.Headers.GetValues("Set-Cookie").Single(c => c.StartsWith("Continua-auth="));
                Assert.EndsWith("; path=/; HttpOnly", cookie);

                var elsewhere = client.GetAsync(_web.BaseUrl + "/windowsauthentication/?returnUrl=http://example.org/").Result;
                Assert.Equal("/", elsewhere.Headers.Location.OriginalString);
            }
        }
    }
}
