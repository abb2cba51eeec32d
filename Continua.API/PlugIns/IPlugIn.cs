namespace Continua.API.PlugIns
{
    /// <summary>
    /// A plug-in whose properties the host describes, stores and loads. Protected properties are kept encrypted.
    /// </summary>
    public interface IPlugIn
    {
        /// <summary>
        /// Sets a protected property from its plain value; false when the plug-in has no such protected property.
        /// </summary>
        bool SetProtectedPropertyValue(string propertyName, string value);

        /// <summary>
        /// Gets the masked value of a protected property.
        /// </summary>
        bool GetProtectedPropertyValue(string propertyName, out string value);

        /// <summary>
        /// Gets the stored (encrypted) value of a protected property.
        /// </summary>
        bool GetEncryptedPropertyValue(string propertyName, out string value);

        /// <summary>
        /// Gets the decrypted value of a protected property.
        /// </summary>
        bool GetDecryptedPropertyValue(string propertyName, out string value);

        /// <summary>
        /// Called once the plug-in has been created or deserialized.
        /// </summary>
        void Loaded(bool deserialized);
    }

    /// <summary>
    /// The logger the host hands to plug-ins.
    /// </summary>
    public interface ISimpleLogger
    {
        void Debug(string category, string format, params object[] args);

        void Error(string category, string format, params object[] args);
    }
}
