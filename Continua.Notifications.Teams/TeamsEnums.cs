/*
 * Two enums list the messaging methods and message formats.
 */
namespace Continua.Notifications.Teams
{
    public enum TeamsMessagingMethods
    {
        Connector
    }

    public enum TeamsMessageFormat
    {
        /// <summary>
        /// First member, so it is zero and the unset default.
        /// </summary>
        Default,
        Text,
        MessageCard
    }
}
