using Continua.API.PlugIns;
using Continua.Shared.Extensions;
using Continua.Shared.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Continua.API.Notifications
{
    /// <summary>
    /// Base class for a notification plugin. Derived classes will implement methods required
    /// to generate the subject and message bodies for notifications created from messages and 
    /// send them out.
    /// </summary>
    [Serializable]
    public abstract class NotificationPlugIn : IPlugIn
    {
        /// <summary>
        /// Must overwrite and specify the name that this plugin will be identified by.
        /// </summary>
        /// <returns></returns>
        public abstract string GetPluginName();
       
        /// <summary>
        /// Final step of loading the publisher notification plugin.
        /// </summary>
        public abstract void Loaded(bool deserialized);

        /// <summary>
        /// Gets a sorted list of templates formats supplied from all ITemplateProvider MEF Exports
        /// </summary>
        /// <returns>A list of available template formats</returns>
        public abstract IList<string> GetTemplateFormats();

        /// <summary>
        /// Creates a sender instance given the publisher id
        /// </summary>
        /// <param name="publisherId">Publisher id</param>
        /// <returns>A sender class to send messages for a specific publisher</returns>
        public abstract NotificationSender CreateSender(Guid publisherId);

        /// <summary>
        /// Sets the plug-in property with the value provided by the Notification Manager after retrieving it from the NotificationConfiguration
        /// </summary>
        /// <param name="propertyName">The name of the property</param>
        /// <param name="value">The secure value to set the property</param>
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
        /// <returns>True if the value has been retrieved, otherwise returns false</returns>
        public bool GetProtectedPropertyValue(string propertyName, out string value)
        {
            // Only reports whether a value exists; the stored value is never exposed, just masked
            // as ten asterisks or empty.
            if(this.GetEncryptedPropertyValue(propertyName, out string protectedValue))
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
        /// <returns>True if the value has been retrieve, otherwise returns false</returns>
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
        /// <returns>True if the value has been retrieved, otherwise returns false</returns>
        public bool GetDecryptedPropertyValue(string propertyName, out string value)
        {
            // Empty values are returned unchanged without attempting decryption.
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
                    // A value that fails to decrypt is returned as stored and still reported as
                    // found.
                    value = protectedValue;
                    return true;
                }
            }
            value = null;
            return false;
        }

        /// <summary>
        /// Validate a plug-in configuration for a particular user and publisher
        /// </summary>
        /// <param name="context">Giving access to the user preferences, user and logging</param>
        /// <param name="publisherId">The publisher id</param>
        /// <param name="publisherName">The publisher name</param>
        /// <returns>True if valid, otherwise false</returns>
        public virtual bool Validate(INotificationPlugInValidationContext context, Guid publisherId, string publisherName)
        {
            return true;
        }

        /// <summary>
        /// The maximum number of concurrent threads per notification plugin
        /// </summary>
        /// <returns>Returns the allowed threads</returns>
        public virtual int GetMaximumConcurrentThreads()
        {
            // Defaults of one thread and one message per burst serialise sending unless
            // overridden.
            return 1;
        }

        /// <summary>
        /// The maximum number of messages in one burst
        /// </summary>
        /// <returns>Returns the allowed messages in one burst</returns>
        public virtual int GetBurstRate()
        {
            return 1;
        }

        /// <summary>
        /// Zero here means no rate limit is configured.
        /// </summary>
        public virtual int RateLimit()
        {
            return default(int);
        }

        public virtual int RateLimitIntervalInSeconds()
        {
            return default(int);
        }

        /// <summary>
        /// The key for flood control
        /// </summary>
        /// <returns>Returns a key or null if no  control will be applied</returns>
        public virtual string FloodControlKey(INotificationPlugInExecutionContext context, INotificationMessage message)
        {
            // Null disables flood control for the message.
            return null;
        }

        public virtual int GetMaxAttempts()
        {
            // Default total attempts per message, including the first.
            return 2;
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
        public override String ToString()
        {
            // Returns null rather than a name; use GetPluginName to identify the plugin.
            return null;
        }

        /// <summary>
        /// Check if publisher can send to a channel named in the message
        /// </summary>
        /// <param name="channelFieldName">The channel field name in the message</param>
        /// <param name="defaultChannel">The default channel name if a channel is not given in the message</param>
        /// <param name="channelServiceName">The channel service name</param>
        /// <returns>True if it can send to a channel, otherwise false</returns>
        public virtual bool CanSendToChannelOrRoom(out string channelFieldName, out string defaultChannel, out string channelServiceName)
        {
            channelFieldName = string.Empty;
            defaultChannel = string.Empty;
            channelServiceName = string.Empty;
            // By default messages cannot be routed to a channel, only to users.
            return false;
        }

        public virtual bool CanSendToUsers()
        {
            return true;
        }
    }    
}
