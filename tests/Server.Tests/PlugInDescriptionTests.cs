using System;
using System.Collections.Generic;
using System.Linq;
using Continua.API.PlugIns;
using Continua.Common.Services.Contracts;
using Continua.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Plugins.DTO;
using Continua.Shared.WCF.Client;
using Newtonsoft.Json.Linq;
using Xunit;
using static Server.Tests.Services;

namespace Server.Tests
{
    /// <summary>
    /// A build event handler's form as the web front end draws it from the console server's description.
    /// </summary>
    public class PlugInDescriptionTests : IClassFixture<ConsoleServer>
    {
        [Fact]
        public void AHandlersStageAndBuildEventChoicesComeFromTheConfigurationAndThePlugIn()
        {
            var project = Call<ProjectDTO, IProjectService>(x => x.AddProject(new ProjectDTO("Described", null)));
            var configuration = Call<ConfigurationDTO, IConfigurationService>(x =>
            {
                var configurationName = x.AddConfigurationDetails(new ConfigurationDetailsDTO { Name = "Main", Enabled = true, Project = new SecurableEntityDTO(project.Id, project.Name, project.Slug) });
                var id = x.GetConfigurationByName(project.Id, configurationName).Id;
                // Two stages in order, which the options below must follow.
                x.UpdateStagesForConfig(id, new[] { new StageDefinitionDTO { Name = "Build", Order = 0, Enabled = true }, new StageDefinitionDTO { Name = "Deploy", Order = 1, Enabled = true } });
                return x.GetConfigurationById(id, includeStages: true);
            });

            var description = Call<PlugInDescription, IBuildEventHandlerService>(x => x.GetPlugInByName(configuration.Id, "Load Build Variable"));

            var stage = description.Properties.Single(p => p.PropertyName == "StageDefinitionId");
            // The all-stages option, Guid.Empty, comes first, then the stages by their order.
            Assert.Equal(new[] { Guid.Empty.ToString(), configuration.Stages[0].Id.ToString(), configuration.Stages[1].Id.ToString() }, stage.ValueOptions.Select(o => o.Id));
            Assert.Equal(new[] { "(all stages)", "Build", "Deploy" }, stage.ValueOptions.Select(o => o.DisplayName));
            // the check may not run when the build completes, and a stage's completion shows the stage and status
            var since = description.Properties.Single(p => p.PropertyName == "ModifiedSinceBuildEvent");
            Assert.DoesNotContain(since.ValueOptions, o => o.Id == "11");
            Assert.Equal("StageEvent,HasStatus", since.ValueOptions.Single(o => o.Id == "6").Tag);
            // the load event leaves out "On Build Completed" by its display name
            Assert.DoesNotContain(description.Properties.Single(p => p.PropertyName == "BuildEvent").ValueOptions, o => o.Id == "11");
        }
    }

    /// <summary>
    /// A user's notification preferences form as the web front end draws it from the console server's description.
    /// </summary>
    public class PreferencePlugInDescriptionTests : IClassFixture<ServerWithNotificationPlugIns>
    {
        /// <summary>
        /// The fixture serves /_store endpoints that seed the chat service the plug-in talks to.
        /// </summary>
        private readonly ServerWithNotificationPlugIns _server;

        public PreferencePlugInDescriptionTests(ServerWithNotificationPlugIns server)
        {
            _server = server;
        }

        [Fact]
        public void TheMattermostChannelsOfferTheMattermostPublishersById()
        {
            // Seeds a team, a channel and a user whose token the publisher's settings refer to by
            // name.
            var team = _server.Http("/_store/mattermost/teams", new JObject { ["name"] = "dev" });
            _server.Http("/_store/mattermost/channels", new JObject { ["team_id"] = team["id"], ["name"] = "builds" });
            _server.Http("/_store/mattermost/users", new JObject { ["username"] = "ci-bot", ["token"] = "tok-1" });
            using (var notifications = ServiceClientFactory<INotificationService>.CreateClient())
            {
                var publisher = notifications.Proxy.SavePublisher(new PublisherDTO
                {
                    Name = "Team chat",
                    Enabled = true,
                    PlugIn = new PlugInDTO("Mattermost", new List<PlugInPropertyDTO>
                    {
                        new PlugInPropertyDTO("ServerUrl", _server.HttpUrl + "/"),
                        new PlugInPropertyDTO("PersonalAccessToken", "tok-1"),
                        new PlugInPropertyDTO("TeamName", "dev"),
                        new PlugInPropertyDTO("DefaultChannel", "builds")
                    })
                });

                // The Channels options list the publishers of the same plug-in: the publisher's Id
                // as the option Id, its name as the display name.
                var channels = notifications.Proxy.GetNotificationPreferencePlugIns().Single(p => p.Name == "Mattermost").Properties.Single(p => p.PropertyName == "Channels");
                var option = Assert.Single(channels.ValueOptions);
                Assert.Equal(publisher.Id.ToString(), option.Id);
                Assert.Equal("Team chat", option.DisplayName);
            }
        }

        [Fact]
        public void TheEmailPreferencesHoldTheUsersAddressUntilTheySaveTheirOwn()
        {
            Call((IMembershipService m) => m.CreateUser(new UserDTO { UserName = "ada", FirstName = "Ada", Email = "ada@ci.test", Password = "x", Enabled = true }));
            // Before the user saves preferences, the email address comes from the account.
            var email = Call((IMembershipService m) => m.GetUserNotificationPreferences("ada")).Single(p => p.Name == "Email");
            Assert.Equal("ada@ci.test", email.Properties.Single(p => p.Name == "EmailAddress").Value);
        }
    }
}
