/*
 * Joins an exception's message with the messages of its inner exceptions, outermost first, into
 * one string.
 */
using System;
using System.Text;

namespace AppConfigUpdater
{
  public static class ExceptionExtensions
  {
    public static string FullMessage(this Exception exception)
    {
      var result = new StringBuilder();
      while (exception != null)
      {
        if (result.Length > 0)
        {
          // A period is added only when the previous message lacks one, so "A" then "B" gives "A.
          // B".
          if (result[result.Length - 1] != '.')
            result.Append(".");

          result.Append(" ");
        }

        result.Append(exception.Message);

        exception = exception.InnerException;
      }

      return result.ToString();
    }
  }
}
