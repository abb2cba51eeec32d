using System;
using System.Collections.Generic;
using System.Net.Mail;
using Continua.API.Exceptions;
using Continua.API.Extensions;
using Continua.API.Notifications;
using Continua.API.PlugIns;

namespace Continua.Notifications.Email
{
    /// <summary>
    ///     Provides the plug-in configuration for the email notification extension.
    /// </summary>
    [PlugIn("Publisher", "Email", HelpUrl = "https://docs.example/ci/email-publisher")]
	[PlugInGroupOrder("Email", 1)]
	[PlugInGroupOrder("Advanced Options", 2)]
    [Serializable]
	public class EmailNotificationPlugIn : NotificationPlugIn
	{
        /// <summary>
        /// In milliseconds. Also used by the sender as the retry delay after non-intermediate
        /// failures.
        /// </summary>
        private const int EmailerConnectionTimeout = 30000; // 30 secs
        private SSLMode _secureSocketsMode;

        /// <summary>
        /// The default constructor for the email notification plug-in.
        /// </summary>
        public EmailNotificationPlugIn()
        {
            // Keeps the same values as the property defaults for instances built in code rather
            // than from the form.
            ConcurrentConnections = 1;
            MaxAttempts = 4;
        }

        /// <summary>
		///     Gets the String containing the name of this plug-in.
        /// </summary>
        public override string GetPluginName() 
        {
            return "Email";
        }

		/// <summary>
		///     Gets or sets the IPAddress or hostname of the email server to use for SMTP sessions.
		/// </summary>
		[PlugInProperty("Email", "Server Address", IsRequired = true)]
		public string ServerAddress { get; set; }

        /// <summary>
        ///     Gets or sets the TCP port over which SMTP sessions are conducted.
        /// </summary>
        [PlugInProperty("Email", "Port", 
            Type = PlugInPropertyType.Integer,
            CustomValidationRegex = "^[1-9][0-9]*$",
            CustomValidationMessage = " must be a positive integer.",
            Default = "25", 
            IsRequired = true)]
		public int Port { get; set; }

        /// <summary>
        /// Indicates whether to utilise SSL or not.
        /// </summary>
        public bool? UseSSL { get; set; }

        /// <summary>
        /// Gets what is to be used of SSL or TLS.
        /// </summary>
        public TLSMode TLSMode { get; set; }

        /// <summary>
        ///     Gets or sets the <see cref="SSLMode"/> that specifies which security protocol to use in SMTP session.
        /// </summary>
        [PlugInProperty("Email", "Secure Sockets Mode", 
            Type = PlugInPropertyType.DropdownList,
            ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter),
            Default = "Automatic", 
            HoverInformation = "<ul>\r\n\t\t\t\t\t\t\t\t<li><strong>No SSL or TLS</strong>: Do not attempt to secure connection.</li>\r\n\t\t\t\t\t\t\t\t<li><strong>Automatic</strong>: The SSL or TLS options will be decided based on the port.</li>\r\n\t\t\t\t\t\t\t\t <li><strong>SSL On Connect</strong>: The connection should use SSL or TLS encryption immediately.</li>\r\n\t\t\t\t\t\t\t\t <li><strong>Start TLS</strong>: The connection will use TLS encryption immediately after reading the greeting and capabilities of the server. If the server does not support TLS then the connection will fail.</li>\r\n\t\t\t\t\t\t\t\t<li><strong>Start TLS When Available</strong>: The connection will use TLS encryption immediately after reading the greeting and capabilities of the server, but only if the server supports the STARTTLS extension.</li></ul>")]
        public SSLMode SecureSocketsMode
        {
            // Migrates legacy settings: a stored UseSSL value is converted to an SSLMode once, the
            // first time this is read.
            get
            {
                if (UseSSL != null)
                {
                    if (UseSSL.Value)
                    {
                        // Implicit TLS means SSL on connect; explicit TLS means STARTTLS
                        // when the server offers it.
                        if (TLSMode == TLSMode.Implicit)
                            _secureSocketsMode = SSLMode.SslOnConnect;
                        else
                            _secureSocketsMode = SSLMode.StartTlsWhenAvailable;
                    }
                    else
                    {
                        // Legacy "SSL off" becomes Automatic, which decides security from the port
                        // rather than forcing plain text.
                        _secureSocketsMode = SSLMode.Automatic;
                    }
                    // Clearing the flag makes the migration run once, so a SecureSocketsMode set
                    // afterwards is not overwritten.
                    UseSSL = null;
                }
                return _secureSocketsMode;
            }
            set { _secureSocketsMode = value; }
        }

