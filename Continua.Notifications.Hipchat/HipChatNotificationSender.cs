/*
 * Sends notification messages for one HipChat publisher. The constructor copies the plug-in's
 * settings, CreateClient checks the URL and token, decrypts the token and builds the HipChatSender
 * that SendMessage then uses for each message, and CloseClient disposes it. SendMessage targets a
 * user when the context carries HipChat user preferences and otherwise the message's room, takes a
 * ready-made body or renders a template, and maps the response's pause times and retry flag onto
 * the NotificationSendResult.
 */
using System;
using Continua.API.Extensions;
using Continua.API.Notifications;

namespace Continua.Notifications.Hipchat
{
  public class HipChatNotificationSender : NotificationSender
  {
    /// <summary>
    /// If the plug-in is not a HipChatNotificationPlugIn, the fields keep their defaults and
    /// CreateClient returns false because the URL is empty.
    /// </summary>
    public HipChatNotificationSender(NotificationPlugIn plugIn)
    {
      var hipChatNotificationPlugIn = plugIn as HipChatNotificationPlugIn;
      if (hipChatNotificationPlugIn != null)
      {
        _apiUrl = hipChatNotificationPlugIn.ApiUrl;
        _apiToken = hipChatNotificationPlugIn.ApiToken;
        _defaultRoom = hipChatNotificationPlugIn.DefaultRoom;
        _htmlMessageFormatByDefault = hipChatNotificationPlugIn.HTMLMessageFormatByDefault;
        _fromLabel = hipChatNotificationPlugIn.FromLabel;
        _notify = hipChatNotificationPlugIn.Notify;
        _sendCard = hipChatNotificationPlugIn.SendCard;
      }
    }

    public override bool CreateClient(INotificationPlugInStartUpContext context)
    {
      if (String.IsNullOrWhiteSpace(_apiUrl))
      {
        context.Log.Debug("HipChat Notification Sender", "Attempted to create HipChat Web Api client without providing an API URL ");
        return false;
      }
      if (String.IsNullOrWhiteSpace(_apiToken))
      {
        context.Log.Debug("HipChat Notification Sender", "Attempted to create HipChat Web Api client without providing an Api Token ");
        return false;
      }

      // The stored token is encrypted, so it is checked both before and after decryption; an empty
      // decrypted value also stops client creation.
      string decryptedToken = _apiToken.Decrypt();
      if (String.IsNullOrWhiteSpace(decryptedToken))
      {
        context.Log.Debug("HipChat Notification Sender", "Attempted to create HipChat Web Api client without providing an Api Token ");
        return false;
      }

      _hipChatSender = new HipChatSender(context.Log);
      _hipChatSender.CreateClient(_apiUrl, decryptedToken, _defaultRoom, _htmlMessageFormatByDefault, _fromLabel, _notify, _sendCard, false);
      return true;
    }

