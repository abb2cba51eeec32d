using System;
using System.Linq;
using System.Security.Principal;
using System.Web;

namespace Continua.Web.WindowsAuthentication
{
	/// <summary>
	/// Class Authentication.
	/// </summary>
	public static class Authentication
	{
		/// <summary>
		/// Gets the return URL.
		/// </summary>
		/// <param name="context">The context.</param>
		/// <returns>System.String.</returns>
		private static string GetReturnUrl(HttpContext context)
		{
			var appUrl = Urls.GetParentAppPath(context.Request) + "/";

			var builder = new UriBuilder(context.Request.Url);
			var collection = HttpUtility.ParseQueryString(builder.Query);
			var returnUrl = collection.AllKeys.Contains("returnUrl") ? collection["returnUrl"] : null;


			if (context.User == null)
				returnUrl = appUrl;

			if (string.IsNullOrEmpty(returnUrl))
				returnUrl = appUrl;

			var decodedUrl = HttpUtility.UrlDecode(returnUrl);
			if (!IsLocalUrl(decodedUrl, context.Request.Url))
				decodedUrl = HttpUtility.UrlDecode(appUrl);

			return decodedUrl;
		}

		/// <summary>
		/// Determines whether the URL points to the host of the current request.
		/// </summary>
		/// <param name="url">The URL.</param>
		/// <param name="requestUrl">The URL of the current request.</param>
		/// <returns><c>true</c> if the URL stays on the current host.</returns>
		private static bool IsLocalUrl(string url, Uri requestUrl)
		{
			if (string.IsNullOrEmpty(url) || url.Any(char.IsControl) || char.IsWhiteSpace(url[0]))
				return false;

			if (url[0] != '/' && Uri.TryCreate(url, UriKind.Absolute, out var absolute))
				return (absolute.Scheme == Uri.UriSchemeHttp || absolute.Scheme == Uri.UriSchemeHttps)
					&& string.Equals(absolute.Host, requestUrl.Host, StringComparison.OrdinalIgnoreCase);

			if (url[0] == '\\')
				return false;

			if (url[0] == '/' && url.Length > 1 && (url[1] == '/' || url[1] == '\\'))
				return false;

			return true;
		}

		/// <summary>
		/// Sets the authentication cookie.
		/// </summary>
		/// <param name="context">The context.</param>
		/// <returns>Always <c>true</c>.</returns>
		public static bool SetAuthenticationCookieAndReturn(HttpContext context)
		{
			var returnUrl = GetReturnUrl(context);
			var sid = string.Empty;
			//get sid for user, even if authentication fails
			if (!(context.User.Identity is WindowsIdentity current) || !context.Request.IsAuthenticated)
			{
				var username = context.Request.ServerVariables["LOGON_USER"];
				if (!string.IsNullOrWhiteSpace(username))
					sid = Continua.Shared.DirectoryServices.LdapUtilities.GetUserSid(username);
			}
			else
			{
				//If we are authenticated get the SID from other source
				sid = current.User == null ? string.Empty : current.User.Value;
			}

			var hostAddress = context.Request.UserHostAddress;
			var (encryptionKey, integrityKey) = Continua.Shared.Utils.AuthenticationToken.CalculateKeys(context.Server.MachineName);
			var authenticationToken =
				Continua.Shared.Utils.AuthenticationToken.Create(sid, hostAddress, encryptionKey, integrityKey);

			var cookie = new HttpCookie("Continua-auth", authenticationToken);
			cookie.HttpOnly = true;
			if (context.Request.IsSecureConnection) cookie.Secure = true;
			context.Response.Cookies.Add(cookie);

			context.Response.Redirect(returnUrl);
			return true;
		}


		/// <summary>
		/// Returns the specified context.
		/// </summary>
		/// <param name="context">The context.</param>
		public static void Return(HttpContext context)
		{
			var returnUrl = GetReturnUrl(context);
			context.Response.Redirect(returnUrl);
		}
	}
}
