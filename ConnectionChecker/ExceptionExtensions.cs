/*
 * Joins the messages of an exception and its inner-exception chain, outermost first, into one
 * string separated like sentences.
 */
using System;
using System.Text;

namespace ConnectionChecker
{
    public static class ExceptionExtensions
    {
        public static string FullMessage(this Exception exception)
        {
            var message = new StringBuilder();
            Exception innerException = exception;
            while (innerException != null)
            {
                if (message.Length > 0)
                {
                    // Adds a period only when the previous message lacks one, so "A" followed by
                    // "B." gives "A. B.".
                    if (message[message.Length - 1] != '.')
                        message.Append(".");
                    message.Append(" ");
                }

                message.Append(innerException.Message);
                innerException = innerException.InnerException;
            }
            return message.ToString();
        }
    }
}
