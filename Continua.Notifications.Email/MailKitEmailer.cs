/*
 * Sends notification emails over SMTP through one MailKit client, which is created on first use
 * and then kept for later sends, along with its connection and login, until Dispose.
 * Send(EmailMessage) checks both addresses and builds MailAddress values. The private Send builds
 * a MIME message, and SendMessage connects, logs in when needed and transmits it. The
 * StringBuilder passed to MailKitLogger collects the protocol conversation, and SendMessage clears
 * it for each send and quotes it in failure text. Connect, login and send failures are caught and
 * returned as an EmailerResult, whose severity is either fixed or left to the SMTP status code.
 */
using System;
using System.Diagnostics;
using System.Net.Mail;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using Continua.API.PlugIns;

namespace Continua.Notifications.Email
{
    public sealed class MailKitEmailer : IEmailer
    {
        /// <summary>
        /// Created lazily by SendMessage and reused across calls; Dispose sets it back to null, so
        /// the next send builds a fresh client.
        /// </summary>
        private MailKit.Net.Smtp.SmtpClient _client;

        private readonly ISimpleLogger _log;
        /// <summary>
        /// Shared with the client's MailKitLogger, so it fills with the raw client and server lines
        /// during connect, login and send.
        /// </summary>
        private readonly StringBuilder _sb; // holds the log data 
        /// <summary>
        /// Copied to the client's Timeout only when the client is created in CreateSMTPClient.
        /// </summary>
        private const int _defaultConnectionTimeout = 60000; // 60 seconds converted to milliseconds

        /// <summary>
        /// Connection times out after this number of milli seconds
        /// </summary>
        public int ConnectionTimeout { get; set; }

        /// <summary>
        /// SMTP port
        /// </summary>
        public int Port { get; set; }

        /// <summary>
        /// SMTP server name
        /// </summary>
        public string Server { get; set; }
        
        /// <summary>
        /// User name to authenticate with SMTP server
        /// </summary>
        public string UserName { get; set; }
        
        /// <summary>
        /// From email address
        /// </summary>
        public string FromEmail { get; set; }

        /// <summary>
        /// From email display name      
        /// </summary>
        public string FromDisplayName { get; set; }

        /// <summary>
        /// Password to authenticate with SMTP server
        /// </summary>
        public string Password { get; set; }
        
        /// <summary>
        /// The secure sockets mode to use.
        /// </summary>
        public SSLMode SecureSocketsMode { get; set; }

        public MailKitEmailer(ISimpleLogger log)
        {
            _log = log;
            ConnectionTimeout = _defaultConnectionTimeout;
            _sb = new StringBuilder();
        }

        /// <summary>
        /// Sends a message to the server
        /// </summary>
        public EmailerResult Send(EmailMessage message)
        {
            // These checks throw instead of returning a failed result, and a blank or whitespace
            // address counts as missing. The MailAddress constructors below also throw for a
            // malformed address.
            if (string.IsNullOrWhiteSpace(message.User.Email))
            {
                throw new Exception("Cannot send email as To Email address is required");
            }

            if (string.IsNullOrWhiteSpace(FromEmail))
            {
                throw new Exception("Cannot send email as From Email address is required");
            }

            var to = new MailAddress(message.User.Email, message.User.FullName);
            // A null display name or subject becomes an empty string. The from address, display
            // name and subject are trimmed; the recipient address is not.
            var fromName = FromDisplayName?.Trim() ?? string.Empty;
            var from = new MailAddress(FromEmail.Trim(), fromName);
            var subject = message.Subject?.Trim() ?? string.Empty;
            
            // The HTML body is passed only when the message asks for HTML; otherwise the mail
            // carries just the plain text part.
            return Send(from, to, subject, message.Body, message.UseHtmlFormat ? message.HTMLBody : null);
        }

        private EmailerResult Send(MailAddress from, MailAddress to, string subject, string plainBody, string htmlBody = null)
        {
            var message = new MimeMessage();

            message.From.Add(new MailboxAddress(from.DisplayName, from.Address));
            // A user name containing '@' is used as the Sender mailbox; otherwise the From address
            // is repeated. The From header always keeps the configured address and display name.
            var mailFromAddress = !string.IsNullOrWhiteSpace(UserName) && UserName.Contains("@") ? UserName.Trim() : from.Address;
            message.Sender = new MailboxAddress("Continua CI", mailFromAddress); 
            message.To.Add(new MailboxAddress(to.DisplayName, to.Address));
            message.Subject = subject;
            message.Headers.Add("X-Mailer", "Continua CI"); 

            var builder = new BodyBuilder { TextBody = plainBody };

            // With no HTML, BodyBuilder yields a single text/plain part; with both bodies it
            // yields a multipart/alternative.
            if (!string.IsNullOrEmpty(htmlBody))
            {
                builder.HtmlBody = htmlBody;
            }

            message.Body = builder.ToMessageBody();

            return SendMessage(message, to.Address);
        }

