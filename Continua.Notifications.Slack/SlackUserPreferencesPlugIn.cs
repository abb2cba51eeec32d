using Continua.API.Notifications;
using Continua.API.PlugIns;
using Continua.Shared.Extensions;
using Continua.Shared.Utils;
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;

namespace Continua.Notifications.Slack
{
    /// <summary>
    /// Channels holds either a legacy JSON array of key/value pairs keyed by publisher id, or a
    /// single plain channel that applies to every publisher.
    /// </summary>
    [Serializable]
    [PlugIn("Notification User Preferences", "Slack")]
    public class SlackUserPreferencesPlugIn : NotificationUserPreferencesPlugIn
    {
        string _channels; // serialized form is a Dictionary, but only as an opaque JSON
        Dictionary<string, string> _channelsDictionary; // only create this once, and cache it, as it will be used a lot.

        [PlugInProperty("Slack", "Enabled", Type = PlugInPropertyType.Boolean,Default="False",Order=1,
            Description = "Tick to enable reception of Slack messages.")]
        public override bool Enabled { get; set; }

        [PlugInProperty("Slack", "Channels", Type = PlugInPropertyType.NameValuePairList,
            ValueOptionsGetterType = typeof(PublisherNameValueOptionsGetter), ValueOptionsGetterTagFilter = "Slack", IsRequired = true,Order=2,
            Description = "The channel that each Slack publisher will send your messages to. We recommend that you use a personal direct message channel by entering your member Id for each publisher.",
            UseTextBoxForSingleValueOption = true, NameForSingleValueOptionTextBox = "Channel",
            DescriptionForSingleValueOptionTextBox = "The channel that the Slack publisher will send your messages to. We recommend that you use a personal direct message channel by entering your member Id here.")]
        [DisabledRule("Enabled", PlugInRuleOperator.Equal, "False")]
        public string Channels
        {
            get => _channels;
            set
            {
                _channels = value;
                // Clearing the cache here means a new Channels value is never answered from the
                // map built for the old one.
                _channelsDictionary = null; // repopulated next time it's used.
            }
        }
        public override string GetPluginName() => "Slack";

        /// <summary>
        /// No default channel here - it's specified per notification publisher.
        /// </summary>
        /// <param name="publisherId"></param>
        /// <returns></returns>
        public string GetChannelForPublisher(Guid publisherId)
        {
            // An empty or whitespace value means no channel is configured, so null is returned.
            if (string.IsNullOrWhiteSpace(Channels))
            {
                return null;
            }

            // Guid.ToString() gives the lower-case hyphenated form, and the lookup is an ordinal,
            // case-sensitive dictionary, so stored keys must match that form exactly.
            var publisherIdString = publisherId.ToString();

            // is the channels property a legacy list in the form of a json array of key values pair.
            if (Channels.StartsWith("[") && Channels.EndsWith("]")) // if it starts and ends with square brackets, it's a KVPs, not a plain string.
            {
                // An empty legacy list is treated the same as an unset value.
                if (Channels == "[]")
                {
                    return null;
                }

                if (_channelsDictionary == null) // only deserialise and set the dictionary once as it's expensive.
                {
                    // NOTE: properties with list types are serialized as a json array of quoted strings like this: ["abc","def"], however when Deserializing into the Dictionary, it doesn't like this.
                    var kvps = Channels.FromJson<List<KeyValuePair<string, string>>>();
                    // DistinctBy keeps only the first entry for each key, because ToDictionary
                    // throws on duplicate keys.
                    _channelsDictionary = kvps
                        .DistinctBy(x => x.Key) // prevent duplication of key as Slack does not like that.
                        .ToDictionary(x => x.Key, x => x.Value); // convert to dictionary removing the steps above.
                }

                // A legacy list that has no entry for this publisher returns an empty string
                // rather than null, so callers can tell it apart from an unset value.
                if (!_channelsDictionary.ContainsKey(publisherIdString))
                {
                    return "";
                }

                return _channelsDictionary[publisherIdString];
            }

            // more modern, and simpler list of items, which doesn't include the publisher Ids.
            return Channels;
        }

        public override void Loaded(bool deserialized)
        {
        }
    }
}
