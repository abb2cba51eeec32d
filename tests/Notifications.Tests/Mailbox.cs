/*
 * Runs an SMTP server as a python3 aiosmtpd child process on a free loopback port. The server
 * writes each mail it receives into a temporary Maildir that is unique to this instance. The
 * constructor waits until the port accepts connections. Mails parses whatever the server has
 * written so far. Dispose stops the process and then removes the directory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using MimeKit;

namespace Notifications.Tests
{
    /// <summary>
    /// Debian's aiosmtpd (package python3-aiosmtpd) on a free port of 127.0.0.1, which offers neither TLS nor
    /// STARTTLS and keeps what it is sent in a Maildir (also compiled into Server.Tests).
    /// </summary>
    public sealed class Mailbox : IDisposable
    {
        private readonly Process _smtp;
        private readonly string _mailDir = Path.Combine(Path.GetTempPath(), "notifications-mail-" + Guid.NewGuid().ToString("N"));

        public Mailbox()
        {
            // Port 0 lets the system choose a free port. The listener is stopped at once so the
            // child process can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            _smtp = Process.Start(new ProcessStartInfo("/usr/bin/python3", $"-m aiosmtpd -n -l 127.0.0.1:{Port} -c aiosmtpd.handlers.Mailbox {_mailDir}")
            {
                UseShellExecute = false
            });
            // The loop polls every 100 ms. Once 100 attempts have failed, or the process has
            // exited, the filter no longer matches and the SocketException leaves the constructor.
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", Port))
                        break;
                }
                catch (SocketException) when (attempt < 100 && !_smtp.HasExited)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public int Port { get; }

        /// <summary>
        /// The mails the server holds, oldest first.
        /// </summary>
        public List<MimeMessage> Mails
        {
            get
            {
                // Delivered mails are written into the Maildir's "new" subfolder. Until that
                // folder exists, the result is an empty list.
                var folder = Path.Combine(_mailDir, "new");
                if (!Directory.Exists(folder))
                    return new List<MimeMessage>();
                // Date headers have one-second precision, so mails from the same second are put in
                // order by subject.
                return Directory.GetFiles(folder).Select(f => MimeMessage.Load(f)).OrderBy(m => m.Date).ThenBy(m => m.Subject).ToList();
            }
        }

        public void Dispose()
        {
            // The process is waited for before the directory is deleted, so the delete does not
            // race with the server.
            _smtp.Kill();
            _smtp.WaitForExit();
            if (Directory.Exists(_mailDir))
                Directory.Delete(_mailDir, true);
        }
    }
}
