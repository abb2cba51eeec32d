/*
 * Carries the outcome of one call to the Mattermost REST API back to the notification sender. The
 * constructor for rate-limited responses also sets RateLimit to 1.
 */
using System;

namespace Continua.Notifications.Mattermost
{
    public class MattermostResponse
    {
        public MattermostResponse(bool result)
        {
            Result = result;
        }

        public MattermostResponse(bool result, string errorMessage) : this(result)
        {
            ErrorMessage = errorMessage;
        }

        public MattermostResponse(bool result, string errorMessage, bool rateLimitReached, int rateLimitRetryAfter) : this(result, errorMessage)
        {
            RateLimitReached = rateLimitReached;
            RateLimitRetryAfterInSeconds = rateLimitRetryAfter;
            RateLimit = 1;
        }

        public bool Result { get; set; }
        public bool Retry { get; set; }
        public string ErrorMessage { get; set; }
        public bool RateLimitReached { get; set; }
        public int RateLimitRetryAfterInSeconds { get; set; }
        /// <summary>
        /// An absolute UTC time; the sender turns it into a retry delay in milliseconds.
        /// </summary>
        public DateTime? PublisherPauseUntilTime { get; set; }
        public int RateLimit { get; set; }
    }
}
