using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Continua.API.Exceptions;
using Continua.API.Notifications;
using Continua.Server.Notifications;
using System.Diagnostics;
using System.IO;
using System.Threading;
using MimeKit;
using Xunit;

namespace Notifications.Tests
{
    /// <summary>
    /// Email through Debian's aiosmtpd (package python3-aiosmtpd) on 127.0.0.1, which offers neither TLS nor
    /// STARTTLS and keeps what it is sent in a Maildir.
    /// </summary>
    [Collection("Notifications")]
    public class EmailTests : IDisposable
    {
        private readonly NotificationHost _host;
        private readonly Guid _publisherId = Guid.NewGuid();
        private readonly Process _smtp;
        private readonly string _mailDir = Path.Combine(Path.GetTempPath(), "notifications-mail-" + Guid.NewGuid().ToString("N"));
        private readonly int _port;
        private static readonly User Bob = new User { UserName = "bob", FullName = "Bob Builder", Email = "bob@ci.test" };

        public EmailTests(NotificationHost host)
        {
            _host = host;
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            _port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            _smtp = Process.Start(new ProcessStartInfo("/usr/bin/python3", $"-m aiosmtpd -n -l 127.0.0.1:{_port} -c aiosmtpd.handlers.Mailbox {_mailDir}")
            {
                UseShellExecute = false
            });
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", _port))
                        break;
                }
                catch (SocketException) when (attempt < 100 && !_smtp.HasExited)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public void Dispose()
        {
            _smtp.Kill();
            _smtp.WaitForExit();
            if (Directory.Exists(_mailDir))
                Directory.Delete(_mailDir, true);
        }

        /// <summary>
        /// The mails the server holds, oldest first.
        /// </summary>
        private List<MimeMessage> Mails
        {
            get
            {
                var folder = Path.Combine(_mailDir, "new");
                if (!Directory.Exists(folder))
                    return new List<MimeMessage>();
                return Directory.GetFiles(folder).Select(f => MimeMessage.Load(f)).OrderBy(m => m.Date).ThenBy(m => m.Subject).ToList();
            }
        }

        private NotificationPlugIn Publisher(string mode = "None", string fromEmail = "ci@ci.test", IDictionary<string, string> more = null)
        {
            var properties = new Dictionary<string, string>
            {
                ["ServerAddress"] = "127.0.0.1",
                ["Port"] = _port.ToString(),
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

            Assert.True(_host.Manager.Validate(publisher, _publisherId, "Builds", NotificationHost.Admin, Preferences(false)));
            var result = _host.Publish(publisher, _publisherId, NotificationEventType.BuildFailed, Bob, userPreferences: Preferences(true));

            Assert.True(result.Success, result.ErrorMessage);
            var mails = Mails;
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
            Assert.True(_host.Publish(Publisher("StartTlsWhenAvailable"), _publisherId, NotificationEventType.BuildSuccess, Bob, userPreferences: Preferences(false)).Success);
            Assert.True(_host.Publish(Publisher("Automatic"), _publisherId, NotificationEventType.BuildSuccess, Bob, userPreferences: Preferences(false)).Success);

            var startTls = _host.Publish(Publisher("StartTls"), _publisherId, NotificationEventType.BuildSuccess, Bob, userPreferences: Preferences(false));
            Assert.False(startTls.Success);
            Assert.Contains("STARTTLS", startTls.ErrorMessage);
            Assert.Throws<ValidationException>(() => _host.Manager.Validate(Publisher("SslOnConnect"), _publisherId, "Builds", NotificationHost.Admin));

            // Publishers saved before the secure sockets mode: implicit TLS is SSL on connect, explicit TLS is STARTTLS when offered.
            Assert.True(_host.Publish(Publisher(more: new Dictionary<string, string> { ["UseSSL"] = "True", ["TLSMode"] = "Explicit" }), _publisherId, NotificationEventType.BuildSuccess, Bob, userPreferences: Preferences(false)).Success);
            Assert.False(_host.Publish(Publisher(more: new Dictionary<string, string> { ["UseSSL"] = "True", ["TLSMode"] = "Implicit" }), _publisherId, NotificationEventType.BuildSuccess, Bob, userPreferences: Preferences(false)).Success);

            Assert.Equal(3, Mails.Count);
        }

        [Fact]
        public void AMissingSettingAndMissingPreferencesAreReported()
        {
            var noFrom = Assert.Throws<ValidationException>(() => _host.Manager.Validate(Publisher(fromEmail: ""), _publisherId, "Builds", NotificationHost.Admin));
            Assert.Equal("Missing 'From Email' address", noFrom.Message);

            var noPreferences = _host.Publish(Publisher(), _publisherId, NotificationEventType.BuildSuccess, Bob);
            Assert.Equal("Error sending email notification to 'bob' as the user preferences plug-in could not be found.", noPreferences.ErrorMessage);

            Assert.Empty(Mails);
        }
    }
}
