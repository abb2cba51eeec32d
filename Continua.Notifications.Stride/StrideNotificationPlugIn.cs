/*
 * Defines the publisher settings used to send notifications to Stride, and the sender built from
 * them. The plug-in validates the settings and stores the access token or client secret encrypted.
 * During validation it sends a test message through a throwaway StrideSender. For a publisher id,
 * CreateSender makes a StrideNotificationSender that copies the settings. Its CreateClient builds
 * a StrideSender from the decrypted secret. SendMessage picks the recipient, format and body, then
 * turns the response into retry delays. CloseClient disposes the StrideSender.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Continua.API.Exceptions;
using Continua.API.Extensions;
using Continua.API.Notifications;
using Continua.API.PlugIns;
using Continua.Shared.Utils;

namespace Continua.Notifications.Stride
{
    /// <summary>
    /// The group-order attributes place the Stride properties before the Options properties.
    /// </summary>
    [Serializable]
    [PlugIn("Publisher", "Stride", HelpUrl = "https://docs.vendor.example/ci/1.0/x/stride")]
    [PlugInGroupOrder("Stride", 1)]
    [PlugInGroupOrder("Options", 2)]
    public class StrideNotificationPlugIn : NotificationPlugIn
    {
        private const string _plugInName = "Stride";
        public override string GetPluginName() => _plugInName;

        /// <summary>
        /// Returns the provider's own list instance, so the formats offered here are exactly those
        /// the provider knows.
        /// </summary>
        public override IList<string> GetTemplateFormats()
        {
            return StrideTemplateProvider.TemplateFormats;
        }

        /// <summary>
        /// Has no work to do on load, whether or not the plug-in was deserialized.
        /// </summary>
        public override void Loaded(bool deserialized)
        {
        }

        [PlugInProperty("Stride", "Cloud Id", IsRequired = true, Order = 1, Type = PlugInPropertyType.GeneralTextBox, Description = "The id of the Stride site the messages are sent to.")]
        public string CloudId { get; set; }

        /// <summary>
        /// The default names the ClientSecret member, so a new publisher uses client credentials
        /// until the access token method is picked.
        /// </summary>
        [PlugInProperty("Stride", "Authentication Method", Order = 2, Type = PlugInPropertyType.DropdownList, Default = nameof(StrideAuthenticationMethods.ClientSecret), ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
        public StrideAuthenticationMethods AuthenticationMethod { get; set; }

        /// <summary>
        /// Shown only for the AccessToken method. Values arriving through SetProtectedPropertyValue
        /// are stored encrypted.
        /// </summary>
        [PlugInProperty("Stride", "Access Token", Order = 3, Type = PlugInPropertyType.Password, Description = "A conversation access token.")]
        [VisibilityRule(nameof(AuthenticationMethod), PlugInRuleOperator.Equal, nameof(StrideAuthenticationMethods.AccessToken))]
        public string AccessToken { get; set; }

        [PlugInProperty("Stride", "Client Id", Order = 4, Type = PlugInPropertyType.GeneralTextBox, Description = "The client id of the Stride app.")]
        [VisibilityRule(nameof(AuthenticationMethod), PlugInRuleOperator.Equal, nameof(StrideAuthenticationMethods.ClientSecret))]
        public string ClientId { get; set; }

        [PlugInProperty("Stride", "Client Secret", Order = 5, Type = PlugInPropertyType.Password, Description = "The client secret of the Stride app.")]
        [VisibilityRule(nameof(AuthenticationMethod), PlugInRuleOperator.Equal, nameof(StrideAuthenticationMethods.ClientSecret))]
        public string ClientSecret { get; set; }

        /// <summary>
        /// A null array counts as both types being enabled, in CanSendToChannelOrRoom,
        /// CanSendToUsers and Validate alike.
        /// </summary>
        [PlugInProperty("Stride", "Subscription Types", Order = 6, Type = PlugInPropertyType.MultipleSelection, Default = nameof(StrideSubscriptionTypes.UsersAndGroups) + "," + nameof(StrideSubscriptionTypes.Conversations), ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
        public StrideSubscriptionTypes[] SubscriptionTypesEnabled { get; set; }

        [PlugInProperty("Stride", "Default Conversation", Order = 7, Type = PlugInPropertyType.GeneralTextBox, IsRequired = true, Description = "Specify the default conversation name (or id) for this publisher. This can be overridden when creating a subscription.")]
        public string DefaultConversation { get; set; }

        [PlugInProperty("Options", "Message Format", Group = "Options", Order = 8, Type = PlugInPropertyType.DropdownList, Default = nameof(StrideMessageFormat.Panel), ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
        public StrideMessageFormat MessageFormat { get; set; }

        /// <summary>
        /// The client id for the client credentials exchange, or null when the access token is
        /// used as it is.
        /// </summary>
        internal string GetClientId() => AuthenticationMethod == StrideAuthenticationMethods.ClientSecret ? ClientId : null;

        /// <summary>
        /// Returns the single stored secret that the chosen method needs, still encrypted; callers
        /// Decrypt it before use. With the access token method this is the token itself, and
        /// GetClientId returns null.
        /// </summary>
        internal string GetEncryptedSecret() => AuthenticationMethod == StrideAuthenticationMethods.ClientSecret ? ClientSecret : AccessToken;

        /// <summary>
        /// Names the subscription field that holds the conversation and offers DefaultConversation
        /// as its default. Conversations are allowed when SubscriptionTypesEnabled is null or lists
        /// them.
        /// </summary>
        public override bool CanSendToChannelOrRoom(out string channelFieldName, out string defaultChannel, out string channelServiceName)
        {
            channelFieldName = "Conversation";
            defaultChannel = this.DefaultConversation;
            channelServiceName = string.Empty;
            return this.SubscriptionTypesEnabled == null || this.SubscriptionTypesEnabled.Contains(StrideSubscriptionTypes.Conversations);
        }

        public override bool CanSendToUsers()
        {
            return this.SubscriptionTypesEnabled == null || SubscriptionTypesEnabled.Contains(StrideSubscriptionTypes.UsersAndGroups);
        }

        /// <summary>
        /// Hands out the stored, still encrypted values of the two secret properties. Any other
        /// property name goes to the base class.
        /// </summary>
        public override bool GetEncryptedPropertyValue(string propertyName, out string value)
        {
            if (propertyName.Equals(nameof(AccessToken), StringComparison.OrdinalIgnoreCase))
            {
                value = AccessToken;
                return true;
            }
            if (propertyName.Equals(nameof(ClientSecret), StringComparison.OrdinalIgnoreCase))
            {
                value = ClientSecret;
                return true;
            }
            return base.GetEncryptedPropertyValue(propertyName, out value);
        }

        /// <summary>
        /// Encrypts incoming values of the two secret properties before storing them, so values set
        /// this way are held only as ciphertext. Other property names go to the base class.
        /// </summary>
        public override bool SetProtectedPropertyValue(string propertyName, string value)
        {
            if (propertyName.Equals(nameof(AccessToken), StringComparison.OrdinalIgnoreCase))
            {
                AccessToken = value.Encrypt();
                return true;
            }
            if (propertyName.Equals(nameof(ClientSecret), StringComparison.OrdinalIgnoreCase))
            {
                ClientSecret = value.Encrypt();
                return true;
            }
            return base.SetProtectedPropertyValue(propertyName, value);
        }

        /// <summary>
        /// Checks in order: the cloud id, then the secret the chosen method needs, then the client
        /// id for the client secret method. Only the first gap is reported. For example, a
        /// ClientSecret publisher missing both secret and client id reports the missing secret.
        /// </summary>
        public override bool IsValid(out string errorMessage)
        {
            if (string.IsNullOrWhiteSpace(CloudId))
            {
                errorMessage = "No Cloud Id was provided";
                return false;
            }
            if (string.IsNullOrWhiteSpace(GetEncryptedSecret()))
            {
                errorMessage = AuthenticationMethod == StrideAuthenticationMethods.ClientSecret ? "No Client Secret was provided" : "No Access Token was provided";
                return false;
            }
            if (AuthenticationMethod == StrideAuthenticationMethods.ClientSecret && string.IsNullOrWhiteSpace(ClientId))
            {
                errorMessage = "No Client Id was provided";
                return false;
            }
            return base.IsValid(out errorMessage);
        }

        public override NotificationSender CreateSender(Guid publisherId)
        {
            return new StrideNotificationSender(this, publisherId);
        }

        /// <summary>
        /// Reports every failure by throwing ValidationException rather than returning false.
        /// Returning true means the test message was accepted.
        /// </summary>
        public override bool Validate(INotificationPlugInValidationContext context, Guid publisherId, string publisherName)
        {
            if (!IsValid(out string errorMessage))
            {
                throw new ValidationException(errorMessage);
            }

            try
            {
                var message = $"If you can read this, validation for publisher '{publisherName}' was successful";
                string userName = null;
                // The test message goes to this user's Stride name for the publisher when users
                // are enabled and the preferences plug-in is the Stride one. Otherwise it goes to
                // the default conversation.
                if ((SubscriptionTypesEnabled == null || SubscriptionTypesEnabled.Contains(StrideSubscriptionTypes.UsersAndGroups))
                    && context.UserPreferencesPlugIn is StrideUserPreferencesPlugIn strideUserPreferencesPlugIn)
                {
                    userName = strideUserPreferencesPlugIn.GetUserForPublisher(publisherId);
                }

                if (string.IsNullOrWhiteSpace(userName) && string.IsNullOrWhiteSpace(DefaultConversation))
                {
                    throw new ValidationException("Please provide a username for this publisher under your user preferences or a default conversation here to send a test Stride message to");
                }

                var strideSender = new StrideSender(context.Log, publisherId);
                try
                {
                    // Uses the Text format so the test stays plain whatever MessageFormat is set.
                    // The final true is passed only on this validation path.
                    strideSender.CreateClient(CloudId, GetClientId(), GetEncryptedSecret().Decrypt(), DefaultConversation, StrideMessageFormat.Text, true);
                    var response = string.IsNullOrWhiteSpace(userName)
                        ? strideSender.SendMessage(message, StrideSendToType.Conversation)
                        : strideSender.SendMessage(message, StrideSendToType.User, userNameOrEmailAddress: userName);
                    if (!response.Result)
                    {
                        throw new ValidationException($"Failed to send a test Stride message. Please check your Stride settings. Details: {response.ErrorMessage}");
                    }
                }
                finally
                {
                    // Runs in finally, so the throwaway sender is disposed even when sending
                    // throws.
                    strideSender.Dispose();
                }
            }
            catch (ValidationException)
            {
                // Rethrown unchanged so the general handler below does not wrap its message a
                // second time.
                throw;
            }
            catch (Exception exception)
            {
                // Any other exception becomes a ValidationException that carries its message, with
                // the original kept as the inner exception.
                throw new ValidationException($"An error occurred while sending a test Stride message. Please check your Stride settings. Details: {exception.Message}", exception);
            }

            return true;
        }
    }

    /// <summary>
    /// Sends messages for one publisher. Settings are copied from the plug-in at construction;
    /// CreateClient must succeed before SendMessage, and CloseClient releases the StrideSender.
    /// </summary>
    public class StrideNotificationSender : NotificationSender
    {
        private readonly Guid _publisherId;
        private string _cloudId;
        private string _clientId;
        /// <summary>
        /// Kept encrypted here and decrypted only when the client is created.
        /// </summary>
        private string _secret;
        private string _defaultConversation;
        private StrideMessageFormat _messageFormat;
        private StrideSender _strideSender;

        public StrideNotificationSender(NotificationPlugIn plugIn, Guid publisherId)
        {
            _publisherId = publisherId;
            var stridePlugIn = plugIn as StrideNotificationPlugIn;
            // When given another plug-in type, every setting stays null or default. CreateClient
            // then returns false because the secret is blank.
            if (stridePlugIn is null)
            {
                return;
            }

            _cloudId = stridePlugIn.CloudId;
            _clientId = stridePlugIn.GetClientId();
            _secret = stridePlugIn.GetEncryptedSecret();
            _defaultConversation = stridePlugIn.DefaultConversation;
            _messageFormat = stridePlugIn.MessageFormat;
        }

        public override bool CreateClient(INotificationPlugInStartUpContext context)
        {
            // Checks the stored ciphertext and its decrypted value, so a secret that decrypts to
            // blank also fails. Returning false leaves _strideSender null.
            if (string.IsNullOrWhiteSpace(_secret) || string.IsNullOrWhiteSpace(_secret.Decrypt()))
            {
                context.Log.Debug("Stride Notification Sender", "Attempted to create Stride client without providing an access token or client secret");
                return false;
            }
            _strideSender = new StrideSender(context.Log, _publisherId);
            _strideSender.CreateClient(_cloudId, _clientId, _secret.Decrypt(), _defaultConversation, _messageFormat);
            return true;
        }

        /// <summary>
        /// The template key of each message format; Default is sent as a panel.
        /// </summary>
        private static string GetTemplateFormat(StrideMessageFormat messageFormat)
        {
            switch (messageFormat)
            {
                case StrideMessageFormat.Text:
                    return StrideTemplateProvider.TextMessage;
                case StrideMessageFormat.Markdown:
                    return StrideTemplateProvider.MarkDownMessage;
                case StrideMessageFormat.Card:
                    return StrideTemplateProvider.ADFCardMessage;
                default:
                    // Default, and any value not listed above, is sent as a panel.
                    return StrideTemplateProvider.ADFPanelMessage;
            }
        }

        public override NotificationSendResult SendMessage(INotificationPlugInExecutionContext context, INotificationMessage message)
        {
            var result = new NotificationSendResult();
            // Messages without a user go to a conversation, which is message.ChannelOrRoom passed
            // to the send below.
            var sendTo = StrideSendToType.Conversation;
            string userName = null;
            var messageFormat = _messageFormat;

            if (message.User != null)
            {
                // A user message needs the Stride preferences plug-in to find that user's Stride
                // name for this publisher. Without the plug-in or without a name, the message
                // fails and nothing is sent.
                if (!(context.UserPreferencesPlugIn is StrideUserPreferencesPlugIn strideUserPreferencesPlugIn))
                {
                    result.ErrorMessage = $"Error sending Stride message to '{message.User.UserName}' as the user preferences plug-in could not be found.";
                    return result;
                }

                userName = strideUserPreferencesPlugIn.GetUserForPublisher(message.PublisherId);
                if (string.IsNullOrWhiteSpace(userName))
                {
                    result.ErrorMessage = $"Could not send Stride message to '{message.User.UserName}' as no Stride username was supplied";
                    return result;
                }

                sendTo = StrideSendToType.User;
                // The user's own format wins unless it is Default. For example, a Panel publisher
                // and a Markdown user send Markdown.
                if (strideUserPreferencesPlugIn.MessageFormat != StrideMessageFormat.Default)
                {
                    messageFormat = strideUserPreferencesPlugIn.MessageFormat;
                }
            }

            string body = null;
            // A plain body overrides everything: it is sent as text and no template is rendered.
            if (!string.IsNullOrEmpty(message.PlainBody))
            {
                body = message.PlainBody;
                messageFormat = StrideMessageFormat.Text;
            }

            var templateFormat = GetTemplateFormat(messageFormat);
            // Renders only when there is no plain body, there is a model, and a template exists
            // for the chosen format. The two ADF formats are JSON, so model values are
            // JSON-escaped as they are inserted; text and markdown get no escaping.
            if (body == null && message.Model != null && message.Templates.ContainsKey(templateFormat))
            {
                var isJson = templateFormat == StrideTemplateProvider.ADFCardMessage || templateFormat == StrideTemplateProvider.ADFPanelMessage;
                body = context.GenerateMessage(message.Templates[templateFormat], message.Model, isJson ? JsonUtils.EscapeValue : (Func<string, string>)null);
            }

            // Falls back to an explanatory text message. For example, a model named BuildFailed
            // with no template for the format gives "Template not found for model 'BuildFailed'
            // when sending Stride message to" followed by the user, the conversation or "Unknown
            // user".
            if (body == null)
            {
                body = message.Model == null ? "Model not supplied" : $"Template not found for model '{message.Model.Name}'";
                body += $" when sending Stride message to '{message.User?.UserName ?? message.ChannelOrRoom ?? "Unknown user"}'";
                messageFormat = StrideMessageFormat.Text;
            }

            try
            {
                context.Log.Debug("Stride Notification Sender", $"Sending Stride message '{body}'");
                var response = _strideSender.SendMessage(body, sendTo, message.ChannelOrRoom, userName, messageFormat);
                // A pause the sender chose wins over the reset time the rate limit headers gave.
                var pauseUntilTime = response.PublisherPauseUntilTime ?? response.ResetDateTimeUtc;
                if (pauseUntilTime != null)
                {
                    // Delays are measured in milliseconds from now. A reset instant 2.5 seconds
                    // ahead gives 2500.
                    result.PublisherRetryDelayInMilliseconds = (int)(pauseUntilTime.Value - DateTime.UtcNow).TotalMilliseconds;
                }
                if (response.FloodControlResetDateTimeUtc != null)
                {
                    result.FloodControlRetryDelayInMilliseconds = (int)(response.FloodControlResetDateTimeUtc.Value - DateTime.UtcNow).TotalMilliseconds;
                }
                // Copied whether or not the send succeeded, so the retry decision comes from the
                // response.
                result.Retry = response.Retry;
                if (!response.Result)
                {
                    result.ErrorMessage = $"Error sending Stride message '{body}': {response.ErrorMessage}";
                    return result;
                }
            }
            catch (Exception exception)
            {
                result.ErrorMessage = $"Error sending Stride message '{body}': {exception.Message}";
                return result;
            }

            context.Log.Debug("Stride Notification Sender", "Stride notification sent");
            result.Success = true;
            return result;
        }

        public override void CloseClient()
        {
            // Does nothing when CreateClient never created a sender.
            _strideSender?.Dispose();
        }
    }
}
