/*
 * Flattens a SubscriptionDTO into a view model by copying its fields. It also adds a short alert
 * text when the subscription's publisher cannot serve the subscription as configured.
 */
using Continua.Common.Services.DataTransferObjects;
using System.Collections.Generic;
using System;
using Continua.Common.Enums;


namespace Continua.Web.Areas.Administration.Models
{
    public class SubscriptionModel
    {
        public SubscriptionModel(SubscriptionDTO subscription)
        {
            Name = subscription.Name;
            ChannelOrRoom = subscription.ChannelOrRoom;
            NotificationTypes = subscription.NotificationTypes;
            Source = subscription.Source;
            PublisherName = subscription.PublisherName;
            PublisherId = subscription.PublisherId;
            Group = subscription.Group;
            Id = subscription.Id;
            Disabled = subscription.Disabled;
            RestrictToUsers = subscription.RestrictToUsers;
            BuildStartTypeRestriction = subscription.BuildStartTypeRestriction;

            // PublisherAlertMessage stays null for any other status, and for the two conditional
            // cases below when their condition fails. Each text is a phrase fragment that begins
            // with a verb, such as "is disabled".
            switch (subscription.PublisherStatus)
            {
                case PublisherStatus.Disabled:
                    PublisherAlertMessage = "is disabled";
                    break;

                case PublisherStatus.Missing:
                    PublisherAlertMessage = "is missing";
                    break;

                case PublisherStatus.NoChannels:
                    // Set only when the subscription has no channel or room and the publisher
                    // names its channel field. A field name of "Channel" yields "only supports
                    // sending to channels".
                    if (subscription.ChannelOrRoom == null && !string.IsNullOrWhiteSpace(subscription.ChannelFieldName))
                        PublisherAlertMessage = $"only supports sending to {subscription.ChannelFieldName.ToLower()}s";
                    break;

                case PublisherStatus.UserAndGroupsOnly:
                    // Set only when the subscription targets neither a group nor a user.
                    if (subscription.Group == null && subscription.User == null)
                        PublisherAlertMessage = "only supports sending to users and groups";
                    break;
            }

        }
        public Guid Id { get; set; }
        public string Name { get; set; }
        public bool Disabled { get; set; }
        public EntityDTO Group { get; set; }
        public string PublisherName { get; set; }
        public string PublisherAlertMessage { get; set; }

        public EntityDTO Source { get; set; }
        public IList<string> NotificationTypes { get; set; }
        public string ChannelOrRoom { get; set; }
        public Guid PublisherId { get; set; }

        public virtual SubscriptionUserRestriction RestrictToUsers { get; set; }
        public virtual SubscriptionBuildStartType BuildStartTypeRestriction { get; set; }

    }
}
