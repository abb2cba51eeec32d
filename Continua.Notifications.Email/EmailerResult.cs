using System.Net.Sockets;
using MailKit.Net.Smtp;

namespace Continua.Notifications.Email
{
    /// <summary>
    /// Stores an email response result.
    /// </summary>
    public class EmailerResult
    {
        /// <summary>
        /// Constructs the EmailResult
        /// </summary>
        /// <param name="success">True if the email sent successfully, otherwise false.</param>
        /// <param name="message">An optional message about the email response.</param>
        /// <param name="severity">Optional severity the class that if generated when <see cref="StatusCode"/> is null.</param>
        /// <param name="statusCode">Optional status code.</param>
        public EmailerResult(bool success, string? message = null, SmtpErrorSeverity severity = SmtpErrorSeverity.FromStatusCode, SmtpStatusCode? statusCode = null)
        {
            // Success is stored as given and never derived from the status code, so a result can
            // carry a 2xx code and still report failure.
            Success = success;
            Message = message;
            StatusCode = statusCode;
            // An explicit severity always wins. Severity is derived only when the caller leaves
            // FromStatusCode and supplies a code; with no code, FromStatusCode itself is stored.
            Severity = severity == SmtpErrorSeverity.FromStatusCode && statusCode.HasValue ? StatusCodeToSeverity(statusCode.Value) : severity;
        }

        /// <summary>
        /// True if email sent successfully otherwise false.
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// An optional message about the email response. Typically an error message if sending the email fails.
        /// </summary>
        public string? Message { get; set; }

        /// <summary>
        /// The server error message severity.
        /// </summary>
        public SmtpErrorSeverity Severity { get; set; }

        /// <summary>
        /// The <see cref="SmtpStatusCode"/> returned from the server.
        /// </summary>
        public SmtpStatusCode? StatusCode { get; set; }

        /// <summary>
        /// Every severity except Permanent is retried, including FromStatusCode when no status code
        /// was given.
        /// </summary>
        public bool Retry => Severity != SmtpErrorSeverity.Permanent;

        /// <summary>
        /// Maps reply code ranges to severities: for example, 250 is OK, 354 is Intermediate, 421
        /// is Tranisent and 550 is Permanent.
        /// </summary>
        private SmtpErrorSeverity StatusCodeToSeverity(SmtpStatusCode statusCode)
        {
            int code = (int)statusCode;
            // Codes below 200 also fall into OK here.
            if (code < 300)
                return SmtpErrorSeverity.OK;
            if (code < 400)
                return SmtpErrorSeverity.Intermediate;
            if (code < 500)
                return SmtpErrorSeverity.Tranisent;
            return SmtpErrorSeverity.Permanent;
        }

    }
}
