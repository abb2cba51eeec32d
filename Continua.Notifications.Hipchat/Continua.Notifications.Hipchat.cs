/*
 * Defines the HipChat option enums and a user-preferences plug-in that holds a user's HipChat
 * settings and resolves which HipChat username a given publisher should message. UserNames holds
 * either a JSON list of publisher-id/username pairs or a plain single string. GetUserForPublisher
 * parses the JSON once into a cached dictionary, and the UserNames setter clears that cache so
 * that a new value is parsed again on the next lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Continua.API.Notifications;
using Continua.API.PlugIns;
using Continua.Shared.Extensions;
using Continua.Shared.Utils;


namespace Continua.Notifications.Hipchat
{
    #region Enums

    public enum HipChatSendToType
    {
        User,
        Room
    }

    public enum HipChatNotificationColour
    {
        Yellow,
        Green,
        Red,
        Purple,
        Gray,
        Random
    }

    public enum HipChatSubscriptionTypes
    {
        UsersAndGroups,
        Rooms
    }

    public enum HipChatMessageFormat
    {
        Default,
        Text,
        Html
    }

    #endregion

    [PlugIn("Notification User Preferences", "HipChat")]
    [Serializable]
    public class HipChatUserPreferencesPlugIn : NotificationUserPreferencesPlugIn
    {
        [PlugInProperty("HipChat", "Enabled",
            Type = PlugInPropertyType.Boolean,
            Default = "False",
            Order = 1,
            Description = "Tick to enable reception of HipChat messages.")]
        public override bool Enabled { get; set; }

        /// <summary>
        /// Backing field, so that the setter can reset the parsed cache whenever the raw value
        /// changes.
        /// </summary>
        private string _userNames = null;
        [PlugInProperty("HipChat", "Usernames",
            Type = PlugInPropertyType.NameValuePairList,
            ValueOptionsGetterType = typeof(PublisherNameValueOptionsGetter),
            ValueOptionsGetterTagFilter = "HipChat",
            IsRequired = true,
            Order = 2,
            Description = "The usernames (or user Ids) that each HipChat publisher will send your messages to.",
            UseTextBoxForSingleValueOption = true,
            NameForSingleValueOptionTextBox = "Username",
            DescriptionForSingleValueOptionTextBox = "The username (or user Id) that the HipChat publisher will send your messages to.")]
        [DisabledRule("Enabled", PlugInRuleOperator.Equal, "False")]
        public string UserNames
        {
            get { return _userNames; }
            // Dropping the cache stops lookups from returning usernames parsed from an earlier
            // value.
            set { _userNames = value; _userNameDictionary = null; }
        }

        [PlugInProperty("HipChat", "Message Format",
            IsRequired = true,
            Order = 3,
            Type = PlugInPropertyType.DropdownList,
            ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter)
            )]
        [DisabledRule("Enabled", PlugInRuleOperator.Equal, "False")]
        public HipChatMessageFormat MessageFormat { get; set; }

        public override string GetPluginName()
        {
            return "HipChat";
        }

        /// <summary>
        /// Lazily built map from publisher id string to username; null means not parsed yet.
        /// </summary>
        private Dictionary<string,string> _userNameDictionary = null;
        public string GetUserForPublisher(Guid publisherId)
        {
            // An empty or whitespace value gives null, which differs from the "" returned when a
            // JSON list lacks this publisher.
            if (string.IsNullOrWhiteSpace(UserNames))
                return null;

            // Guid.ToString() yields the lowercase hyphenated form, so JSON keys are found only if
            // they are written in that same form.
            var publisher = publisherId.ToString();

            if (UserNames.StartsWith("[") && UserNames.EndsWith("]"))
            {
                //this is in the new json dictionary format
                //deserialize it to a dictionary of (publisherId,userNameForPublisher)
                if (UserNames == "[]")
                    return null;

                if (_userNameDictionary == null)
                {
                    var dictionaryList =
                        ObjectToJson.FromJson<List<KeyValuePair<string, string>>>(UserNames);

                    //just in case
                    _userNameDictionary =
                        dictionaryList.DistinctBy(x => x.Key).ToDictionary(x => x.Key, x => x.Value);
                }

                // A non-empty list that has no entry for this publisher gives "" rather than null.
                if (!_userNameDictionary.ContainsKey(publisher))
                    return "";
                
                return _userNameDictionary[publisher];
            }

            //this is the old string format
            return this.UserNames;
        }

        public override void Loaded(bool deserialized)
        {
        }
    }
}
