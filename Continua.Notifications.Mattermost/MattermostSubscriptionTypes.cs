/*
 * Lists the two kinds of target a subscription can address.
 */
namespace Continua.Notifications.Mattermost
{
    public enum MattermostSubscriptionTypes
    {
        UsersAndGroups,
        Channels
    }
}
