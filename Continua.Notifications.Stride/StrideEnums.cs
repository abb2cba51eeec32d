/*
 * Named option sets for Stride notifications: message format, recipient kind, colour, subscription
 * type and authentication method.
 */
using Continua.API.PlugIns;

namespace Continua.Notifications.Stride
{
    public enum StrideMessageFormat
    {
        /// <summary>
        /// As the first member it has value zero, so an unset value of this type reads as Default.
        /// </summary>
        Default,
        Text,
        Markdown,
        Card,
        Panel
    }
    public enum StrideSendToType
    {
        User,
        Conversation
    }

    public enum StrideNotificationColour
    {
        
        Yellow,
        Green,
        Red,
        Purple,
        Gray,
        Random
    }


    public enum StrideSubscriptionTypes
    {
        UsersAndGroups,
        Conversations
    }

    public enum StrideAuthenticationMethods
    {
        AccessToken,
        ClientSecret
    }

}
