/*
 * Tests the Slack publisher. Its API address comes from the environment variable set by the
 * fixture, so the settings carry only the token, the default channel and the user name. Each test
 * seeds one channel. The cases are a validated post with attachments and the authorization header,
 * a user channel chosen per publisher from preferences, and error handling. The errors are an
 * empty token, explained Slack error codes, and a rate limit that is retried after the delay the
 * service sends.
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
    public class SlackTests
    {
        private readonly NotificationHost _host;
        private readonly Guid _publisherId = Guid.NewGuid();

        public SlackTests(NotificationHost host)
        {
            _host = host;
            host.Services.Reset();
            // The channel is stored without the '#' that the default channel setting carries.
            host.Services.Add("slack/channels", new JObject { ["id"] = "C0BUILDS", ["name"] = "builds" });
        }

        private NotificationPlugIn Publisher(string token = "xoxb-1")
        {
            return _host.Manager.CreatePublisher("Slack", new Dictionary<string, string>
            {
                ["AccessToken"] = token,
                ["DefaultChannel"] = "#builds",
                ["UserName"] = "Continua CI"
            });
        }

        private List<JObject> Messages => _host.Services.Items("slack/messages");

        [Fact]
        public void ValidatesThenPostsTheRenderedBuildMessageWithItsAttachments()
        {
            var publisher = Publisher();

            Assert.True(_host.Manager.Validate(publisher, _publisherId, "Builds", NotificationHost.Admin));
            var result = _host.Publish(publisher, _publisherId, NotificationEventType.BuildFixed);

            Assert.True(result.Success, result.ErrorMessage);
            // One message comes from validation and one from the build, so the build message is at
            // index 1.
            Assert.Equal(2, Messages.Count);
            // The last request the service received is the build post, and it carries the token as
            // a Bearer authorization header.
            var received = _host.Services.Received.Last();
            Assert.Equal("Bearer xoxb-1", (string)received["Headers"]["Authorization"]);
            var message = (JObject)Messages[1]["message"];
            Assert.Equal("Continua CI", (string)message["username"]);
            Assert.Equal("Build '1.4.2' of configuration 'Web:Nightly' which was started by alice has a status of Build Fixed", (string)message["text"]);
            // The fixed build is shown in this green.
            Assert.Equal("#5cb85c", (string)message["attachments"][0]["color"]);
        }

        [Fact]
        public void TheUsersChannelFromThePreferencesIsUsed()
        {
            // This direct channel is added for this test only, because the next test's reset
            // removes it.
            _host.Services.Add("slack/channels", new JObject { ["id"] = "D0BOB", ["name"] = "bob" });
            var preferences = _host.Manager.CreateUserPreferences("Slack", new Dictionary<string, string>
            {
                ["Enabled"] = "True",
                ["Channels"] = "[{\"Key\":\"" + _publisherId + "\",\"Value\":\"D0BOB\"}]"
            });

            var result = _host.Publish(Publisher(), _publisherId, NotificationEventType.BuildStarted, new Continua.Server.Notifications.User { UserName = "bob" }, userPreferences: preferences);

            Assert.True(result.Success, result.ErrorMessage);
            Assert.Equal("D0BOB", (string)Messages.Single()["channel"]);
        }

        [Fact]
        public void SlackErrorCodesAreExplainedAndRateLimitsRetried()
        {
            // An empty token fails validation before any request is needed.
            var invalid = Assert.Throws<ValidationException>(() => _host.Manager.Validate(Publisher(token: ""), _publisherId, "Builds", NotificationHost.Admin));
            Assert.Contains("No Access Token was provided", invalid.Message);

            var missingChannel = _host.Publish(Publisher(), _publisherId, NotificationEventType.BuildFailed, channelOrRoom: "#nowhere");
            Assert.False(missingChannel.Success);
            Assert.Contains("channel_not_found: Value passed for channel was invalid.", missingChannel.ErrorMessage);

            // Slack can report a failure with HTTP 200 and "ok": false, so the error must be read
            // from the body. This error code is not retried.
            _host.Services.Fail("/api/chat.postMessage", 200, new JObject { ["ok"] = false, ["error"] = "user_not_found" });
            var unknownUser = _host.Publish(Publisher(), _publisherId, NotificationEventType.BuildFailed);
            Assert.Contains("user_not_found: The user used in your request does not actually exist.", unknownUser.ErrorMessage);
            Assert.False(unknownUser.Retry);

            // A 429 with Retry-After set to 7 seconds must come back as a retry with a delay of 7
            // × 1000 = 7000 ms.
            _host.Services.Fail("/api/chat.postMessage", 429, new JObject { ["ok"] = false, ["error"] = "ratelimited" }, headers: new Dictionary<string, string> { ["Retry-After"] = "7" });
            var limited = _host.Publish(Publisher(), _publisherId, NotificationEventType.BuildFailed);
            Assert.False(limited.Success);
            Assert.True(limited.Retry);
            Assert.Equal(7000, limited.PublisherRetryDelayInMilliseconds);

            // None of the failed posts stored a message.
            Assert.Empty(Messages);
        }
    }
}
