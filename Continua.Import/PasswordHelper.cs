using System;
using System.Linq;
using Continua.Common.Services.Contracts;
using Continua.Common.Services.DataTransferObjects;

namespace Continua.Import
{
	/// <summary>
	/// Checks made before anything is imported: the connected user must be an administrator, and
	/// the default password must be one Continua accepts.
	/// </summary>
	public class PasswordHelper : ContinuaImport
	{
		const string ADMINISTRATORPERMISSION = "Administration.Administrator";

		public PasswordHelper(ContinuaConnection conn, string logPath, string htmlPath) : base(conn, logPath, htmlPath)
		{
		}

		public bool IsAdministrator()
		{
			try
			{
				UserPrincipalDTO principal = null;
				With<IMembershipService>(x => principal = x.GetUserPrincipalByUserName(Connection.UserName));

				if (principal != null && principal.Permissions.Any(x => x.Matches(ADMINISTRATORPERMISSION)))
				{
					return true;
				}

				Log.WriteLine("The user '{0}' is not a Continua administrator. Only administrators can import into Continua.", Connection.UserName);
			}
			catch (Exception ex)
			{
				Log.WriteLine("The following error occurred checking the permissions of '{0}': {1}", Connection.UserName, ex.Message);
			}

			return false;
		}

		/// <summary>
		/// Continua refuses users and password properties with an empty password.
		/// </summary>
		public bool ValidatePassword(string password)
		{
			if (string.IsNullOrWhiteSpace(password))
			{
				Log.WriteLine("The default password can not be empty. Please give one with /defaultpassword.");
				return false;
			}

			return true;
		}
	}
}
