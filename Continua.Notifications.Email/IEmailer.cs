using System;
using System.ComponentModel;

namespace Continua.Notifications.Email
{
    public interface IEmailer : IDisposable
    {
        /// <summary>
        /// Connection timeout in milliseconds
        /// </summary>
        int ConnectionTimeout { get; set; }

        /// <summary>
        /// Port for SMTP host server
        /// </summary>
        int Port { get;set; }

        /// <summary>
        /// SMTP server address
        /// </summary>
        string Server { get; set; }

        /// <summary>
        /// User name for SMTP server authentication
        /// </summary>
        string UserName { get; set; }

        /// <summary>
        /// Password for SMTP server authentication
        /// </summary>
        string Password { get; set; }

        string FromEmail { get; set; }

        SSLMode SecureSocketsMode { get; set; }

        string FromDisplayName { get; set; }

        /// <summary>
        /// Send Email Message
        /// </summary>
        EmailerResult Send(EmailMessage message);                
    }

    public enum TLSMode
    {
        Implicit,
        Explicit
    }

    /// <summary>
    /// FromStatusCode means the numeric SMTP status code in the result decides the severity, rather
    /// than this value.
    /// </summary>
    public enum SmtpErrorSeverity
    {
        FromStatusCode,
        OK,
        Intermediate,
        Tranisent,
        Permanent
    }

    public enum SSLMode
    {
        /// <summary>
        /// No SSL or TLS
        /// </summary>
        [Description("No SSL or TLS")]
        None,

        /// <summary>
        /// Maps to MailKit's Auto, which picks SSL or STARTTLS from the port.
        /// </summary>
        Automatic, 
        [Description("SSL on connect")]
        SslOnConnect,
        [Description("Start TLS")]
        StartTls,
        [Description("Start TLS when available")]
        StartTlsWhenAvailable
    }
}
