/*
 * Tests the Teams publisher. Nothing is seeded, because the publisher only posts to a webhook URL
 * under the service's base URL, and the service records each post's path and body in
 * teams/messages. The cases are a validated message card, the Text format posted as text, and
 * errors. The errors are a missing URL, a 429 that is retried, and a 400 whose body is reported
 * without a retry.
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
    public class TeamsTests
    {
        private readonly NotificationHost _host;
        private readonly Guid _publisherId = Guid.NewGuid();

        public TeamsTests(NotificationHost host)
        {
            _host = host;
            host.Services.Reset();
        }

        /// <summary>
        /// The format is "MessageCard" or "Text". When no webhook URL is passed, the default URL
        /// inside the service is used.
        /// </summary>
        private NotificationPlugIn Publisher(string format, string webhookUrl = null)
        {
            return _host.Manager.CreatePublisher("Teams", new Dictionary<string, string>
            {
                ["WebhookUrl"] = webhookUrl ?? _host.Services.BaseUrl + "/webhookb2/abc/IncomingWebhook/def",
                ["MessageFormat"] = format
            });
        }

        private List<JObject> Messages => _host.Services.Items("teams/messages");

        [Fact]
        public void ValidatesThenPostsTheRenderedMessageCard()
        {
            var publisher = Publisher("MessageCard");

            Assert.True(_host.Manager.Validate(publisher, _publisherId, "Builds", NotificationHost.Admin));
            var result = _host.Publish(publisher, _publisherId, NotificationEventType.BuildBroken);

            Assert.True(result.Success, result.ErrorMessage);
            Assert.Equal(2, Messages.Count);
            // The stored path shows the post reached the webhook path from the settings.
            Assert.Equal("/webhookb2/abc/IncomingWebhook/def", (string)Messages[1]["path"]);
            var card = (JObject)Messages[1]["message"];
            // A broken build gets the same red as a failed one in the other publishers.
            Assert.Equal("#bc2626", (string)card["themeColor"]);
            Assert.Equal("Build has status of Build Broken", (string)card["summary"]);
            Assert.Equal("http://ci.test/builds/42", (string)card["potentialAction"][0]["targets"][0]["uri"]);
        }

        [Fact]
        public void TheTextFormatIsPostedAsText()
        {
            var result = _host.Publish(Publisher("Text"), _publisherId, NotificationEventType.BuildSuccess);

            Assert.True(result.Success, result.ErrorMessage);
            Assert.StartsWith("Build **1.4.2** of configuration **Web:Nightly**", (string)Messages.Single()["message"]["text"]);
        }

        [Fact]
        public void AMissingUrlAndTheServiceErrorsAreReported()
        {
            // An empty URL fails validation, and it also makes Publish return a failed result.
            Assert.Throws<ValidationException>(() => _host.Manager.Validate(Publisher("Text", webhookUrl: ""), _publisherId, "Builds", NotificationHost.Admin));
            Assert.False(_host.Publish(Publisher("Text", webhookUrl: ""), _publisherId, NotificationEventType.BuildSuccess).Success);

            // This 429 has a plain string body and no Retry-After header. The test accepts any
            // delay from 8000 to 10000 ms.
            _host.Services.Fail("/webhookb2/", 429, "Too many requests");
            var limited = _host.Publish(Publisher("Text"), _publisherId, NotificationEventType.BuildSuccess);
            Assert.False(limited.Success);
            Assert.True(limited.Retry);
            Assert.InRange(limited.PublisherRetryDelayInMilliseconds, 8000, 10000);

            // A 400 is not retried, and the service's body text is carried into the error message.
            _host.Services.Fail("/webhookb2/", 400, "Summary or Text is required.");
            var refused = _host.Publish(Publisher("Text"), _publisherId, NotificationEventType.BuildSuccess);
            Assert.False(refused.Retry);
            Assert.Contains("Summary or Text is required.", refused.ErrorMessage);

            // None of the failing posts stored a message.
            Assert.Empty(Messages);
        }
    }
}
