namespace Continua.Notifications.Slack
{
    /// <summary>
    /// Options available to use for messaging with Slack.
    /// 
    /// #see https://api.slack.com/incoming-webhooks
    /// #see https://api.slack.com/methods/chat.postMessage
    /// </summary>
    public enum SlackMessagingMethod
    {
        /// <summary>
        /// Chat.PostMessage: We send the message directly to members people and/or channels.
        /// #see https://api.slack.com/scopes/chat:write
        /// </summary>
        WebApi = 0,

        /// <summary>
        /// Incoming WebHook: Ouath method sends message to whatever Slack user/bot is configured in the backend.
        /// #see https://api.slack.com/scopes/incoming-webhook
        /// </summary>
        IncomingWebHook = 1
    }
}
