/*
 * Runs builds and single build events with the GitHub status and release handlers pointed at the
 * test HTTP services. The status tests check the pending and success statuses set for the last
 * commit and how a refused post is logged. The release tests check that a release is created on
 * the last changeset with its matching artifacts and tag, and that a second handler deleting that
 * release removes the release, assets and tag. They also check that an unknown repository fails
 * the build before any request is sent.
 */
using System;
using System.IO;
using System.Linq;
using Continua.Modules.Builds.Enums;
using Continua.Modules.Builds.EventHandlers;
using Continua.Modules.Builds.EventHandlers.PlugIns;
using Continua.Modules.Builds.EventHandlers.Arguments;
using Xunit;

namespace Continua.EventHandlers.Tests
{
    public class GitHubTests
    {
        /// <summary>
        /// Statuses go to repository widgets; the context label and comments are expressions, so
        /// configuration Main gives the context continua/Main.
        /// </summary>
        private static GitHubStatusBuildEventHandlerPlugIn AddStatus(TestServer server)
        {
            var status = server.AddHandler<GitHubStatusBuildEventHandlerPlugIn>("Update GitHub Status");
            status.GitHubUrl = server.HttpUrl;
            status.SetProtectedPropertyValue("AccessToken", "token-1");
            status.Repositories = "widgets";
            status.ContextLabel = "continua/$Configuration.Name$";
            status.PendingComment = new[] { "Build $Build.Version$ is building." };
            status.SuccessComment = new[] { "Build $Build.Version$ passed." };
            status.FailureComment = new[] { "Build $Build.Version$ failed." };
            return status;
        }

        [Fact]
        public void StatusIsPostedPendingAtTheFirstStageAndSuccessWhenTheLastCompletes()
        {
            using (var server = new TestServer())
            {
                // A username without a password leaves the access token in use.
                AddStatus(server).UserName = "ci-bot";
                var build = server.NewBuild();

                server.Host.RunBuild(build);

                var statuses = server.Held("github/statuses");
                Assert.Equal(new[] { "pending", "success" }, statuses.Select(s => (string)s["state"]));
                // The repo value matches the owner and name in the repository's URL, which ends in
                // acme/widgets.git.
                Assert.All(statuses, s => Assert.Equal("acme/widgets", (string)s["repo"]));
                Assert.All(statuses, s => Assert.Equal(TestServer.LastCommit, (string)s["sha"]));
                Assert.Equal("Build 1.0.1 passed.", (string)statuses[1]["description"]);
                Assert.Equal("continua/Main", (string)statuses[1]["context"]);
                Assert.Equal("token token-1", (string)server.Received().First()["Headers"]["Authorization"]);
                Assert.Equal(Result.Success, build.Result);
            }
        }

        [Theory]
        [InlineData(422, false, Result.Success)]
        [InlineData(500, true, Result.Failure)]
        public void StatusRefusedByTheServiceIsLoggedAndFailsTheBuildOnlyWhenSetTo(int answer, bool failBuildOnError, Result buildResult)
        {
            using (var server = new TestServer())
            {
                AddStatus(server).FailBuildOnError = failBuildOnError;
                // Each case pairs the answer with the setting: a 422 with FailBuildOnError off
                // leaves the build successful, and a 500 with it on fails it. Either way nothing
                // is held and the service's message is logged.
                server.Fail("/repos/", answer, "Refused");
                var build = server.NewBuild();

                server.Host.RunBuild(build);

                Assert.Empty(server.Held("github/statuses"));
                Assert.Contains("Failed to post status update to GitHub API", server.Log(build));
                Assert.Contains("Refused", server.Log(build));
                Assert.Equal(buildResult, build.Result);
            }
        }

