namespace Continua.API.Notifications
{
    /// <summary>
    /// Result when an attempt is made to send a message.
    /// </summary>
    public class NotificationSendResult
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public NotificationSendResult()
        {
        }

        /// <summary>
        /// Contructor.
        /// </summary>
        /// <param name="success">When successful.</param>
        /// <param name="retry">Retry send.</param>
        /// <param name="publisherRetryDelayInMilliseconds">Publisher's retry delay.</param>
        /// <param name="floodControlRetryDelayInMilliseconds">Flood control retry delay.</param>
        public NotificationSendResult(
            bool success,
            bool retry = false,
            int publisherRetryDelayInMilliseconds = -1,
            int floodControlRetryDelayInMilliseconds = -1
            )
        {
            // -1 for either delay means no delay was supplied.
            Success = success;
            Retry = retry;
            PublisherRetryDelayInMilliseconds = publisherRetryDelayInMilliseconds;
            FloodControlRetryDelayInMilliseconds = floodControlRetryDelayInMilliseconds;
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="retry">Retry send.</param>
        /// <param name="errorMessage">Error message.</param>
        /// <param name="publisherRetryDelayInMilliseconds">Publisher's retry delay.</param>
        public NotificationSendResult(string errorMessage, bool retry = false, int publisherRetryDelayInMilliseconds = -1)
        {
            // The error constructor always marks failure and leaves the flood control delay at 0,
            // not -1.
            Success = false;
            Retry = retry;
            PublisherRetryDelayInMilliseconds = publisherRetryDelayInMilliseconds;
            ErrorMessage = errorMessage;
        }

        /// <summary>
        /// True when successful.
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// Retry send.
        /// </summary>
        public bool Retry { get; set; }

        /// <summary>
        /// Publisher's retry delay.
        /// </summary>
        public int PublisherRetryDelayInMilliseconds { get; set; }

        /// <summary>
        /// Multiply the publisher's retry delay by the number of attempts.
        /// </summary>
        public bool MultiplyPublisherRetryDelayByNumberOfAttempts { get; set; }

        /// <summary>
        /// Flood control retry delay.
        /// </summary>
        public int FloodControlRetryDelayInMilliseconds { get; set; }

        /// <summary>
        /// Error message.
        /// </summary>
        public string ErrorMessage { get; set; }
    }
}
