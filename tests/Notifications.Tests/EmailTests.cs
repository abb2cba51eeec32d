using System;
using System.Collections.Generic;
using System.Linq;
using Continua.API.Exceptions;
using Continua.API.Notifications;
using Continua.Server.Notifications;
using Xunit;

namespace Notifications.Tests
{
    /// <summary>
    /// Email through Debian's aiosmtpd (see Mailbox).
    /// </summary>
    [Collection("Notifications")]
    public class EmailTests : IDisposable
    {
        /// <summary>
        /// xUnit runs the tests of one collection one at a time, and they share the
        /// NotificationHost fixture.
        /// </summary>
        private readonly NotificationHost _host;
        private readonly Guid _publisherId = Guid.NewGuid();
        /// <summary>
        /// A new test instance means a new mailbox, so the mail counts see only this test's mails.
        /// </summary>
        private readonly Mailbox _mailbox = new Mailbox();
        private static readonly User Bob = new User { UserName = "bob", FullName = "Bob Builder", Email = "bob@ci.test" };

        public EmailTests(NotificationHost host)
        {
            _host = host;
        }

        public void Dispose()
        {
            _mailbox.Dispose();
        }

        /// <summary>
        /// Entries in more override or add to the base properties, e.g. the keys of publishers
        /// saved before SecureSocketsMode. A null more adds nothing.
        /// </summary>
        private NotificationPlugIn Publisher(string mode = "None", string fromEmail = "ci@ci.test", IDictionary<string, string> more = null)
        {
            var properties = new Dictionary<string, string>
            {
                ["ServerAddress"] = "127.0.0.1",
                ["Port"] = _mailbox.Port.ToString(),
                ["SecureSocketsMode"] = mode,
                ["FromEmail"] = fromEmail
            };
            foreach (var pair in more ?? new Dictionary<string, string>())
                properties[pair.Key] = pair.Value;
            return _host.Manager.CreatePublisher("Email", properties);
        }

        private NotificationUserPreferencesPlugIn Preferences(bool html)
        {
            return _host.Manager.CreateUserPreferences("Email", new Dictionary<string, string> { ["EmailAddress"] = Bob.Email, ["UseHtmlFormat"] = html.ToString() });
        }

        [Fact]
        public void ValidatesThenMailsTheRenderedBuildMessageToTheUser()
        {
            var publisher = Publisher();

            // Validation sends a test mail to the admin, so this test expects two mails in all.
            Assert.True(_host.Manager.Validate(publisher, _publisherId, "Builds", NotificationHost.Admin, Preferences(false)));
            // The HTML preference is passed here, so the sent mail carries both the text body and
            // the HTML body with the bold status.
            var result = _host.Publish(publisher, _publisherId, NotificationEventType.BuildFailed, Bob, userPreferences: Preferences(true));

            Assert.True(result.Success, result.ErrorMessage);
            var mails = _mailbox.Mails;
            Assert.Equal(2, mails.Count);
            Assert.Equal("admin@ci.test", mails.Single(m => m.Subject == "Continua email validation test").To.Mailboxes.Single().Address);
            var mail = mails.Single(m => m.Subject != "Continua email validation test");
            Assert.Equal("bob@ci.test", mail.To.Mailboxes.Single().Address);
            Assert.Equal("Build 1.4.2 of Web:Nightly - Build Failed", mail.Subject);
            Assert.Contains("has a status of Build Failed", mail.TextBody);
            Assert.Contains("<b>Build Failed</b>", mail.HtmlBody);
        }

        [Fact]
        public void TheSecureSocketsModesDecideWhetherTheServerIsReached()
        {
            // The mailbox does not offer STARTTLS. The when-available and automatic modes still
            // deliver, while forced STARTTLS fails at publish and SSL on connect fails at
            // validation.
            Assert.True(_host.Publish(Publisher("StartTlsWhenAvailable"), _publisherId, NotificationEventType.BuildSuccess, Bob, userPreferences: Preferences(false)).Success);
            Assert.True(_host.Publish(Publisher("Automatic"), _publisherId, NotificationEventType.BuildSuccess, Bob, userPreferences: Preferences(false)).Success);

            var startTls = _host.Publish(Publisher("StartTls"), _publisherId, NotificationEventType.BuildSuccess, Bob, userPreferences: Preferences(false));
            Assert.False(startTls.Success);
            Assert.Contains("STARTTLS", startTls.ErrorMessage);
            Assert.Throws<ValidationException>(() => _host.Manager.Validate(Publisher("SslOnConnect"), _publisherId, "Builds", NotificationHost.Admin));

            // Publishers saved before the secure sockets mode: implicit TLS is SSL on connect, explicit TLS is STARTTLS when offered.
            Assert.True(_host.Publish(Publisher(more: new Dictionary<string, string> { ["UseSSL"] = "True", ["TLSMode"] = "Explicit" }), _publisherId, NotificationEventType.BuildSuccess, Bob, userPreferences: Preferences(false)).Success);
            Assert.False(_host.Publish(Publisher(more: new Dictionary<string, string> { ["UseSSL"] = "True", ["TLSMode"] = "Implicit" }), _publisherId, NotificationEventType.BuildSuccess, Bob, userPreferences: Preferences(false)).Success);

            // Three mails: the two when-available modes plus the older explicit setting.
            Assert.Equal(3, _mailbox.Mails.Count);
        }

        [Fact]
        public void AMissingSettingAndMissingPreferencesAreReported()
        {
            // An empty From address is rejected at validation with this message.
            var noFrom = Assert.Throws<ValidationException>(() => _host.Manager.Validate(Publisher(fromEmail: ""), _publisherId, "Builds", NotificationHost.Admin));
            Assert.Equal("Missing 'From Email' address", noFrom.Message);

            // Publishing without user preferences returns a failed result with a message instead
            // of throwing, and no mail is sent.
            var noPreferences = _host.Publish(Publisher(), _publisherId, NotificationEventType.BuildSuccess, Bob);
            Assert.Equal("Error sending email notification to 'bob' as the user preferences plug-in could not be found.", noPreferences.ErrorMessage);

            Assert.Empty(_mailbox.Mails);
        }
    }
}
