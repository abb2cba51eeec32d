/*
 * Runs builds with the HTTP request handler set to post to the echo path of the test HTTP services
 * after the build completes. One test checks that the path, query, header and JSON body are
 * expanded from the build, and that a value read back from the response lands in a build variable.
 * The other checks that an unexpected status is logged and fails the build only when set to.
 */
using System.Linq;
using Continua.Modules.Builds.Enums;
using Continua.Modules.Builds.EventHandlers;
using Continua.Modules.Builds.EventHandlers.HttpRequest;
using Continua.Modules.Builds.EventHandlers.PlugIns;
using Continua.ServerCore.EventHandlers;
using Newtonsoft.Json.Linq;
using RestSharp;
using Xunit;

namespace Continua.EventHandlers.Tests
{
    public class HttpRequestTests
    {
        private static HttpRequestBuildEventHandlerPlugIn AddRequest(TestServer server)
        {
            // Note holds double quotes to show that escaping keeps the JSON body parseable;
            // EchoedVersion starts empty so the test can tell whether the response set it.
            server.Configuration.Variables.Add(new ServerVariable("Note", "said \"ready\""));
            server.Configuration.Variables.Add(new ServerVariable("EchoedVersion", string.Empty));
            var request = server.AddHandler<HttpRequestBuildEventHandlerPlugIn>("HTTP Request");
            request.BuildEvent = BuildEventType.OnBuildCompleted;
            request.ServerUrl = server.HttpUrl;
            request.Resource = "/echo/hooks/$Configuration.Slug$";
            request.Method = SupportedHttpMethods.POST;
            request.AuthenticationType = HttpAuthenticationType.None;
            request.DataFormat = DataFormat.Json;
            request.RequestBody = new[] { "{ \"version\": \"$Build.Version$\",", "  \"note\": \"%Note%\" }" };
            request.EscapeBodyExpressions = true;
            request.RequestHeaders = new[] { "X-Build=$Build.BuildNumber$" };
            request.RequestQueryStringParameters = new[] { "project=$Project.Name$" };
            request.RequestCookies = new string[0];
            request.RequestPostParameters = new string[0];
            request.XmlNamespaces = new string[0];
            request.SuccessfulResponseStatus = new[] { SuccessHttpStatusCode.OK };
            // The JSONPath $.json.version reads the version back from the echoed request body into
            // EchoedVersion, which becomes 1.0.1.
            request.ResponseVariables = "[{\"Key\":\"EchoedVersion\",\"Value\":\"$.json.version\"}]";
            return request;
        }

        [Fact]
        public void RequestIsSentAsConfiguredAndTheResponseSetsABuildVariable()
        {
            using (var server = new TestServer())
            {
                AddRequest(server);
                var build = server.NewBuild();

                server.Host.RunBuild(build);

                var received = server.Received().Single();
                Assert.Equal("POST", (string)received["Method"]);
                // $Configuration.Slug$ expands to main for configuration Main, and
                // $Build.BuildNumber$ expands to 1 for this build.
                Assert.Equal("/echo/hooks/main", (string)received["Path"]);
                Assert.Equal("project=Widgets", (string)received["Query"]);
                Assert.Equal("1", (string)received["Headers"]["X-Build"]);
                var body = JObject.Parse((string)received["Body"]);
                Assert.Equal("said \"ready\"", (string)body["note"]);
                Assert.Equal("1.0.1", build.Variables["EchoedVersion"].Value);
                Assert.Equal(Result.Success, build.Result);
            }
        }

        [Theory]
        [InlineData(404, false, Result.Success)]
        [InlineData(503, true, Result.Failure)]
        public void UnexpectedStatusIsLoggedAndFailsTheBuildOnlyWhenSetTo(int answer, bool failBuildOnError, Result buildResult)
        {
            using (var server = new TestServer())
            {
                AddRequest(server).FailBuildOnError = failBuildOnError;
                // The /echo prefix covers /echo/hooks/main, so the request gets the failure
                // status. With 404 and the option off the build still succeeds, with 503 and it on
                // the build fails, and EchoedVersion stays empty in both cases.
                server.Fail("/echo", answer, "Service down");
                var build = server.NewBuild();

                server.Host.RunBuild(build);

                Assert.Contains("Service down", server.Log(build));
                Assert.Equal(string.Empty, build.Variables["EchoedVersion"].Value);
                Assert.Equal(buildResult, build.Result);
            }
        }
    }
}
