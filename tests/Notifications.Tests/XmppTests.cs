/*
 * Runs the XMPP notification publisher through the server's notification manager against a local
 * prosody instance on port 5322. It checks what was delivered by reading prosody's storage files,
 * not by signing in as a recipient. Each test gets a new eight-character marker that is written
 * into the build's Version, so Stored can tell this run's messages from older ones left in the
 * same data folder. Publisher builds the settings dictionary, and Build and Send wrap the
 * manager's CreateMessage and Send. The tests then compare results and validation exceptions for
 * plaintext, StartTLS and bad-credential setups.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Continua.API.Exceptions;
using Continua.API.Notifications;
using Continua.Server.Notifications;
using Xunit;

namespace Notifications.Tests
{
    /// <summary>
    /// XMPP through Debian's prosody on 127.0.0.1:5322, started by start-prosody.sh (domain ci.test, accounts ci-bot
    /// and bob, rooms on conference.ci.test). What it is sent is read from its storage: messages for bob, who is
    /// offline, and the archive of the room.
    /// </summary>
    [Collection("Notifications")]
    public class XmppTests
    {
        /// <summary>
        /// Root that Stored reads below. Host folders have their dots written as %2e, as the paths
        /// passed to Stored in the first test show.
        /// </summary>
        private const string Data = "/tmp/notifications-prosody/data";
        private readonly NotificationHost _host;
        /// <summary>
        /// The same publisher id is passed to every Validate, CreateMessage and Send call within
        /// one test.
        /// </summary>
        private readonly Guid _publisherId = Guid.NewGuid();
        /// <summary>
        /// Takes the first eight characters of a Guid in "N" format, which has no hyphens. xUnit
        /// creates a new class instance for each test, so every test has its own marker.
        /// </summary>
        private readonly string _marker = Guid.NewGuid().ToString("N").Substring(0, 8);

        public XmppTests(NotificationHost host)
        {
            _host = host;
        }

        /// <summary>
        /// The defaults use a plaintext connection with plaintext sign-in allowed, and the first
        /// test shows this validates. Each test overrides only the setting it exercises. Messages
        /// with no user go to DefaultRoom.
        /// </summary>
        private NotificationPlugIn Publisher(string encryptionMode = "Plaintext", string password = "secret", string plaintextAuth = "True", string allowUntrusted = "False")
        {
            return _host.Manager.CreatePublisher("XMPP", new Dictionary<string, string>
            {
                ["XmppId"] = "ci-bot",
                ["Server"] = "ci.test",
                ["Password"] = password,
                ["Port"] = "5322",
                ["NetworkHost"] = "127.0.0.1",
                ["EncryptionMode"] = encryptionMode,
                ["PlaintextAuth"] = plaintextAuth,
                ["AllowUntrustedCertificates"] = allowUntrusted,
                ["DefaultRoom"] = "builds"
            });
        }

        private BuildNotificationModel Build(NotificationEventType eventType)
        {
            // Starts from the shared NotificationHost model and stamps the marker into Version,
            // which then appears in the rendered message text.
            var model = NotificationHost.Build(eventType);
            model.Version = _marker;
            return model;
        }

        /// <summary>
        /// The text of prosody's stored files under the folder (offline messages, archives) once it holds the marker.
        /// </summary>
        private string Stored(string folder)
        {
            // Polls 50 times with 100 ms between attempts, about five seconds, because the files
            // can appear after Send has returned. If the marker never shows up, it returns the
            // empty string, so the caller's Assert.Contains fails.
            for (var attempt = 0; attempt < 50; attempt++)
            {
                var path = Path.Combine(Data, folder);
                // Concatenates every file below the folder, recursively. A folder that does not
                // exist yet counts as empty text rather than throwing.
                var text = Directory.Exists(path) ? string.Join("\n", Directory.GetFiles(path, "*", SearchOption.AllDirectories).Select(File.ReadAllText)) : string.Empty;
                if (text.Contains(_marker))
                    return text;
                Thread.Sleep(100);
            }
            return string.Empty;
        }

        private NotificationSendResult Send(NotificationPlugIn publisher, NotificationEventType eventType, User user = null, INotificationUserPreferencesPlugIn preferences = null)
        {
            // A null user makes the message go to the room. With a user, the preferences returned
            // by the lambda below decide where it goes.
            var message = _host.Manager.CreateMessage(publisher, _publisherId, "Builds", Build(eventType), user);
            // Sends a batch of one message and returns its only result. The lambda gives the same
            // preferences for any user, or null when none were passed, which the last test relies
            // on.
            return _host.Manager.Send(publisher, _publisherId, new[] { message }, u => preferences)[0];
        }

        [Fact]
        public void ValidatesThenSendsTheRenderedBuildMessageToAUserAndToTheRoom()
        {
            var publisher = Publisher();
            var preferences = _host.Manager.CreateUserPreferences("XMPP", new Dictionary<string, string> { ["Enabled"] = "True", ["XmppIds"] = "bob@ci.test" });

            Assert.True(_host.Manager.Validate(publisher, _publisherId, "Builds", NotificationHost.Admin));
            var toBob = Send(publisher, NotificationEventType.BuildFailed, new User { UserName = "bob" }, preferences);
            var toRoom = Send(publisher, NotificationEventType.BuildSuccess);

            Assert.True(toBob.Success, toBob.ErrorMessage);
            // The expected text has backslash-escaped apostrophes because that is how they appear
            // in prosody's stored offline-message file.
            Assert.Contains($"Build \\'{_marker}\\' of configuration \\'Web:Nightly\\' which was started by alice has a status of Build Failed", Stored("ci%2etest/offline"));
            Assert.True(toRoom.Success, toRoom.ErrorMessage);
            Assert.Contains("has a status of Build Success", Stored("conference%2eci%2etest"));
        }

        [Fact]
        public void StartTlsNeedsATrustedCertificateOrLeaveToTrustAnyOther()
        {
            // With StartTLS and plaintext sign-in turned off, Validate throws ValidationException
            // when the connection cannot be set up.
            var untrusted = Assert.Throws<ValidationException>(() => _host.Manager.Validate(Publisher("Auto_Start_TLS", plaintextAuth: "False"), _publisherId, "Builds", NotificationHost.Admin));
            Assert.Contains("Could not connect to XMPP server 'ci.test'", untrusted.Message);
            var untrustedSend = Send(Publisher("Auto_Start_TLS", plaintextAuth: "False"), NotificationEventType.BuildFailed);
            Assert.False(untrustedSend.Success);
            // Send does not throw on the same failure. It reports an unsuccessful result marked
            // for retry.
            Assert.True(untrustedSend.Retry);

            // Setting AllowUntrustedCertificates to True is the only change from the first call,
            // and it makes validation pass.
            Assert.True(_host.Manager.Validate(Publisher("Auto_Start_TLS", plaintextAuth: "False", allowUntrusted: "True"), _publisherId, "Builds", NotificationHost.Admin));
        }

        [Fact]
        public void AWrongPasswordAndPlaintextSignInAreRefused()
        {
            var wrongPassword = Assert.Throws<ValidationException>(() => _host.Manager.Validate(Publisher(password: "wrong"), _publisherId, "Builds", NotificationHost.Admin));
            Assert.Contains("Authentication failed for ci-bot@ci.test: not-authorized", wrongPassword.Message);

            // Plaintext sign-in is turned off but the connection stays unencrypted, so the sign-in
            // is refused. Send reports this as a retryable failure with the reason in
            // ErrorMessage.
            var plaintext = Send(Publisher(plaintextAuth: "False"), NotificationEventType.BuildFailed);
            Assert.False(plaintext.Success);
            Assert.True(plaintext.Retry);
            Assert.Contains("Plaintext authentication is not allowed on a connection without TLS", plaintext.ErrorMessage);

            // A message for a user with no preferences plug-in fails with a fixed message and does
            // not fall back to the room.
            var noPreferences = Send(Publisher(), NotificationEventType.BuildFailed, new User { UserName = "bob" });
            Assert.Equal("Error sending XMPP message to 'bob' as the user preferences plug-in could not be found.", noPreferences.ErrorMessage);
        }
    }
}
