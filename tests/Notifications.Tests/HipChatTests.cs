/*
 * Tests the HipChat publisher against the shared service process. Each test starts from an emptied
 * store seeded with one room and one user, drives the publisher through the fixture's manager, and
 * then reads back what the service stored under its hipchat collections. The cases are a validated
 * room notification with a card, a plain message that has no model, a private message in the
 * user's chosen format, and failures: an unknown room, a missing token, and a 503 answer that is
 * marked for retry.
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
    public class HipChatTests
    {
        private readonly NotificationHost _host;
        private readonly Guid _publisherId = Guid.NewGuid();

        /// <summary>
        /// xUnit builds a new instance for each test, so this reset runs before every test. The
        /// fixture is shared across the whole collection, so without the reset, items left by other
        /// test classes would still be in the store.
        /// </summary>
        public HipChatTests(NotificationHost host)
        {
            _host = host;
            host.Services.Reset();
            host.Services.Add("hipchat/rooms", new JObject { ["id"] = "17", ["name"] = "Builds" });
            host.Services.Add("hipchat/users", new JObject { ["id"] = "5", ["name"] = "Bob", ["mention_name"] = "bob", ["email"] = "bob@ci.test" });
        }

        /// <summary>
        /// Settings are stored as strings, so the card switch is passed as "True" or "False". The
        /// API address is the service process's base URL.
        /// </summary>
        private NotificationPlugIn Publisher(string room = "Builds", string sendCard = "False")
        {
            return _host.Manager.CreatePublisher("HipChat", new Dictionary<string, string>
            {
                ["ApiUrl"] = _host.Services.BaseUrl,
                ["ApiToken"] = "hc-1",
                ["DefaultRoom"] = room,
                ["SendCard"] = sendCard
            });
        }

        [Fact]
        public void ValidatesThenSendsTheRenderedRoomNotification()
        {
            var publisher = Publisher(sendCard: "True");

            Assert.True(_host.Manager.Validate(publisher, _publisherId, "Builds", NotificationHost.Admin));
            var result = _host.Publish(publisher, _publisherId, NotificationEventType.BuildFailed);

            Assert.True(result.Success, result.ErrorMessage);
            var notifications = _host.Services.Items("hipchat/notifications");
            // After the reset, only Validate and Publish have run. Both stored a notification, so
            // the build notification is the second one, at index 1.
            Assert.Equal(2, notifications.Count);
            var notification = notifications[1];
            Assert.Equal("17", (string)notification["room_id"]);
            Assert.Equal("red", (string)notification["color"]);
            Assert.Equal("Continua CI", (string)notification["from"]);
            Assert.Contains("has a status of Build Failed", (string)notification["message"]);
            Assert.Equal("http://ci.test/builds/42", (string)notification["card"]["url"]);

            // A message with no model is sent as its plain text, in the colour of the non-build events.
            var plain = new Continua.Server.Notifications.NotificationMessage(_publisherId, "Builds") { PlainBody = "Builds are paused", ChannelOrRoom = "Builds" };
            // A message built by hand, with no model, goes straight to Send without passing
            // through CreateMessage.
            Assert.True(_host.Manager.Send(publisher, _publisherId, new[] { plain })[0].Success);
            // Index 2 is the third notification: the one from validation, then the build
            // notification, then this plain message.
            Assert.Equal("yellow", (string)_host.Services.Items("hipchat/notifications")[2]["color"]);
        }

        [Fact]
        public void AUserGetsAPrivateMessageInTheFormatOfTheirPreferences()
        {
            var preferences = _host.Manager.CreateUserPreferences("HipChat", new Dictionary<string, string>
            {
                ["Enabled"] = "True",
                ["UserNames"] = "@bob",
                ["MessageFormat"] = "Html"
            });

            var result = _host.Publish(Publisher(), _publisherId, NotificationEventType.BuildSuccess, new Continua.Server.Notifications.User { UserName = "bob" }, userPreferences: preferences);

            Assert.True(result.Success, result.ErrorMessage);
            var message = _host.Services.Items("hipchat/messages").Single();
            Assert.Equal("5", (string)message["user_id"]);
            Assert.Equal("html", (string)message["message_format"]);
            Assert.Contains("<td><a href=\"http://ci.test/projects/7\">Web</a></td>", (string)message["message"]);
        }

        [Fact]
        public void AnUnknownRoomAndAMissingTokenAreReported()
        {
            // The room name here does not match the seeded room, so validation throws instead of
            // returning false.
            var unknown = Assert.Throws<ValidationException>(() => _host.Manager.Validate(Publisher(room: "Nowhere"), _publisherId, "Builds", NotificationHost.Admin));
            Assert.Contains("Room not found", unknown.Message);

            var noToken = _host.Manager.CreatePublisher("HipChat", new Dictionary<string, string> { ["ApiUrl"] = _host.Services.BaseUrl, ["DefaultRoom"] = "Builds" });
            Assert.Throws<ValidationException>(() => _host.Manager.Validate(noToken, _publisherId, "Builds", NotificationHost.Admin));
            // With the token missing, Validate throws, but Publish reports the same problem as a
            // failed result rather than an exception.
            Assert.False(_host.Publish(noToken, _publisherId, NotificationEventType.BuildFailed).Success);

            // Only the next request whose path starts with this prefix gets the 503. The publisher
            // must report that answer as a failure that may be retried.
            _host.Services.Fail("/v2/room/", 503);
            var unavailable = _host.Publish(Publisher(), _publisherId, NotificationEventType.BuildFailed);
            Assert.False(unavailable.Success);
            Assert.True(unavailable.Retry);

            // None of the failed attempts stored a notification.
            Assert.Empty(_host.Services.Items("hipchat/notifications"));
        }
    }
}
