/*
 * Shortens text to maxLength characters including an ellipsis; e.g. 20 characters with default 18
 * become 17 plus "…".
 */
namespace Continua.BuildLogMigrator.Extensions
{
	public static class StringExtensions
	{
		public static string Truncate(this string value, int maxLength = 18)
		{
			if (string.IsNullOrWhiteSpace(value) || value.Length <= maxLength)
			{
				return value;
			}

			return value.Substring(0, maxLength - 1) + "…";
		}
	}
}
