/*
 * Defines a notification publisher that posts to Slack, together with the sender that does the
 * posting. The plug-in holds the settings edited in the publisher form and keeps the access token
 * encrypted. It checks those settings by sending a test message in Validate, and hands them to a
 * new SlackNotificationSender in CreateSender. The sender copies the values, builds a
 * SlackWebApiSender in CreateClient, which must run before SendMessage, and disposes it in
 * CloseClient. SendMessage picks the channel, renders the text and any attachments, and turns
 * Slack's reply into a send result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Continua.API.Extensions;
using Continua.API.Notifications;
using Continua.API.PlugIns;
using Continua.Shared.Exceptions;
using Continua.Shared.Utils;
using Newtonsoft.Json.Linq;
using ValidationException = Continua.API.Exceptions.ValidationException;

namespace Continua.Notifications.Slack
{
    /// <summary>
    /// The attributes register the class as a publisher plug-in and order its property groups, with
    /// Slack first and Options second.
    /// </summary>
    [Serializable]
    [PlugIn("Publisher", "Slack", HelpUrl = "https://docs.vendor.example/ci/1.0/x/slack")]
    [PlugInGroupOrder("Slack", 1)]
    [PlugInGroupOrder("Options", 2)]
    public class SlackNotificationPlugIn : NotificationPlugIn
    {
        private const string _plugInName = "Slack";
        public override string GetPluginName() => _plugInName;

        /// <summary>
        /// Returns the list owned by SlackTemplateProvider, so the plug-in and its provider report
        /// the same formats.
        /// </summary>
        public override IList<string> GetTemplateFormats()
        {
            return SlackTemplateProvider.TemplateFormats;
        }

        /// <summary>
        /// Nothing needs rebuilding after loading; a sender reads the properties only when it is
        /// created.
        /// </summary>
        public override void Loaded(bool deserialized)
        {
        }

        /// <summary>
        /// Held encrypted: SetProtectedPropertyValue encrypts what is set through it, and every use
        /// in this file decrypts it first.
        /// </summary>
        [PlugInProperty("Slack", "Bot User OAuth Access Token", Order = 1, Type = PlugInPropertyType.Password, PlaceHolderText = "xoxb-...", Description = "The access token of a Slack app's bot user with the chat:write scope.", IsRequired = true)]
        public string AccessToken { get; set; }

        /// <summary>
        /// The default enables both types. Where the array is null, CanSendToChannelOrRoom,
        /// CanSendToUsers and Validate all treat both types as enabled.
        /// </summary>
        [PlugInProperty("Slack", "Subscription Types", Order = 2, Type = PlugInPropertyType.MultipleSelection, Default = nameof(SlackSubscriptionTypes.UsersAndGroups) + "," + nameof(SlackSubscriptionTypes.Channels), ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
        public SlackSubscriptionTypes[] SubscriptionTypesEnabled { get; set; }

        /// <summary>
        /// Given to the Slack client when it is created, and used by Validate when the user has set
        /// no channel for this publisher.
        /// </summary>
        [PlugInProperty("Slack", "Default Channel", Order = 3, Type = PlugInPropertyType.GeneralTextBox, Description = "Specify the default channel for this publisher e.g. #general, or a member id to direct all messages to a Slack user. This can be overridden when creating a subscription.")]
        [VisibilityRule(nameof(SubscriptionTypesEnabled), PlugInRuleOperator.Contains, nameof(SlackSubscriptionTypes.Channels))]
        public string DefaultChannel { get; set; }

        [PlugInProperty("Options", "Bot User Name", Group = "Options", Order = 4, Type = PlugInPropertyType.GeneralTextBox, Description = "The name that messages are shown as sent by. Leave blank to use the name of the app's bot user.")]
        public string UserName { get; set; }

        [PlugInProperty("Options", "Icon Emoji", Group = "Options", Order = 5, Type = PlugInPropertyType.GeneralTextBox, PlaceHolderText = ":robot_face:", Description = "An emoji to show as the icon of messages. Overrides the icon URL.")]
        public string IconEmoji { get; set; }

        [PlugInProperty("Options", "Icon URL", Group = "Options", Order = 6, Type = PlugInPropertyType.GeneralTextBox, Description = "The URL of an image to show as the icon of messages.")]
        public string IconUrl { get; set; }

        /// <summary>
        /// When false, SendMessage never renders the Attachments template and sends text only.
        /// </summary>
        [PlugInProperty("Options", "Include attachments", Group = "Options", Order = 7, Default = "True", Type = PlugInPropertyType.Boolean, Description = "Specify whether messages should include attachments using the attachments message template.")]
        public bool IncludeAttachments { get; set; }

        /// <summary>
        /// Channel subscriptions are allowed only when Channels is selected or nothing is saved;
        /// the field is reported as 'Channel', with DefaultChannel as its default and an empty
        /// channel service name.
        /// </summary>
        public override bool CanSendToChannelOrRoom(out string channelFieldName, out string defaultChannel, out string channelServiceName)
        {
            channelFieldName = "Channel";
            defaultChannel = this.DefaultChannel;
            channelServiceName = string.Empty;
            return this.SubscriptionTypesEnabled == null || this.SubscriptionTypesEnabled.Contains(SlackSubscriptionTypes.Channels);
        }

        /// <summary>
        /// The same null rule as for channels: when no selection is saved, user subscriptions are
        /// allowed.
        /// </summary>
        public override bool CanSendToUsers()
        {
            return this.SubscriptionTypesEnabled == null || SubscriptionTypesEnabled.Contains(SlackSubscriptionTypes.UsersAndGroups);
        }

        /// <summary>
        /// For AccessToken, matched ignoring case, this returns the stored value, which is still
        /// encrypted; other properties are left to the base class.
        /// </summary>
        public override bool GetEncryptedPropertyValue(string propertyName, out string value)
        {
            if (propertyName.Equals(nameof(AccessToken), StringComparison.OrdinalIgnoreCase))
            {
                value = AccessToken;
                return true;
            }
            return base.GetEncryptedPropertyValue(propertyName, out value);
        }

        /// <summary>
        /// The incoming token is encrypted before it is stored; any other property name goes to the
        /// base class.
        /// </summary>
        public override bool SetProtectedPropertyValue(string propertyName, string value)
        {
            if (propertyName.Equals(nameof(AccessToken), StringComparison.OrdinalIgnoreCase))
            {
                AccessToken = value.Encrypt();
                return true;
            }
            return base.SetProtectedPropertyValue(propertyName, value);
        }

        public override NotificationSender CreateSender(Guid publisherId)
        {
            // The publisher id is not used; each sender takes its own copy of the current
            // settings.
            return new SlackNotificationSender(this);
        }

        public override bool Validate(INotificationPlugInValidationContext context, Guid publisherId, string publisherName)
        {
            // Rule failures reported by IsValid are thrown before any network call is made.
            if (!IsValid(out string errorMessage))
            {
                throw new ValidationException(errorMessage);
            }

            try
            {
                // A token that is blank, or that decrypts to blank, is rejected before any client
                // is built.
                if (string.IsNullOrWhiteSpace(this.AccessToken) || string.IsNullOrWhiteSpace(this.AccessToken.Decrypt()))
                {
                    throw new ValidationException("No Access Token was provided");
                }

                var message = $"If you can read this, validation for publisher *{publisherName}* was successful";

                string channel = null;
                // The test goes to the validating user's own channel for this publisher when user
                // subscriptions are enabled and Slack preferences exist. If there is none, or it
                // is blank, the test goes to DefaultChannel; with no preference and '#general'
                // set, it goes to '#general'.
                if ((this.SubscriptionTypesEnabled == null || SubscriptionTypesEnabled.Contains(SlackSubscriptionTypes.UsersAndGroups))
                    && context.UserPreferencesPlugIn is SlackUserPreferencesPlugIn slackUserPreferencesPlugIn)
                {
                    channel = slackUserPreferencesPlugIn.GetChannelForPublisher(publisherId);
                }

                if (string.IsNullOrWhiteSpace(channel))
                {
                    channel = this.DefaultChannel;
                }

                if (string.IsNullOrWhiteSpace(channel))
                {
                    throw new ValidationException("Please provide a channel for this publisher under your user preferences or a default channel here to send a test Slack message to");
                }

                // The client exists only for this one test and is disposed when the test ends.
                using (var slackSender = new SlackWebApiSender(context.Log))
                {
                    slackSender.CreateClient(this.AccessToken.Decrypt(), channel, this.IconEmoji, this.IconUrl, this.UserName);
                    var response = slackSender.SendMessage($"*Continua CI Test Notification*\n{message}", null, channel);
                    if (!response.Success)
                    {
                        throw new ValidationException($"Failed to send a test Slack message. Please check your Slack settings. Details: {response.ErrorMessage}");
                    }
                }
            }
            catch (ValidationException)
            {
                // ValidationExceptions raised above pass through unchanged; any other error is
                // wrapped below, so callers only ever receive a ValidationException.
                throw;
            }
            catch (Exception exception)
            {
                throw new ValidationException($"An error occurred while sending a test Slack message. Please check your Slack settings. Details: {exception.Message}", exception);
            }

            return true;
        }
    }

    /// <summary>
    /// Holds copies of the plug-in's settings taken when it is constructed; later changes to the
    /// plug-in do not reach an existing sender.
    /// </summary>
    public class SlackNotificationSender : NotificationSender
    {
        private string _accessToken;
        private string _channel;
        private string _iconEmoji;
        private string _iconUrl;
        private string _userName;
        private bool _includeAttachments;
        /// <summary>
        /// Set only by a successful CreateClient, which must come before SendMessage.
        /// </summary>
        private ISlackSender _slackSender;

        public SlackNotificationSender(NotificationPlugIn plugIn)
        {
            var slackPlugIn = plugIn as SlackNotificationPlugIn;
            // Any other plug-in type leaves every field at its default, so CreateClient then finds
            // no token and returns false.
            if (slackPlugIn is null)
            {
                return;
            }

            _accessToken = slackPlugIn.AccessToken;
            _channel = slackPlugIn.DefaultChannel;
            _iconEmoji = slackPlugIn.IconEmoji;
            _iconUrl = slackPlugIn.IconUrl;
            _userName = slackPlugIn.UserName;
            _includeAttachments = slackPlugIn.IncludeAttachments;
        }

        /// <summary>
        /// Returns false when there is no usable token, in which case no sender is created.
        /// </summary>
        public override bool CreateClient(INotificationPlugInStartUpContext context)
        {
            // The same blank-token test as in Validate. The decrypted token goes to the client,
            // while the field keeps the encrypted one.
            if (string.IsNullOrWhiteSpace(_accessToken) || string.IsNullOrWhiteSpace(_accessToken.Decrypt()))
            {
                context.Log.Debug("Slack Notification Sender", "Attempted to create Slack Web Api client without providing an Access Token");
                return false;
            }
            context.Log.Debug("Slack Notification Sender", "Creating Slack client");
            var slackSender = new SlackWebApiSender(context.Log);
            slackSender.CreateClient(_accessToken.Decrypt(), _channel, _iconEmoji, _iconUrl, _userName);
            _slackSender = slackSender;
            return true;
        }

        /// <summary>
        /// Expects an object shaped like {"Text": "...", "Attachments": [ ... ]} and returns the
        /// attachments array as JSON, or null when there is none.
        /// </summary>
        private static string GetAttachmentsJson(ISimpleLogger log, string json, out string text)
        {
            text = null;
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }

            try
            {
                // The input is trimmed before parsing. A missing Text leaves text null, and an
                // Attachments value that is absent or not an array gives null. For example,
                // {"Text":"Build 5 failed","Attachments":[{"color":"danger"}]} yields the text
                // "Build 5 failed" and the array's JSON. Invalid JSON is logged at debug level and
                // also gives null, so the message is then sent without attachments.
                var root = JToken.Parse(json.Trim());
                text = root["Text"]?.Value<string>();
                return root["Attachments"] is JArray attachments ? attachments.ToString() : null;
            }
            catch (Exception exception)
            {
                log.Debug("Slack Notification Sender", "An error occurred when parsing attachments json: {0}", exception.Message);
                return null;
            }
        }

        public override NotificationSendResult SendMessage(INotificationPlugInExecutionContext context, INotificationMessage message)
        {
            context.Log.Debug("Slack Notification Sender", "Sending Slack message");
            var notificationMessageResult = new NotificationSendResult();
            string channel = null;
            // When a Slack user preference exists, it alone decides the channel, even if it yields
            // none; only without one is the subscription's ChannelOrRoom used. Invalid preferences
            // end the send with an error and no retry.
            if (context.UserPreferencesPlugIn is SlackUserPreferencesPlugIn slackUserPreferencesPlugIn)
            {
                if (!slackUserPreferencesPlugIn.IsValid(out var error))
                {
                    notificationMessageResult.ErrorMessage = $"Could not send Slack message to '{message.User?.UserName ?? "Unknown user"}' as the user preferences are invalid: {error}";
                    return notificationMessageResult;
                }

                channel = slackUserPreferencesPlugIn.GetChannelForPublisher(message.PublisherId);
            }
            else if (!string.IsNullOrWhiteSpace(message.ChannelOrRoom))
            {
                channel = message.ChannelOrRoom;
            }

            string messageText = null;
            // The text is chosen in order: the plain body if it is non-empty, otherwise the Text
            // template rendered with the model, otherwise a fallback naming the problem, so Slack
            // still receives a message.
            if (!string.IsNullOrEmpty(message.PlainBody))
            {
                messageText = message.PlainBody;
            }

            if (messageText is null && message.Model != null && message.Templates.ContainsKey("Text"))
            {
                messageText = context.GenerateMessage(message.Templates["Text"], message.Model);
            }

            if (messageText is null)
            {
                messageText = message.Model is null ? "Model not supplied" : $"Template not found for model '{message.Model.Name}'";
                messageText += $" when sending Slack message to '{message.User?.UserName ?? "Unknown user"}'";
            }

            string attachmentsJson = null;
            // Attachment values are JSON-escaped while rendering so that the result can parse.
            // When it parses and carries a non-blank Text, that text replaces the message text.
            if (this._includeAttachments && message.Model != null && message.Templates.ContainsKey("Attachments"))
            {
                var attachmentsText = context.GenerateMessage(message.Templates["Attachments"], message.Model, JsonUtils.EscapeValue);
                attachmentsJson = GetAttachmentsJson(context.Log, attachmentsText, out var attachmentsMessageText);
                if (!(attachmentsJson is null) && !string.IsNullOrWhiteSpace(attachmentsMessageText))
                {
                    messageText = attachmentsMessageText;
                }
            }

            try
            {
                context.Log.Debug("Slack Notification Sender", $"Sending Slack message '{messageText}' to '{channel}'");
                var response = this._slackSender.SendMessage(messageText, attachmentsJson, channel);
                if (!response.Success)
                {
                    // Only rate limiting asks for a retry: a RetryAfter of 30 sets a 30000 ms
                    // delay, and 0 sets -1. Every failure also gets an error message that includes
                    // the text and channel.
                    if (response.IsRateLimited)
                    {
                        // Retry-After is in seconds; without one the host's own delay is used.
                        notificationMessageResult.PublisherRetryDelayInMilliseconds = response.RetryAfter > 0 ? response.RetryAfter * 1000 : -1;
                        notificationMessageResult.Retry = true;
                    }
                    notificationMessageResult.ErrorMessage = $"Error sending Slack message '{messageText}' to '{channel}': {response.ErrorMessage}";
                    return notificationMessageResult;
                }
            }
            catch (Exception exception)
            {
                // Exceptions become a failed result instead of propagating; the full details go to
                // the debug log, and only the message goes into the result.
                context.Log.Debug("Slack Notification Sender", $"Returning error message after an error occurred while sending Slack message '{messageText}' to '{channel}'. Error details: {exception.ToDetailedString()}");
                notificationMessageResult.ErrorMessage = $"Error sending Slack message '{messageText}' to '{channel}': {exception.Message}";
                return notificationMessageResult;
            }

            context.Log.Debug("Slack Notification Sender", "Slack notification sent");
            // Success is set only after Slack has accepted the message.
            notificationMessageResult.Success = true;
            return notificationMessageResult;
        }

        public override void CloseClient()
        {
            // Does nothing when no client was ever created.
            _slackSender?.Dispose();
        }
    }
}
