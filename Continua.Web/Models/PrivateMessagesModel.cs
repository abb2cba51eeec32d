/*
 * Wraps a pageable list of private messages together with the user's plug-in preferences. The
 * cleanup settings are exposed as typed properties, parsed from the name/value strings on each
 * read. Missing or malformed preferences never throw there; each falls back to zero, the enum
 * default or false.
 */
using System.Collections.Generic;
using System.Linq;
using Continua.Common.Enums;
using Continua.Plugins.DTO;
using Continua.Shared;

namespace Continua.Web.Models
{
    public class PrivateMessagesModel
    {
        private readonly Dictionary<string, string> _preferences;

        public PrivateMessagesModel(PageableEnumeration<PrivateMessageModel> messages, IList<PlugInPropertyDTO> preferences)
        {
            Messages = messages;
            // Preferences are keyed by name; ToDictionary throws on a null list, a null name or a
            // duplicate name.
            _preferences = preferences.ToDictionary(p => p.Name, p => p.Value);
        }

        public PageableEnumeration<PrivateMessageModel> Messages { get; private set; }

        public int ExpiryCount
        {
            // Missing or non-numeric values read as 0, e.g. "10" gives 10 while "ten" gives 0.
            get
            {
                int value;
                return _preferences.ContainsKey("ExpiryCount") &&
                       int.TryParse(_preferences["ExpiryCount"], out value) ? value : 0;
            }
        }

        public MessageExpiryUnitType ExpiryUnitType
        {
            get
            {
                // A missing or unrecognised unit falls back to the enum's default value.
                MessageExpiryUnitType value;
                return _preferences.ContainsKey("ExpiryUnitType") &&
                       MessageExpiryUnitType.TryParse(_preferences["ExpiryUnitType"], out value) ? value : default(MessageExpiryUnitType);
            }
        }

        public int MaximumCount
        {
            get
            {
                int value;
                // Same rule as ExpiryCount: absent or unparsable means 0.
                return _preferences.ContainsKey("MaximumCount") &&
                       int.TryParse(_preferences["MaximumCount"], out value) ? value : 0;
            }
        }

        public bool CleanupEnabled
        {
            get
            {
                bool value;
                // True only when the value parses as true; absent or unparsable values give false.
                return _preferences.ContainsKey("CleanupEnabled") &&
                       bool.TryParse(_preferences["CleanupEnabled"], out value) && value;
            }
        }
    }
}
