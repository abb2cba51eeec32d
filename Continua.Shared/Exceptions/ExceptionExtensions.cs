using System;
using System.Text;

namespace Continua.Shared.Exceptions
{
    public static class ExceptionExtensions
    {
        /// <summary>
        /// The type, message and stack trace of the exception and of each inner exception, for the log.
        /// </summary>
        public static string ToDetailedString(this Exception exception)
        {
            var text = new StringBuilder();
            for (var current = exception; current != null; current = current.InnerException)
            {
                if (current != exception)
                    text.AppendLine("Inner exception:");
                text.AppendLine(current.GetType().FullName + ": " + current.Message);
                if (current.StackTrace != null)
                    text.AppendLine(current.StackTrace);
            }
            return text.ToString().TrimEnd();
        }
    }
}
