/*
 * Holds one user's Mattermost preferences: an enabled flag and a Channels string that either names
 * one channel for all publishers or holds a JSON list of publisher-id/channel pairs.
 * GetChannelForPublisher resolves a publisher's channel from that string. It parses the JSON once
 * and caches the result as a dictionary until Channels is assigned again. It returns null when
 * nothing is configured or the list is empty, and an empty string when the list has no entry for
 * the publisher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Continua.API.Notifications;
using Continua.API.PlugIns;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Utils;

namespace Continua.Notifications.Mattermost
{
    [Serializable]
    [PlugIn("Notification User Preferences", "Mattermost")]
    public class MattermostUserPreferencesPlugIn : NotificationUserPreferencesPlugIn
    {
        [PlugInProperty("Mattermost", "Enabled", Type = PlugInPropertyType.Boolean, Default = "False", Order = 1, Description = "Tick to enable reception of Mattermost messages.")]
        public override bool Enabled { get; set; }

        private string _channels;
        [PlugInProperty("Mattermost", "Channels", Type = PlugInPropertyType.NameValuePairList, ValueOptionsGetterType = typeof(PublisherNameValueOptionsGetter), ValueOptionsGetterTagFilter = "Mattermost", IsRequired = true, Order = 2, Description = "The channel that each Mattermost publisher will send your messages to. We recommend that you use a personal direct message channel by entering your username for each publisher. Usernames should be prefixed with @.", UseTextBoxForSingleValueOption = true, NameForSingleValueOptionTextBox = "Channel", DescriptionForSingleValueOptionTextBox = "The channel that the Mattermost publisher will send your messages to. We recommend that you use a personal direct message channel by entering your username here prefixed with @.")]
        [DisabledRule("Enabled", PlugInRuleOperator.Equal, "False")]
        public string Channels
        {
            get
            {
                return this._channels;
            }
            set
            {
                // Assigning Channels drops the cached dictionary, so the next lookup parses the
                // new value instead of returning stale channels.
                this._channels = value;
                this._channelsDictionary = null;
            }
        }

        public override string GetPluginName() => "Mattermost";

        /// <summary>
        /// Maps publisher id strings to channels; null until the current Channels value has been
        /// parsed.
        /// </summary>
        private Dictionary<string, string> _channelsDictionary;

        public string GetChannelForPublisher(Guid publisherId)
        {
            if (string.IsNullOrWhiteSpace(this.Channels))
            {
                return null;
            }

            // Keys use the default comparer, so stored ids must match Guid's default lowercase
            // hyphenated format exactly.
            var publisherIdString = publisherId.ToString();
            // A value wrapped in brackets is read as a JSON pair list; any other value, such as
            // "@alice", is returned for every publisher.
            if (this.Channels.StartsWith("[") && this.Channels.EndsWith("]"))
            {
                if (this.Channels == "[]")
                {
                    return null;
                }

                if (this._channelsDictionary == null)
                {
                    var channelsList = ObjectToJson.FromJson<List<KeyValuePair<string, string>>>(this.Channels);
                    // Repeated publisher ids are reduced to one pair each so ToDictionary does not
                    // throw on duplicate keys.
                    this._channelsDictionary = channelsList.DistinctBy(x => x.Key).ToDictionary(x => x.Key, x => x.Value);
                }

                if (!this._channelsDictionary.ContainsKey(publisherIdString))
                {
                    // An empty string, unlike null, means a pair list exists but has no entry for
                    // this publisher.
                    return string.Empty;
                }
                else
                {
                    return this._channelsDictionary[publisherIdString];
                }
            }
            else
            {
                return this.Channels;
            }
        }

        public override void Loaded(bool deserialized) { }
    }
}
