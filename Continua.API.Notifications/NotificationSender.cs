namespace Continua.API.Notifications
{
    /// <summary>
    /// Base class for a publisher sender. Derived classes will implement methods required to send a message using
    /// specific underlying API.
    /// </summary>
    public abstract class NotificationSender
    {
        /// <summary>
        /// Sends a message.
        /// </summary>
        /// <param name="context">Plugin's execution context.</param>
        /// <returns>The result to this message send.</returns>
        public abstract NotificationSendResult SendMessage(INotificationPlugInExecutionContext context, INotificationMessage message);

        /// <summary>
        /// Create a client
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public virtual bool CreateClient(INotificationPlugInStartUpContext context)
        {
            // Returns false by default to show no client was created.
            return false;
        }

        /// <summary>
        /// Close the client
        /// </summary>
        public virtual void CloseClient()
        {
        }

        /// <summary>
        /// Base implementation returns 1.
        /// </summary>
        public virtual int ResponseRateLimit
        {
            get
            {
                return 1;
            }
                        
        }
    }
}
