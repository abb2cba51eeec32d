/*
 * Tests the configuration contract for conditions, report definitions, repository branch mappings,
 * rule validation and the builds of a changeset. A local Call<T> shortens calls to
 * IConfigurationService, and helpers create a project with a "Main" configuration and the given
 * repositories, or a repository with a plug-in. Each test makes its own project on the class's
 * shared console server. The changeset test writes a temporary folder that a Folder repository
 * polls, and deletes it in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using Continua.Common.Expressions;
using Continua.Common.Expressions.DataTransferObjects;
using Continua.Common.Services.DataTransferObjects;
using Continua.Common.Services.Faults;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Enums;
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
    /// A configuration's conditions, reports, branch mappings and rules, and the builds of a changeset, through the
    /// console server's configuration contract as the web front end's configuration wizard and workflow editor use it.
    /// </summary>
    public class ConfigurationOperationsTests : IClassFixture<ConsoleServer>
    {
        /// <summary>
        /// Shorthand for a single configuration contract call on its own client, forwarding to
        /// Services.Call.
        /// </summary>
        private static T Call<T>(Func<IConfigurationService, T> call)
        {
            return Call<T, IConfigurationService>(call);
        }

        /// <summary>
        /// The configuration is always named "Main". Passing no repositories assigns an empty list,
        /// and the returned DTO is the result of the assignment.
        /// </summary>
        private static ConfigurationDTO AddConfiguration(string projectName, params RepositoryDTO[] repositories)
        {
            var project = Call<ProjectDTO, IProjectService>(x => x.AddProject(new ProjectDTO(projectName, "Tested")));
            return Call(x =>
            {
                var added = x.AddConfigurationDetails(new ConfigurationDetailsDTO { Name = "Main", Enabled = true, Project = new SecurableEntityDTO(project.Id, project.Name, project.Slug) });
                var configuration = x.GetConfigurationByName(project.Id, added);
                return x.AssignRepositoriesToConfig(configuration.Id, repositories.Select(r => new EntityDTO(r.Id, r.Name)).ToList());
            });
        }

        private static RepositoryDTO AddRepository(string name, PlugInDTO plugIn = null)
        {
            // With no plug-in given, a Mercurial plug-in with no properties is used.
            return Call<RepositoryDTO, IRepositoryService>(x => x.AddRepository(new RepositoryDTO { Name = name, Enabled = true, PlugIn = plugIn ?? new PlugInDTO("Mercurial", new List<PlugInPropertyDTO>()) }));
        }

        [Fact]
        public void ConditionsAndReportsAreSavedShownWithTheConfigurationAndDeleted()
        {
            var configuration = AddConfiguration("Conditioned");
            var projectId = configuration.Project.Id;
            // Saving a new condition gives it a non-empty Id. Saving the same DTO again with that
            // Id changes the stored condition in place, as the single condition read back with
            // CanSkip shows.
            var condition = Call(x => x.SaveConfigurationCondition(projectId, configuration.Id, new ConfigurationConditionDTO
            {
                Enabled = true,
                Type = ConfigurationQueueConditionType.BeforeQueue,
                Expressions = { new ExpressionDTO { Left = "$Source.Branch$", Operator = Operator.EqualTo, Right = "main" } }
            }));
            Assert.NotEqual(Guid.Empty, condition.Id);
            condition.Behaviour = ConfigurationConditionBehaviour.CanSkip;
            Call(x => x.SaveConfigurationCondition(projectId, configuration.Id, condition));
            // An expression with only a Right side is refused, and so is a condition with no
            // expressions.
            Assert.Throws<FaultException<ValidationFault>>(() => Call(x => x.SaveConfigurationCondition(projectId, configuration.Id, new ConfigurationConditionDTO { Expressions = { new ExpressionDTO { Right = "main" } } })));
            Assert.Throws<FaultException<ValidationFault>>(() => Call(x => x.SaveConfigurationCondition(projectId, configuration.Id, new ConfigurationConditionDTO())));
            var report = Call(x => x.SaveReportDefinition(new BuildReportDefinitionDTO { Name = "Coverage", Filename = "Reports/coverage.html", Enabled = true }, configuration));
            // "coverage" clashes with the saved "Coverage" report despite its other file name, so
            // report names are compared without regard to case.
            Assert.Throws<FaultException<ValidationFault>>(() => Call(x => x.SaveReportDefinition(new BuildReportDefinitionDTO { Name = "coverage", Filename = "other.html" }, configuration)));

            var shown = Call(x => x.GetConfigurationById(configuration.Id));
            var saved = Assert.Single(shown.Conditions);
            Assert.Equal(ConfigurationConditionBehaviour.CanSkip, saved.Behaviour);
            Assert.Equal("$Source.Branch$", Assert.Single(saved.Expressions).Left);
            Assert.Equal("Reports/coverage.html", Assert.Single(shown.Reports).Filename);

            // Deleting returns the deleted condition. A second delete of the same Id is a
            // missing-resource fault.
            Assert.Equal(condition.Id, Call(x => x.DeleteConfigurationCondition(projectId, configuration.Id, condition.Id)).Id);
            Assert.Throws<FaultException<ResourceMissingFault>>(() => Call(x => x.DeleteConfigurationCondition(projectId, configuration.Id, condition.Id)));
            // Unlike conditions, deleting a report reports its result as a boolean: true the first
            // time and false once it is gone, with no fault.
            Assert.True(Call(x => x.DeleteReportDefinition(report.Id)));
            Assert.False(Call(x => x.DeleteReportDefinition(report.Id)));
            shown = Call(x => x.GetConfigurationById(configuration.Id));
            Assert.Empty(shown.Conditions);
            Assert.Empty(shown.Reports);
        }

        [Fact]
        public void ABranchMappingIsResolvedForItsBranchUntilItsRepositoryLeavesTheConfiguration()
        {
            var app = AddRepository("app");
            var library = AddRepository("library");
            var configuration = AddConfiguration("Mapped", app, library);
            var other = AddRepository("other");

            // While app is on branch release/1.0, library is to use its "stable" branch. Both
            // repositories are assigned to the configuration.
            var saved = Call(x => x.SaveRepositoryBranchMappings(new ConfigurationRepositoryBranchMappingsDTO
            {
                ConfigurationId = configuration.Id,
                RepositoryId = app.Id,
                Mappings = new List<RepositoryBranchDTO> { new RepositoryBranchDTO { Path = "release/1.0" } },
                BranchAwareRepositoryDetails = new List<BranchAwareRepositoryDetailsDTO> { new BranchAwareRepositoryDetailsDTO { RepositoryId = library.Id, DefaultBranch = "stable" } }
            }));
            Assert.Equal("release/1.0", Assert.Single(saved.Mappings).Path);
            // Looking up app's branch release/1.0 gives library's mapped branch, "stable". An
            // unmapped branch such as "main" gives an empty list.
            Assert.Equal("stable", Assert.Single(Call(x => x.GetRepositoryBranchMappingsForBranch(configuration.Id, app.Id, "release/1.0"))).Path);
            Assert.Empty(Call(x => x.GetRepositoryBranchMappingsForBranch(configuration.Id, app.Id, "main")));
            // From the branches offered, only those with a mapping come back, here
            // ["release/1.0"].
            Assert.Equal(new[] { "release/1.0" }, Call(x => x.GetMappedRepositoryBranches(configuration.Id, app.Id, new List<string> { "main", "release/1.0" })));
            // Refused because "other" is not assigned to this configuration.
            Assert.Throws<FaultException<ValidationFault>>(() => Call(x => x.SaveRepositoryBranchMappings(new ConfigurationRepositoryBranchMappingsDTO
            {
                ConfigurationId = configuration.Id,
                RepositoryId = app.Id,
                Mappings = new List<RepositoryBranchDTO> { new RepositoryBranchDTO { Path = "main" } },
                BranchAwareRepositoryDetails = new List<BranchAwareRepositoryDetailsDTO> { new BranchAwareRepositoryDetailsDTO { RepositoryId = other.Id, DefaultBranch = "main" } }
            })));

            // The lambda returns 0 only because Call needs a result. Unassigning library removes
            // the mapping, so release/1.0 no longer counts as mapped.
            Call(x => { x.UpdateRepositoryConfigurationAssignment(configuration.Id, library.Id, false); return 0; });
            Assert.Empty(Call(x => x.GetMappedRepositoryBranches(configuration.Id, app.Id, new List<string> { "release/1.0" })));
        }

        [Fact]
        public void RulesAreCheckedLineByLineAgainstTheConfigurationsRepositories()
        {
            var configuration = AddConfiguration("Ruled", AddRepository("widgets"));

            // Lines split at both CRLF and LF, and the blank line gives no result, so seven lines
            // give six results. The results in order are: valid; the Output rule, valid; "../Up"
            // leaves the workspace; gadgets is no repository of the configuration; "Source" has no
            // '<' or '>'; "$Source.widgets" is not closed.
            var workspace = Call(x => x.ValidateWorkspaceRules(configuration.Id, "Source < $Source.widgets$/src/**\r\n\r\nOutput/**/*.zip > Installers\n../Up < $Source.widgets$\nSource < $Source.gadgets$/**\nSource\nSource < $Source.widgets/**").ToList());
            Assert.Equal(new[] { true, true, false, false, false, false }, workspace.Select(r => r.IsValid).ToArray());
            Assert.Equal("Output/**/*.zip > Installers", workspace[1].Rule);
            Assert.Null(workspace[0].Message);
            Assert.Contains("leaves the workspace", workspace[2].Message);
            Assert.Contains("'gadgets'", workspace[3].Message);
            Assert.Contains("'<' or '>'", workspace[4].Message);
            Assert.Contains("not closed", workspace[5].Message);

            // Of the two repository rules, only the first, which uses '<', is accepted.
            var repository = Call(x => x.ValidateWorkspaceRepositoryRules(configuration.Id, "Source < $Source.widgets$\nOutput > $Source.widgets$").ToList());
            Assert.Equal(new[] { true, false }, repository.Select(r => r.IsValid).ToArray());

            // Each artifact line may end in "|type". The xml rule with nunit passes, and the
            // refused pdf line's message names nunit.
            var artifacts = Call(x => x.ValidateArtifactRules(configuration.Id, "Output/*.zip\nReports/**/*.xml|nunit\nReports/tests.pdf|pdf").ToList());
            Assert.Equal(new[] { true, true, false }, artifacts.Select(r => r.IsValid).ToArray());
            Assert.Contains("nunit", artifacts[2].Message);
        }

        [Fact]
        public void TheBuildsOfARecordedChangesetAreFoundByItsId()
        {
            // The Guid in "N" format makes the folder name unique for each run.
            var folder = Path.Combine(Path.GetTempPath(), "changeset-builds-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                File.WriteAllText(Path.Combine(folder, "readme.txt"), "Widgets");
                var repository = AddRepository("folder", new PlugInDTO("Folder", new List<PlugInPropertyDTO> { new PlugInPropertyDTO("Path", folder) }));
                var configuration = AddConfiguration("Changed", repository);
                // Polling the folder repository records the readme as the single changeset the
                // configuration sees.
                Call<string, IRepositoryService>(x => x.PollRepository(repository.Id));
                var changeset = Call<PageableEnumeration<ChangesetDTO>, IRepositoryService>(x => x.GetChangesetsForConfiguration(configuration.Id, Paging.None)).Items.Single();
                Call(x => x.UpdateStagesForConfig(configuration.Id, new[] { new StageDefinitionDTO { Name = "Build", Order = 0, Enabled = true } }));

                var build = Call<BuildDTO, IBuildService>(x => x.Start(configuration.Id, BuildPriority.Normal, default(BuildChangesetAssociationOptions), false, false, false, null, null, null, "127.0.0.1"));
                // Same bounded wait as the build test: up to 600 polls, 100 ms apart.
                for (var i = 0; i < 600 && !build.State.IsFinished(); i++)
                {
                    Thread.Sleep(100);
                    build = Call<BuildDTO, IBuildService>(x => x.GetBuildById(build.Id));
                }

                // The build is found both across all configurations and within its own. An unknown
                // changeset Id is a missing-resource fault.
                Assert.Equal(build.Id, Assert.Single(Call(x => x.GetAllBuildsForChangeset(changeset.Id, Paging.Default))).Id);
                Assert.Equal(build.Id, Assert.Single(Call(x => x.GetConfigurationBuildsForChangeset(configuration.Id, changeset.Id, Paging.None, false))).Id);
                Assert.Throws<FaultException<ResourceMissingFault>>(() => Call(x => x.GetAllBuildsForChangeset(Guid.NewGuid(), Paging.Default)));
            }
            finally
            {
                // Deletes the folder and its contents even if a check above failed.
                Directory.Delete(folder, true);
            }
        }
    }
}