        private EmailerResult SendMessage(MimeMessage message, string toAddress)
        {
            // Drops log text left from an earlier call, so the replies quoted below belong to this
            // send only.
            _sb.Clear();

            if (_client == null)
            {
                _client = CreateSMTPClient();
            }
            
            bool newConnectionUsed = false;

            // A connection left open by an earlier send is reused, which skips connect and, if the
            // client is still authenticated, login too.
            if (!_client.IsConnected)
            {
                try
                {
                    
                    SecureSocketOptions secureSocketOptions = MapSecureSocketsMode(SecureSocketsMode);

                    _client.Connect(Server, Port, secureSocketOptions);
                    
                }
                catch (Exception ex)
                {
                    string action = "connecting to SMTP client to deliver email message to " + toAddress;

                    // Holds whatever was exchanged before the failure; if nothing was, no reply
                    // text is added.
                    var reply = _sb.Length > 0 ? string.Format("Reply from SMTP service was '{0}'", _sb) : string.Empty;

                    // On connect errors, an SMTP command error passes the server status code on
                    // for the caller to grade, a protocol error is Permanent, and anything else is
                    // Tranisent.
                    if (ex is SmtpCommandException commandEx)
                    {
                        return new EmailerResult(false, "Error " + action + ": " + ex.Message + ". " + reply, SmtpErrorSeverity.FromStatusCode, commandEx.StatusCode); 
                    }
                    else if (ex is SmtpProtocolException)
                    {
                        return new EmailerResult(false, "Protocol error " + action + ": " + ex.Message + ". " + reply, SmtpErrorSeverity.Permanent); 
                    }

                    var inner = ex.InnerException == null ? string.Empty : " Inner exception is: " + ex.InnerException.Message + ".";
                    
                    var errorMessage = "Failure " + action + " \n" + ex.Message + "." + inner + " " + reply;

                    return new EmailerResult(false, errorMessage, SmtpErrorSeverity.Tranisent); 
                }
            }

            // Login runs only when the server advertises AUTH, the client isn't yet authenticated
            // and a user name is set; otherwise the message is sent without logging in.
            if (_client.Capabilities.HasFlag(SmtpCapabilities.Authentication))
            {
                if (!_client.IsAuthenticated && !string.IsNullOrWhiteSpace(UserName))
                {
                    try
                    {
                        // Removes XOAUTH2 from the mechanisms the client may pick, so the user
                        // name and password are used with one of the remaining mechanisms.
                        _client.AuthenticationMechanisms.Remove("XOAUTH2");

                        _client.Authenticate(UserName.Trim(), Password?.Trim() ?? string.Empty);

                    }
                    catch (Exception ex)
                    {
                        _client.Disconnect(false); // don't waste time waiting for server ack.

                        // Because of the disconnect above, the next call connects and logs in
                        // again.
                        string action = "when logging in to SMTP client to deliver email message to " + toAddress;

                        var reply = _sb.Length > 0 ? string.Format("Reply from SMTP service was '{0}'", _sb) : string.Empty;

                        // Bad credentials map to the invalid-credentials status code, and command
                        // and protocol errors are graded as on connect. Any other login failure is
                        // Permanent, whereas other connect or send failures are Tranisent.
                        if (ex is AuthenticationException )
                        {
                            return new EmailerResult(false, "Invalid user name or password " + action + ". " + reply, SmtpErrorSeverity.FromStatusCode, MailKit.Net.Smtp.SmtpStatusCode.AuthenticationInvalidCredentials);
                        }
                        else if (ex is SmtpCommandException commandEx)
                        {
                            return new EmailerResult(false, "Error trying to authenticate " + action + ": " + ex.Message + ". " + reply, SmtpErrorSeverity.FromStatusCode, commandEx.StatusCode);
                        }
                        else if (ex is SmtpProtocolException)
                        {
                            return new EmailerResult(false, "Protocol error trying to authenticate " + action + ": " + ex.Message + ". " + reply, SmtpErrorSeverity.Permanent);
                        }

                        var inner = ex.InnerException == null ? string.Empty : " Inner exception is: " + ex.InnerException.Message + ".";

                        var errorMessage = $"Failure {action} \n{ex.Message}.{inner} Reply from SMTP service was '{_sb}'";

                        return new EmailerResult(false, errorMessage, SmtpErrorSeverity.Permanent);
                    }

                    // Set only when this call logged in, and reported as a new connection in send
                    // errors. It stays false for a freshly opened connection on which no login
                    // ran.
                    newConnectionUsed = true;
                }
            }

            try
            {
                // Times only the transmission; the elapsed milliseconds go to the debug log
                // together with the server replies.
                var stopWatch = Stopwatch.StartNew();
                _client.Send(message);
                string logInfo = $"Message sent to {toAddress}.\n Reply from SMTP service was '{_sb}'. Send time {stopWatch.ElapsedMilliseconds}ms";
                _log.Debug("Emailer", logInfo);
            }
            catch (Exception ex)
            {
           
                var inner = ex.InnerException == null ? string.Empty : " Inner exception is: " + ex.InnerException.Message + ".";

                string action = "sending email message to " + toAddress + " " + (newConnectionUsed ? "using new" : "reusing open") + " connection";

                var reply = _sb.Length > 0 ? string.Format("Reply from SMTP service was '{0}'", _sb) : string.Empty;

                if (ex is SmtpCommandException commandEx)
                {
                    string err;

                    // The MailKit error code picks a prefix naming the rejected mailbox. For
                    // example, a refused recipient gives "Recipient '<mailbox>' was not accepted
                    // when sending email message to ... reusing open connection: ..." followed by
                    // the reply.
                    switch (commandEx.ErrorCode)
                    {
                        case SmtpErrorCode.RecipientNotAccepted:
                            err = string.Format("Recipient '{0}' was not accepted when ", commandEx.Mailbox);
                            break;
                        case SmtpErrorCode.SenderNotAccepted:
                            err = string.Format("Sender '{0}' was not accepted when ", commandEx.Mailbox);
                            break;
                        case SmtpErrorCode.MessageNotAccepted:
                            err = "Message not accepted when ";
                            break;
                        default:
                            err = "Error ";
                            break;
                    }

                    err += action + ": " + ex.Message + ". " + reply;

                    return new EmailerResult(false, err, SmtpErrorSeverity.FromStatusCode, commandEx.StatusCode);
                }
                else if (ex is SmtpProtocolException)
                {
                    var errorMessage = "Protocol error when " + action + "\n" + ex.Message + "." + inner + " " + reply;

                    return new EmailerResult(false, errorMessage, SmtpErrorSeverity.Permanent);
                }
                else
                {
                    // Any other send failure is reported as Tranisent.
                    var errorMessage = "Failed to deliver email message to " + toAddress + " " + (newConnectionUsed ? "using new" : "reusing open") + " connection\n" + ex.Message + "." + inner + " " + reply;

                    return new EmailerResult(false, errorMessage, SmtpErrorSeverity.Tranisent);
                }
            }
            finally
            {
                // Runs after both success and failure; the failure texts above have already copied
                // the contents of _sb.
                _sb.Clear();
            }

            // everything ok
            return new EmailerResult(true);
        }

