/*
 * Turns notification messages into emails and sends them through one emailer held for the client
 * session. The constructor copies the SMTP settings from the plug-in. CreateClient must run before
 * SendMessage, because it builds the emailer that SendMessage uses; without it, _emailer is null
 * and the send falls into the catch block as a fatal error. CloseClient disposes the emailer.
 * SendMessage takes the body either from prebuilt text or by rendering the "Plain Text" and "Html"
 * templates, then turns the emailer's result into a NotificationSendResult with retry hints.
 */
using System;
using Continua.API.Extensions;
using Continua.API.Notifications;
using Continua.Shared.Exceptions;

namespace Continua.Notifications.Email
{
    /// <summary>
    ///     Provides the publisher implementation for sending Email messages.
    /// </summary>
    public class EmailNotificationSender : NotificationSender
    {
        /// <summary>
        /// Used for the emailer's connection timeout and also as the 30000 ms retry delay for
        /// failures that are not intermediate.
        /// </summary>
        private const int EmailerConnectionTimeout = 30000; // 30 secs

        /// <summary>
        /// Set by CreateClient, shared by every SendMessage call, and released by CloseClient.
        /// </summary>
        private IEmailer _emailer;

        private readonly string _serverAddress;
        private readonly int _port;
        private readonly string _userName;
        private readonly string _fromEmail;
        private readonly string? _fromDisplayName;
        private readonly string _password;
        private readonly SSLMode _secureSocketsMode;



        public EmailNotificationSender(EmailNotificationPlugIn plugIn)
        {
            // With a null plug-in every setting keeps its default value: null strings and port 0.
            if (plugIn == null)
                return;

            _serverAddress = plugIn.ServerAddress;
            _port = plugIn.Port;
            _userName = plugIn.UserName;
            _fromEmail = plugIn.FromEmail;
            _fromDisplayName = plugIn.FromDisplayName;
            // The password stays encrypted here and is decrypted only when ApplySettings passes it
            // to an emailer.
            _password = plugIn.Password;
            // Reading this property runs the plug-in getter, which turns a set UseSSL value into
            // an SSLMode and then clears UseSSL.
            _secureSocketsMode = plugIn.SecureSocketsMode;
        }

        private void ApplySettings(IEmailer emailer)
        {
            emailer.ConnectionTimeout = EmailerConnectionTimeout;
            emailer.Server = _serverAddress;
            emailer.Port = _port;
            emailer.UserName = _userName;
            emailer.FromEmail = _fromEmail;
            emailer.FromDisplayName = _fromDisplayName;
            // A null or empty password becomes an empty string and is not decrypted.
            emailer.Password = string.IsNullOrEmpty(_password) ? string.Empty : _password.Decrypt();
            emailer.SecureSocketsMode = _secureSocketsMode;
        }

        /// <summary>
		/// Create the required SMTP Client to handle sending emails to SMTP server.
		/// </summary>
		/// <param name="context">Context containing replacer and logger.</param>
		public override bool CreateClient(INotificationPlugInStartUpContext context) 
        {
            // Each call builds a fresh emailer from the copied settings, logging through the
            // start-up context.
            _emailer = new MailKitEmailer(context.Log);
            ApplySettings(_emailer);
            return true;
        }

