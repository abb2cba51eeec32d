/*
 * Tests the Stride publisher. The seeded data is the client credentials the publisher must
 * present, a user with a primary email, and a conversation whose roster holds that user. The cases
 * are a validated panel post to the conversation, with escaping of quotes and backslashes checked,
 * a direct message to a user found by email in the format from their preferences, and errors. The
 * errors are a missing cloud id, a wrong client secret, and an unknown conversation.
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
    public class StrideTests
    {
        private readonly NotificationHost _host;
        private readonly Guid _publisherId = Guid.NewGuid();
        /// <summary>
        /// Each test instance gets a new conversation id, and the posted panel must carry it back.
        /// </summary>
        private readonly string _conversationId = Guid.NewGuid().ToString();

        public StrideTests(NotificationHost host)
        {
            _host = host;
            host.Services.Reset();
            // The publisher must present exactly this client id and secret. A different secret is
            // answered as unauthorized.
            host.Services.Add("stride/clients", new JObject { ["client_id"] = "app-1", ["client_secret"] = "s3cret" });
            host.Services.Add("stride/users", new JObject
            {
                ["id"] = "u-bob", ["userName"] = "bob", ["nickName"] = "Bob",
                ["emails"] = new JArray(new JObject { ["value"] = "bob@ci.test", ["primary"] = true })
            });
            // The roster lists the user's id in this conversation.
            host.Services.Add("stride/conversations", new JObject { ["id"] = _conversationId, ["name"] = "builds", ["roster"] = new JArray("u-bob") });
        }

        private NotificationPlugIn Publisher(string secret = "s3cret", string cloudId = "cloud-1")
        {
            return _host.Manager.CreatePublisher("Stride", new Dictionary<string, string>
            {
                ["CloudId"] = cloudId,
                ["ClientId"] = "app-1",
                ["ClientSecret"] = secret,
                ["DefaultConversation"] = "builds"
            });
        }

        private List<JObject> Messages => _host.Services.Items("stride/messages");

        [Fact]
        public void ValidatesThenPostsTheRenderedPanelToTheConversation()
        {
            var publisher = Publisher();

            Assert.True(_host.Manager.Validate(publisher, _publisherId, "Builds", NotificationHost.Admin));
            var result = _host.Publish(publisher, _publisherId, NotificationEventType.BuildFailed);

            Assert.True(result.Success, result.ErrorMessage);
            Assert.Equal(2, Messages.Count);
            var panel = Messages[1];
            Assert.Equal(_conversationId, (string)panel["conversationId"]);
            // A failed build is rendered as a panel of type "error".
            Assert.Equal("error", (string)panel["body"]["content"][0]["attrs"]["panelType"]);
            Assert.Contains("http://ci.test/builds/42", panel["body"].ToString());
            Assert.Contains("has a status of Build Failed", panel["body"].ToString());

            // A double quote or a backslash in a value stays inside its JSON string.
            var model = NotificationHost.Build(NotificationEventType.BuildFailed);
            // The value holds a double quote and a backslash. The assertion reads the last text
            // node of the panel's first block back unchanged, which shows the value was escaped
            // when the body JSON was built.
            model.StartedBy = "alice \"ace\" \\";
            // No user or conversation is given, so the message goes to the default conversation.
            Assert.True(_host.Manager.Send(publisher, _publisherId, new[] { _host.Manager.CreateMessage(publisher, _publisherId, "Builds", model) })[0].Success);
            Assert.Equal(" started by alice \"ace\" \\ has a status of Build Failed", (string)Messages[2]["body"]["content"][0]["content"][0]["content"].Last["text"]);
        }

        [Fact]
        public void AUserIsFoundByEmailAndSentTheFormatOfTheirPreferences()
        {
            // The user is named here by email, which resolves to the stored user with that primary
            // email, whose id is u-bob.
            var preferences = _host.Manager.CreateUserPreferences("Stride", new Dictionary<string, string>
            {
                ["Enabled"] = "True",
                ["UserNames"] = "bob@ci.test",
                ["MessageFormat"] = "Markdown"
            });

            var result = _host.Publish(Publisher(), _publisherId, NotificationEventType.BuildSuccess, new Continua.Server.Notifications.User { UserName = "bob" }, userPreferences: preferences);

            Assert.True(result.Success, result.ErrorMessage);
            var message = Messages.Single();
            Assert.Equal("u-bob", (string)message["userId"]);
            // StartsWith is used because the content type may carry parameters after the media
            // type.
            Assert.StartsWith("text/markdown", (string)message["contentType"]);
            Assert.Contains("has a status of Build Success", message["body"].ToString());
        }

        [Fact]
        public void AMissingSettingAWrongSecretAndAnUnknownConversationAreReported()
        {
            var noCloud = Assert.Throws<ValidationException>(() => _host.Manager.Validate(Publisher(cloudId: ""), _publisherId, "Builds", NotificationHost.Admin));
            // The message is checked exactly, so the check for this setting gives its own text
            // before any call to the service.
            Assert.Equal("No Cloud Id was provided", noCloud.Message);

            var wrongSecret = Assert.Throws<ValidationException>(() => _host.Manager.Validate(Publisher(secret: "wrong"), _publisherId, "Builds", NotificationHost.Admin));
            Assert.Contains("The message from the Stride service was: Unauthorized.", wrongSecret.Message);

            // No stored conversation has this name, so the publish fails with the name quoted in
            // the error.
            var unknown = _host.Publish(Publisher(), _publisherId, NotificationEventType.BuildFailed, channelOrRoom: "nowhere");
            Assert.False(unknown.Success);
            Assert.Contains("No conversation was found matching 'nowhere'", unknown.ErrorMessage);

            Assert.Empty(Messages);
        }
    }
}
