using System;
using System.Text;

namespace Continua.BuildLogMigrator.Extensions
{
	public static class ExceptionExtensions
	{
		/// <summary>
		/// The type, message and stack trace of the exception, then of each inner exception in turn.
		/// </summary>
		public static string ToDetailedString(this Exception exception)
		{
			var builder = new StringBuilder();

			for (var current = exception; current != null; current = current.InnerException)
			{
				if (builder.Length > 0)
				{
					builder.AppendLine().Append("Inner exception: ");
				}

				builder.Append(current.GetType().FullName).Append(": ").AppendLine(current.Message);
				builder.Append(current.StackTrace);
			}

			return builder.ToString();
		}
	}
}