        /// <summary>
        /// Sends a message.
        /// </summary>
        /// <param name="context">Context containing replacer and logger.</param>
        /// <param name="message">The message to send to the user provided in <see cref="NotificationMessage"/></param>
        /// <returns>A <see cref="NotificationSendResult"/> to indicate the result of the message sending.</returns>
        public override NotificationSendResult SendMessage(INotificationPlugInExecutionContext context, INotificationMessage message)
        {
            NotificationSendResult sendResult = new NotificationSendResult();

            // A message with no user returns the result untouched, with no error message set.
            if (message.User == null)
                return sendResult;

            string subject;
            string? plainBody = null;
            string? htmlBody = null;

            // The pattern both checks the type and binds emailUserPreferences, so a missing
            // preferences plug-in or one of another type fails here.
            if (context.UserPreferencesPlugIn is not EmailUserPreferencesPlugIn emailUserPreferences)
            {
                sendResult.ErrorMessage = $"Error sending email notification to '{message.User.UserName}' as the user preferences plug-in could not be found.";
                return sendResult;
            }

            if (!emailUserPreferences.IsValid(out string errorMessage))
            {
                sendResult.ErrorMessage = $"Could not send email notification to '{message.User.UserName}' as the user preferences are invalid: {errorMessage}";
                return sendResult;
            }

            // A non-empty PlainBody, or no model to render, means the message's own subject and
            // bodies are used as given. Otherwise the subject comes from the model and the bodies
            // are rendered from the templates.
            if (!string.IsNullOrEmpty(message.PlainBody) || message.Model == null)
            {
                subject = message.Subject;
                plainBody = message.PlainBody;
                htmlBody = message.HtmlBody;
            }
            else
            {
                subject = message.Model.Subject;
                if (message.Templates.ContainsKey("Plain Text"))
                {
                    plainBody = context.GenerateMessage(message.Templates["Plain Text"], message.Model);
                }

                // HTML is rendered only when the user prefers HTML and an "Html" template exists.
                // Plain text is rendered whenever its template exists.
                if (emailUserPreferences.UseHtmlFormat && message.Templates.ContainsKey("Html"))
                {
                    htmlBody = context.GenerateMessage(message.Templates["Html"], message.Model);
                }
            }

            // If nothing was produced, for example a model whose templates have neither key, the
            // body becomes a message such as "Template not found for model 'X' when sending email
            // notification to 'bob'", so an email is still sent.
            if (plainBody == null && htmlBody == null)
            {
                plainBody = message.Model == null ? "Model not supplied" : $"Template not found for model '{message.Model.Name}'";
                plainBody += $" when sending email notification to '{(message.User?.UserName ?? "Unknown user")}'";
            }

            // The HTML flag comes from the user's preferences, not from whether htmlBody is null.
            EmailMessage emailMessage = new EmailMessage(message.User, subject, emailUserPreferences.UseHtmlFormat, plainBody, htmlBody);

            context.Log.Debug("Email Notification Sender", "Sending email notification to {0} for user {1}.", message.User.Email, message.User.UserName);

            try
            {
                EmailerResult emailResult = _emailer.Send(emailMessage);
                sendResult.Success = emailResult.Success;

                if (!sendResult.Success)
                {
                    context.Log.Debug("Email Notification Sender", "Failed to send email notification: {0}", emailResult.Message);
                    sendResult.Retry = emailResult.Retry;
                    // A 3xx code such as 354 maps to Intermediate and waits 1000 ms. A 4xx code
                    // such as 450 maps to Tranisent and waits 30000 ms with the
                    // multiply-by-attempts flag set. Retry is false only for Permanent.
                    sendResult.PublisherRetryDelayInMilliseconds = emailResult.Severity == SmtpErrorSeverity.Intermediate ? 1000 : EmailerConnectionTimeout;
                    sendResult.MultiplyPublisherRetryDelayByNumberOfAttempts = emailResult.Severity == SmtpErrorSeverity.Tranisent;
                    sendResult.ErrorMessage = $"Failed to send email notification: {emailResult.Message}";
                    return sendResult;
                }

                sendResult.Success = true;
                context.Log.Debug("Email Notification Sender", "Email notification sent successfully");
            }
            catch (Exception ex)
            {
                // An exception is logged in full, while the result carries only ex.Message and no
                // retry hints.
                context.Log.Debug("Email Notification Sender", "Fatal error sending email notification:\n{0}", ex.ToDetailedString());
                sendResult.ErrorMessage = $"Fatal error sending email notification: {ex.Message}";
            }

            return sendResult;
        }

        public override void CloseClient()
		{
			// The null-conditional call makes closing a client that was never created do nothing.
			_emailer?.Dispose();
		}
    }
}