    /// <summary>
    /// Needs a successful CreateClient first; without one, the send inside the try block fails and
    /// the error is returned in the result rather than thrown.
    /// </summary>
    public override NotificationSendResult SendMessage(INotificationPlugInExecutionContext context, INotificationMessage message)
    {
      var result = new NotificationSendResult();
      HipChatSendToType sendToType;

      string room = null;
      string userName = null;
      bool? htmlMessageOverride = null;

      var preferences = context.UserPreferencesPlugIn as HipChatUserPreferencesPlugIn;

      if (preferences != null)
      {
        string validationError;

        // Invalid preferences stop the send at once, and the result carries only the error
        // message.
        if (!preferences.IsValid(out validationError))
        {
          result.ErrorMessage = $"Could not send HipChat message to '{message.User?.UserName ?? "Unknown user"}' as the user preferences are invalid: {validationError}";
          return result;
        }

        sendToType = HipChatSendToType.User;

        userName = preferences.GetUserForPublisher(message.PublisherId);

        // Html maps to true and Text to false; Default leaves null, so the publisher's default
        // format applies later.
        if (preferences.MessageFormat == HipChatMessageFormat.Html)
        {
          htmlMessageOverride = true;
        }
        else if (preferences.MessageFormat == HipChatMessageFormat.Text)
        {
          htmlMessageOverride = false;
        }
      }
      else
      {
        // A room message with no room name cannot be sent, and nothing reaches HipChat.
        if (String.IsNullOrWhiteSpace(message.ChannelOrRoom))
        {
          result.ErrorMessage = "Could not send HipChat message to room as no room name has been supplied";
          return result;
        }
        room = message.ChannelOrRoom;
        sendToType = HipChatSendToType.Room;
      }

      string cardMessage = null;
      string sendText = null;

      // A ready-made body is chosen from the override alone: with no override the plain body is
      // used even when the publisher defaults to HTML.
      if (!String.IsNullOrEmpty(message.PlainBody) || !String.IsNullOrEmpty(message.HtmlBody))
      {
        if (!htmlMessageOverride.HasValue || !htmlMessageOverride.Value)
        {
          if (!String.IsNullOrEmpty(message.PlainBody))
          {
            sendText = message.PlainBody;
          }
        }
        else
        {
          if (!String.IsNullOrEmpty(message.HtmlBody))
          {
            sendText = message.HtmlBody;
          }
        }
      }

      // Without usable body text, a template is rendered instead. For example, a null override
      // with an HTML publisher default gives the key "Html".
      if (sendText == null && message.Model != null)
      {
        var templateKey = (htmlMessageOverride ?? _htmlMessageFormatByDefault) ? "Html" : "Text";

        if (message.Templates.ContainsKey(templateKey))
        {
          sendText = context.GenerateMessage(message.Templates[templateKey], message.Model);
        }
      }

      // The send is not abandoned: the text explains what was missing, for example "Model not
      // supplied when sending HipChat message to 'Unknown user'".
      if (sendText == null)
      {
        sendText = (message.Model == null) ? "Model not supplied" : $"Template not found for model '{message.Model.Name}'";
        sendText += $" when sending HipChat message to '{message.User?.UserName ?? "Unknown user"}'" ;
      }

      // A message without a model gets the colour of the non-build events.
      var backGroundColour = message.Model == null ? HipChatNotificationColour.Yellow : HipChatTemplateProvider.GetBackgroundColour(message.Model.NotificationType);

      if (_sendCard && message.Model != null && sendToType == HipChatSendToType.Room)
      {
        if (message.Templates.ContainsKey("Card"))
        {
          // Template values are JSON-escaped because the rendered card is sent as JSON.
          cardMessage = context.GenerateMessage(message.Templates["Card"], message.Model, Continua.Shared.Utils.JsonUtils.EscapeValue);
        }
      }

      try
      {
        context.Log.Debug("HipChat Notification Sender", "Sending HipChat message '" + sendText + "'");
        var hipChatResponse = _hipChatSender.SendMessage(sendText, sendToType, backGroundColour, cardMessage, room, userName, htmlMessageOverride);
        //if there is a flood control time 
        if (hipChatResponse.FloodControlPauseUntilTime.HasValue)
        {
          // Turns the absolute UTC pause time into a delay from now: a pause 30 seconds ahead
          // gives about 30000 ms, and a time already past gives a negative number.
          result.FloodControlRetryDelayInMilliseconds = (int)(hipChatResponse.FloodControlPauseUntilTime.Value - DateTime.UtcNow).TotalMilliseconds;
        }
        //if there is a publisher pause time
        if (hipChatResponse.PublisherPauseUntilTime.HasValue)
        {
          result.PublisherRetryDelayInMilliseconds = (int)(hipChatResponse.PublisherPauseUntilTime.Value - DateTime.UtcNow).TotalMilliseconds;
        }
        // The retry flag is copied whether or not the send succeeded, so the host can retry failed
        // sends.
        result.Retry = hipChatResponse.Retry;

        if (!hipChatResponse.Result)
        {
          result.ErrorMessage = "Error sending HipChat message '" + sendText + "': " + hipChatResponse.ErrorMessage;
          return result;
        }
      }
      catch (Exception ex)
      {
        // Exceptions become an error result instead of propagating, and the message text is
        // included for diagnosis.
        result.ErrorMessage = "Error sending HipChat message '" + sendText + "': " + ex.Message;
        return result;
      }

      context.Log.Debug("HipChat Notification Sender", " HipChat notification sent");

      result.Success = true;
      return result;
    }

    public override void CloseClient()
    {
      // Null when CreateClient never got as far as building the client, so there is nothing to
      // dispose.
      _hipChatSender?.Dispose();
    }

    /// <summary>
    /// A copy of the plug-in settings; _apiToken stays encrypted and is decrypted only in
    /// CreateClient.
    /// </summary>
    private string _apiUrl;
    private string _apiToken;
    private string _defaultRoom;
    private bool _htmlMessageFormatByDefault;
    private string _fromLabel;
    private bool _notify;
    private bool _sendCard;

    private HipChatSender _hipChatSender;
  }
}