		/// <summary>
		///     Gets or sets the "From" email address to put in the header of any emails sent by the plug-in.
		/// </summary>
		[PlugInProperty("Email", "From Email", IsRequired = true)]
		public string FromEmail { get; set; }

		/// <summary>
		///     Gets or sets the "From" display name to put in the header of any emails sent by the plug-in.
		/// </summary>
		[PlugInProperty("Email", "From Display Name", Default = "Continua CI Email Publisher")]
		public string FromDisplayName { get; set; }

        /// <summary>
        ///     Gets or sets the username if SMTP AUTH is required.
        /// </summary>
        [PlugInProperty("Email", "Username")]
		public string UserName { get; set; }

		/// <summary>
		///     Gets or sets the password if SMTP AUTH is required.
		/// </summary>
		[PlugInProperty("Email", "Password", Type = PlugInPropertyType.Password)]
		public string Password { get; set; }


        /// <summary>
        /// Gets or set the maximum number of connections to email server that can be created.
        /// </summary>
        [PlugInProperty("Email", "Concurrent Connections", Description = "Maximum number of concurrent threads used when sending email notifications. The default is 1. Increasing this number may trigger message rate limits on the email server.",
            Type = PlugInPropertyType.Integer, Group = "Advanced Options", UseSmallInputBox = true, WiderLabel = true,
            CustomValidationRegex = "^[1-9][0-9]*$",
            CustomValidationMessage = " must be a positive integer.",
            Default = "1",
            IsRequired = true)]
        public int ConcurrentConnections { get; set; }

        /// <summary>
        /// Gets or set the maximum number of messages that can be sent by each connection before closing the connection.
        /// </summary>
        [PlugInProperty("Email", "Messages Per Connection", Description = "Maximum number of queued email notifications to send in a single connection to the email server. The default is 3. Decrease this number if blacklisted by the email server's spam filters.",
            Type = PlugInPropertyType.Integer, Group = "Advanced Options", UseSmallInputBox = true, WiderLabel = true,
            CustomValidationRegex = "^[1-9][0-9]*$",
            CustomValidationMessage = " must be a positive integer.",
            Default = "3",
            IsRequired = true)]
        public int MessagesPerConnection { get; set; }

        /// <summary>
        /// Gets or set the maximum number of attempts to send a message in case of temporary network errors.
        /// </summary>
        [PlugInProperty("Email", "Maximum Send Attempts", Description = "Maximum number of retry attempts after a transient email messaging failure. The default is 4. Decrease this number if blacklisted by the email server's spam filters.",
            Type = PlugInPropertyType.Integer, Group = "Advanced Options", UseSmallInputBox = true, WiderLabel = true,
            CustomValidationRegex = "^[1-9][0-9]*$",
            CustomValidationMessage = " must be a positive integer.",
            Default = "4",
            IsRequired = true)]
        public int MaxAttempts { get; set; }

        #region Framework overrides and methods
		/// <summary>
		///     Gets the encrypted value of the specified property.
		/// </summary>
		public override bool GetEncryptedPropertyValue(string propertyName, out string value)
		{
			// Returns the stored value unchanged, because Password already holds the encrypted
			// form.
			if (propertyName.Equals("Password"))
			{
				value = Password;
				return true;
			}

			// If we don't recognise it, tell the base to use reflection
			return base.GetEncryptedPropertyValue(propertyName, out value);
		}

		/// <summary>
		///     Sets the specified property to the specified value using the Encrypted property type.
		/// </summary>
		public override bool SetProtectedPropertyValue(string propertyName, string value)
		{
			if (propertyName.Equals("Password"))
			{
				// Stored encrypted; ApplySettings decrypts it only when configuring an emailer.
				Password = value.Encrypt();
				return true;
			}

			// If we don't recognise it, tell the base to use reflection
			return base.SetProtectedPropertyValue(propertyName, value);
		}

