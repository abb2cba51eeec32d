using Continua.Modules.Builds.Enums;
using Continua.Modules.Builds.EventHandlers;
using Continua.Modules.Builds.EventHandlers.Arguments;
using Continua.Modules.Builds.EventHandlers.PlugIns;
using Continua.ServerCore.EventHandlers;
using Continua.Variables.Common;
using Xunit;

namespace Continua.EventHandlers.Tests
{
    public class VariableTests
    {
        /// <summary>
        /// The server value is changed only after NewBuild, so the first run shows that the load
        /// takes the server value as it stands when the stage event fires.
        /// </summary>
        [Fact]
        public void LoadVariableTakesTheCurrentServerValueUnlessTheBuildChangedItSinceTheCheck()
        {
            using (var server = new TestServer())
            {
                var counter = new ServerVariable("Counter", "5");
                server.Configuration.Variables.Add(counter);
                var load = server.AddHandler<LoadVariableBuildEventHandlerPlugIn>("Load Build Variable");
                load.VariableName = "Counter";
                load.BuildEvent = BuildEventType.OnBeforeStageStart;
                load.StageDefinitionId = server.Configuration.Stages[1].EditId;
                var build = server.NewBuild();
                counter.Value = "7";

                server.Host.RunBuild(build);

                Assert.Equal("7", build.Variables["Counter"].Value);

                // The same handler is reused with the modification check on. Events are raised by
                // hand so that the server and build values can be changed between them.
                load.IgnoreIfModified = true;
                load.LogWarning = true;
                load.ModifiedSinceBuildEvent = BuildEventType.OnAfterBuildStarted;
                var changed = server.NewBuild();
                counter.Value = "9";
                server.Host.RaiseEvent(changed, BuildEventType.OnAfterBuildStarted, new BuildStartedEventArgs(changed.Id));
                // This change comes after the OnAfterBuildStarted mark. The load is skipped even
                // though the server now holds 9, and the build keeps 8.
                changed.Variables["Counter"].Value = "8";
                server.Host.RaiseEvent(changed, BuildEventType.OnBeforeStageStart, new BeforeStageStartEventArgs(changed.Id, load.StageDefinitionId, "Test", false, true));

                Assert.Equal("8", changed.Variables["Counter"].Value);
                Assert.Contains("has been modified during the build and was not loaded", server.Log(changed));
                // A skipped load only logs a warning, so the build still succeeds.
                Assert.Equal(Result.Success, changed.Result);
            }
        }

        [Fact]
        public void PersistVariableWritesTheUpdatedBuildValueUnlessTheServerValueChangedSinceTheCheck()
        {
            using (var server = new TestServer())
            {
                var counter = new ServerVariable("Counter", "5");
                server.Configuration.Project.Variables.Add(counter);
                var persist = server.AddHandler<PersistVariableBuildEventHandlerPlugIn>("Persist Build Variable");
                persist.VariableName = "Counter";
                persist.BuildEvent = BuildEventType.OnBuildCompleted;
                persist.UpdateBuildVariable = true;
                // This is an increment by the expanded value of the variable itself: 5 + 5 = 10.
                // UpdateBuildVariable makes both the build and the server variable hold 10.
                persist.Operation = SetVariableOperation.Increment;
                persist.Value = "%Counter%";
                persist.ExpandVariableReferences = true;
                var build = server.NewBuild();

                server.Host.RunBuild(build);

                Assert.Equal("10", build.Variables["Counter"].Value);
                Assert.Equal("10", counter.Value);

                persist.IgnoreIfModified = true;
                persist.LogWarning = true;
                persist.ModifiedSinceBuildEvent = BuildEventType.OnAfterBuildStarted;
                var racing = server.NewBuild();
                server.Host.RaiseEvent(racing, BuildEventType.OnAfterBuildStarted, new BuildStartedEventArgs(racing.Id));
                // Another writer changes the server value after the check mark. The persist is
                // skipped, and 11 stays instead of 10 + 10.
                counter.Value = "11";
                server.Host.RaiseEvent(racing, BuildEventType.OnBuildCompleted, new BuildCompletedEventArgs(racing.Id, Result.Success));

                Assert.Equal("11", counter.Value);
                Assert.Contains("has been modified by another build or user since it was checked and was not persisted", server.Log(racing));
                Assert.Equal(Result.Success, racing.Result);
            }
        }
    }
}
