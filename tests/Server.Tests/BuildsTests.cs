/*
 * Drives the class's one console server through its service contracts, mostly one client per call
 * through Services.Call. Two helpers create a project and a named configuration in it. The tests
 * then add repositories, stages, variables and an HTTP event handler, queue a build and poll it
 * until it finishes, check that bad input is refused with typed faults, export and re-import a
 * project, and clone a project and a configuration. The server is shared by every test in the
 * class, so each test works in a project of its own name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading;
using Continua.Common.Services.DataTransferObjects;
using Continua.Common.Services.Faults;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Enums;
using Continua.Plugins.DTO;
using Continua.Shared.WCF.Client;
using Continua.Variables.Common.DataTransferObjects;
using Newtonsoft.Json.Linq;
using Xunit;
using static Server.Tests.Services;

namespace Server.Tests
{
    /// <summary>
    /// Sets up a configuration and runs a build of it through the console server's builds contracts, as the web
    /// front end and the importers do.
    /// </summary>
    public class BuildsTests : IClassFixture<ConsoleServer>
    {
        /// <summary>
        /// Creates a project under the given name through its own client; the returned DTO carries
        /// the Id, Name and Slug the other helpers need.
        /// </summary>
        private static ProjectDTO AddProject(string name)
        {
            return Call<ProjectDTO, IProjectService>(x => x.AddProject(new ProjectDTO(name, "Tested")));
        }

        private static ConfigurationDTO AddConfiguration(ProjectDTO project, string name)
        {
            // Both calls run on one client. The value returned by AddConfigurationDetails is
            // passed to GetConfigurationByName as the name, so the test gets the stored
            // configuration with its Id.
            return Call<ConfigurationDTO, IConfigurationService>(x =>
            {
                var added = x.AddConfigurationDetails(new ConfigurationDetailsDTO { Name = name, Enabled = true, Project = new SecurableEntityDTO(project.Id, project.Name, project.Slug) });
                return x.GetConfigurationByName(project.Id, added);
            });
        }

        [Fact]
        public void AQueuedBuildFinishesAfterItsEventHandlerCalledTheHttpServices()
        {
            // Binding to port 0 lets the operating system pick an unused loopback port. The port
            // is read and the listener stopped, so the child HTTP process can bind that port
            // itself.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            using (var http = Process.Start(new ProcessStartInfo("mono", "HttpServices.exe --port=" + port) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true }))
            {
                // Blocks until the HTTP process writes its first line of output, and only then
                // lets the test send work its way.
                http.StandardOutput.ReadLine();
                try
                {
                    var project = AddProject("Widgets");
                    var configuration = AddConfiguration(project, "Main");
                    // Adds a project variable, Channel = beta. The request body below refers to it
                    // as %Channel%, and the check on the received body expects "beta".
                    Call<VariableDTO, IVariablesService>(x => x.AddVariable(new VariableDTO { Name = "Channel", Value = "beta" }, project.Id));
                    var repository = Call<RepositoryDTO, IRepositoryService>(x => x.AddRepository(new RepositoryDTO
                    {
                        Name = "widgets",
                        Enabled = true,
                        PlugIn = new PlugInDTO("Git", new List<PlugInPropertyDTO> { new PlugInPropertyDTO("RepositoryURL", "https://127.0.0.1/acme/widgets.git") })
                    }));
                    // Checks that the configuration offers the "HTTP Request" event handler
                    // plug-in before a handler of that name is saved.
                    Assert.Contains(Call<IEnumerable<Continua.API.PlugIns.PlugInDescription>, IBuildEventHandlerService>(x => x.GetPlugIns(configuration.Id)), p => p.Name == "HTTP Request");
                    Call<ConfigurationDTO, IConfigurationService>(x =>
                    {
                        x.UpdateStagesForConfig(configuration.Id, new[] { new StageDefinitionDTO { Name = "Build", Order = 0, Enabled = true } });
                        // The handler posts JSON to the local HTTP process. $Configuration.Slug$
                        // in the resource and $Build.Version$ and %Channel% in the body are
                        // expected to be filled in, as the checks on the received request show.
                        // The six remaining properties are added with empty values by the Concat.
                        x.SaveBuildEventHandler(project.Id, "Main", new BuildEventHandlerDTO
                        {
                            Enabled = true,
                            PlugIn = new PlugInDTO("HTTP Request", new List<PlugInPropertyDTO>
                            {
                                new PlugInPropertyDTO("ServerUrl", "http://127.0.0.1:" + port),
                                new PlugInPropertyDTO("Resource", "/echo/hooks/$Configuration.Slug$"),
                                new PlugInPropertyDTO("Method", "POST"),
                                new PlugInPropertyDTO("DataFormat", "Json"),
                                new PlugInPropertyDTO("RequestBody", "{ \"version\": \"$Build.Version$\", \"channel\": \"%Channel%\" }"),
                                new PlugInPropertyDTO("BuildStatus", "Any")
                            }.Concat(new[] { "RequestHeaders", "RequestQueryStringParameters", "RequestCookies", "RequestPostParameters", "RequestFiles", "XmlNamespaces" }.Select(p => new PlugInPropertyDTO(p, ""))).ToList())
                        });
                        // This last call's ConfigurationDTO is the lambda's result, which Call's
                        // type argument requires.
                        return x.AssignRepositoriesToConfig(configuration.Id, new List<EntityDTO> { new EntityDTO(repository.Id, repository.Name) });
                    });

                    // "From the tests" is the start comment checked on the finished build.
                    var queued = Call<BuildDTO, IBuildService>(x => x.Start(configuration.Id, BuildPriority.Normal, default(BuildChangesetAssociationOptions), false, false, false, "From the tests", null, null, "127.0.0.1"));
                    var build = queued;
                    // Polls every 100 ms for at most 600 rounds, about a minute, and stops as soon
                    // as the state is finished. If time runs out, the state check below fails.
                    for (var i = 0; i < 600 && !build.State.IsFinished(); i++)
                    {
                        Thread.Sleep(100);
                        build = Call<BuildDTO, IBuildService>(x => x.GetBuildById(queued.Id));
                    }

                    // One read of the log messages feeds both the failure message and the log
                    // checks.
                    var log = Call<IList<Continua.Stepping.Common.Message>, IBuildLogService>(x => x.GetMessages(build.Id, Guid.Empty, null, 0, 100));
                    // The joined log text is the assertion message, so a failed build shows its
                    // own log.
                    Assert.True(build.State == BuildState.Successful, string.Join("\n", log.Select(m => m.Text)));
                    Assert.Equal("From the tests", build.StartComment);
                    Assert.Equal("Build", Assert.Single(build.Stages).Name);
                    // The whole state history must match in order, so a skipped or extra state
                    // fails the test.
                    Assert.Equal(new[] { BuildState.Queued, BuildState.Initialising, BuildState.Building, BuildState.Successful }, build.StatusHistory.Select(s => s.State).ToArray());
                    Assert.Contains(log, m => m.Text == "Stage 'Build' started.");
                    // The log's last message has the form "Build <version>: Successful.", built
                    // from the version the server gave the build.
                    Assert.Equal("Build " + build.Version + ": Successful.", log.Last().Text);

                    using (var client = new WebClient())
                    {
                        // The HTTP process reports the requests it got as a JSON array. Single
                        // requires exactly one, so the handler fired once for the build.
                        var received = JArray.Parse(client.DownloadString("http://127.0.0.1:" + port + "/_received")).Single();
                        // The configuration "Main" has the slug "main", which is what
                        // $Configuration.Slug$ became in the path.
                        Assert.Equal("/echo/hooks/main", (string)received["Path"]);
                        Assert.Equal(build.Version, (string)JObject.Parse((string)received["Body"])["version"]);
                        Assert.Equal("beta", (string)JObject.Parse((string)received["Body"])["channel"]);
                    }
                }
                finally
                {
                    // Sends an empty line on the process's standard input, then waits five seconds
                    // before killing it. Being in finally, this runs even when a check fails.
                    http.StandardInput.WriteLine();
                    if (!http.WaitForExit(5000))
                        http.Kill();
                }
            }
        }

        [Fact]
        public void AConfigurationWithAMissingRepositoryOrAnInvalidNameIsRefused()
        {
            var project = AddProject("Gadgets");
            var configuration = AddConfiguration(project, "Nightly");
            // A fresh Guid that no repository has, so the assignment has to fail as missing.
            var repositoryId = Guid.NewGuid();

            var missing = Assert.Throws<FaultException<ResourceMissingFault>>(() => Call<ConfigurationDTO, IConfigurationService>(x => x.AssignRepositoriesToConfig(configuration.Id, new List<EntityDTO> { new EntityDTO(repositoryId, "gone") })));
            Assert.Contains(repositoryId.ToString(), missing.Message);
            // A name holding '/' and '?' is refused, and the fault message repeats the name.
            var invalid = Assert.Throws<FaultException<ValidationFault>>(() => AddConfiguration(project, "Nightly/Release?"));
            Assert.Contains("Nightly/Release?", invalid.Message);
            // "nightly" differs from the existing "Nightly" only in case and is still refused, so
            // configuration names clash without regard to case within a project.
            Assert.Throws<FaultException<ValidationFault>>(() => AddConfiguration(project, "nightly"));
        }

        [Fact]
        public void AnExportedProjectIsImportedBackAsANewProject()
        {
            var project = AddProject("Exported");
            var configuration = AddConfiguration(project, "Main");
            var repository = Call<RepositoryDTO, IRepositoryService>(x => x.AddRepository(new RepositoryDTO { Name = "exported", Enabled = true, PlugIn = new PlugInDTO("Mercurial", new List<PlugInPropertyDTO>()) }));
            Call<ConfigurationDTO, IConfigurationService>(x =>
            {
                x.UpdateStagesForConfig(configuration.Id, new[] { new StageDefinitionDTO { Name = "Build", Order = 0, Enabled = true, Actions = "[]" } });
                x.AddConfigurationVariable(new Continua.Variables.Common.DataTransferObjects.ConfigurationVariableDTO { Name = "Target", Value = "Release" }, configuration.Id, "Main");
                return x.AssignRepositoriesToConfig(configuration.Id, new List<EntityDTO> { new EntityDTO(repository.Id, repository.Name) });
            });
            // Separate operation ids for the export and the import. Every later call passes the
            // one it belongs to.
            var exporter = Guid.NewGuid();
            var importer = Guid.NewGuid();

            // Holds one client for the whole export and import sequence, where Call would open a
            // new one for each call.
            using (var client = ServiceClientFactory<IImportExportService>.CreateClient())
            {
                var x = client.Proxy;
                x.StartExport(new ExportSelectionDTO { ProjectId = project.Id, IncludeProjectDetails = true, ConfigurationIds = { configuration.Id }, RepositoryIds = { repository.Id } }, exporter);
                var details = x.ParseImportedFile(x.GetExportContent(exporter), importer);
                // The parsed file names a project that already exists, and the default choice is
                // to overwrite it. The test switches to creating a new project instead.
                Assert.Equal(ProjectImportOption.Overwrite, details.ProjectImportSelection);
                details.ProjectImportSelection = ProjectImportOption.CreateNew;
                var selections = new ImportSelectionDTO { ProjectDetails = details };
                // CreateNew without a NewProjectName fails validation. Setting the name on the
                // next line makes the same details pass.
                Assert.False(x.ValidateProjectImportSelections(importer, details).valid);
                details.NewProjectName = "Imported";
                Assert.True(x.ValidateProjectImportSelections(importer, details).valid);
                // ProjectDetails must already be set on selections, because these calls read the
                // project choice from it to list what the file holds.
                selections.Configurations = x.GetImportedConfigurationDetails(selections, importer);
                selections.Repositories = x.GetImportedRepositoryDetails(selections, importer);
                // The exported repository still exists on the server. Deselecting it keeps the
                // import from adding another, and the imported configuration then points at the
                // original repository Id.
                Assert.True(Assert.Single(selections.Repositories).Exists);
                selections.Repositories[0].Selected = false;
                Assert.True(x.ValidateRepositoryImportSelections(importer, selections.Repositories, selections.Configurations).valid);
                x.StartImport(selections, importer);
            }

            // The new project "Imported" is resolved by its lowercase slug "imported". Its "Main"
            // configuration is read with stages so they can be checked.
            var copy = Call<ConfigurationDTO, IConfigurationService>(x => x.GetConfigurationByName(Call<ProjectDTO, IProjectService>(p => p.ResolveProject("imported")).Id, "Main", includeStages: true));
            Assert.Equal("Build", Assert.Single(copy.Stages).Name);
            Assert.Equal(repository.Id, Assert.Single(copy.Repositories).Id);
            Assert.Equal("Release", Assert.Single(copy.Variables).Value);
        }

        [Fact]
        public void AClonedProjectOrConfigurationCopiesTheStagesAndVariables()
        {
            var project = AddProject("Originals");
            var configuration = AddConfiguration(project, "Main");
            // Call's type argument is string because UpdateStagesForConfig, the lambda's last
            // call, returns one.
            Call<string, IConfigurationService>(x =>
            {
                x.AddConfigurationVariable(new Continua.Variables.Common.DataTransferObjects.ConfigurationVariableDTO { Name = "Target", Value = "Release" }, configuration.Id, "Main");
                return x.UpdateStagesForConfig(configuration.Id, new[] { new StageDefinitionDTO { Name = "Build", Order = 0, Enabled = true, Actions = "[]" } });
            });

            // The clone "Copies" gets the slug "copies". Its "Main" configuration must carry the
            // original's one stage and one variable.
            var clone = Call<ProjectDTO, IProjectService>(x => x.CloneProject(project.Id, "Copies", null, false));
            var copy = Call<ConfigurationDTO, IConfigurationService>(x => x.GetConfigurationByName(clone.Id, "Main", includeStages: true));
            Assert.Equal("copies", copy.Project.Slug);
            Assert.Equal("Build", Assert.Single(copy.Stages).Name);
            Assert.Equal("Release", Assert.Single(copy.Variables).Value);

            // Cloning into the cloned project as "main" is refused, because that project already
            // holds "Main" and names differ only in case.
            Assert.Throws<FaultException<ValidationFault>>(() => Call<ConfigurationDTO, IConfigurationService>(x => x.CloneConfiguration(project.Slug, "Main", "main", clone.Id, null, false)));
            // A clone into the same project under a new name succeeds, which leaves two
            // configurations there.
            var nightly = Call<ConfigurationDTO, IConfigurationService>(x => x.CloneConfiguration(project.Slug, "Main", "Nightly", project.Id, null, false));
            Assert.Equal("Build", Assert.Single(nightly.Stages).Name);
            Assert.Equal(2, Call<IList<ConfigurationDTO>, IConfigurationService>(x => x.GetConfigurationsForProject(project.Id, true)).Count);
        }
    }
}
