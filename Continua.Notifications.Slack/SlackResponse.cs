/*
 * Immutable result of one Slack send: whether it succeeded, the error text on failure, and whether
 * Slack rate limited it and how many seconds to wait.
 */
namespace Continua.Notifications.Slack
{
    public class SlackResponse
    {
        public SlackResponse(bool success, string errorMessage = null, bool rateLimited = false, int retryAfter = 0)
        {
            Success = success;
            ErrorMessage = errorMessage;
            IsRateLimited = rateLimited;
            RetryAfter = retryAfter;
        }
        public bool Success { get; }
        public string ErrorMessage { get; }
        public bool IsRateLimited { get; }
        public int RetryAfter { get; }
    }
}
