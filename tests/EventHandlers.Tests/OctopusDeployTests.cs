/*
 * Raises the build-completed event for the Octopus Deploy handler set to create a release and
 * deploy it, with the test HTTP services holding the project, its deployment process and the
 * target environment. One test checks that the release gets the build's version and package
 * version, that build information names the last commit, and that the deployment waits for a
 * successful task. The other checks that a failed task ends the wait, fails the build and is
 * logged.
 */
using System.Linq;
using Continua.Modules.Builds.Enums;
using Continua.Modules.Builds.EventHandlers;
using Continua.Modules.Builds.EventHandlers.Arguments;
using Continua.Modules.Builds.EventHandlers.PlugIns;
using Continua.Modules.Builds.EventHandlers.PlugIns.OctopusDeploy;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Continua.EventHandlers.Tests
{
    public class OctopusDeployTests
    {
        /// <summary>
        /// The Widgets project, whose deployment process deploys the Widgets.Web package, with the environment to deploy to.
        /// </summary>
        private static OctopusDeployBuildEventHandlerPlugIn AddDeploy(TestServer server, JObject environment)
        {
            // Hold returns the item as the services stored it, so the ids it was given can link
            // the deployment process to the project.
            var project = server.Hold("octopus/projects", new JObject { ["Name"] = "Widgets" });
            server.Hold("octopus/deploymentprocesses", new JObject
            {
                ["Id"] = project["DeploymentProcessId"],
                ["ProjectId"] = project["Id"],
                ["Packages"] = new JArray(new JObject { ["StepName"] = "Deploy web", ["NuGetPackageId"] = "Widgets.Web", ["PackageId"] = "Widgets.Web", ["NuGetFeedId"] = "feeds-builtin", ["IsResolvable"] = true })
            });
            // The environment goes in as given; the failing test adds TaskState Failed to it and
            // expects the deployment task to end Failed, while the other test expects Success.
            server.Hold("octopus/environments", environment);

            var deploy = server.AddHandler<OctopusDeployBuildEventHandlerPlugIn>("Octopus Deploy");
            deploy.OctopusDeployUrl = server.HttpUrl + "/api";
            deploy.SetProtectedPropertyValue("ApiKey", "API-KEY1");
            deploy.ProjectName = "Widgets";
            // Both actions run on the same completed event: the release is created with version
            // $Build.Version$ and package version, then that same release is deployed to the
            // environment named here.
            deploy.Actions = new[] { Actions.Create, Actions.Deploy };
            deploy.CreateReleaseBuildEvent = BuildEventType.OnBuildCompleted;
            deploy.CreateReleaseVersionNumber = "$Build.Version$";
            deploy.DefaultPackageVersion = "$Build.Version$";
            deploy.PackageVersions = new string[0];
            deploy.IncludeBuildInformation = true;
            deploy.PackageIds = "Widgets.Web";
            // Waiting on both steps makes the run's result follow the deployment task, and
            // FailBuildOnDeployReleaseError turns a failed task into a failed build.
            deploy.WaitForCreateReleaseResult = true;
            deploy.DeployReleaseBuildEvent = BuildEventType.OnBuildCompleted;
            deploy.DeployTo = new[] { (string)environment["Name"] };
            deploy.ReleaseToDeploy = ReleaseToDeployOptions.ReleaseCreatedByThisEventHandler;
            deploy.WaitForDeployReleaseResult = true;
            deploy.WaitTimeoutForDeployRelease = 1;
            deploy.FailBuildOnDeployReleaseError = true;
            deploy.LogDeployReleaseBuildMessages = true;
            return deploy;
        }

        [Fact]
        public void ReleaseIsCreatedWithBuildInformationAndDeployedWaitingForTheTask()
        {
            using (var server = new TestServer())
            {
                AddDeploy(server, new JObject { ["Name"] = "Production" });
                var build = server.NewBuild();

                var run = server.Host.RaiseEvent(build, BuildEventType.OnBuildCompleted, new BuildCompletedEventArgs(build.Id, Result.Success)).Single();

                Assert.Equal(Result.Success, run.Result);
                var release = server.Held("octopus/releases").Single();
                Assert.Equal("1.0.1", (string)release["Version"]);
                Assert.Equal("1.0.1", (string)release["SelectedPackages"].Single()["Version"]);
                var information = server.Held("octopus/buildinformation").Single();
                Assert.Equal("Widgets.Web", (string)information["PackageId"]);
                Assert.Equal(TestServer.LastCommit, (string)information["VcsCommitNumber"]);
                var deployment = server.Held("octopus/deployments").Single();
                // The deployment points at the release this handler created, as ReleaseToDeploy
                // asks.
                Assert.Equal((string)release["Id"], (string)deployment["ReleaseId"]);
                Assert.Equal("Success", (string)server.Held("octopus/tasks").Single()["State"]);
                Assert.Contains("Deployment completed", server.Log(build));
                Assert.Equal(Result.Success, build.Result);
            }
        }

        [Fact]
        public void FailedDeploymentEndsTheWaitAndFailsTheBuild()
        {
            using (var server = new TestServer())
            {
                AddDeploy(server, new JObject { ["Name"] = "Staging", ["TaskState"] = "Failed" });
                var build = server.NewBuild();

                var run = server.Host.RaiseEvent(build, BuildEventType.OnBuildCompleted, new BuildCompletedEventArgs(build.Id, Result.Success)).Single();

                // A failed task gives the run Error and FailsBuild, and the log quotes the task
                // state.
                Assert.Equal(Result.Error, run.Result);
                Assert.True(run.FailsBuild);
                Assert.Equal(Result.Failure, build.Result);
                Assert.Equal("Failed", (string)server.Held("octopus/tasks").Single()["State"]);
                Assert.Contains("The deployment failed: Failed", server.Log(build));
            }
        }
    }
}
