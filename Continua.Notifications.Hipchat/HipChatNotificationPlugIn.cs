/*
 * Holds the HipChat publisher settings an administrator enters and answers the host's questions
 * about whether it can send to rooms and users. The API token is encrypted as it is stored through
 * SetProtectedPropertyValue, and every consumer decrypts it before use. CreateSender copies these
 * settings into a HipChatNotificationSender, which does the real sending. Validate builds a test
 * message, picks the validating user or the default room as the target from the subscription types
 * and that user's preferences, and sends it once through a HipChatSender, turning every failure
 * into a ValidationException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Continua.API;
using Continua.API.Exceptions;
using Continua.API.Extensions;
using Continua.API.Notifications;
using Continua.API.PlugIns;

namespace Continua.Notifications.Hipchat
{
  [Serializable]
  [PlugIn("Publisher", "HipChat", HelpUrl = "https://docs.example/ci/1.0/x/HUXfL", Deprecated = true,
    DeprecatedDescription = "The HipChat product was discontinued in 2017, therefore this publisher is deprecated and will be removed in a future version.")]
  [PlugInGroupOrder("HipChat", 1)]
  [PlugInGroupOrder("Options", 2)]
  [PlugInCategoryDescription("Room", "Room Notifications")]
  [PlugInCategoryDescription("Options", "All Notification Types")]
  public class HipChatNotificationPlugIn : NotificationPlugIn
  {
    [PlugInProperty("HipChat", "API URL", IsRequired = true, Order = 1, Type = PlugInPropertyType.GeneralTextBox,
      Description = "The base URL of the HipChat service.", PlaceHolderText = "https://xxxxx.hipchat.com")]
    public string ApiUrl { get; set; }

    [PlugInProperty("HipChat", "API Token", Order = 2, Type = PlugInPropertyType.Password,
      Description =
        "A personal access, user, room notification or add-on API token.",
      HoverInformation = "Ensure the token has the necessary send_message and send_notification scopes required depending on the options enabled.",
      IsRequired = true)]
    public string ApiToken { get; set; }

    /// <summary>
    /// CanSendToChannelOrRoom and CanSendToUsers treat a null array as both kinds being enabled.
    /// </summary>
    [PlugInProperty("HipChat", "Subscription Types", Type = PlugInPropertyType.MultipleSelection, Order = 3, IsRequired = true,
      Default = "UsersAndGroups,Rooms", Description = "Specify whether subscriptions can be sent only to users and groups, only to rooms, or to both.",
      ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
    public HipChatSubscriptionTypes[] SubscriptionTypesEnabled { get; set; }

    /// <summary>
    /// Shown only when Rooms is enabled; it is the default channel handed to the host and the room
    /// a test message goes to during validation.
    /// </summary>
    [PlugInProperty("HipChat", "Default Room", IsRequired = true, Order = 5, Type = PlugInPropertyType.GeneralTextBox,
      Description =
        "Specify the default room name (or room Id) for this publisher. This can be overridden when creating a subscription or in user preferences.")]
    [VisibilityRule("SubscriptionTypesEnabled", PlugInRuleOperator.Contains, "Rooms")]
    public string DefaultRoom { get; set; }

    [PlugInProperty("Options", "HTML message format by default", IsRequired = true, Group = "Options", Order = 7, Type = PlugInPropertyType.Boolean,
     Description = "Specify if the default message format for this publisher should be HTML rather than text. This can be overridden in user preferences.",
      ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
    [VisibilityRule("SubscriptionTypesEnabled", PlugInRuleOperator.IsEmpty, "")]
    public bool HTMLMessageFormatByDefault { get; set; }

    [PlugInProperty("Options", "Notify", Type = PlugInPropertyType.Boolean, Group = "Options",
      Order = 8, Description = "Whether messages should trigger a notification (change the tab color, play a sound, notify mobile phones, etc). Note that each recipient's notification preferences are taken into account.")]
    [VisibilityRule("SubscriptionTypesEnabled", PlugInRuleOperator.IsEmpty, "")]
    public bool Notify { get; set; }

    [PlugInProperty("Room", "From Label", Group = "Options", Order = 9, Default = "Continua CI", Type = PlugInPropertyType.GeneralTextBox,
      Description = "A label to show after the sender account name.")]
    [VisibilityRule("SubscriptionTypesEnabled", PlugInRuleOperator.Contains, "Rooms")]
    public string FromLabel { get; set; }

    /// <summary>
    /// Cards are sent only to rooms: the sender builds one only for room targets that have a model
    /// and a "Card" template.
    /// </summary>
    [PlugInProperty("Room", "Send as card", Group = "Options", Order = 11, Type = PlugInPropertyType.Boolean,
      Description = "Specify whether room notifications should be sent as a card using the card message template.")]
    [VisibilityRule("SubscriptionTypesEnabled", PlugInRuleOperator.Contains, "Rooms")]
    public bool SendCard { get; set; }

    public override string GetPluginName()
    {
      return "HipChat";
    }

    public override IList<string> GetTemplateFormats()
    {
      return HipChatTemplateProvider.TemplateFormats;
    }

    public override void Loaded(bool deserialized)
    {
    }

    /// <summary>
    /// Gives the host the field name "Room", the default room and an empty service name, and allows
    /// room subscriptions when Rooms is selected or no selection exists.
    /// </summary>
    public override bool CanSendToChannelOrRoom(out string channelFieldName, out string defaultChannel, out string channelServiceName)
    {
      channelFieldName = "Room";
      defaultChannel = DefaultRoom;
      channelServiceName = string.Empty;
      return SubscriptionTypesEnabled == null || SubscriptionTypesEnabled.Contains(HipChatSubscriptionTypes.Rooms);
    }

    public override bool CanSendToUsers()
    {
      return SubscriptionTypesEnabled == null || SubscriptionTypesEnabled.Contains(HipChatSubscriptionTypes.UsersAndGroups);
    }

    /// <summary>
    /// Returns the stored token unchanged, because SetProtectedPropertyValue has already encrypted
    /// it; any other property name goes to the base class.
    /// </summary>
    public override bool GetEncryptedPropertyValue(string propertyName, out string value)
    {
      if (propertyName.Equals(nameof(ApiToken), StringComparison.OrdinalIgnoreCase))
      {
        value = ApiToken;
        return true;
      }
      return base.GetEncryptedPropertyValue(propertyName, out value);
    }

    /// <summary>
    /// Stores the token encrypted, so ApiToken always holds the encrypted form after this path;
    /// Validate and the sender call Decrypt on it before use.
    /// </summary>
    public override bool SetProtectedPropertyValue(string propertyName, string value)
    {
      if (propertyName.Equals(nameof(ApiToken), StringComparison.OrdinalIgnoreCase))
      {
        ApiToken = value.Encrypt();
        return true;
      }
      return base.SetProtectedPropertyValue(propertyName, value);
    }

    /// <summary>
    /// Groups messages for flood control: with HipChat user preferences the key is that user's
    /// HipChat name for this publisher, otherwise the room name, and only with neither does the
    /// base key apply. For example, two messages to room "Builds" share the key "Builds".
    /// </summary>
    public override string FloodControlKey(INotificationPlugInExecutionContext context, INotificationMessage message)
    {
      var preferences = context.UserPreferencesPlugIn as HipChatUserPreferencesPlugIn;

      if (preferences != null)
      {
        return preferences.GetUserForPublisher(message.PublisherId);
      }
      return !string.IsNullOrWhiteSpace(message.ChannelOrRoom) ? message.ChannelOrRoom : base.FloodControlKey(context, message);
    }

    /// <summary>
    /// The sender copies the settings when it is constructed, so later changes to this plug-in do
    /// not reach a sender that already exists.
    /// </summary>
    public override NotificationSender CreateSender(Guid publisherId)
    {
      return new HipChatNotificationSender(this);
    }

    public override string ToString()
    {
      return ApiUrl;
    }

    public override bool Validate(INotificationPlugInValidationContext context, Guid publisherId, string publisherName)
    {
      string message;
      // The basic settings check runs first, and its message becomes the exception text.
      if (!IsValid(out message))
      {
        throw new ValidationException(message);
      }
      try
      {
        var plainTextMessage = "If you can read this, validation for publisher '" + publisherName + "' was successful";
        var htmlMessage = "If you can read this, validation for publisher '" + publisherName + "' was <b>successful</b>";

        string cardMessage = null;
        // The card's description carries the plain-text message; when context.User is null the
        // validator's label is an empty string, because interpolating null yields nothing.
        if(SendCard)
        {
          cardMessage = $@"{{
	""BackgroundColour"": ""Green"",
	""Card"": {{
		""style"": ""application"",
		""id"": ""{Guid.NewGuid()}"",
		""url"": ""#"",
		""format"": ""medium"",
		""title"": ""Test Notification"",
		""description"": 
		{{ 
			""value"": ""{plainTextMessage}"",
			""format"": ""html""
		}},
		""icon"":
		{{
			""url"": ""https://cdn.example/i/ci-c-3232.png""
		}},
		""attributes"": [
		{{
			""label"": ""Publisher"",
			""value"":
			{{
				""label"": ""{publisherName}""
			}}
		}},
		{{
			""label"": ""Validated by"",
			""value"":
			{{
				""icon"": {{
					""url"": ""https://cdn.example/i/user.png""
				}},
				""label"": ""{context.User?.FullName}""
			}}
		}}]
	}}
}}";
        }

        // The test goes to the validating user unless one of the checks below switches it to the
        // default room.
        HipChatSendToType sendToType = HipChatSendToType.User;
        string userName = null;


        var preferences = context.UserPreferencesPlugIn as HipChatUserPreferencesPlugIn;

        // Falls back to the default room when users and groups are not enabled or no preferences
        // plug-in is present, and that room must then be set.
        if (!SubscriptionTypesEnabled.Contains(HipChatSubscriptionTypes.UsersAndGroups) || context.UserPreferencesPlugIn == null)
        {
          sendToType = HipChatSendToType.Room;
          if (string.IsNullOrWhiteSpace(DefaultRoom))
          {
            throw new ValidationException("Please provide a default room to send a test HipChat message to");
          }
        }
        else
        {
          // A user without a HipChat name for this publisher also falls back to the room, which
          // then needs both a default room and the Rooms type enabled.
          userName = preferences.GetUserForPublisher(publisherId);
          if (string.IsNullOrWhiteSpace(userName))
          {
            sendToType = HipChatSendToType.Room;
            if (string.IsNullOrWhiteSpace(DefaultRoom) || !SubscriptionTypesEnabled.Contains(HipChatSubscriptionTypes.Rooms))
            {
              throw new ValidationException("Please provide a username under your user preferences or default room here to send a test HipChat message to");
            }
          }
        }

        // Gives true only for an Html preference; Text, Default or missing preferences all give
        // null, so the publisher default decides.
        bool? htmlMessageOverride = preferences != null && preferences.MessageFormat != HipChatMessageFormat.Default
          ? (preferences.MessageFormat == HipChatMessageFormat.Html ? true : (bool?)null) : (bool?)null;

        var hipChatSender = new HipChatSender(context.Log);
        // The token is decrypted here because ApiToken holds its encrypted form.
        hipChatSender.CreateClient(ApiUrl, ApiToken?.Decrypt(), DefaultRoom, HTMLMessageFormatByDefault, FromLabel, Notify, SendCard, true);

        // HTML is used when the preference is Html or the publisher defaults to HTML. For example,
        // a Text preference with HTMLMessageFormatByDefault true gives a null override and so
        // HTML.
        var htmlMessageFormat = (htmlMessageOverride.HasValue && htmlMessageOverride.Value) || HTMLMessageFormatByDefault;

        var actualText = htmlMessageFormat ? htmlMessage : plainTextMessage;

        var hipChatSendResponse = hipChatSender.SendMessage(actualText, sendToType, HipChatNotificationColour.Green, cardMessage, DefaultRoom, userName, htmlMessageFormat);

        // A send that completes but reports failure is turned into a validation error that carries
        // HipChat's error text.
        if (!hipChatSendResponse.Result)
        {
          throw new ValidationException("Failed to send a test HipChat message. Please check your HipChat settings. Details: " + hipChatSendResponse.ErrorMessage);
        }
      }
      catch (ValidationException)
      {
        throw;
      }
      catch (Exception exception)
      {
        throw new ValidationException("An error occurred while sending a test HipChat message. Please check your HipChat settings. Details: " + exception.Message, exception);
      }
      // Reaching this point means HipChat accepted the test message.
      return true;
    }
  }
}
