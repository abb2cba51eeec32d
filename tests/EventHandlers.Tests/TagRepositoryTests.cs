/*
 * Runs builds with the tag handler set to tag the last changeset of a successful build. It checks
 * that the tag lands on that changeset alone and the repository is polled once, and that a failed
 * build runs no tag handler. It also checks that a missing repository is an error that fails the
 * build only with FailBuildOnError.
 */
using System;
using System.Linq;
using Continua.Modules.Builds.Enums;
using Continua.Modules.Builds.EventHandlers;
using Continua.Modules.Builds.EventHandlers.PlugIns;
using Xunit;

namespace Continua.EventHandlers.Tests
{
    public class TagRepositoryTests
    {
        /// <summary>
        /// The tag name expands per build, so version 1.0.1 gives build-1.0.1; BuildStatus
        /// Successful limits the handler to builds that succeed.
        /// </summary>
        private static TagRepositoryBuildEventHandlerPlugIn AddTag(TestServer server)
        {
            var tag = server.AddHandler<TagRepositoryBuildEventHandlerPlugIn>("Tag Repository Changeset");
            tag.BuildEvent = BuildEventType.OnBuildCompleted;
            tag.BuildStatus = BuildEventStatusType.Successful;
            tag.RepositoryId = server.Repository.Id;
            tag.TagName = "build-$Build.Version$";
            tag.TagComment = new[] { "Built by $Configuration.Name$" };
            tag.Action = TaggingActionType.CreateNewTag;
            tag.ChangesetToTag = TaggingChangesetType.LastChangesetAssociatedWithBuild;
            return tag;
        }

        [Fact]
        public void TagIsSetOnTheLastChangesetOfASuccessfulBuildAndTheRepositoryPolled()
        {
            using (var server = new TestServer())
            {
                // The comment is optional.
                AddTag(server).TagComment = null;
                var build = server.NewBuild();

                server.Host.RunBuild(build);

                Assert.Equal(new[] { "build-1.0.1" }, server.Repository.Changesets.Single(c => c.Id == TestServer.LastCommit).Tags);
                Assert.Empty(server.Repository.Changesets.Single(c => c.Id == TestServer.FirstCommit).Tags);
                Assert.Equal(1, server.Repository.ForcedPolls);

                // Making the Test stage fail turns the next build into a failure, so the handler
                // does not run and the poll count stays at one.
                server.Configuration.Stages[1].Outcome = Result.Failure;
                var failed = server.NewBuild();
                server.Host.RunBuild(failed);

                Assert.DoesNotContain(failed.EventHandlerRuns, r => r.HandlerName == "Tag Repository Changeset");
                Assert.Equal(1, server.Repository.ForcedPolls);
            }
        }

        [Fact]
        public void MissingRepositoryIsReportedAndFailsTheBuildOnlyWhenSetTo()
        {
            using (var server = new TestServer())
            {
                AddTag(server).RepositoryId = Guid.NewGuid();
                var build = server.NewBuild();

                server.Host.RunBuild(build);

                var run = build.EventHandlerRuns.Single();
                Assert.Equal(Result.Error, run.Result);
                Assert.Contains("Repository was not found", server.Log(build));
                // The run is an Error yet the build succeeds while FailBuildOnError is off; the
                // option is then set on the handler already in the configuration, for the next
                // build.
                Assert.Equal(Result.Success, build.Result);

                server.Configuration.EventHandlers.Single().PlugIn.FailBuildOnError = true;
                var failing = server.NewBuild();
                server.Host.RunBuild(failing);

                Assert.Equal(Result.Failure, failing.Result);
            }
        }
    }
}
