/*
 * Carries log-in page state: the user name and remember-me choice, reset and unauthorised flags
 * with a reason, guest and remember-me availability, the return URL, a validation error and the
 * current authentication mode.
 */
using Continua.Common.Enums;

namespace Continua.Web.Models
{
	public class LogInModel
	{
		/// <summary>
		/// A blank form defaults Remember to true and the other flags to false.
		/// </summary>
		public LogInModel()
		{
			JustReset = false;
			Remember = true;
			Unauthorised = false;
		}

		/// <summary>
		/// Sets only name and Remember; JustReset and Unauthorised keep the bool default of false.
		/// </summary>
		public LogInModel(string userName, bool remember)
		{
			UserName = userName;
			Remember = remember;
		}

		public string UserName { get; set; }
		public bool Remember { get; set; }
		public bool JustReset { get; set; }
		public bool Unauthorised { get; set; }
		public bool GuestEnabled { get; set; }
		public string ReturnUrl { get; set; }
		public string ValidationError { get; set; }
		public string UnauthorisedReason { get; set; }
		public AuthenticationMode? CurrentAuthenticationMode { get; set; }
		public bool EnableRememberMe { get; set; }
	}
}
