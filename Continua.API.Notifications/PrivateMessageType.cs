namespace Continua.API.Notifications
{
    /// <summary>
    /// Types of private messages
    /// </summary>
    public enum PrivateMessageType
    {
        /// <summary>
        /// Severity of a private message, set on the model through MessageType.
        /// </summary>
        Info,
        Warning,
        Error
    }
}
