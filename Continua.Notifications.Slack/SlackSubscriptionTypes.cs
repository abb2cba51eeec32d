namespace Continua.Notifications.Slack
{
    /// <summary>
    /// Subscription type when using the Slack web api directly, and rather than using an Outgoing WebHook
    /// 
    /// NOTE: subscription to channels is not currently supported, since it requires the use of rtm.connect,
    /// and breaks in RFC 6455/WebSocket as we are unable to use .Net's System.Net.Sockets.WebSocket client
    /// on .Net 4.6.
    /// </summary>
    public enum SlackSubscriptionTypes
    {
        /// <summary>
        /// Values are numbered explicitly, so renumbering would change the meaning of any integer
        /// already stored for this type.
        /// </summary>
        UsersAndGroups = 0,
        Channels = 1
    }
}
