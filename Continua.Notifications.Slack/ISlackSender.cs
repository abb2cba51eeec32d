using System;

namespace Continua.Notifications.Slack
{
    /// <summary>
    /// In the implementation shown, failures such as bad attachments JSON or service errors come
    /// back in the SlackResponse rather than being thrown. Callers check Success, and IsRateLimited
    /// with RetryAfter, before retrying.
    /// </summary>
    public interface ISlackSender : IDisposable
    {
        /// <summary>
        /// 'attachments' property
        /// #see https://api.slack.com/methods/chat.postMessage
        /// Example: [{"fallback": "Required plain-text summary of the attachment.","color": "#36a64f","pretext": "Optional text that appears above the attachment block","text": "Optional text that appears within the attachment"}]
        /// </summary>
        /// <param name="message"></param>
        /// <param name="attachmentsJson">Json content of the 'attachments' property for the message</param>
        /// <param name="username"></param>
        /// <param name="channel"></param>
        /// <param name="iconEmoji"></param>
        /// <param name="iconUrl"></param>
        /// <returns></returns>
        SlackResponse SendMessage(string message, string attachmentsJson = null, string channel = null, string iconEmoji = null, string iconUrl = null, string username = null);
    }
}