		/// <summary>
		///     Creates a new sender for this plug-in.
		/// </summary>
        /// <param name="publisherId">The Id of the publisher the client is being created for.</param>
        public override NotificationSender CreateSender(Guid publisherId)
		{
			return new EmailNotificationSender(this);
		}

		#endregion

		#region Private methods

		/// <summary>
		///     Tests if the plug-in is properly configured.
		/// </summary>
		public override bool IsValid(out String errorMessage)
		{
            // Checks run cheapest first, so the first missing field is reported before address
            // parsing.
            if (string.IsNullOrWhiteSpace(FromEmail))
            {
                errorMessage = "Missing 'From Email' address";
                return false;
            }
			if (string.IsNullOrWhiteSpace(ServerAddress))
			{
				errorMessage = "Missing Server address";
				return false;
			}
			// The form regex only forces a positive number, so the upper TCP port limit is checked
			// here.
			if (Port < 1 || Port > 65535)
			{
				errorMessage = $"Incorrect Port number: {Port}";
				return false;
			}

            try
            {
                // Parsing is used only for its exception; the parsed address is thrown away.
                _ = new MailAddress(FromEmail);
            }
            catch (Exception ex)
            {
                errorMessage = $"Invalid 'From Email' address: {ex.Message}";
                return false;
            }
			return base.IsValid(out errorMessage);
		}

        private void ApplySettings(IEmailer emailer)
        {
            emailer.ConnectionTimeout = EmailerConnectionTimeout;
            emailer.Server = ServerAddress;
            emailer.Port = Port;
            emailer.UserName = UserName;
            emailer.FromEmail = FromEmail;
            emailer.FromDisplayName = FromDisplayName;
            // A null or empty password is passed as empty, so Decrypt is never called on it.
            emailer.Password = string.IsNullOrEmpty(Password) ? string.Empty : Password.Decrypt();
            emailer.SecureSocketsMode = SecureSocketsMode;
        }
        #endregion

        /// <summary>
        ///     Sends a test email to the authenticating user.
        /// </summary>
        public override bool Validate(INotificationPlugInValidationContext context, Guid publisherId, string publisherName)
        {
            // Configuration errors are reported without opening a connection.
            if (!IsValid(out string errorMessage))
                throw new ValidationException(errorMessage);

            try
            {
                string body = "<html><head><body><h1>If you can read this, validation for publisher '" + publisherName + "' was successful</h1></body></head></html>";
                string plainBodyWhereNeeded = "If you can read this, validation " + " for publisher '" + publisherName + "' was successful";
                // The message goes to the validating user, carrying both bodies so either format
                // can show it.
                EmailMessage message = new EmailMessage(context.User, "Continua email validation test", true, plainBodyWhereNeeded, body);
                // A separate emailer is disposed after the test, so the test connection never
                // touches running senders.
                using (IEmailer emailer = new MailKitEmailer(context.Log))
                {
                    ApplySettings(emailer);

                    EmailerResult sendResult = emailer.Send(message);
                    if (!sendResult.Success)
                    {
                        throw new ValidationException(
                            "An error occurred while sending a test email. Please check your email settings. Details: " +
                            sendResult.Message);
                    }

                    return true;

                }
            }
            catch (Exception ex)
            {
                // Also catches the ValidationException thrown above, so a failed send is wrapped a
                // second time and its detail text repeats.
                throw new ValidationException("An error occurred while sending a test email. Please check your email settings. Details: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Returns a list of template formats supported by this plug-in.
        /// </summary>
        public override IList<string> GetTemplateFormats()
        {
            return EmailTemplateProvider.TemplateFormats;
        }

        public override void Loaded(bool deserialized)
        {
            
        }

        /// <summary>
        /// This setting sets the number of sender threads, and through them the number of parallel
        /// SMTP connections.
        /// </summary>
        public override int GetMaximumConcurrentThreads()
        {
            return ConcurrentConnections;
        }

        /// <summary>
        /// Messages sent per connection, set by Messages Per Connection.
        /// </summary>
        public override int GetBurstRate()
        {
            return MessagesPerConnection;
        }

        public override int GetMaxAttempts()
        {
            return MaxAttempts;
        }

        public override string ToString()
        {
            // Identifies the publisher by server and port in logs and lists.
            return $"{ServerAddress}:{Port}";
        }
    }
}
