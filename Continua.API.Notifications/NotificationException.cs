/*
 * Defines a serializable notification error that carries retry guidance: whether the send should
 * be retried, a delay in milliseconds, and whether that delay is multiplied by the number of
 * attempts.
 */
using Continua.Shared.Exceptions;
using System;

namespace Continua.API.Notifications
{
    [Serializable()]
    public class NotificationException : ContinuaException
    {
        /// <summary>
        /// The parameterless constructor leaves Retry false, the delay at zero and multiplication
        /// off, which are the same defaults the other constructors use.
        /// </summary>
        public NotificationException() : base() { }
        public NotificationException(string message, bool retry = false, int retryDelayInMilliseconds = 0, bool multipleRetryDelayByNumberOfAttempts = false)
            : base(message)
        {
            Retry = retry;
            RetryDelayInMilliseconds = retryDelayInMilliseconds;
            MultiplyRetryDelayByNumberOfAttempts = multipleRetryDelayByNumberOfAttempts;
        }
        public NotificationException(string message, Exception inner, bool retry = false, int retryDelayInMilliseconds = 0, bool multipleRetryDelayByNumberOfAttempts = false)
            : base(message, inner)
        {
            Retry = retry;
            RetryDelayInMilliseconds = retryDelayInMilliseconds;
            MultiplyRetryDelayByNumberOfAttempts = multipleRetryDelayByNumberOfAttempts;
        }

        public bool Retry { get; set; }
        public int RetryDelayInMilliseconds { get; set; }
        public bool MultiplyRetryDelayByNumberOfAttempts { get; set; }
    }
}
