/*
 * Stores a user's XMPP ids and answers which id a given publisher should send to. XmppIds is
 * either one plain id used for every publisher, or a JSON list of key/value pairs keyed by
 * publisher id. GetXmppIdForPublisher parses that list into a dictionary on first use. The
 * dictionary stays cached until XmppIds is set again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Continua.API.Notifications;
using Continua.API.PlugIns;
using Continua.Shared.Extensions;
using Continua.Shared.Utils;

namespace Continua.Notifications.Xmpp
{
    [Serializable]
    [PlugIn("Notification User Preferences", "XMPP", Order = 2)]
    public class XmppUserPreferencesPlugIn : NotificationUserPreferencesPlugIn
    {
        [PlugInProperty("XMPP", "Enabled", Type = PlugInPropertyType.Boolean, Order = 1, Description = "Tick to enable reception of XMPP messages.")]
        public override bool Enabled { get; set; }

        private string _xmppIds;

        [PlugInProperty("XMPP", "XMPP Ids", Type = PlugInPropertyType.NameValuePairList, ValueOptionsGetterType = typeof(PublisherNameValueOptionsGetter),
            ValueOptionsGetterTagFilter = "XMPP", IsRequired = true, Order = 4, 
            MaxLength = 3071, CustomValidationRegex = "^([^@/<>'\"]+)@([^@/<>'\"]+)$",
            CustomValidationMessage = " is invalid. Ensure that it includes both the username and server but not a resource name. e.g. username@server",
            Description = "The user and server that each XMPP publisher will send your messages to - in the format username@server",
            UseTextBoxForSingleValueOption = true, NameForSingleValueOptionTextBox = "XMPP Id", DescriptionForSingleValueOptionTextBox = "The  user and server that the XMPP publisher will send your messages to.")]
        [DisabledRule("Enabled", PlugInRuleOperator.Equal, "False")]
        public string XmppIds
        {
            get { return _xmppIds; }
            set
            {
                _xmppIds = value;
                // Resetting the cache makes the next lookup reparse the new value.
                _xmppIdsDictionary = null;
            }
        }

        public override string GetPluginName()
        {
            return "XMPP";
        }

        public string GetXmppIdForPublisher(Guid publisherId)
        {
            var publisherIdString = publisherId.ToString();
            if (XmppIds == null)
                return null;

            // Only a value wrapped in brackets is parsed as JSON, and any other value is returned
            // whole.
            var multi = XmppIds.StartsWith("[") && XmppIds.EndsWith("]"); // Backwards compatibility
            if (multi)
            {
                // An empty list gives null, and a list without this publisher gives "". Both
                // callers treat either result as blank through IsNullOrWhiteSpace.
                if (XmppIds == "[]")
                    return null;

                if (_xmppIdsDictionary == null)
                {
                    var pairs = ObjectToJson.FromJson<List<KeyValuePair<string, string>>>(XmppIds);
                    // Duplicate keys are removed first, because ToDictionary would throw on them.
                    _xmppIdsDictionary = pairs.DistinctBy(x => x.Key).ToDictionary(x => x.Key, x => x.Value);
                }

                return _xmppIdsDictionary.ContainsKey(publisherIdString) ? _xmppIdsDictionary[publisherIdString] : "";
            }

            return XmppIds;
        }

        private Dictionary<string, string> _xmppIdsDictionary = null;

        public override bool IsValid(out string errorMessage)
        {
            bool ret = true;
            errorMessage = string.Empty;

            // A missing id is an error only while Enabled is set. When this check fails, the &&
            // short-circuits, base.IsValid is skipped and this message is kept. Otherwise the base
            // result and message are returned.
            if (Enabled && string.IsNullOrWhiteSpace(XmppIds))
            {
                ret = false;
                errorMessage = "No XMPP usernames have been supplied!";
            }

            return ret && base.IsValid(out errorMessage);
        }

        public override void Loaded(bool deserialized)
        {
        }
    }
}
