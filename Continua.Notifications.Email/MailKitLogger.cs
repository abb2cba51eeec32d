/*
 * Implements MailKit's protocol logger. Each chunk that the SMTP client sends or receives is
 * decoded with the system default encoding, appended as a line to the StringBuilder shared with
 * the emailer, and written to the debug log when one is given. Before client lines are recorded,
 * any detected authentication secrets are replaced with asterisks; server lines are recorded as
 * received.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using MailKit;
using Continua.API.PlugIns;
using System.Text;

namespace Continua.Notifications.Email
{
    public sealed class MailKitLogger : IProtocolLogger
    {
        /// <summary>
        /// When null, client lines are recorded without masking.
        /// </summary>
        public IAuthenticationSecretDetector AuthenticationSecretDetector { get; set; }

        private StringBuilder _sb;
        private ISimpleLogger _log;

        public MailKitLogger(StringBuilder sb, ISimpleLogger log)
        {
            _sb = sb;
            _log = log;
        }
        
        void IProtocolLogger.LogClient(byte[] buffer, int offset, int count)
        {
            var txt = Encoding.Default.GetString(buffer, offset, count);

            var secrets = AuthenticationSecretDetector?.DetectSecrets(buffer, offset, count);
            if (secrets != null && secrets.Count > 0)
            {
                txt = MaskSecrets(buffer, offset, count, secrets);
            }

            _sb.AppendLine(txt);

            _log?.Debug("SMTP", "Client: {0}", txt);
        }

        /// <summary>
        /// Secret start indices are positions in the whole buffer, like offset, and are handled in
        /// list order. Each secret becomes eight asterisks, and the text between secrets is kept.
        /// Example: offset 0, count 20 and one secret at 5 with length 8 give bytes 0–4, then
        /// "********", then bytes 13–19. Math.Max keeps index from moving back when secrets
        /// overlap.
        /// </summary>
        private static string MaskSecrets(byte[] buffer, int offset, int count, IList<AuthenticationSecret> secrets)
        {
            var text = new StringBuilder();
            int index = offset;
            int end = offset + count;

            foreach (var secret in secrets)
            {
                if (secret.StartIndex > index)
                {
                    text.Append(Encoding.Default.GetString(buffer, index, secret.StartIndex - index));
                }

                text.Append("********");
                index = Math.Max(index, secret.StartIndex + secret.Length);
            }

            if (index < end)
            {
                text.Append(Encoding.Default.GetString(buffer, index, end - index));
            }

            return text.ToString();
        }

        void IProtocolLogger.LogConnect(Uri uri)
        {
           _log?.Debug("SMTP", "Connected to : {0}", uri);
        }

        void IProtocolLogger.LogServer(byte[] buffer, int offset, int count)
        {
            // Server replies are never masked.
            var txt = Encoding.Default.GetString(buffer, offset, count);

            _sb.AppendLine(txt);

            _log?.Debug("SMTP", "Server: {0}", txt);
        }

        public void Dispose()
        {
            _sb = null;
            _log = null;
        }
    }
}
