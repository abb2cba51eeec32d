using Continua.API.PlugIns;
using Continua.Shared.Extensions;
using System.Linq;

namespace Continua.API.Notifications
{
    /// <summary>
    /// Base class for notification user preferences plugins.
    /// </summary>
    public abstract class NotificationUserPreferencesPlugIn : IPlugIn, INotificationUserPreferencesPlugIn
    {
        /// <summary>
        /// Final step of loading the publisher user preferences plugin.
        /// </summary>
        public abstract void Loaded(bool deserialized);

        /// <summary>
        /// Enable/Disable
        /// </summary>
        public virtual bool Enabled
        {
            get
            {
                // Plugins start enabled unless this is set otherwise.
                return _enabled;
            }
            set
            {
                _enabled = value;
            }
        }
        private bool _enabled = true;

        /// <summary>
        /// Must Override and specify the name that this plugin will be identified by
        /// </summary>
        /// <returns></returns>
        public abstract string GetPluginName();

        /// <summary>
        /// Sets the plug-in property with the value provided by the Notification Manager after retrieving it from the NotificationUserPreferences
        /// </summary>
        /// <param name="propertyName">The name of the property</param>
        /// <param name="value">The value to set the property</param>
        /// <returns>True if the value has been set, otherwise return false</returns>
        public virtual bool SetProtectedPropertyValue(string propertyName, string value)
        {
            return false;
        }

        /// <summary>
        /// Returns the encrypted encoded version of the protected property value, or a masked value if empty
        /// </summary>
        /// <param name="propertyName">The name of the property</param>
        /// <param name="value">The masked value of the property</param>
        /// <returns>True if the value has been retrieved, otherwise return false</returns>
        public bool GetProtectedPropertyValue(string propertyName, out string value)
        {
            // Only reports whether a value exists; non-empty values come back masked as ten
            // asterisks.
            if (this.GetEncryptedPropertyValue(propertyName, out string protectedValue))
            {
                value = string.IsNullOrEmpty(protectedValue) ? string.Empty : "**********";
                return true;
            }
            value = null;
            return false;
        }

        /// <summary>
        /// Returns the encrypted encoded version of the protected property value
        /// </summary>
        /// <param name="propertyName">The name of the property</param>
        /// <param name="value">The encrypted encoded value of the property</param>
        /// <returns>True if the value has been retrieved, otherwise return false</returns>
        public virtual bool GetEncryptedPropertyValue(string propertyName, out string value)
        {
            value = null;
            return false;
        }

        /// <summary>
        /// Returns the decrypted version of the protected property value
        /// </summary>
        /// <param name="propertyName">The name of the property</param>
        /// <param name="value">The decrypted value of the property</param>
        /// <returns>True if the value has been retrieved, otherwise false</returns>
        public bool GetDecryptedPropertyValue(string propertyName, out string value)
        {
            // Empty values are returned as stored, without decryption.
            if (GetEncryptedPropertyValue(propertyName, out string protectedValue))
            {
                if (string.IsNullOrEmpty(protectedValue))
                {
                    value = protectedValue;
                    return true;
                }
                else if (StringExtensionsUtils.TryDecrypt(protectedValue, out string decryptedValue, out string _))
                {
                    value = decryptedValue;
                    return true;
                }
                else
                {
                    // A value that fails to decrypt is returned as stored and still counts as
                    // retrieved.
                    value = protectedValue;
                    return true;
                }
            }
            value = null;
            return false;
        }

        /// <summary>
        /// Check that this plugin is valid and setup correctly
        /// </summary>
        /// <param name="errorMessage">Outputs an error message if this plugin is not valid</param>
        /// <returns>True if valid, otherwise false</returns>
        public virtual bool IsValid(out string errorMessage)
        {
            errorMessage = string.Empty;
            return true;
        }
    }
}
