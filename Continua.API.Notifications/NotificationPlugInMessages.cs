using System.Collections.Generic;

namespace Continua.API.Notifications
{
    /// <summary>
    /// Contains a list of messages collected from a publisher.
    /// </summary>
    public class NotificationPlugInMessages
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="messages">Publisher messages.</param>
        /// <param name="plugIn">Plugin.</param>
        public NotificationPlugInMessages(NotificationPlugIn plugIn, List<INotificationMessage> messages)
        {
            // Both references are stored as given; the list is not copied.
            Messages = messages;
            PlugIn = plugIn;
        }

        /// <summary>
        /// Publisher messages.
        /// </summary>
        public List<INotificationMessage> Messages { get; set; }

        /// <summary>
        /// Plugin
        /// </summary>
        public NotificationPlugIn PlugIn { get; set; }
    }
}
