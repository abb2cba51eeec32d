/*
 * Holds the Mattermost connection settings an administrator enters and posts build notifications
 * with them. The plug-in works out which recipients it supports from the selected subscription
 * types, stores the access token encrypted, checks its settings by posting a test message, and
 * creates a sender. The sender copies the settings when built, makes a REST client in
 * CreateClient, and in SendMessage picks a target, renders text and optional attachments from
 * templates, and turns the REST response into a send result with retry delay and rate limit.
 * CloseClient disposes the REST client.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValidationException = Continua.API.Exceptions.ValidationException;
using Continua.API.Extensions;
using Continua.API.Notifications;
using Continua.API.PlugIns;
using Continua.Shared.Utils;
using Continua.Shared.Exceptions;
using Newtonsoft.Json.Linq;

namespace Continua.Notifications.Mattermost
{
    /// <summary>
    /// Publisher plug-in whose properties are split into the Mattermost, Options and Advanced
    /// groups declared above. It keeps the token encrypted and hands a snapshot of its settings to
    /// each sender it creates.
    /// </summary>
    [Serializable]
    [PlugInAttribute("Publisher", "Mattermost", HelpUrl = "https://docs.vendor.example/ci/1.0/x/1pA7tM")]
    [PlugInGroupOrder("Mattermost", 1)]
    [PlugInGroupOrder("Options", 2)]
    [PlugInCategoryDescription("Advanced", "Advanced")]
    public class MattermostNotificationPlugIn : NotificationPlugIn
    {
        private const string _plugInName = "Mattermost";
        public override string GetPluginName() => _plugInName;

        /// <summary>
        /// SendMessage later looks up templates under the keys "Markdown" and "Attachments" in the
        /// message's template set.
        /// </summary>
        public override IList<string> GetTemplateFormats()
        {
            return MattermostTemplateProvider.TemplateFormats;
        }

        /// <summary>
        /// The plug-in keeps no derived state, so nothing has to be rebuilt after loading or
        /// deserialization.
        /// </summary>
        public override void Loaded(bool deserialized)
        {
        }

        [PlugInProperty("Mattermost", "Server URL", IsRequired = true, Order = 1, Type = PlugInPropertyType.GeneralTextBox, Description = "The base URL of the Mattermost service.", PlaceHolderText = "https://mattermostserver:8065")]
        public string ServerUrl { get; set; }

        [PlugInProperty("Mattermost", "Personal Access Token", Order = 3, Type = PlugInPropertyType.Password, PlaceHolderText = "9xqdqzbolppo1yueho69om861c", Description = "A personal access token associated with a Mattermost account or bot. See <a href=\"https://docs.mattermost.com/developer/personal-access-tokens.html\" target =\"_blank\">Personal Access Tokens</a>.", IsRequired = true)]
        public string PersonalAccessToken { get; set; }

        /// <summary>
        /// Defaults to both subscription types; the CanSendTo methods treat a null array as every
        /// type enabled.
        /// </summary>
        [PlugInProperty("Mattermost", "Subscription Types", Order = 4, Type = PlugInPropertyType.MultipleSelection, Default = nameof(MattermostSubscriptionTypes.UsersAndGroups) + "," + nameof(MattermostSubscriptionTypes.Channels), ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]        
        public MattermostSubscriptionTypes[] SubscriptionTypesEnabled { get; set; }

        [PlugInProperty("Mattermost", "Team Name", Order = 5, Type = PlugInPropertyType.GeneralTextBox, IsRequired = true, Description = "Specify the name of a team containing channels that this publisher can send messages to.")]
        [VisibilityRule(nameof(SubscriptionTypesEnabled), PlugInRuleOperator.Contains, "")]
        public string TeamName { get; set; }

        /// <summary>
        /// The default channel is given to the REST client and is also the test target when no user
        /// preference names a channel.
        /// </summary>
        [PlugInProperty("Mattermost", "Default Channel", Order = 6, Type = PlugInPropertyType.GeneralTextBox, IsRequired = true, Description = "Specify the default channel for this publisher e.g. town-square, or a member id to direct all messages to a Mattermost user e.g. @matt_most. This can be overridden when creating a subscription.")]
        [VisibilityRule(nameof(SubscriptionTypesEnabled), PlugInRuleOperator.NotContains, nameof(MattermostSubscriptionTypes.Channels))]
        public string DefaultChannel { get; set; }

        [PlugInProperty("Mattermost", "Include attachments", Group = "Options", Order = 9, Default = "True", Type = PlugInPropertyType.Boolean, Description = "Specify whether messages should include attachments using the attachments message template.")]
        [VisibilityRule(nameof(SubscriptionTypesEnabled), PlugInRuleOperator.Contains, "")]
        public bool IncludeAttachments { get; set; }

        /// <summary>
        /// The value is returned unchanged by RateLimit(); a limit read from responses is reported
        /// separately through the sender's ResponseRateLimit.
        /// </summary>
        [PlugInProperty("Advanced", "Maximum Requests per Second", Group = "Options", Order = 10, Type = PlugInPropertyType.Integer, Default = "0", Description = "Adjust this as necessary to match your Mattermost rate limiting settings. Leave as zero to automatically set the rate limit based on the response headers.")]
        public int MaximumRequestsPerSecond { get; set; }

        /// <summary>
        /// A null selection counts as Channels enabled. Subscriptions name their target in a field
        /// called "Channel", and the channel service name is left empty.
        /// </summary>
        public override bool CanSendToChannelOrRoom(out string channelFieldName, out string defaultChannel, out string channelServiceName)
        {
            channelFieldName = "Channel";
            defaultChannel = this.DefaultChannel;
            channelServiceName = string.Empty;
            return this.SubscriptionTypesEnabled == null || this.SubscriptionTypesEnabled.Contains(MattermostSubscriptionTypes.Channels);
        }

        public override bool CanSendToUsers()
        {
            return this.SubscriptionTypesEnabled == null || SubscriptionTypesEnabled.Contains(MattermostSubscriptionTypes.UsersAndGroups);
        }

        /// <summary>
        /// Returns the stored value unchanged, which is the encrypted form written by
        /// SetProtectedPropertyValue; any other property name goes to the base class.
        /// </summary>
        public override bool GetEncryptedPropertyValue(string propertyName, out string value)
        {
            if (propertyName.Equals(nameof(PersonalAccessToken), StringComparison.OrdinalIgnoreCase))
            {
                value = PersonalAccessToken;
                return true;
            }
            return base.GetEncryptedPropertyValue(propertyName, out value);
        }

        /// <summary>
        /// The token is encrypted before it is stored, so Validate and the sender both Decrypt it
        /// before use.
        /// </summary>
        public override bool SetProtectedPropertyValue(string propertyName, string value)
        {
            if (propertyName.Equals(nameof(PersonalAccessToken), StringComparison.OrdinalIgnoreCase))
            {
                PersonalAccessToken = value.Encrypt();
                return true;
            }
            return base.SetProtectedPropertyValue(propertyName, value);
        }

        /// <summary>
        /// Paired with the one-second interval below, a value of 5 means at most five requests in
        /// each second; 0 is returned as is.
        /// </summary>
        public override int RateLimit()
        {
            return MaximumRequestsPerSecond;
        }

        public override int RateLimitIntervalInSeconds()
        {
            return 1;
        }

        /// <summary>
        /// The sender copies the current property values in its constructor, so later edits to this
        /// plug-in do not reach a sender that already exists.
        /// </summary>
        public override NotificationSender CreateSender(Guid publisherId)
        {
            return new MattermostNotificationSender(this);
        }

        /// <summary>
        /// Runs IsValid, builds a test message, checks the token, picks a target, then posts
        /// through a new REST client. Any failure surfaces as a ValidationException, and true is
        /// returned only after a successful post.
        /// </summary>
        public override bool Validate(INotificationPlugInValidationContext context, Guid publisherId, string publisherName)
        {
            if (!IsValid(out string errorMessage))
            {
                throw new ValidationException(errorMessage);
            }

            try
            {
                var message = $"If you can read this, validation for publisher **{publisherName}** was successful";
                string attachmentsJson = null;
                if (this.IncludeAttachments)
                {
                    // With attachments on, the test text goes into a single attachment with
                    // Publisher and Validated by fields, and the plain message is cleared so the
                    // post carries only the attachment.
                    attachmentsJson = $"[\r\n\t{{\r\n\t\t\"fallback\": \"{message}\",\r\n\t\t\"color\": \"#0071C5\",\r\n\t\t\"text\": \"{message}\",\r\n\t\t\"author_name\": \"Continua CI\",\r\n\t\t\"author_icon\": \"https://cdn.vendor.example/i/ci-c-3232.png\",\r\n\t\t\"title\": \"Test Notification\",\r\n\t\t\"title_link\": \"#\",\r\n\t\t\"fields\": [\r\n\t\t\t{{\r\n\t\t\t\t\"title\": \"Publisher\",\r\n\t\t\t\t\"value\": \"{publisherName}\",\r\n\t\t\t\t\"short\": true\r\n\t\t\t}},\r\n\t\t\t{{\r\n\t\t\t\t\"title\": \"Validated by\",\r\n\t\t\t\t\"value\": \"{context.User?.FullName}\",\r\n\t\t\t\t\"short\": true\r\n\t\t\t}}\r\n\t\t]\r\n\t}}\r\n]";
                    message = null;
                }
                else
                {
                    // Without attachments the text is sent as Markdown under a level-five heading.
                    message = $"##### Continua CI Test Notification\n{message}";
                }

                // Both the stored value and its decrypted form are checked, so a token that
                // decrypts to blank is also rejected.
                if (string.IsNullOrWhiteSpace(this.PersonalAccessToken) || string.IsNullOrWhiteSpace(this.PersonalAccessToken.Decrypt()))
                {
                    throw new ValidationException("No Personal Access Token was provided");
                }

                string channel = null;
                string defaultChannel = null;
                // The default channel only counts as a target when channel subscriptions are
                // enabled.
                if (SubscriptionTypesEnabled.Contains(MattermostSubscriptionTypes.Channels))
                {
                    defaultChannel = DefaultChannel;
                }

                // The validating user's own channel for this publisher takes priority; if it is
                // blank, a default channel has to be available instead.
                if (SubscriptionTypesEnabled.Contains(MattermostSubscriptionTypes.UsersAndGroups) && context.UserPreferencesPlugIn != null)
                {
                    var mattermostUserPreferencesPlugIn = context.UserPreferencesPlugIn as MattermostUserPreferencesPlugIn;
                    channel = mattermostUserPreferencesPlugIn.GetChannelForPublisher(publisherId);
                    if (string.IsNullOrWhiteSpace(channel))
                    {
                        if(string.IsNullOrWhiteSpace(defaultChannel) || !SubscriptionTypesEnabled.Contains(MattermostSubscriptionTypes.Channels))
                        {
                            throw new ValidationException("Please provide a channel for this publisher under your user preferences or a team name and default channel here to send a test Mattermost message to");
                        }
                    }
                }
                else if (string.IsNullOrWhiteSpace(defaultChannel))
                {
                    // Reached when user subscriptions are off or no user preferences plug-in was
                    // supplied, leaving the default channel as the only possible target.
                    throw new ValidationException("Please provide a default channel to send a test Mattermost message to");
                }

                var mattermostSender = new MattermostRestApiSender(context.Log);
                mattermostSender.CreateClient(this.ServerUrl, this.PersonalAccessToken.Decrypt(), this.TeamName, defaultChannel);
                // A preference wins over the default: with a preference of "@ann" and a default of
                // "town-square", the test goes to "@ann".
                var channelOrUser = channel ?? defaultChannel;
                var response = mattermostSender.SendMessage(message, attachmentsJson, channelOrUser);
                if (!response.Result)
                {
                    throw new ValidationException($"Failed to send a test Mattermost message. Please check your Mattermost settings. Details: {response.ErrorMessage}");
                }

            }
            catch (ValidationException)
            {
                // Validation errors raised above pass through unchanged so their specific messages
                // reach the caller.
                throw;
            }
            catch (Exception exception)
            {
                // Any other exception is wrapped so callers only have to handle
                // ValidationException; the original is kept as the inner exception.
                throw new ValidationException($"An error occurred while sending a test Mattermost message. Please check your Mattermost settings. Details: {exception.Message}", exception);
            }

            return true;
        }
    }

    /// <summary>
    /// Posts notification messages for one publisher. CreateClient must succeed before SendMessage,
    /// which calls the client without a null check.
    /// </summary>
    public class MattermostNotificationSender : NotificationSender
    {
        private string _serverUrl;
        private string _channel;
        private string _teamName;
        private string _personalAccessToken;
        private bool _includeAttachments;
        /// <summary>
        /// Starts at 1 and is replaced only when a response reports a positive rate limit.
        /// </summary>
        private int _responseRateLimit = 1;
        /// <summary>
        /// Set only by a successful CreateClient, and disposed by CloseClient.
        /// </summary>
        private IMattermostSender _mattermostSender;

        /// <summary>
        /// If the plug-in is not a Mattermost one, every field keeps its default; the null token
        /// then makes CreateClient return false.
        /// </summary>
        public MattermostNotificationSender(NotificationPlugIn plugIn)
        {
            var mattermostPlugIn = plugIn as MattermostNotificationPlugIn;
            if (mattermostPlugIn is null)
            {
                return;
            }

            _serverUrl = mattermostPlugIn.ServerUrl;
            _channel = mattermostPlugIn.DefaultChannel;
            _teamName = mattermostPlugIn.TeamName;
            // The token stays encrypted in this field and is decrypted only when the client is
            // built.
            _personalAccessToken = mattermostPlugIn.PersonalAccessToken;
            _includeAttachments = mattermostPlugIn.IncludeAttachments;
        }

        public override int ResponseRateLimit => _responseRateLimit;

        /// <summary>
        /// Returns false and builds no client when the token, or its decrypted form, is blank.
        /// </summary>
        public override bool CreateClient(INotificationPlugInStartUpContext context)
        {
            if (string.IsNullOrWhiteSpace(_personalAccessToken) || string.IsNullOrWhiteSpace(_personalAccessToken.Decrypt()))
            {
                context.Log.Debug("Mattermost Notification Sender", "Attempted to create Mattermost REST Api client without providing a Personal Access Token ");
                return false;
            }
            context.Log.Debug("Mattermost Notification Sender", "Creating Mattermost client");
            var mattermostSender = new MattermostRestApiSender(context.Log);
            mattermostSender.CreateClient(_serverUrl, _personalAccessToken.Decrypt(), _teamName, _channel);
            _mattermostSender = mattermostSender;
            return true;
        }


        /// <summary>
        /// Reads a rendered attachments template shaped as an object with optional "Text" and
        /// "Attachments" keys. It returns the attachments array as JSON, or null on any mismatch.
        /// For {"Text":"Build 12 failed","Attachments":[{...}]} it returns the indented array "[
        /// {...} ]" and sets text to "Build 12 failed".
        /// </summary>
        private static string GetAttachmentsJson(ISimpleLogger log, string json, out string text)
        {
            text = null;
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }

            json = json.Trim();
            // Cheap shape check before parsing: a top-level array, scalar or truncated object is
            // rejected without throwing.
            if (!json.StartsWith("{") || !json.EndsWith("}"))
            {
                return null;
            }

            try
            {
                var root = JToken.Parse(json);
                if (root is null)
                {
                    return null;
                }

                // The JObject key lookup is case-sensitive, so "text" or "attachments" in lower
                // case are not found.
                var textToken = root["Text"];
                if (textToken != null)
                {
                    text = textToken.Value<string>();
                }

                var token = root["Attachments"];
                if (token is null)
                {
                    return null;
                }

                // An "Attachments" value that is an object or a string is ignored, just like a
                // missing key.
                if (!(token is JArray jArray))
                {
                    return null;
                }

                var jarrayString = jArray.ToString();
                if (jarrayString is null || !jarrayString.StartsWith("[") || !jarrayString.EndsWith("]"))
                {
                    return null;
                }

                return jarrayString;
            }
            catch (Exception exception)
            {
                // Parse errors are logged at debug level and treated as "no attachments", so the
                // message still goes out as plain text.
                log.Debug("Mattermost Notification Sender", "An error occurred when parsing attachments json: {0}", exception.Message);
                return null;
            }
        }

        /// <summary>
        /// Resolves the target, builds the text (plain body, then the Markdown template, then a
        /// fallback explaining the problem), optionally swaps in attachments, and maps the outcome
        /// onto a NotificationSendResult. Exceptions are caught and returned as errors rather than
        /// thrown.
        /// </summary>
        public override NotificationSendResult SendMessage(INotificationPlugInExecutionContext context, INotificationMessage message)
        {
            context.Log.Debug("Mattermost Notification Sender", "Sending Mattermost message");
            var notificationMessageResult = new NotificationSendResult();
            string channelOrUser = null;
            // When Mattermost user preferences are present, their channel for this publisher is
            // used. Invalid preferences end the send with an error and no retry. Otherwise the
            // subscription's channel is used; if neither exists, a null target is passed on.
            if (context.UserPreferencesPlugIn is MattermostUserPreferencesPlugIn mattermostUserPreferencesPlugIn)
            {
                if (!mattermostUserPreferencesPlugIn.IsValid(out var error))
                {
                    notificationMessageResult.ErrorMessage = $"Could not send Mattermost message to '{message.User?.UserName ?? "Unknown user"}' as the user preferences are invalid: {error}";
                    return notificationMessageResult;
                }

                channelOrUser = mattermostUserPreferencesPlugIn.GetChannelForPublisher(message.PublisherId);
            }
            else if(!string.IsNullOrWhiteSpace(message.ChannelOrRoom))
            {
                channelOrUser = message.ChannelOrRoom;
            }
            
            string messageText = null;
            if (!string.IsNullOrEmpty(message.PlainBody))
            {
                messageText = message.PlainBody;
            }

            if (messageText is null && message.Model != null && message.Templates.ContainsKey("Markdown"))
            {
                messageText = context.GenerateMessage(message.Templates["Markdown"], message.Model);
            }

            // Example fallback: "Template not found for model 'Build' when sending Mattermost
            // message to 'bob'".
            if (messageText is null)
            {
                messageText = message.Model is null ? "Model not supplied" : $"Template not found for model '{message.Model.Name}'";
                messageText += $" when sending Mattermost message to '{message.User?.UserName ?? "Unknown user"}'";
            }

            string attachmentsJson = null;
            if (this._includeAttachments && message.Templates.ContainsKey("Attachments"))
            {
                // Rendered with JsonUtils.EscapeValue passed to GenerateMessage, and only when
                // attachments are enabled and the template exists.
                var attachmentsText = context.GenerateMessage(message.Templates["Attachments"], message.Model, JsonUtils.EscapeValue);
                attachmentsJson = GetAttachmentsJson(context.Log, attachmentsText, out var attachmentsMessageText);
                // Once attachments parse, the text comes from the template's "Text" key, which may
                // be null, and no longer from the Markdown body.
                if(!(attachmentsJson is null))
                {
                    messageText = attachmentsMessageText;
                }
            }
            
            try
            {
                context.Log.Debug("Mattermost Notification Sender", $"Sending Mattermost message '{messageText}' to '{channelOrUser}'");
                var response = this._mattermostSender.SendMessage(messageText, attachmentsJson, channelOrUser);
                
                // A zero or negative value leaves the previous limit in place.
                if(response.RateLimit > 0)
                {
                    _responseRateLimit = response.RateLimit;
                }

                if (!response.Result)
                {
                    if (response.Retry)
                    {
                        // The retry waits until the pause time the sender took from the response.
                        if (response.PublisherPauseUntilTime.HasValue)
                            notificationMessageResult.PublisherRetryDelayInMilliseconds = (int)(response.PublisherPauseUntilTime.Value - DateTime.UtcNow).TotalMilliseconds;
                        // Retry is flagged even without a pause time, leaving the delay at its
                        // default.
                        notificationMessageResult.Retry = true;
                    }
                    context.Log.Debug("Mattermost Notification Sender", $"Returning error message after an error response while sending Mattermost message '{messageText}' to '{channelOrUser}': {response.ErrorMessage}");
                    notificationMessageResult.ErrorMessage = $"Error sending Mattermost message '{messageText}' to '{channelOrUser}': {response.ErrorMessage}";
                    return notificationMessageResult;
                }
            }
            catch (Exception exception)
            {
                context.Log.Debug("Mattermost Notification Sender", $"Returning error message after an error occurred while sending Mattermost message '{messageText}' to '{channelOrUser}'. Error details: {exception.ToDetailedString()}");
                notificationMessageResult.ErrorMessage = $"Error sending Mattermost message '{messageText}' to '{channelOrUser}': {exception.Message}";
                // Exceptions never set Retry, so the caller receives a plain failure.
                return notificationMessageResult;
            }

            context.Log.Debug("Mattermost Notification Sender", "Mattermost notification sent");
            notificationMessageResult.Success = true;
            return notificationMessageResult;
        }

        public override void CloseClient()
        {
            // Does nothing if CreateClient never built a client.
            _mattermostSender?.Dispose();
        }
    }
}
