/*
 * Holds this assembly's version as text, read once at start.
 */
namespace Continua.Shared.Constants
{
	public static class AppConstants
	{
		public static readonly string ProductVersion = typeof(AppConstants).Assembly.GetName().Version.ToString();
	}
}
