/*
 * Tests the Mattermost publisher against the shared service process. Each test seeds a team, a
 * channel linked to that team by the id the store assigned, a bot user holding the access token,
 * and a plain user. The cases are a validated channel post with an attachment, the markdown text
 * sent to a user's direct channel when attachments are off, and errors from the service. The
 * errors are a rejected token and a missing channel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Continua.API.Exceptions;
using Continua.API.Notifications;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Notifications.Tests
{
    [Collection("Notifications")]
    public class MattermostTests
    {
        private readonly NotificationHost _host;
        private readonly Guid _publisherId = Guid.NewGuid();

        public MattermostTests(NotificationHost host)
        {
            _host = host;
            host.Services.Reset();
            // Add returns the item as stored, with its generated id. That id becomes the channel's
            // team_id.
            var team = host.Services.Add("mattermost/teams", new JObject { ["name"] = "dev" });
            host.Services.Add("mattermost/channels", new JObject { ["team_id"] = team["id"], ["name"] = "builds" });
            // The publisher's PersonalAccessToken must match this stored token. The error test
            // passes a different one so that the session is refused.
            host.Services.Add("mattermost/users", new JObject { ["username"] = "ci-bot", ["token"] = "tok-1" });
            host.Services.Add("mattermost/users", new JObject { ["username"] = "bob" });
        }

        private NotificationPlugIn Publisher(string token = "tok-1", string includeAttachments = "True")
        {
            return _host.Manager.CreatePublisher("Mattermost", new Dictionary<string, string>
            {
                ["ServerUrl"] = _host.Services.BaseUrl + "/",
                ["PersonalAccessToken"] = token,
                ["TeamName"] = "dev",
                ["DefaultChannel"] = "builds",
                ["IncludeAttachments"] = includeAttachments
            });
        }

        private List<JObject> Posts => _host.Services.Items("mattermost/posts");

        [Fact]
        public void ValidatesThenPostsTheRenderedBuildMessageToTheChannel()
        {
            var publisher = Publisher();

            Assert.True(_host.Manager.Validate(publisher, _publisherId, "Builds", NotificationHost.Admin));
            var result = _host.Publish(publisher, _publisherId, NotificationEventType.BuildFailed);

            Assert.True(result.Success, result.ErrorMessage);
            // Validation posted first. Its post names the validating user, whose full name comes
            // from the fixture's Admin.
            Assert.Equal(2, Posts.Count);
            Assert.Contains("Ada Admin", Posts[0].ToString());
            var attachment = (JObject)Posts[1]["props"]["attachments"][0];
            // The failed build is shown in this red.
            Assert.Equal("#bc2626", (string)attachment["color"]);
            Assert.Contains("1.4.2", attachment.ToString());
            Assert.Contains("Build Failed", attachment.ToString());
        }

        [Fact]
        public void WithoutAttachmentsTheMarkdownTemplateIsSentToTheUsersDirectChannel()
        {
            var publisher = Publisher(includeAttachments: "False");
            var preferences = _host.Manager.CreateUserPreferences("Mattermost", new Dictionary<string, string> { ["Enabled"] = "True", ["Channels"] = "@bob" });

            var result = _host.Publish(publisher, _publisherId, NotificationEventType.BuildSuccess, new Continua.Server.Notifications.User { UserName = "bob" }, userPreferences: preferences);

            Assert.True(result.Success, result.ErrorMessage);
            var post = Posts.Single();
            // With attachments off, the whole message is the markdown template, with links to the
            // build, the project and the configuration.
            Assert.Equal("Build [1.4.2](http://ci.test/builds/42) of configuration [Web](http://ci.test/projects/7):[Nightly](http://ci.test/configurations/9) which was started by **alice** has a status of **Build Success**", (string)post["message"]);
            var channel = _host.Services.Items("mattermost/channels").Single(c => (string)c["id"] == (string)post["channel_id"]);
            // The seeded channel has no type, so the matching channel with type "D" is one the
            // publish added for this user's direct messages.
            Assert.Equal("D", (string)channel["type"]);
        }

        [Fact]
        public void TheServiceErrorsAreReported()
        {
            var invalid = Assert.Throws<ValidationException>(() => _host.Manager.Validate(Publisher(token: "wrong"), _publisherId, "Builds", NotificationHost.Admin));
            Assert.Contains("Invalid or expired session", invalid.Message);

            // The channelOrRoom argument overrides the default channel with a name the service
            // does not hold.
            var missingChannel = _host.Publish(Publisher(), _publisherId, NotificationEventType.BuildFailed, channelOrRoom: "no-such-channel");
            Assert.False(missingChannel.Success);
            Assert.Contains("The message from the Mattermost service was: Channel does not exist.", missingChannel.ErrorMessage);

            // Neither failing call left a post.
            Assert.Empty(Posts);
        }
    }
}
