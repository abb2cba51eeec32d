namespace Continua.Notifications.Xmpp
{
    /// <summary>
    /// Whether the connection to the XMPP server is encrypted.
    /// </summary>
    public enum XmppEncryptionMode
    {
        /// <summary>
        /// Start TLS when the server offers it.
        /// </summary>
        Auto_Start_TLS,

        /// <summary>
        /// Never encrypt the connection.
        /// </summary>
        Plaintext
    }

    /// <summary>
    /// Kinds of subscription: users and groups, or rooms.
    /// </summary>
    public enum XmppSubscriptionTypes
    {
        UsersAndGroups,
        Rooms
    }
}
