using Continua.API.Notifications;

namespace Continua.API.Notifications
{
    /// <summary>
    /// Template model data; Name also selects the templates to use.
    /// </summary>
    public interface INotificationModel
    {
        /// <summary>
        /// Name of the model.
        /// This is also used to find the available templates.
        /// </summary>
        string Name { get; }

        string Subject { get; }

        NotificationEventType NotificationType { get; }

        /// <summary>
        /// Settable, unlike the other members, so the severity can be assigned after creation.
        /// </summary>
        PrivateMessageType MessageType { get; set; }
    }
}