        /// <summary>
        /// The release settings run on build completion against the configuration's own repository.
        /// The tag and release name expand per build, so version 1.0.1 gives tag v1.0.1, and only
        /// .zip files under the artifacts folder are uploaded.
        /// </summary>
        private static GitHubReleaseBuildEventHandlerPlugIn AddRelease(TestServer server, GitHubReleaseOperationType operation)
        {
            var release = server.AddHandler<GitHubReleaseBuildEventHandlerPlugIn>("GitHub Release");
            release.BuildEvent = BuildEventType.OnBuildCompleted;
            release.GitHubUrl = server.HttpUrl;
            release.SetProtectedPropertyValue("AccessToken", "token-1");
            release.RepositoryId = server.Repository.Id;
            release.Operation = operation;
            release.TagName = "v$Build.Version$";
            release.ReleaseName = "Widgets $Build.Version$";
            release.Commit = ReleaseCommitType.LastChangesetInBuild;
            release.ArtifactsToUpload = new[] { "**/*.zip" };
            release.DeleteTag = true;
            return release;
        }

        [Fact]
        public void ReleaseIsCreatedOnTheLastChangesetWithTheArtifactsAndItsTagThenDeleted()
        {
            using (var server = new TestServer())
            {
                AddRelease(server, GitHubReleaseOperationType.CreateNewRelease);
                var build = server.NewBuild();
                Directory.CreateDirectory(Path.Combine(build.ArtifactsPath, "out"));
                File.WriteAllText(Path.Combine(build.ArtifactsPath, "out", "widgets.zip"), "zip");
                File.WriteAllText(Path.Combine(build.ArtifactsPath, "out", "widgets.txt"), "txt");

                server.Host.RunBuild(build);

                var release = server.Held("github/releases").Single();
                Assert.Equal("v1.0.1", (string)release["tag_name"]);
                Assert.Equal("Widgets 1.0.1", (string)release["name"]);
                Assert.Equal(TestServer.LastCommit, (string)release["target_commitish"]);
                var asset = server.Held("github/assets").Single();
                Assert.Equal("widgets.zip", (string)asset["name"]);
                Assert.Equal(3, (int)asset["size"]);
                var tag = server.Held("github/refs").Single();
                Assert.Equal("refs/tags/v1.0.1", (string)tag["ref"]);
                Assert.Equal(TestServer.LastCommit, (string)tag["object"]["sha"]);
                Assert.Equal(Result.Success, build.Result);

                // Clearing the handlers leaves only the deleting one to run, and setting the
                // version to 1.0.1 makes its tag name v1.0.1, the release created above.
                server.Configuration.EventHandlers.Clear();
                AddRelease(server, GitHubReleaseOperationType.DeleteExistingRelease);
                var deleting = server.NewBuild();
                deleting.Version = "1.0.1";

                // RaiseEvent fires just the completed event the handler is set to, rather than
                // running the whole build.
                server.Host.RaiseEvent(deleting, BuildEventType.OnBuildCompleted, new BuildCompletedEventArgs(deleting.Id, Result.Success));

                Assert.Empty(server.Held("github/releases"));
                Assert.Empty(server.Held("github/assets"));
                Assert.Empty(server.Held("github/refs"));
                Assert.Equal(Result.Success, deleting.Result);
            }
        }

        [Fact]
        public void ReleaseForARepositoryTheServerDoesNotHaveFailsTheBuild()
        {
            using (var server = new TestServer())
            {
                AddRelease(server, GitHubReleaseOperationType.CreateNewRelease).RepositoryId = Guid.NewGuid();
                var build = server.NewBuild();

                // The run's result is SetBuildStatusToFail and the build fails although
                // FailBuildOnError is never set. No request is received, so the unknown repository
                // is caught before GitHub is called.
                var run = server.Host.RaiseEvent(build, BuildEventType.OnBuildCompleted, new BuildCompletedEventArgs(build.Id, Result.Success)).Single();

                Assert.Equal(Result.SetBuildStatusToFail, run.Result);
                Assert.True(run.FailsBuild);
                Assert.Equal(Result.Failure, build.Result);
                Assert.Contains("Repository was not found", server.Log(build));
                Assert.Empty(server.Received());
            }
        }
    }
}
