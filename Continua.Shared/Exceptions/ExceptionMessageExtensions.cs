using System;
using System.Linq;

namespace Continua.Shared.Exceptions
{
    public static class ExceptionMessageExtensions
    {
        /// <summary>
        /// The message of the exception followed by the message of each inner exception, for the user.
        /// </summary>
        public static string FullMessage(this Exception exception)
        {
            var messages = new System.Collections.Generic.List<string>();
            for (var current = exception; current != null; current = current.InnerException)
                messages.Add(current.Message);
            return string.Join(" ", messages.Distinct());
        }
    }
}
