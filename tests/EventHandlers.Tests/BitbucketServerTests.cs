/*
 * Runs whole builds with the Bitbucket Server status handler pointed at the test HTTP services,
 * then reads back what those services received and hold. One test checks the status posted for the
 * build's last commit; the other checks how a refused post is logged and how it affects the build.
 */
using System.Linq;
using Continua.Modules.Builds.Enums;
using Continua.Modules.Builds.EventHandlers.PlugIns;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Continua.EventHandlers.Tests
{
    public class BitbucketServerTests
    {
        /// <summary>
        /// The handler posts for repository widgets with one key per configuration. The status name
        /// and comments are expressions expanded for each build, so configuration Main at version
        /// 1.0.1 gives the name Main 1.0.1.
        /// </summary>
        private static StashBuildEventHandlerPlugin AddStatus(TestServer server)
        {
            var status = server.AddHandler<StashBuildEventHandlerPlugin>("Update Bitbucket Server Build Status");
            status.StashUrl = server.HttpUrl;
            status.UserName = "ci";
            status.SetProtectedPropertyValue("Password", "secret");
            status.Repositories = "widgets";
            status.KeyType = BitbucketServerKeyTypes.PerConfiguration;
            status.StatusName = "$Configuration.Name$ $Build.Version$";
            status.PendingComment = new[] { "Build $Build.Version$ is building." };
            status.SuccessComment = new[] { "Build $Build.Version$ passed." };
            status.FailureComment = new[] { "Build $Build.Version$ failed." };
            return status;
        }

        [Fact]
        public void BuildStatusIsPostedInProgressThenSuccessfulForTheCommit()
        {
            using (var server = new TestServer())
            {
                AddStatus(server);
                var build = server.NewBuild();

                server.Host.RunBuild(build);

                var posted = server.Received().Where(r => (string)r["Method"] == "POST").Select(r => JToken.Parse((string)r["Body"])).ToList();
                Assert.Equal(new[] { "INPROGRESS", "SUCCESSFUL" }, posted.Select(p => (string)p["state"]));
                // Two posts reach the services but only one status is held, the passed one, so the
                // successful post takes the place of the in-progress one for the same commit and
                // key.
                var held = server.Held("bitbucket/statuses").Single();
                Assert.Equal(TestServer.LastCommit, (string)held["commit"]);
                Assert.Equal("widgets_main", (string)held["key"]);
                Assert.Equal("Main 1.0.1", (string)held["name"]);
                Assert.Equal("Build 1.0.1 passed.", (string)held["description"]);
                Assert.Equal(build.LinkUrl, (string)held["url"]);
                Assert.Equal(Result.Success, build.Result);
            }
        }

        [Fact]
        public void BuildStatusRefusedByTheServerIsLoggedAndFailsTheBuildWhenSetTo()
        {
            using (var server = new TestServer())
            {
                AddStatus(server).FailBuildOnError = true;
                // Every request under /rest/build-status/ is answered 401, so nothing is held and
                // the log shows the Unauthorized code; the build fails only because
                // FailBuildOnError is set.
                server.Fail("/rest/build-status/", 401, "Authentication failed");
                var build = server.NewBuild();

                server.Host.RunBuild(build);

                Assert.Empty(server.Held("bitbucket/statuses"));
                Assert.Contains("Failed to post status update to Bitbucket Server API", server.Log(build));
                Assert.Contains("Response status code: Unauthorized", server.Log(build));
                Assert.Equal(Result.Failure, build.Result);
            }
        }
    }
}
