using System;
using Continua.API.PlugIns;
using Continua.Modules.Builds.Enums;
using Continua.Shared.Extensions;

namespace Continua.Modules.Builds.API.Triggers
{
    /// <summary>
    /// Trigger plugin base class.
    /// </summary>
    [Serializable]
    public abstract class TriggerPlugIn : IPlugIn
    {

        /// <summary>
        /// Sets a protected property value.
        /// </summary>
        /// <param name="propertyName">The name of the property.</param>
        /// <param name="value">The property value.</param>
        /// <returns><c>true</c> if value was set; <c>false</c> otherwise.</returns>
        public virtual bool SetProtectedPropertyValue(string propertyName, string value)
        {
            // Returning false tells the caller the property is not protected by this trigger;
            // subclasses that store protected values override this to accept them.
            return false;
        }

        /// <summary>
        /// Gets a protected property value.
        /// </summary>
        /// <param name="propertyName">The name of the property.</param>
        /// <param name="value">The property value.</param>
        /// <returns><c>true</c> if the value was read; <c>false</c> otherwise.</returns>
        public bool GetProtectedPropertyValue(string propertyName, out string value)
        {
            // Masks the stored value for display: any non-empty encrypted value becomes a fixed
            // run of asterisks, so neither the content nor its length is exposed. Empty or null
            // stays empty, so the display still shows whether a value is set.
            string protectedValue;
            if (GetEncryptedPropertyValue(propertyName, out protectedValue)) {
                value = string.IsNullOrEmpty(protectedValue) ? string.Empty : "**********";
                return true;
            }
            value = null;
            return false;
        }

        /// <summary>
        /// Gets an encrypted property value.
        /// </summary>
        /// <param name="propertyName">The name of the property.</param>
        /// <param name="value">The encrypted string value.</param>
        /// <returns><c>true</c> if the value was read; <c>false</c> otherwise.</returns>
        public virtual bool GetEncryptedPropertyValue(string propertyName, out string value)
        {
            // Default for triggers without protected properties; both the masked and decrypted
            // getters return false through this.
            value = null;
            return false;
        }

        /// <summary>
        /// Gets a decrypted property value.
        /// </summary>
        /// <param name="propertyName">The name of the property.</param>
        /// <param name="value">The decrypted property value.</param>
        /// <returns><c>true</c> if the value was read; <c>false</c> otherwise.</returns>
        public bool GetDecryptedPropertyValue(string propertyName, out string value)
        {
            string encryptedValue;
            if (GetEncryptedPropertyValue(propertyName, out encryptedValue)) {
                // Null or empty is passed through unchanged, so null stays null rather than
                // becoming empty.
                if (string.IsNullOrEmpty(encryptedValue)) {
                    value = encryptedValue;
                }
                else {
                    // If decryption fails, the stored text is returned as is and the error message
                    // is discarded; the call still reports true, so callers cannot tell a
                    // decrypted value from one that could not be decrypted.
                    if (encryptedValue.TryDecrypt(out string decryptedValue,
                        out string errorMessage)) {
                        value = decryptedValue;
                    }
                    else {
                        value = encryptedValue;
                    }
                }
                return true;
            }
            value = null;
            return false;
        }

        /// <summary>
        /// Gets the trigger description displayed in the user interface of client applications.
        /// </summary>
        /// <param name="context">The description context. Can be <c>null</c>.</param>
        /// <returns>The trigger description.</returns>
        public abstract string GetDescription(ITriggerDescriptionContext context);

        /// <summary>
        /// Indicates whether the trigger is valid.
        /// </summary>
        /// <returns><c>true</c> if the trigger is valid; <c>false</c> otherwise.</returns>
        public virtual bool Validate()
        {
            // Triggers with no settings to check are valid by default; subclasses override this to
            // add checks.
            return true;
        }

        /// <summary>
        /// Performs any necessary work after deserialization of
        /// the immutable properties and before the deserialization
        /// of the mutable properties has occurred.
        /// </summary>
        /// <param name="deserialized">
        /// <c>true</c> if properties were deserialized from
        /// persistent storage; <c>false</c> if the properties
        /// were instantiated using the default constructor or
        /// the copy constructor.
        /// </param>
        public virtual void Loaded(bool deserialized)
        {
        }

        /// <summary>
        /// Asynchronous execution indicator.
        /// </summary>
        public abstract bool ExecuteAsynchronously { get; }

        /// <summary>
        /// Changeset association option.
        /// </summary>
        [PlugInProperty("Trigger", "Associate Changesets",
            Order = 10, Type = PlugInPropertyType.DropdownList, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter),
            Description = "Associate only the latest changeset from all repositories, or associate all changesets from all repositories that have been committed since the last successful build.",
            IsRequired = true, Default = nameof(BuildChangesetAssociationOptions.Latest))]
        public virtual BuildChangesetAssociationOptions ChangesetAssociation { get; set; }

        /// <summary>
        /// Updates the last triggered timestamp.
        /// </summary>
        /// <param name="lastTriggered">The UTC date the trigger was last triggered.</param>
        public virtual void UpdateLastTriggered(DateTime? lastTriggered)
        {}

        /// <summary>
        /// Specifies whether the trigger should reset the last triggered property.
        /// </summary>
        public virtual bool ShouldResetLastTriggered { get { return true; } }

        /// <summary>
        /// Gets the corrected last triggered time.
        /// </summary>
        public virtual DateTime? CorrectedLastTriggeredTime => null;

        /// <summary>
        /// The trigger name.
        /// </summary>
        public abstract string Name { get; }
    }
}
