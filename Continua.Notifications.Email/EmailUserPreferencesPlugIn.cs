using System;
using Continua.API.Notifications;
using Continua.API.PlugIns;

namespace Continua.Notifications.Email
{
    /// <summary>
    /// Email User Notification Preferences PlugIn
    /// </summary>
    [PlugIn("Notification User Preferences", "Email", Order = 1, HelpUrl = "https://docs.example/ci/1.0/x/3ZXu3")]
    [Serializable]
    public class EmailUserPreferencesPlugIn : NotificationUserPreferencesPlugIn
    {
        /// <summary>
        /// Nothing needs rebuilding after load or deserialization; both properties are plain
        /// auto-properties.
        /// </summary>
        public override void Loaded(bool deserialized)
        {
        }

        /// <summary>
        /// Email address to receieve notifications on
        /// </summary>
        [PlugInProperty("", "Email", Type = default(PlugInPropertyType), IsRequired = true, Order = 1)]
        public string EmailAddress { get; set; }

        /// <summary>
        /// Whether to send email in HTML format or not
        /// </summary>
        [PlugInProperty("", "Receive email in HTML format", Type = PlugInPropertyType.Boolean, Order = 2)]
        public bool UseHtmlFormat { get; set; }

        public override string GetPluginName()
        {
            // The name returned here identifies this preferences plug-in as the email one, so it
            // should match the "Email" name in the PlugIn attribute.
            return "Email"; 
        }
    }
}
