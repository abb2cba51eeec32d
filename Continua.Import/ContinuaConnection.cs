/*
 * Logs in to the server's membership service and keeps the resulting identity for later calls. The
 * login uses the given credential, or, when no user name is given, the current Windows user looked
 * up by LDAP name. Connect reports each failure to the log and returns false rather than throwing.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Security.Principal;
using System.ServiceModel;
using Continua.Common.Enums;
using Continua.Common.Membership;
using Continua.Common.Services.Contracts;
using Continua.Import.Utilities;
using Continua.Shared.WCF.Client;

namespace Continua.Import
{
	/// <summary>
	/// Logs in to the Continua server. Once connected, every service call goes out as the user who
	/// logged in.
	/// </summary>
	public class ContinuaConnection
	{
		readonly NetworkCredential _credential;
		readonly ImportWriter _log;

		public ContinuaConnection(string logPath, NetworkCredential credential)
		{
			_credential = credential;
			_log = new ImportWriter(logPath, true);
		}

		public IIdentity Identity { get; private set; }

		public string UserName
		{
			get { return Identity == null ? null : Identity.Name; }
		}

		public bool Connect()
		{
			try
			{
				// The client is made without an identity, since nobody is logged in yet, and it is
				// disposed before Identity is used.
				using (var client = ServiceClientFactory<IMembershipService>.CreateClient())
				{
					var membership = client.Proxy;

					// With no user name given, the user running the import is looked up as an
					// LDAP user ("name@domain").
					if (string.IsNullOrEmpty(_credential.UserName))
					{
						if (membership.GetAuthMode() == AuthenticationMode.Continua)
						{
							_log.WriteLine("Continua is not using LDAP, so the username and password of a Continua administrator are needed.");
							return false;
						}

						// For example, user "builder" in domain "OFFICE" gives "builder@OFFICE".
						var userName = string.Format("{0}@{1}", Environment.UserName, Environment.UserDomainName);
						var principal = membership.GetUserPrincipalByUserName(userName);
						if (principal == null || principal.User == null || !principal.User.Enabled)
						{
							_log.WriteLine("Unable to log in to Continua as '{0}'. Please give the username and password of a Continua administrator.", userName);
							return false;
						}

						Identity = new GenericIdentity(principal.User.UserName);
					}
					else
					{
						var response = membership.Authenticate(_credential.UserName, _credential.Password);
						if (response == null || response.Result != AuthenticationResult.Successful)
						{
							_log.WriteLine("Unable to log in to Continua as '{0}'. Please check the username and password.", _credential.UserName);
							return false;
						}

						// The name the server matched is kept rather than the one typed, so later
						// calls go out under the server's own form of it.
						Identity = new GenericIdentity(response.MatchedUserName);
					}
				}

				_log.WriteLine("Connected to Continua as '{0}'.", Identity.Name);
				return true;
			}
			catch (Exception ex) when (ex is EndpointNotFoundException || ex is SocketException)
			{
				_log.WriteLine("Unable to connect to the Continua server. Please check that the Continua server is running: {0}", ex.Message);
			}
			catch (Exception ex)
			{
				_log.WriteLine("The following error occurred connecting to Continua: {0}", ex.Message);
			}

			// Reached only after a caught exception, each of which is logged above.
			return false;
		}
	}
}
