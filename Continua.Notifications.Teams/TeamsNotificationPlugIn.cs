/*
 * Defines the Teams publisher's settings, a webhook URL and a default message format, and turns
 * them into senders and validation checks. The URL is encrypted when set through
 * SetProtectedPropertyValue and handed out still encrypted by GetEncryptedPropertyValue; in this
 * class it is decrypted only in Validate, just before the test send. CreateSender passes this
 * instance to TeamsNotificationSender for real notifications, while Validate builds its own
 * TeamsSender to post one test message in the chosen format.
 */
using Continua.API.Exceptions;
using Continua.API.Notifications;
using Continua.API.PlugIns;
using System;
using System.Collections.Generic;
using Continua.API.Extensions;

namespace Continua.Notifications.Teams
{
	[Serializable]
	[PlugInAttribute("Publisher", "Teams", HelpUrl = "https://docs.selnelio.com/ci/1.0/x/19L5xN")]
	[PlugInGroupOrder("Teams", 1)]
	public class TeamsNotificationPlugIn : NotificationPlugIn
    {
        /// <summary>
        /// Holds the encrypted URL once it has been set through SetProtectedPropertyValue, which is
        /// why Validate decrypts it before use.
        /// </summary>
        [PlugInProperty("Teams", "Webhook URL", IsRequired = true, Order = 1, Type = PlugInPropertyType.GeneralTextBox, Description = "The web hook URL for your Continua CI connector for Microsoft Teams.", PlaceHolderText = "https://outlook.office.com/webhook/ab12c34d-e567-8fa9-b012-c3456d...")]
		public string WebhookUrl { get; set; }

		/// <summary>
		/// The dropdown options come from the enum's values with the Default entry hidden, and
		/// MessageCard is preselected.
		/// </summary>
		[PlugInProperty("Teams", "Message Format", Type = PlugInPropertyType.DropdownList, Order = 8, IsRequired = true, Default = "MessageCard", Description = "Specify the default message format for this publisher. This can be overridden in user preferences", ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter), ValueOptionsGetterExcludeDisplayNames = "Default")]
		public TeamsMessageFormat MessageFormat { get; set; }

        public override string GetPluginName()
        {
            return "Teams";
        }

        /// <summary>
        /// Returns the provider's shared list, so the plug-in and the template provider offer the
        /// same formats.
        /// </summary>
        public override IList<string> GetTemplateFormats()
        {
            return TeamsTemplateProvider.TemplateFormats;
        }

        public override void Loaded(bool deserialized)
        {
			
        }

        /// <summary>
        /// Reports that sending to a channel is supported while setting all three out values to
        /// empty strings.
        /// </summary>
        public override bool CanSendToChannelOrRoom(out string channelFieldName, out string defaultChannel, out string channelServiceName)
        {
            channelFieldName = string.Empty;
            defaultChannel = string.Empty;
            channelServiceName = string.Empty;
            return true;
        }

		public override bool CanSendToUsers()
		{
			return false;
		}

		/// <summary>
		/// For WebhookUrl, matched without regard to case, the stored value is returned as it is,
		/// already encrypted. Any other name is passed to the base class.
		/// </summary>
		public override bool GetEncryptedPropertyValue(string propertyName, out string value)
		{
			if (propertyName.Equals("WebhookUrl", StringComparison.OrdinalIgnoreCase))
			{
				value = WebhookUrl;
				return true;
			}
			return base.GetEncryptedPropertyValue(propertyName, out value);
		}

		/// <summary>
		/// Encrypts the incoming plain URL before storing it. Names other than WebhookUrl are
		/// passed to the base class.
		/// </summary>
		public override bool SetProtectedPropertyValue(string propertyName, string value)
		{
			if (propertyName.Equals("WebhookUrl", StringComparison.OrdinalIgnoreCase))
			{
			WebhookUrl = value.Encrypt();
				return true;
			}
			return base.SetProtectedPropertyValue(propertyName, value);
		}

		public override NotificationSender CreateSender(Guid publisherId)
        {
            return new TeamsNotificationSender(this, publisherId);
        }

        public override string ToString()
        {
            return string.Format("Message Format: {0}", MessageFormat);
        }

        /// <summary>
        /// Checks the settings, then posts a test message and returns true only if the send
        /// succeeds. A ValidationException passes through unchanged, and any other exception is
        /// wrapped in a ValidationException with the original as its inner exception, so callers
        /// see a single exception type.
        /// </summary>
        public override bool Validate(INotificationPlugInValidationContext context, Guid publisherId, string publisherName)
        {
            if (!IsValid(out string errorMessage))
            {
                throw new ValidationException(errorMessage);
            }
            try
            {
                string textMessage =
    @"If you can read this, validation for publisher '" + publisherName + @"' was successful";
                // The publisher name is spliced straight into both messages. A null context.User
                // leaves the Validating User fact empty, because ?. yields null and string
                // concatenation treats null as empty.
                string cardMessage =
    @"{
	""@type"": ""MessageCard"",
	""@context"": ""http://schema.org/extensions"",
	""themeColor"": ""#548dd4"",
	""summary"": ""If you can read this, validation for publisher '" + publisherName + @"' was successful"",
	""sections"": [{
		""activityTitle"": ""![Continua CI](https://cdn.selnelio.com/i/ci-c-3232.png) Successful Validation"",
		""activityText"": ""If you can read this, validation for publisher **" + publisherName + @"** was **successful**"",
		""activityImage"": ""https://cdn.selnelio.com/i/ci-c-3232.png"",
		""facts"": [{
			""name"": ""Publisher"",
			""value"": """ + publisherName + @"""
		}, {
			""name"": ""Validating User"",
			""value"": """ + context.User?.FullName + @"""
		}],
		""markdown"": true
	}]
}";


                var format = MessageFormat;
                var sender = new TeamsSender(context.Log, publisherId);
				// Decrypts the stored URL, which is kept in encrypted form.
				var url = WebhookUrl.Decrypt();
                sender.CreateClient(url, format, true);
                string message;
                switch (format)
                {
                    case TeamsMessageFormat.Text:
                        message = textMessage;
                        break;
                    // The default label shares the MessageCard branch, so any format value other
                    // than Text sends the card.
                    default:
                    case TeamsMessageFormat.MessageCard:
                        message = cardMessage;
                        break;
                }
                var response = sender.SendMessage(message);
                // A false Result becomes a ValidationException that carries the sender's error
                // message.
                if (!response.Result)
                {
                    throw new ValidationException("Failed to send a test Teams message. Please check your Teams publisher settings. Details: " + response.ErrorMessage);
                }
            }
            catch (ValidationException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new ValidationException("An error occurred while sending a test Teams message. Please check your Teams publisher settings. Details: " + e.Message, e);
            }
            return true;
        }
    }
}
