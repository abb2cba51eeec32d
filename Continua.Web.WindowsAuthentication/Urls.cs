using System.Web;

namespace Continua.Web.WindowsAuthentication
{
	/// <summary>
	/// Class Urls.
	/// </summary>
	public static class Urls
	{
		/// <summary>
		/// Gets the parent application path.
		/// </summary>
		/// <param name="request">The request.</param>
		/// <returns>System.String.</returns>
		public static string GetParentAppPath(HttpRequest request)
		{
			var url = request.ApplicationPath;
			// Drops a trailing slash so it isn't taken as the last separator; "/" becomes "".
			if (url.EndsWith("/")) url = url.Substring(0, url.Length - 1);
			var lastIndexOf = url.LastIndexOf("/");
			// "/parent/app" gives "/parent"; "/app" or the root gives "".
			return url.Substring(0, lastIndexOf < 0 ? 0 : lastIndexOf);
		}
	}
}
