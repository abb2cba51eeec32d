using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using Continua.Common.Services.Contracts;
using Continua.Common.Services.DataTransferObjects;
using Continua.Common.Services.Faults;
using Continua.Common.Expressions;
using Continua.Common.Expressions.DataTransferObjects;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Enums;
using Continua.Plugins.DTO;
using Continua.Shared;
using Continua.Shared.WCF.Client;
using Xunit;
using static Server.Tests.Services;

namespace Server.Tests
{
    /// <summary>
    /// A folder repository checked through the console server's repository contract, and a finished build's stage run
    /// again through its build contract, as the web front end does.
    /// </summary>
    public class RepositoryAndStageTests : IClassFixture<ConsoleServer>, IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own folder and Dispose
        /// removes it afterwards.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "folder-repository-" + Guid.NewGuid().ToString("N"));

        public RepositoryAndStageTests()
        {
            Directory.CreateDirectory(_folder);
            // This file is what the first poll records. Deleting it later gives the "Deleted
            // readme.txt" entry in revision 2.
            File.WriteAllText(Path.Combine(_folder, "readme.txt"), "Widgets");
        }

        public void Dispose()
        {
            // The delete is recursive because a test adds a "src" subfolder.
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// "Path" is the folder plug-in's only property, and the plug-in marks it as required.
        /// </summary>
        private RepositoryDTO AddFolderRepository(string name, string path)
        {
            return Call<RepositoryDTO, IRepositoryService>(x => x.AddRepository(new RepositoryDTO { Name = name, Enabled = true, PlugIn = new PlugInDTO("Folder", new List<PlugInPropertyDTO> { new PlugInPropertyDTO("Path", path) }) }));
        }

        [Fact]
        public void APolledFolderRepositoryRecordsAChangesetOfTheFilesWrittenSince()
        {
            var plugIn = Assert.Single(Call<IEnumerable<Continua.API.PlugIns.PlugInDescription>, IRepositoryService>(x => x.GetPlugIns()));
            Assert.Equal("Folder", plugIn.Name);
            Assert.True(Assert.Single(plugIn.Properties).IsRequired);
            // A path that does not exist is refused with a validation fault when the repository is
            // added.
            Assert.Throws<FaultException<ValidationFault>>(() => AddFolderRepository("missing", Path.Combine(_folder, "missing")));

            var repository = AddFolderRepository("widgets", _folder);
            // The first poll returns the repository's name and records the files already present
            // as revision 1.
            Assert.Equal("widgets", Call<string, IRepositoryService>(x => x.PollRepository(repository.Id)));
            Directory.CreateDirectory(Path.Combine(_folder, "src"));
            File.WriteAllText(Path.Combine(_folder, "src", "main.c"), "int main() { return 0; }");
            File.Delete(Path.Combine(_folder, "readme.txt"));
            // Two polls after one set of changes must still add only revision 2. The list below
            // holds just "2" and "1", so a poll that finds nothing new records no changeset.
            Call<string, IRepositoryService>(x => x.PollRepository(repository.Id));
            Call<string, IRepositoryService>(x => x.PollRepository(repository.Id));

            var commits = Call<IEnumerable<ChangesetQueryInfoDTO>, IRepositoryService>(x => x.GetCommitsForRepository(repository.Id, null)).ToList();
            // Revisions come newest first.
            Assert.Equal(new[] { "2", "1" }, commits.Select(c => c.Revision).ToArray());
            var changeset = Call<ChangesetDTO, IRepositoryService>(x => x.GetChangesetByVcsRevision("2"));
            Assert.Equal(2, changeset.FileCount);
            var files = Call<PageableEnumeration<SourceFileDTO>, IRepositoryService>(x => x.GetFilesForChangeset(changeset.Id, Paging.Default)).ToList();
            // The deletion is listed before the addition, and paths use forward slashes relative
            // to the repository folder.
            Assert.Equal(new[] { "Deleted readme.txt", "Added src/main.c" }, files.Select(f => f.Action + " " + f.RelativePathAndFile).ToArray());
            Assert.Equal("default", Assert.Single(Call<IEnumerable<RepositoryBranchDTO>, IRepositoryService>(x => x.GetBranchesForRepository(repository.Id))).Path);

            // Folders are listed with a trailing slash. The root holds only "src/" because
            // readme.txt was deleted.
            Assert.Equal(new[] { "src/" }, Call<IEnumerable<string>, IConfigurationService>(x => x.GetRepoFileList(repository.Id, "")).ToArray());
            Assert.Equal(new[] { "src/main.c" }, Call<IEnumerable<string>, IConfigurationService>(x => x.GetRepoFileList(repository.Id, "src")).ToArray());
            // A path above the repository folder lists nothing rather than failing.
            Assert.Empty(Call<IEnumerable<string>, IConfigurationService>(x => x.GetRepoFileList(repository.Id, "../")));
        }

        [Fact]
        public void ABuildThatChecksItsFolderRepositoryFirstTakesTheChangesetWhoseUserIsResolvedOnceMapped()
        {
            var repository = AddFolderRepository("gadgets", _folder);
            var project = Call<ProjectDTO, IProjectService>(x => x.AddProject(new ProjectDTO("Mapped", "Tested")));
            var configuration = Call<ConfigurationDTO, IConfigurationService>(x =>
            {
                var added = x.AddConfigurationDetails(new ConfigurationDetailsDTO { Name = "Main", Enabled = true, Project = new SecurableEntityDTO(project.Id, project.Name, project.Slug) });
                return x.AssignRepositoriesToConfig(x.GetConfigurationByName(project.Id, added).Id, new List<EntityDTO> { new EntityDTO(repository.Id, repository.Name) });
            });
            // The first flag is true here and false in the other tests. Going by the test name,
            // that flag is what makes the changeset exist as soon as Start returns.
            var build = Call<BuildDTO, IBuildService>(x => x.Start(configuration.Id, BuildPriority.Normal, default(BuildChangesetAssociationOptions), true, false, false, null, null, null, "127.0.0.1"));
            var changeset = Assert.Single(Call<PageableEnumeration<ChangesetDTO>, IRepositoryService>(x => x.GetChangesetsForConfiguration(configuration.Id, Paging.Default)));
            Assert.Equal(changeset.Id, Assert.Single(build.Changesets).Id);
            // No user maps the recorded account name yet, so the changeset carries an error
            // mentioning "resolve". The recorded name is the account the server runs under, which
            // is the same account as the tests.
            Assert.Contains("resolve", changeset.ErrorMessage);
            Assert.Equal(Environment.UserName, changeset.RepositoryUserName);

            UserDTO user;
            using (var client = ServiceClientFactory<IMembershipService>.CreateClient())
                user = client.Proxy.CreateUser(new UserDTO { UserName = "grace", FirstName = "Grace", LastName = "Hopper", Email = "grace@example.org", Password = "cobol", Enabled = true });
            // Creating a user with no map links no changesets to it.
            Assert.Empty(Call<PageableEnumeration<ChangesetDTO>, IRepositoryService>(x => x.GetChangesetsForUserPaged(user.Id, Paging.Default)));
            // Resolving before a map exists leaves the error as it was.
            Assert.Equal(changeset.ErrorMessage, Call<string, IRepositoryService>(x => x.ResolveChangesetError(changeset.Id)));

            // The map is keyed by repository type and account name, so it covers every folder
            // repository.
            Call<RepositoryUserMapDTO, IRepositoryService>(x => x.AddRepositoryUserMap(new RepositoryUserMapDTO { RepositoryType = "Folder", Username = Environment.UserName, User = new EntityDTO(user.Id, user.UserName) }));
            // Once mapped, resolving returns an empty string, clears the error and links the
            // changeset to the user. The user's first and last names become the changeset's full
            // name.
            Assert.Equal(string.Empty, Call<string, IRepositoryService>(x => x.ResolveChangesetError(changeset.Id)));
            var mine = Assert.Single(Call<PageableEnumeration<ChangesetDTO>, IRepositoryService>(x => x.GetChangesetsForUserPaged(user.Id, Paging.Default, repository.Id)));
            Assert.Equal(changeset.Id, mine.Id);
            Assert.Equal("Grace Hopper", mine.FullName);
            Assert.Null(mine.ErrorMessage);
        }

        [Fact]
        public void ARequeuedStageRunsAgainWithTheStagesAfterItOfTheVersionAskedFor()
        {
            var project = Call<ProjectDTO, IProjectService>(x => x.AddProject(new ProjectDTO("Stages", "Tested")));
            // AddConfigurationDetails returns the name that GetConfigurationByName then looks up.
            var configuration = Call<ConfigurationDTO, IConfigurationService>(x => x.GetConfigurationByName(project.Id, x.AddConfigurationDetails(new ConfigurationDetailsDTO { Name = "Main", Enabled = true, Project = new SecurableEntityDTO(project.Id, project.Name, project.Slug) })));
            var stages = new List<StageDefinitionDTO> { new StageDefinitionDTO { Id = Guid.NewGuid(), Name = "Build", Order = 0, Enabled = true }, new StageDefinitionDTO { Id = Guid.NewGuid(), Name = "Test", Order = 1, Enabled = true } };
            Call<string, IConfigurationService>(x => x.UpdateStagesForConfig(configuration.Id, stages.ToArray()));
            var build = WaitUntilFinished(Call<BuildDTO, IBuildService>(x => x.Start(configuration.Id, BuildPriority.Normal, default(BuildChangesetAssociationOptions), false, false, false, null, null, null, "127.0.0.1")).Id);
            var test = build.Stages.Single(s => s.Name == "Test");

            // Adding Deploy raises the configuration version by one after the build ran, which the
            // assertion below relies on.
            stages.Add(new StageDefinitionDTO { Id = Guid.NewGuid(), Name = "Deploy", Order = 2, Enabled = true });
            Call<string, IConfigurationService>(x => x.UpdateStagesForConfig(configuration.Id, stages.ToArray()));
            var details = Call<StageRequeueDetailsDTO, IBuildUIService>(x => x.GetStageRequeueDetails(test.Id));
            Assert.Equal("Test", details.StageName);
            Assert.Equal(details.ConfigurationVersion + 1, details.LatestConfigurationVersion);
            // A version beyond the latest is refused, with false in the first item.
            Assert.False(Call<(bool, string), IBuildService>(x => x.RequeueStage(test.Id, details.LatestConfigurationVersion + 1)).Item1);

            var requeued = Call<(bool success, string status), IBuildService>(x => x.RequeueStage(test.Id, details.LatestConfigurationVersion));
            Assert.True(requeued.success, requeued.status);
            build = WaitUntilFinished(build.Id);
            Assert.Equal(BuildState.Successful, build.State);
            // Requeuing Test runs Test and Deploy from the newer version but not Build. Deploy's
            // count stays 0 because it never ran before.
            Assert.Equal(new[] { "Build:0", "Test:1", "Deploy:0" }, build.Stages.OrderBy(s => s.Order).Select(s => s.Name + ":" + s.RequeueCount).ToArray());
            // The first three entries belong to the first run up to its Successful. The requeue
            // then adds Queued, Building and Successful, with no Initialising.
            Assert.Equal(new[] { BuildState.Successful, BuildState.Queued, BuildState.Building, BuildState.Successful }, build.StatusHistory.Skip(3).Select(s => s.State).ToArray());
            // After the requeue, the stage reports the version it ran with.
            Assert.Equal(details.LatestConfigurationVersion, Call<StageRequeueDetailsDTO, IBuildUIService>(x => x.GetStageRequeueDetails(test.Id)).ConfigurationVersion);

            Call<BuildReportDefinitionDTO, IConfigurationService>(x => x.SaveReportDefinition(new BuildReportDefinitionDTO { Name = "Coverage", Enabled = true, Filename = "reports/$Build.Version$/index.html" }, configuration));
            // $Build.Version$ is expanded in the file name. The lookup by "coverage" finds the
            // report saved as "Coverage", so report names match without regard to case.
            Assert.EndsWith("/reports/" + build.Version + "/index.html", Call<string, IBuildUIService>(x => x.GetExpandedReportFilePath(build.Id, "coverage")));

            var log = Call<(string path, long length, string name), IBuildLogService>(x => x.GetLogFileDetails(build.Id));
            // The log comes back as a stream, so this client needs a streamed response.
            using (var client = ServiceClientFactory<IFileStreamingService>.CreateClient(transferMode: TransferMode.StreamedResponse))
            {
                using (var reader = new StreamReader(client.Proxy.GetLogFileStream(build.Id, log.path)))
                    Assert.Contains("Stage 'Deploy' started.", reader.ReadToEnd());
                // A path that is not the build's log is answered with a missing-resource fault,
                // not with the file's content.
                Assert.Throws<FaultException<ResourceMissingFault>>(() => client.Proxy.GetLogFileStream(build.Id, "/etc/passwd"));
            }
        }

        [Fact]
        public void ABuildWaitsWhileItDoesNotMeetAQueueConditionUntilItSkipsIt()
        {
            var project = Call<ProjectDTO, IProjectService>(x => x.AddProject(new ProjectDTO("Conditions", "Tested")));
            var configuration = Call<ConfigurationDTO, IConfigurationService>(x => x.GetConfigurationByName(project.Id, x.AddConfigurationDetails(new ConfigurationDetailsDTO { Name = "Main", Enabled = true, Project = new SecurableEntityDTO(project.Id, project.Name, project.Slug) })));
            Call<ConfigurationConditionDTO, IConfigurationService>(x => x.SaveConfigurationCondition(project.Id, configuration.Id, new ConfigurationConditionDTO
            {
                Enabled = true,
                AppliedTo = ConfigurationConditionAppliedTo.Queue,
                Behaviour = ConfigurationConditionBehaviour.CanSkip,
                Expressions = { new ExpressionDTO { Left = "%Target%", Operator = Operator.EqualTo, Right = "release" } }
            }));
            Assert.True(Call<QueueConfigurationDetailsDTO, IBuildService>(x => x.GetQueueConfigurationDetailsByName(project.Id, "Main", null, null)).HasQueueConditions);
            Func<string, BuildDTO> start = target => Call<BuildDTO, IBuildService>(x => x.Start(configuration.Id, BuildPriority.Normal, default(BuildChangesetAssociationOptions), false, false, false, null, new Dictionary<string, string> { { "Target", target } }, null, "127.0.0.1"));

            // "Release" meets the condition whose right side is "release", so the comparison
            // ignores case.
            var release = WaitUntilFinished(start("Release").Id);
            Assert.DoesNotContain(BuildState.WaitingForConditions, release.StatusHistory.Select(s => s.State));
            var debug = start("Debug");
            // This waits at most 100 × 100 ms, about 10 seconds, for the build to reach
            // WaitingForConditions.
            for (var i = 0; i < 100 && debug.State != BuildState.WaitingForConditions; i++)
            {
                Thread.Sleep(100);
                debug = Call<BuildDTO, IBuildService>(x => x.GetBuildById(debug.Id));
            }
            Assert.Equal(BuildState.WaitingForConditions, debug.State);
            // Call needs a function that returns a result, so the skip is wrapped to return true.
            Call<bool, IBuildService>(x =>
            {
                x.SkipQueueConditions(debug.Id);
                return true;
            });
            debug = WaitUntilFinished(debug.Id);
            // The wait comes between Queued and Initialising, and skipping it lets the build run
            // to success.
            Assert.Equal(new[] { BuildState.Queued, BuildState.WaitingForConditions, BuildState.Initialising, BuildState.Building, BuildState.Successful }, debug.StatusHistory.Select(s => s.State).ToArray());
        }

        /// <summary>
        /// This polls at most 600 × 100 ms, about a minute. It returns the last build read even if
        /// unfinished, so the caller's assertions show the state it stopped in.
        /// </summary>
        private static BuildDTO WaitUntilFinished(int buildId)
        {
            var build = Call<BuildDTO, IBuildService>(x => x.GetBuildById(buildId));
            for (var i = 0; i < 600 && !build.State.IsFinished(); i++)
            {
                Thread.Sleep(100);
                build = Call<BuildDTO, IBuildService>(x => x.GetBuildById(buildId));
            }
            return build;
        }
    }
}
