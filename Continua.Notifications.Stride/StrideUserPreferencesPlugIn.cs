/*
 * Stores one user's Stride notification preferences and works out which Stride user each publisher
 * should message. UserNames holds either one name for every publisher or a JSON list of
 * publisher-id/username pairs. The list is parsed on first lookup into a cached dictionary, which
 * the UserNames setter discards.
 */
using Continua.API;
using Continua.API.Notifications;
using Continua.API.PlugIns;
using Continua.Shared.Extensions;
using Continua.Shared.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Continua.Notifications.Stride {
    [Serializable]
    [PlugInAttribute("Notification User Preferences", "Stride")]
    public class StrideUserPreferencesPlugIn : NotificationUserPreferencesPlugIn {
        private string _userNames;
        /// <summary>
        /// Parsed form of a JSON UserNames, keyed by publisher id string; null until a lookup needs
        /// it.
        /// </summary>
        private Dictionary<string, string> _userNameDictionary = null;

        [PlugInProperty("Stride", "Enabled", Type = PlugInPropertyType.Boolean, Order = 1, Default = "False", Description = "Tick to enable reception of Stride messages.")]
        public override bool Enabled { get; set; }

        [PlugInProperty("Stride", "Usernames", Type = PlugInPropertyType.GeneralTextBox, ValueOptionsGetterType = typeof(PublisherNameValueOptionsGetter), ValueOptionsGetterTagFilter = "Stride", IsRequired = true, Order = 2,
            Description = "The usernames (or user Ids) that each Stride publisher will send your messages to.",
            UseTextBoxForSingleValueOption = true,
            NameForSingleValueOptionTextBox = "Username",
            DescriptionForSingleValueOptionTextBox = "The username (or user Id) that the Stride publisher will send your messages to.")]
        [DisabledRule("Enabled", PlugInRuleOperator.Equal, "False")]
        public string UserNames {
            get {
                return _userNames;
            }
            set {
                _userNames = value;
                // Clearing the cache makes the next lookup re-parse, so names from the old text
                // are never returned.
                _userNameDictionary = null;
            }
        }

        [PlugInProperty("Stride", "Message Format", IsRequired = true, Order = 3, Type = PlugInPropertyType.DropdownList, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
        [DisabledRule("Enabled", PlugInRuleOperator.Equal, "False")]
        public StrideMessageFormat MessageFormat { get; set; }

        public override string GetPluginName() {
            return "Stride";
        }

        public string GetUserForPublisher(Guid publisherId) {
            if(string.IsNullOrWhiteSpace(UserNames)) {
                return null;
            }

            // Keys must match Guid.ToString's default lowercase, hyphenated form exactly.
            var pubIdStr = publisherId.ToString();
            // Text wrapped in square brackets is read as a JSON list of pairs; any other text is
            // one name for all publishers.
            if(UserNames.StartsWith("[") && UserNames.EndsWith("]")) {
                if(UserNames == "[]") {
                    return null;
                } else if(_userNameDictionary == null) {
                    var userNameList = ObjectToJson.FromJson<List<KeyValuePair<string, string>>>(UserNames);
                    // Repeated publisher ids are dropped first, because ToDictionary throws on a
                    // duplicate key.
                    _userNameDictionary = userNameList.DistinctBy(x => x.Key).ToDictionary(x => x.Key, x => x.Value);
                }

                if(!_userNameDictionary.ContainsKey(pubIdStr)) {
                    // A JSON list without this publisher gives an empty string, unlike the null
                    // returned for blank or "[]" text.
                    return "";
                } else {
                    return _userNameDictionary[pubIdStr];
                }
            } else {
                return UserNames;
            }
        }

        public override void Loaded(bool deserialized) {

        }
    }
}