        /// <summary>
        /// Maps the settings enum one to one onto MailKit's options; a value outside the five names
        /// falls back to no encryption.
        /// </summary>
        private SecureSocketOptions MapSecureSocketsMode(SSLMode secureSocketsMode)
        {
            switch (secureSocketsMode)
            {
                case SSLMode.None:
                    {
                        return SecureSocketOptions.None;
                    }
                case SSLMode.Automatic:
                    {
                        return SecureSocketOptions.Auto;
                    }
                
                case SSLMode.SslOnConnect:
                    {
                        return SecureSocketOptions.SslOnConnect;
                    }
                case SSLMode.StartTls:
                    {
                        return SecureSocketOptions.StartTls;
                    }
                case SSLMode.StartTlsWhenAvailable:
                    {
                        return SecureSocketOptions.StartTlsWhenAvailable;
                    }
                default:
                    return SecureSocketOptions.None;
            }
        }
        
        /// <summary>
        /// Accepts the server certificate only when no SSL policy errors were reported; returning
        /// false makes the TLS handshake, and so the connect, fail.
        /// </summary>
        private bool CertificateValidationCallback(object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }

        /// <summary>
        /// Wires the shared _sb into the protocol logger, so everything exchanged ends up in the
        /// result and debug text. Timeout is read once here, so later ConnectionTimeout changes
        /// don't reach an existing client.
        /// </summary>
        private MailKit.Net.Smtp.SmtpClient CreateSMTPClient()
        {
            var client = new MailKit.Net.Smtp.SmtpClient(new MailKitLogger(_sb,_log));

            client.ServerCertificateValidationCallback = CertificateValidationCallback;
            client.Timeout = ConnectionTimeout;
            return client;
        }

        /// <summary>
        /// Sends QUIT if the client is still connected, then disposes the client and drops it, so a
        /// later Send builds and connects a new one.
        /// </summary>
        public void Dispose()
        {
         
            if (_client == null) return;
           
            if (_client.IsConnected)
            {
                _client.Disconnect(true);
            }

            _client.ServerCertificateValidationCallback -= CertificateValidationCallback;
            _client.Dispose();
            _client = null;
            
        }
    }
}
