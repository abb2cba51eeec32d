/*
 * Runs the shared request pipeline for the web controllers and supplies helpers for their actions.
 * Initialize asks the status service for server status and authentication mode. OnAuthorization
 * then turns the IIS identity, the forms ticket cookie or the one-shot Continua-auth token into a
 * ContinuaPrincipal, using the membership service. OnActionExecuting redirects to installation or
 * error pages based on that status, and OnActionExecuted fills view data and the breadcrumb.
 * ContinuaServerStatusDetails and CurrentAuthenticationMode are written by the earlier stages and
 * read by the later ones, so that order matters. Service calls go through With, permission checks
 * throw SecurityFault faults that OnException turns into a flash and a redirect, and short-lived
 * MemoryCache entries hold permission and server-property lookups.
 */
#region

using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Caching;
using System.Security;
using System.Security.Cryptography;
using System.ServiceModel;
using System.Text;
using System.Threading;
using Continua.Common;
using Continua.Common.Enums;
using Continua.Common.Membership;
using Continua.Common.Services.Contracts;
using Continua.Common.Services.DataTransferObjects;
using Continua.Common.Services.Faults;
using Continua.Common.Status;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Shared.Constants;
using Continua.Shared.Exceptions;
using Continua.Shared.WCF.Client;
using Continua.Web.Controllers;
using Continua.Web.Providers;
using Continua.Web.Utils;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using System.Web.Security;
using System.Web.SessionState;
using System.Web.UI;
using Continua.Shared.Extensions;
using Continua.Shared.Utils;
using Continua.Shared.Configuration;
using Continua.Web.Tools;

#endregion

namespace Continua.Web {
	/// <summary>
	/// Session is read-only for every derived controller, so actions can read session values
	/// (OnAuthorization reads SessionID) but not change them. The output cache settings keep every
	/// response out of all caches and vary only on language.
	/// </summary>
	[SessionState(SessionStateBehavior.ReadOnly)]
	[OutputCache(NoStore = true, Duration = 0, Location = OutputCacheLocation.None, VaryByParam = "*", VaryByHeader = "Accept-Language")]
	public class ContinuaController : Controller {
		/// <summary>
		/// Project slug copied from the route values in OnActionExecuting; null when the route has
		/// none. Views receive it as ViewData["Slug"].
		/// </summary>
		protected string Slug { get; set; }
		/// <summary>
		/// Filled from the Continua-tz cookies before each action and handed to views through
		/// ViewBag; fields for missing cookies keep their defaults.
		/// </summary>
		protected TimeZoneOffsetInfo TimeZoneOffsetInfo { get; } = new TimeZoneOffsetInfo();

		/// <summary>
		/// Minutes used when the Continua.Web.CacheDurationInMinutes app setting is absent.
		/// </summary>
		private const int _defaultCacheTime = 5;
		/// <summary>
		/// Static, so one value is shared by every request and controller instance; null means
		/// configuration has not been read yet.
		/// </summary>
		private static int? _cacheTime = null; //cannot be read-only because of the way building the solution with Web config transforms works

		/// <summary>
		/// Full project for this request, filled by GetProjectDTO and reused only while its slug
		/// still matches the requested one.
		/// </summary>
		private ProjectDTO _project;
		/// <summary>
		/// Securable view of the current project, set by CurrentProject, GetProjectDTO or
		/// SetCurrentProject; once non-null it is returned for the rest of the request.
		/// </summary>
		private SecurableEntityDTO _currentProject;
		/// <summary>
		/// Starts as Running with Continua mode so later stages always have a status object;
		/// Initialize replaces it and OnAuthorization changes its Status when service calls fault.
		/// </summary>
		protected ServerStatusDetailsDTO ContinuaServerStatusDetails;
		/// <summary>
		/// Null until Initialize copies the mode from the status reply; it stays null when that
		/// call throws.
		/// </summary>
		protected AuthenticationMode? CurrentAuthenticationMode;
		
		/// <summary>
		/// Set in Initialize before any other stage, so code running during the request can already
		/// tell a PJAX load from a full page.
		/// </summary>
		protected bool IsPJAXRequest;

		/// <summary>
		/// Supplied by an action through SetBreadcrumbData and matched by action name when captions
		/// and links are built.
		/// </summary>
		private BreadcrumbData[] _breadcrumbData;

		/// <summary>
		/// The placeholder status lets Initialize's catch blocks and the later stages write to
		/// ContinuaServerStatusDetails even when no status reply arrives.
		/// </summary>
		public ContinuaController() {
			HandlingError = false;
			ContinuaServerStatusDetails = new ServerStatusDetailsDTO(ServerStatus.Running, null, AuthenticationMode.Continua, null);
		}

		/// <summary>
		/// Presetting the project here makes CurrentProject return it without resolving the route
		/// slug through IProjectService.
		/// </summary>
		protected void SetCurrentProject(SecurableEntityDTO value) {
			_currentProject = value;
		}

		/// <summary>
		/// When true, OnException marks any exception handled before looking at its type.
		/// </summary>
		protected bool HandlingError { get; set; }

		/// <summary>
		/// Returns null when the running application instance is not an MvcApplication;
		/// BuildBreadcrumb reads its WebModuleRegistry.
		/// </summary>
		protected MvcApplication Application {
			get {
				var httpApplication = ControllerContext.RequestContext.HttpContext.ApplicationInstance;
				if (httpApplication is MvcApplication application)
					return application;
				return null;
			}
		}

		/// <summary>
		/// TempData, including the Flash list and error messages, round-trips through a cookie
		/// instead of session state.
		/// </summary>
		protected override ITempDataProvider CreateTempDataProvider() {
			return new CookieTempDataProvider();
		}

		/// <summary>
		/// Runs before any filter, so status and mode are known when OnAuthorization and
		/// OnActionExecuting read them. Service failures are never rethrown: a
		/// CommunicationException becomes Unavailable, any other exception becomes Error, and the
		/// message is kept for the error page.
		/// </summary>
		protected override void Initialize(RequestContext requestContext) {

			Log.Debug($"Initialize for request {requestContext?.HttpContext?.Request?.Url}");
			//This determines if the request is a PJAX request. We sometimes need to differentiate, because we do lazy loading of the landing page.
			//Some of our code needs to know how we are handling a view, so we can lazy-load the LandingPage wrapper view.
			//So this needs to be figured out as early in the 'request lifetime' as possible.
			var pjaxRequest = requestContext.HttpContext.Request.Headers["X-PJAX"] ?? string.Empty;
			// A missing header becomes an empty string and so compares false; the comparison
			// ignores case, so "true" and "True" both match.
			IsPJAXRequest = pjaxRequest.Equals(true.ToString(), StringComparison.OrdinalIgnoreCase);
			try {
				// Force a refresh of the server status info
				// NOTE: This is the only place where we should call the Server Status Service directly. Otherwise, the Status Cache is intentionally being bypassed if we call the Service directly.
				With<IServerStatusService>(s => ContinuaServerStatusDetails = s.GetServerStatusInfo());

				// While configuration is pending, the membership service's view refines the
				// status: MethodValid becomes MethodConfigurationError, NoLdapAdmins or Unknown
				// becomes Error, and any other state leaves ConfigurationPending for
				// OnActionExecuting to send to installation.
				if (ContinuaServerStatusDetails.Status == ServerStatus.ConfigurationPending) {
					AuthConfigurationState authState = AuthConfigurationState.Unknown;
					With<IMembershipService>(s => authState = s.GetAuthenticationConfigurationState());

					if (authState == AuthConfigurationState.MethodValid)
						ContinuaServerStatusDetails.Status = ServerStatus.MethodConfigurationError;
					else if (authState == AuthConfigurationState.NoLdapAdmins || authState == AuthConfigurationState.Unknown) {
						ContinuaServerStatusDetails.Status = ServerStatus.Error;
					}
				}

				// Only reached when both service calls succeed; on failure the mode stays null and
				// later switches on it fall to their default branches.
				CurrentAuthenticationMode = ContinuaServerStatusDetails.AuthenticationMode;
			} catch (CommunicationException x) {
				Log.Debug($"An communication error occurred initialising request {requestContext?.HttpContext?.Request?.Url}: {x.ToDetailedString()}");
				// Unavailable makes OnAuthorization skip all membership calls and makes
				// OnActionExecuting send non-AJAX requests to the service-unavailable page.
				ContinuaServerStatusDetails.Status = ServerStatus.Unavailable;
				ContinuaServerStatusDetails.ErrorMessage = x.Message;
			} catch (Exception x) {
				Log.Debug($"An error occurred initialising request {requestContext?.HttpContext?.Request?.Url}: {x.ToDetailedString()}");
				ContinuaServerStatusDetails.Status = ServerStatus.Error;
				ContinuaServerStatusDetails.ErrorMessage = $"An unexpected error occurred:\n{x.ToDetailedString()}";
			}

			// Until this call the controller context is not set, so the request is read from
			// requestContext above and User gives no identity to the service clients created by
			// With.
			base.Initialize(requestContext);
		}

		/// <summary>
		/// Builds HttpContext.User for the request. The user name comes from the IIS identity or
		/// the forms ticket; then, if the server is neither Unavailable nor Error, the membership
		/// service supplies user and permissions, by name for known users or through the Windows
		/// token exchange for anonymous visitors. Most failures either assign filterContext.Result
		/// (a redirect or 401) or change the server status, and return without replacing the
		/// principal.
		/// </summary>
		protected override void OnAuthorization(AuthorizationContext filterContext) {
			Log.Debug($"OnAuthorization for request {filterContext?.HttpContext?.Request?.Url}");
			// Check for allow anonymous
			if (filterContext.ActionDescriptor.IsDefined(typeof(AllowAnonymousAttribute), true))
				return;

			base.OnAuthorization(filterContext);

			// Profiler resource requests pass base authorization but skip principal building.
			if (Request.Url.PathAndQuery.StartsWith("/mini-profiler-resources")) return;

			Log.Debug("Getting principal details");
			var userPrincipal = UserPrincipalDTO.Empty;
			//Check user is authenticated every time...so we can handle logout in a different tab etc.
			var cacheRepo = PrincipleCache.Default;
			// A null session gives an empty id, so the cache key becomes "_" plus the user key;
			// session "abc" and user "bob" give "abc_bob".
			var sessionId = Session != null ? Session.SessionID : string.Empty;
			Log.Debug($"SessionId is '{sessionId}'");

			//This is what the 'user identity name' is meant to be; if it's null, then the user is not authenticated
			var isAuthenticated = filterContext.HttpContext.Request.IsAuthenticated;
			Log.Debug($"IsAuthenticated is '{isAuthenticated}'");

			var identity = filterContext.HttpContext.User?.Identity;
			var identityName = identity?.Name;
			Log.Debug($"Identity is '{identity?.Name ?? "(null)"}'");



			// Forms tickets are only read when IIS did not authenticate the request;
			// IIS-authenticated requests only get their ticket renewed.
			try {

				if (!isAuthenticated) {
					// Windows sets the name of the user if it's a Windows user, plus they're automatically 'authenticated'; Continua users aren't authenticated by Windows...so this check just catches interesting things, like IIS responding, but not with validated user credentials.

					identityName = GetAuthCookie(filterContext);
					Log.Debug($"Identity from cookie is '{identityName}'");
					// A name from the ticket makes the request count as authenticated. If IIS
					// reported a different name, its identity is dropped so a ContinuaIdentity for
					// the ticket's user is created further down.
					if (!string.IsNullOrWhiteSpace(identityName)) {
						isAuthenticated = true;

						if (identity != null && identity.Name != identityName)
							identity = null;
					}
				} else {
					// For users IIS already authenticated, an expired forms ticket under the same
					// name is renewed in place.
					RenewOldAuthCookie(filterContext, identityName);
				}
			} catch (CryptographicException) {
				// A ticket that cannot be decrypted signs the user out and empties the principal
				// cache; the method returns without a result, so the action runs with the
				// principal the pipeline already set.
				Log.Debug("Cryptographic exception thrown. Signing out user.");
				FormsAuthentication.SignOut();
				cacheRepo.Clear();
				return;
			}

			// Anonymous requests share the "guest" key within their session.
			var userKey = isAuthenticated ? identityName : "guest";

			Log.Debug($"UserKey is '{userKey}'");
			var key = $"{sessionId}_{userKey}";
			Log.Debug($"Key is '{key}'");

			_cacheTime ??= ConfigurationUtilities.GetWebAppSettingValueOrDefault("Continua.Web.CacheDurationInMinutes", _defaultCacheTime);

			//FORCE NO CACHING!!!!
			_cacheTime = 0;

			// With _cacheTime at 0 this lookup and the write near the end are skipped, so every
			// request fetches the principal from the membership service.
			if (_cacheTime > 0 && cacheRepo.IsSet(key)) {
				var cachedPrincipal = cacheRepo.Get(key);
				if (cachedPrincipal != null) {
					// A cached principal is reused only when it is authenticated and carries the
					// same name as this request; any other entry is dropped and rebuilt.
					if (cachedPrincipal.Identity.IsAuthenticated && cachedPrincipal.Identity.Name == identityName) {
						filterContext.HttpContext.User = cachedPrincipal;
						Log.Debug($"User set to cached principal with name '{cachedPrincipal.Identity.Name}'");
						return;
					}

					Log.Debug("Invalidating cache");
					cacheRepo.Invalidate(key);
				}
			}

			// Filled through the out parameters of the helpers and passed to the ContinuaIdentity
			// built at the end.
			var isWindowsIdentity = false;

			// When the server is Unavailable or Error no membership call is made, and
			// userPrincipal stays UserPrincipalDTO.Empty for the principal built below.
			if (ContinuaServerStatusDetails.Status != ServerStatus.Unavailable && ContinuaServerStatusDetails.Status != ServerStatus.Error) {
				Log.Debug("Server is OK (not unavailable or errored)");
				// Users known only from the forms ticket get a provisional identity, so the
				// service client below is created under their name; false marks it as not a
				// Windows identity.
				if (isAuthenticated && identity == null) {
					identity = new ContinuaIdentity(new PrincipalUserDTO {UserName = identityName}, false);
				}

				// One client serves every membership call in this method and is disposed in the
				// finally block.
				var service = ServiceClientFactory<IMembershipService>.CreateClient(identity);
				try {
					Log.Debug($"Begin authorisation. Current authentication mode: '{CurrentAuthenticationMode}'. Url: '{filterContext.HttpContext.Request.RawUrl}'");
					try {
						// Check for authenticated requests
						if (isAuthenticated) {
							//If the user is not enabled, and the current authentication mode is Windows, we need to check if there is a disabled windows guest user. If there isn't, we need to log out as forms.
							try {
								Log.Debug("User is authenticated. Getting principal user");
								// A null result means GetPrincipalUser already set a logoff result
								// for a disabled, missing or mode-mismatched account.
								userPrincipal = GetPrincipalUser(service, filterContext, identityName, out isWindowsIdentity);
								if (userPrincipal == null) {
									Log.Debug("Principal user is null. Returning without authorisation");
									return;
								}
							} catch (FaultException<NotConfiguredFault>) {
								// In Mixed mode with Windows authentication on, the Continua-auth,
								// Continua-winmode and forms cookies are sent back dated yesterday
								// so the browser drops them; the fault is then rethrown to the
								// outer catch, which sets ConfigurationPending.
								Log.Debug("Error getting principal from authenticated user. Checking that authentication mode is mixed and windows authentication is enabled.");
								if (CurrentAuthenticationMode == AuthenticationMode.Mixed && IsWindowsAuthenticationEnabled(filterContext.HttpContext)) {
									foreach (var cookieKey in this.Request.Cookies.AllKeys) {
										if (cookieKey == "Continua-auth" || cookieKey == "Continua-winmode" || cookieKey == FormsAuthentication.FormsCookieName) {
											var cookie = this.Request.Cookies[cookieKey];
											cookie.Expires = DateTime.Now.AddDays(-1);
											this.Response.SetCookie(cookie);
										}
									}
								}

								throw;
							}

						} else {
							//No user; attempt to authorise with windows authorisation
							if (CurrentAuthenticationMode == AuthenticationMode.Windows || (CurrentAuthenticationMode == AuthenticationMode.Mixed && IsWindowsAuthenticationEnabled(filterContext.HttpContext))) {
								// Reached by anonymous visitors in Windows mode, or in Mixed mode
								// unless the Continua-winmode cookie says "disabled".
								Log.Debug("Attempting to authorise with Windows authentication.");
								// Returns null when a redirect to the Windows authentication area
								// or another account page has been set on filterContext.
								userPrincipal = AuthoriseUsingWindowsAuthorisation(service, filterContext, out isWindowsIdentity);
								if (userPrincipal == null) {
									Log.Debug("Principal user is null. Returning without authorisation");
									return;
								}
							} else {
								// Other anonymous visitors: ThrowIfNotConfigured lets an
								// unconfigured server raise NotConfiguredFault into the catch
								// below; otherwise full pages get a 401 while AJAX requests return
								// with no result and no principal.
								Log.Debug("Could not authorise user. Return unauthorised result.");
								With<IMembershipService>(x => x.ThrowIfNotConfigured());
								if (!HttpContext.Request.IsAjaxRequest()) {
									filterContext.Result = new HttpUnauthorizedResult();
								}
								return;
							}
						}
					} catch (FaultException<ServerErrorFault> x) {
						// Server faults are recorded in the status rather than thrown, so
						// OnActionExecuting can redirect full-page requests to the matching page.
						Log.Debug($"Server error fault: {x.Reason}");
						ContinuaServerStatusDetails.Status = ServerStatus.Error;
						ContinuaServerStatusDetails.ErrorMessage = x.Reason.ToString();
						return;
					} catch (FaultException<NotConfiguredFault>) {
						// ConfigurationPending here leads OnActionExecuting to send the request to
						// installation.
						Log.Debug("Server not configured");
						ContinuaServerStatusDetails.Status = ServerStatus.ConfigurationPending;
						return;
					} catch (CommunicationException x) {
						// A lost connection to the membership service marks the server unavailable
						// for the rest of the request.
						Log.Debug($"Service down: {x.Message}");
						ContinuaServerStatusDetails.Status = ServerStatus.Unavailable;
						ContinuaServerStatusDetails.ErrorMessage = x.Message;
						return;
					}
				} finally {
					service?.Dispose();
				}
			}

			Log.Debug($"Creating principal for user '{userPrincipal?.User?.UserName ?? "(null)"}' with {userPrincipal?.Permissions?.Count.ToString() ?? "(null)"} permissions.");
			// The identity is marked as Windows only when the user came from an LDAP account or a
			// SID token.
			var principal = new ContinuaPrincipal(new ContinuaIdentity(userPrincipal.User, isWindowsIdentity), userPrincipal.Permissions);
			// The principal carries the thread's current UI culture.
			principal.UICulture = CultureInfo.CurrentUICulture;
			if (_cacheTime > 0) {
				Log.Debug($"Invalidating cache with key '{key}'");
				cacheRepo.Invalidate(key);

				// Guest principals are never cached. The key is rebuilt from the returned user
				// name, which can differ from identityName after a SID login or a guest fallback.
				if (!userPrincipal.User.IsGuest) {
					userKey = userPrincipal.User?.UserName;
					key = $"{sessionId}_{userKey}";
					Log.Debug($"Principal is not guest - setting cache with key '{key}'");
					cacheRepo.Set(key, principal, _cacheTime.Value);
				}
			}

			Log.Debug($"Setting current user to principal with name '{userPrincipal?.User?.UserName}'");
			filterContext.HttpContext.User = principal;
		}

		/// <summary>
		/// Loads the user by name and enforces three rules, each ending in a logoff result and a
		/// null return: the account must be enabled, must exist (ResourceMissingFault), and, unless
		/// it is the built-in guest, must match the mode. Example: an LDAP user while the mode is
		/// Continua is logged off; in Mixed mode both account types pass.
		/// </summary>
		private UserPrincipalDTO GetPrincipalUser(IServiceClient<IMembershipService> service, AuthorizationContext filterContext, string identityName, out bool isWindowsIdentity) {
			isWindowsIdentity = false;
			UserPrincipalDTO userPrincipal;
			try {
				userPrincipal = service.Proxy.GetUserPrincipalByUserName(identityName);
				Log.Debug($"Got principal by userName: '{identityName}'");

				//Check the users enabled flag, and perform a debug flash to ensure that users exist to re-enable the account
				if (!userPrincipal.User.Enabled) {
					Log.Debug($"Logging off user as the current user '{identityName}' is disabled.");
					LogoffUser(filterContext, "Unable to login to Continua as your account has been disabled. Contact your administrator to re-enable your account.");
					return null;
				}

				isWindowsIdentity = userPrincipal.User.IsLdapUser;
				if (userPrincipal.User.Id != WellKnownID.User.Guest) {
					//Log off users whose account type does not match the current authentication mode
					if (isWindowsIdentity && CurrentAuthenticationMode == AuthenticationMode.Continua || !isWindowsIdentity && CurrentAuthenticationMode == AuthenticationMode.Windows) {
						LogoffUser(filterContext);
						return null;
					}
				}
			} catch (FaultException<ResourceMissingFault>) {
				Log.Debug("Error thrown. authenticated user was not found in the db. Log user off");
				LogoffUser(filterContext);
				return null;
			}

			return userPrincipal;
		}

		/// <summary>
		/// Exchanges the Continua-auth token cookie for a user. With no token the browser is sent
		/// to the Windows authentication area. With a token, the cookie is expired at once so it is
		/// used once, and the SID is recovered from it with the client address and keys derived
		/// from the server's machine name. A valid SID goes through AuthoriseUserSID; an invalid
		/// one leads to a second redirect, an unauthorised page or, where allowed, the guest.
		/// </summary>
		private UserPrincipalDTO AuthoriseUsingWindowsAuthorisation(IServiceClient<IMembershipService> service, AuthorizationContext filterContext, out bool isWindowsIdentity) {
			// Prefixes every message RetrieveValidSid reports, so token failures can be told apart
			// in the debug log.
			void debugLog(string message) {
				Log.Debug("Retrieve SID: " + message);
			}
			isWindowsIdentity = false;
			var request = filterContext.HttpContext.Request;
			var tokenCookie = request.Cookies["Continua-auth"];
			var encryptedAuthenticationToken = tokenCookie?.Value;
			UserPrincipalDTO userPrincipal = null;
			Log.Debug($"encryptedAuthenticationToken present: '{!string.IsNullOrWhiteSpace(encryptedAuthenticationToken)}'");
			if (string.IsNullOrWhiteSpace(encryptedAuthenticationToken)) {
				Log.Debug($"Authentication token not found. Redirecting to windows authentication area from request {filterContext?.HttpContext?.Request?.Url}");
				userPrincipal = RedirectToWindowsAuthentication(service, filterContext);
				Log.Debug($"Finished redirecting to windows authentication area from request {filterContext?.HttpContext?.Request?.Url}");
			} else {
				//Put a set-expired version back into the browser! Prevent it from being a replay attack - invalid token will not decrypt SID
				tokenCookie.Expires = DateTime.Now.AddYears(-1);
				// The expired copy replaces the browser's cookie, so the same token is not sent
				// with later requests.
				filterContext.HttpContext.Response.Cookies.Set(tokenCookie);

				Log.Debug("Authentication token found. Attempting to extract sid");
				var userIP = request.UserHostAddress;
				var (aesKeyBase64, aesIVBase64) = AuthenticationToken.CalculateKeys(filterContext.HttpContext.Server.MachineName);
				var userSid = AuthenticationToken.RetrieveValidSid(encryptedAuthenticationToken, userIP, aesKeyBase64, aesIVBase64, debugLog);
				if (string.IsNullOrWhiteSpace(userSid)) {
					// The "r" query flag marks a request that already came back once. Without it
					// the browser is redirected again with r=1 added; with it no further redirect
					// happens, which stops a loop when the browser never stores the cookie.
					// Example: /ci/projects fails, comes back as /ci/projects?r=1, fails again,
					// and is sent to the unauthorised page.
					if (!request.QueryString.AllKeys.Contains("r")) {
						Log.Debug("No user found when extracting sid. Redirecting to windows authentication page to set another cookie.");
						userPrincipal = RedirectToWindowsAuthentication(service, filterContext, true);
						if (userPrincipal == null) return null;
					}

					// For full pages a configured server always ends at unauthorisedldapaccess. An
					// unconfigured one continues only when the guest came back enabled, which
					// happens only for the installation form POST; AJAX requests skip both checks.
					if (!HttpContext.Request.IsAjaxRequest()) {
						if (service.Proxy.IsConfigured()) {
							Log.Debug("Sending user to unauthorisedLDAPAccess. Authentication is not configured.");
							filterContext.Result = RedirectToAction("unauthorisedldapaccess", "account", new { area = "", returnUrl = string.Empty, sid = userSid });
							return null;
						}

						if (userPrincipal?.User?.Enabled != true) {
							var reason = userPrincipal?.User == null ? "Guest user is missing" : "Guest user is not enabled";
							Log.Debug("Sending user to unauthorisedLDAPAccess. " + reason);
							filterContext.Result = RedirectToAction("unauthorisedldapaccess", "account", new { area = "", returnUrl = string.Empty, sid = userSid });
							return null;
						}
					}
					Log.Debug("Using guest user");

				} else {
					Log.Debug($"Retrieved userSid '{userSid}'. Authorising User");
					userPrincipal = AuthoriseUserSID(service, filterContext, userSid);
					isWindowsIdentity = true;
				}

				//If authorisation worked, either using SID or the user's guest....
				if (userPrincipal != null && userPrincipal.User != null && userPrincipal.User.UserName.ToLower() != "guest") {
					//Write out the auth cookie; use final UserPrincipal as auth cookie can change if user is LDAP admin (Then, it becomes the Windows Guest User)
					var userName = userPrincipal.User.UserName;
					var createPersistentCookie = false;
					// A session cookie with the default lifetime, written to this filter's
					// response.
					SetAuthCookie(userName, createPersistentCookie, null, null, filterContext);
				}
			}
			return userPrincipal;
		}


		/// <summary>
		/// Maps a Windows SID to a user. If the lookup throws, Mixed-mode members of the linked
		/// LDAP group on full pages are sent to the welcome page and everything else is rethrown.
		/// An unknown SID is handled by mode: welcome for linked-group members, installation when
		/// Mixed and unconfigured, the guest or an error page in Windows mode, and logoff
		/// otherwise. A known but disabled user gets the enabled guest in Windows mode, else a
		/// disabled page or logoff.
		/// </summary>
		private UserPrincipalDTO AuthoriseUserSID(IServiceClient<IMembershipService> service, AuthorizationContext filterContext, string userSid) {
			UserPrincipalDTO userPrincipal;
			try {
				Log.Debug("Getting user principal from Sid");
				userPrincipal = service.Proxy.GetUserPrincipalBySid(userSid);
			} catch {
				Log.Debug("Error getting user principal from sid. Redirecting to welcome");
				// The welcome page can link an LDAP group member to a Continua account, so that
				// case becomes a redirect instead of an error.
				if (CurrentAuthenticationMode == AuthenticationMode.Mixed && !HttpContext.Request.IsAjaxRequest()) {
					UserDTO ldapUser;
					try {
						ldapUser = service.Proxy.GetLdapUser(userSid, true);
					} catch (Exception x) {
						// Any failure reading the LDAP user shows its message and logs the user
						// off.
						Flash(FlashType.Warning, x.Message, true);
						LogoffUser(filterContext);
						return null;
					}

					if (ldapUser != null && ldapUser.IsMemberOfLinkedGroup) {
						Log.Debug("User is LDAP admin and current mode is Mixed. Override the welcome redirect");
						filterContext.Result = RedirectToAction("welcome", "account", new { area = "", returnUrl = string.Empty, id = userSid });
						return null;
					}
				}

				// Rethrown faults reach the catches in OnAuthorization, which update the server
				// status.
				throw;
			}

			//User could not be found by sid - happens if LDAP is enabled and the admin group exists, but the current user isn't linked
			if (userPrincipal == null) {
				// An unknown SID is not an error by itself; the user's LDAP group membership
				// decides what happens next.
				Log.Debug("Could not get user principal from sid. The LDAP admin group exists but the current user isn't in the db. Trying to get user from associated LDAP group.");
				UserDTO ldapUser;
				try {
					ldapUser = service.Proxy.GetLdapUser(userSid, true);
				} catch (Exception x) {
					Flash(FlashType.Warning, x.Message, true);
					LogoffUser(filterContext);
					return null;
				}

				//If the current user is in the associated LDAP group, we can use the welcome page to map it directly to Continua
				if (ldapUser != null && ldapUser.IsMemberOfLinkedGroup) {
					// AJAX requests get no redirect here, and the method returns null so no
					// principal is built.
					if (!HttpContext.Request.IsAjaxRequest()) {
						Log.Debug($"User '{ldapUser.UserName}' found in associated LDAP group. Redirecting to welcome");
						filterContext.Result = RedirectToAction("welcome", "account", new { area = "", returnUrl = string.Empty, id = userSid });
						return null;
					}
				} else {
					//Show the user they're not authorised as admins
					Log.Debug("User was not found in associated LDAP group. User is not an admin.");
					// Mixed mode on an unconfigured server marks configuration pending and
					// redirects to installation, unless the request already targets the
					// installation controller.
					if (CurrentAuthenticationMode == AuthenticationMode.Mixed && !service.Proxy.IsConfigured()) {
						ContinuaServerStatusDetails.Status = ServerStatus.ConfigurationPending;
						if (filterContext.ActionDescriptor.ControllerDescriptor.ControllerName.ToLower() != "installation") {
							Log.Debug("Authentication mode is mixed. redirecting to install page.");
							filterContext.Result = RedirectToAction("index", "installation", new { area = "", returnUrl = string.Empty });
						}
					} else if (CurrentAuthenticationMode == AuthenticationMode.Windows) {
						// In Windows mode an unlinked user falls back to the guest only when the
						// server is configured and at least one LDAP user exists; an enabled guest
						// is returned as the principal.
						if (service.Proxy.IsConfigured() && service.Proxy.AnyLdapUserExists()) {
							Log.Debug("Authentication mode is LDAP. Continua is configured and an admin exists. Set the current user as guest.");
							userPrincipal = service.Proxy.GetGuestUserPrincipal();
							if (!userPrincipal.User.Enabled) {
								Log.Debug("Guest is disabled. Send user to unauthorisedLdapAccess page.");
								ContinuaServerStatusDetails.Status = ServerStatus.ConfigurationPending;
								filterContext.Result = RedirectToAction("unauthorisedldapaccess", "account", new { area = "", returnUrl = string.Empty, sid = userSid });
								return null;
							}
						} else {
							Log.Debug($"Auth mode is LDAP. Continua is not configured and the current user is not an admin. Redirect user to LDAPNotConfigured.");
							filterContext.Result = RedirectToAction("ldapnotconfigured", "account", new { area = "", returnUrl = string.Empty });
							return null;
						}
					} else {
						// Any other combination, such as Continua mode or a configured server in
						// Mixed mode, warns and logs the user off.
						Flash(FlashType.Warning, "Continua does not contain a user linked to this Windows account. See your administrator to link your Windows account to Continua.", true);
						LogoffUser(filterContext);
					}
				}
			} else {
				//User could be found by sid; but are they disabled?
				if (!userPrincipal.User.Enabled) {
					//Login failure
					if (CurrentAuthenticationMode == AuthenticationMode.Windows) {
						//Log user in as guest
						var guestPrincipal = service.Proxy.GetGuestUserPrincipal();
						// The guest stands in for the disabled account only while the guest itself
						// is enabled; the caller still marks the identity as Windows.
						if (guestPrincipal.User.Enabled) {
							userPrincipal = guestPrincipal;
						} else {
							RedirectDisabledUser(filterContext, userSid);
							return null;
						}
					} else {
						LogoffUser(filterContext, "Your Windows Account has been disabled. Contact your administrator.");
						return null;
					}
				}
			}

			return userPrincipal;
		}

		/// <summary>
		/// AJAX requests get no result. Windows mode shows the LDAP account-disabled page with the
		/// SID; other modes log off with a warning.
		/// </summary>
		private void RedirectDisabledUser(AuthorizationContext filterContext, string userSid) {
			if (HttpContext.Request.IsAjaxRequest()) return;

			if (CurrentAuthenticationMode == AuthenticationMode.Windows) {
				filterContext.Result = RedirectToAction("ldapAccountDisabled", "account", new { area = "", sid = userSid, returnUrl = string.Empty });
			} else {
				LogoffUser(filterContext, "Unable to login to Continua as your account has been disabled. Contact your administrator to re-enable your account.");
			}
		}

		/// <summary>
		/// Returns the guest principal only for a POST to installation/index, so the installation
		/// form can be submitted without the Windows handshake. Every other request gets a redirect
		/// to the Windows authentication area and a null return, which makes callers stop building
		/// a principal.
		/// </summary>
		private UserPrincipalDTO RedirectToWindowsAuthentication(IServiceClient<IMembershipService> service, AuthorizationContext filterContext, bool preventFurtherRedirects = false) {
			var currentActionDescriptor = filterContext.ActionDescriptor;
			string currentAction = currentActionDescriptor.ActionName.ToLower();
			string currentController = currentActionDescriptor.ControllerDescriptor.ControllerName.ToLower();
			string currentMethod = filterContext.HttpContext.Request.HttpMethod;
			if (currentController == "installation" && (currentAction == "index" && currentMethod == "POST")) {
				Log.Debug("Current page is installation/index so get guest user.");
				return service.Proxy.GetGuestUserPrincipal();
			}

			Log.Debug("Redirecting to Windows Authentication Area...");

			// By default redirect windows users to the windows authentication area
			string returnUrl;

			// Full pages come back to the exact URL they asked for; AJAX requests are sent to an
			// empty page instead.
			if (!IsAjaxRequest) {
				returnUrl = filterContext.HttpContext.Request.Url.AbsoluteUri;
				if (preventFurtherRedirects) {
					// Appending the "Auth not needed" indicator
					// this is necessary if there is some error on the client side that prevents the auth cookie from being set, in which case, we could get into a redirect loop
					var uBuilder = new UriBuilder(returnUrl);
					var qs = HttpUtility.ParseQueryString(uBuilder.Query);
					qs["r"] = "1";
					uBuilder.Query = qs.ToString();
					returnUrl = uBuilder.Uri.AbsoluteUri;
				}
			} else {
				// If this was an AJAX request, there's no need for a returnUrl; we can send them un-encoded to an empty page (a.k.a. NoOP) when they are done auth'ing
				returnUrl = "/account/noop";
			}

			// The return URL is encoded once here because GetWindowsAuthenticationAreaUrl appends
			// it unchanged; "/account/noop" becomes "%2faccount%2fnoop".
			filterContext.Result = new RedirectResult(GetWindowsAuthenticationAreaUrl(HttpUtility.UrlEncode(returnUrl)));
			return null;
		}

		/// <summary>
		/// The optional warning goes into TempData before the redirect, so the logoff page can show
		/// it. AJAX requests get no redirect, only the flash.
		/// </summary>
		protected void LogoffUser(AuthorizationContext filterContext, string flashMessage = null) {
			if (!string.IsNullOrEmpty(flashMessage))
				Flash(FlashType.Warning, flashMessage, true);

			if (!HttpContext.Request.IsAjaxRequest()) {
				filterContext.Result = new RedirectToRouteResult(
					new RouteValueDictionary
					{
						{"action", "logoff"},
						{"controller", "account"},
						{"area", ""},
						{"returnUrl", string.Empty}
					}
				);
			}
		}

		/// <summary>
		/// Callers must pass returnUrl already URL-encoded; a null or blank value leaves the query
		/// string off.
		/// </summary>
		protected static string GetWindowsAuthenticationAreaUrl(string returnUrl = null) {
			var url = Urls.GetSiteRoot().AddTrailingPathDelimiter("/") + "windowsauthentication";
			if (!string.IsNullOrWhiteSpace(returnUrl)) {
				url += "?returnUrl=" + returnUrl;
			}

			return url;
		}

		/// <summary>
		/// ErrorController actions get only the base behaviour. Installation actions get time zone
		/// and slug but no status redirects. Other full-page requests are redirected by status:
		/// Unavailable to service-unavailable, Error to serviceerror with the message,
		/// ConfigurationPending to installation or noldapadministrators. AJAX requests are
		/// redirected only when configuration is pending.
		/// </summary>
		protected override void OnActionExecuting(ActionExecutingContext filterContext) {
			if (filterContext.ActionDescriptor.ControllerDescriptor.ControllerType != typeof(ErrorController)) {
				GetTimezoneOffsetsFromCookies();

				base.OnActionExecuting(filterContext);
				Helpers.TryGetValue(RouteData.Values, "slug", out string projectSlug);
				Slug = projectSlug;

				// Don't perform much logic on the Installation Page.
				if (filterContext.ActionDescriptor.ControllerDescriptor.ControllerType == typeof(InstallationController)) return;

				if (!IsAjaxRequest) {
					switch (ContinuaServerStatusDetails.Status) {
						case ServerStatus.Unavailable:
							filterContext.Result = RedirectToRoute("install", new { slug = "serviceunavailable" });
							return;
						case ServerStatus.Error:
							string errorMessage = ContinuaServerStatusDetails.ErrorMessage;
							if (string.IsNullOrWhiteSpace(errorMessage))
								errorMessage = "Unknown error";

							// The message is stored with its "#HTML:" prefix for the serviceerror
							// action; a blank message becomes "Unknown error".
							TempData["message"] = "#HTML:" + errorMessage;
							filterContext.Result = RedirectToAction("serviceerror", "Installation", new { area = "", returnUrl = string.Empty });
							return;
						case ServerStatus.ConfigurationPending:
							// Determine if current userPrincipal is allowed to configure the Server
							switch (CurrentAuthenticationMode) {
								case AuthenticationMode.Continua:
								case AuthenticationMode.Mixed:
									Log.Debug("Server status is configuration pending. redirecting to installation page.");
									filterContext.Result = RedirectToAction("index", "installation", new { area = "", returnUrl = string.Empty });
									return;
								case AuthenticationMode.Windows:
									Log.Debug("Server status is configuration pending. redirecting to noLDAPAdministrators.");
									filterContext.Result = RedirectToAction("noldapadministrators", "installation", new { area = "", returnUrl = string.Empty });
									return;
							}

							Log.Debug("Server status is configuration pending. redirecting to installation page.");
							filterContext.Result = RedirectToAction("index", "installation", new { area = "", returnUrl = string.Empty });
							return;
					}
				} else {
					// Unavailable and Error let AJAX actions run, so their own service calls fail
					// and report through HandleAjaxException.
					switch (ContinuaServerStatusDetails.Status) {
						case ServerStatus.Unavailable:
						case ServerStatus.Error:
							break;
						case ServerStatus.ConfigurationPending:
							filterContext.Result = RedirectToAction("index", "installation", new { area = "", returnUrl = string.Empty });
							break;
					}
				}
			} else {
				base.OnActionExecuting(filterContext);
			}
		}
		/// <summary>
		/// Each Continua-tz cookie that is present sets one field: a missing value or text that is
		/// not an integer gives 0. Example: Continua-tz "-300" sets Minutes to -300 and "abc" sets
		/// 0. An absent cookie leaves the field unchanged.
		/// </summary>
		private void GetTimezoneOffsetsFromCookies() {
			if (Request.Cookies.AllKeys.Contains("Continua-tz")) {
				var offsetStr = Request.Cookies["Continua-tz"].Value;
				if (offsetStr == null) TimeZoneOffsetInfo.Minutes = 0;
				else {
					var result = int.TryParse(offsetStr, out var offset);
					if (result) this.TimeZoneOffsetInfo.Minutes = offset;
					else TimeZoneOffsetInfo.Minutes = 0;
				}				
			}

			if (Request.Cookies.AllKeys.Contains("Continua-tz-std")) {
				var offsetStr = Request.Cookies["Continua-tz-std"].Value;
				if (offsetStr == null) TimeZoneOffsetInfo.Standard = 0;
				else {
					var result = int.TryParse(offsetStr, out var offset);
					if (result) this.TimeZoneOffsetInfo.Standard = offset;
					else TimeZoneOffsetInfo.Standard = 0;
				}
			}

			if (Request.Cookies.AllKeys.Contains("Continua-tz-dst")) {
				var offsetStr = Request.Cookies["Continua-tz-dst"].Value;
				if (offsetStr == null) TimeZoneOffsetInfo.DST = 0;
				else {
					var result = int.TryParse(offsetStr, out var offset);
					if (result) this.TimeZoneOffsetInfo.DST = offset;
					else TimeZoneOffsetInfo.DST = 0;
				}
			}
			// Views receive the same instance the controller uses.
			ViewBag.TimeZoneOffsetInfo = TimeZoneOffsetInfo;
		}

		/// <summary>
		/// Full pages get the slug, current project, web modules and breadcrumb in view data;
		/// CurrentProject may call the project service here. For AJAX requests a 401 result is
		/// turned into a JSON AjaxError carrying its status description, so scripts receive a JSON
		/// body.
		/// </summary>
		protected override void OnActionExecuted(ActionExecutedContext filterContext) {
			ViewBag.AuthenticationMode = CurrentAuthenticationMode;
			if (!IsAjaxRequest) {
				ViewData["Slug"] = Slug;
				ViewData["Project"] = CurrentProject();
				ViewData["Modules"] = ((MvcApplication)filterContext.HttpContext.ApplicationInstance).WebModuleRegistry.Modules;
				ViewData["Breadcrumb"] = BuildBreadcrumb(filterContext);
			} else {
				if (filterContext.Result != null && filterContext.Result is HttpUnauthorizedResult) {
					filterContext.Result = Json(new AjaxError(((HttpStatusCodeResult)filterContext.Result).StatusDescription));
				}
			}

			base.OnActionExecuted(filterContext);
		}

		/// <summary>
		/// Handles three cases and always calls the base handler afterwards. HandlingError
		/// suppresses everything. A SecurityFault shows a warning and redirects to the referring
		/// page when it is on the same host, otherwise to "/". An HttpRequestValidationException on
		/// an AJAX request becomes a JSON error with ErrorOverride set.
		/// </summary>
		protected override void OnException(ExceptionContext filterContext) {
			Log.Debug($"OnException for request {filterContext?.HttpContext?.Request?.Url}. Exception is: {filterContext?.Exception?.ToDetailedString()}");
			if (HandlingError) {
				filterContext.ExceptionHandled = true;
			} else if (filterContext.Exception is FaultException<SecurityFault>) {
				filterContext.ExceptionHandled = true;
				string urlReferrer = filterContext.HttpContext.Request.UrlReferrer?.PathAndQuery;
				// A missing referrer, or one from another authority compared without case, sends
				// the user home instead of back.
				if (string.IsNullOrWhiteSpace(urlReferrer) ||
				    !filterContext.HttpContext.Request.UrlReferrer.Authority.Equals(
					    filterContext.HttpContext.Request.Url?.Authority,
					    StringComparison.OrdinalIgnoreCase)) {
					// The warning is not HTML-encoded, so the markup built by
					// FormatPermissionString is shown as formatting.
					Flash(
						FlashType.Warning,
						"You have been redirected to the homepage. " + filterContext.Exception.Message, false);
					filterContext.Result = new RedirectResult("/");
				} else {
					Flash(
						FlashType.Warning,
						"You have been returned to the referring page. " + filterContext.Exception.Message, false);
					filterContext.Result = new RedirectResult(urlReferrer);
				}
			} else if (IsAjaxRequest && filterContext.Exception is HttpRequestValidationException) {
				filterContext.ExceptionHandled = true;
				var error = new AjaxError("Invalid HTML characters found: " + filterContext.Exception.Message);
				error.ErrorOverride = true;
				filterContext.Result = Json(error);
			}

			base.OnException(filterContext);
		}

		/// <summary>
		/// Replaces earlier data; call it from the action before its result is executed so
		/// BuildBreadcrumb sees it.
		/// </summary>
		protected void SetBreadcrumbData(params BreadcrumbData[] data) {
			_breadcrumbData = data;
		}

		/// <summary>
		/// Nodes are enqueued from root to leaf: Home, the project if the route resolves one, the
		/// Administration or module node for the area, then the action chain from its Breadcrumb
		/// attributes. Example: a Breadcrumb action in the Administration area gives Home &gt;
		/// Administration &gt; the action's text.
		/// </summary>
		protected virtual Queue<BreadcrumbNode> BuildBreadcrumb(ActionExecutedContext filterContext) {

			var result = new Queue<BreadcrumbNode>();
			result.Enqueue(new BreadcrumbNode("Home", "/"));

			SecurableEntityDTO project;
			try {
				project = CurrentProject();
			}
			catch (FaultException<ResourceMissingFault>) {
				return result;//If we fail here, we can't really display much here anyway other than "Home"
			}

			// The project link always uses the lower-cased slug in the ci area.
			if (project != null && !string.IsNullOrEmpty(project.Slug))
				result.Enqueue(new BreadcrumbNode(project.Name, Url.Action("index", "projects", new { area = "ci", slug = project.Slug.ToLower() })));

			// The area comes from the route's data tokens; "Administration" is matched exactly,
			// and any other name is looked up in the module registry, which adds nothing when no
			// module claims it.
			if (RouteData.DataTokens.TryGetValue("area", out var areaName)) {
				if (areaName.Equals("Administration"))
					result.Enqueue(new BreadcrumbNode("Administration", Url.RouteUrl("Administration_default", new { controller = "projects", action = "index" })));
				else {
					var modulesService = Application.WebModuleRegistry;
					if (modulesService.TryGetModuleByAreaName(areaName.ToString(), out var module)) {
						result.Enqueue(new BreadcrumbNode(module.Name, module.GetDefaultUrl(Url, project != null ? project.Slug : string.Empty)));
					}
				}
			}

			PopulateBreadCrumbWithActions(result, filterContext.ActionDescriptor, false);
			return result;
		}

		/// <summary>
		/// Walks ParentAction links up the chain recursively, so parents are enqueued before the
		/// current action. The starting action is called with generateLink false and so gets no
		/// URL; a parent is linked only when its child has its own text. "*Administration" stands
		/// for the Administration home. Example: Edit naming parent Index enqueues Index with a
		/// link, then Edit without one.
		/// </summary>
		private void PopulateBreadCrumbWithActions(Queue<BreadcrumbNode> result, ActionDescriptor actionDescriptor, bool generateLink) {
			//get attributes on the action - we're looking for a BreadcrumbAttribute
			var breadCrumbAttribute = actionDescriptor.GetCustomAttributes(typeof(BreadcrumbAttribute), false).Cast<BreadcrumbAttribute>().FirstOrDefault();
			if (breadCrumbAttribute == null) {
				return;
			}

			var parentAction = breadCrumbAttribute.ParentAction;
			var breadcrumbTextMissing = string.IsNullOrEmpty(breadCrumbAttribute.Text);

			if (!string.IsNullOrEmpty(parentAction)) {
				if (parentAction == "*Administration") {
					result.Enqueue(new BreadcrumbNode("Administration", Url.RouteUrl("Administration_default", new { controller = "projects", action = "index" })));
				} else {
					var parentActionDescriptor = actionDescriptor.ControllerDescriptor.FindAction(ControllerContext, parentAction);
					if (parentActionDescriptor != null) {
						PopulateBreadCrumbWithActions(result, parentActionDescriptor, !breadcrumbTextMissing);
					}
				}
			}

			// Actions without text add nothing themselves, though their parents were still added
			// above.
			if (breadcrumbTextMissing) return;

			// For each action.... Get data attribute if exists
			var actionData = _breadcrumbData?.FirstOrDefault(x => x.ActionName.Equals(actionDescriptor.ActionName, StringComparison.OrdinalIgnoreCase));
			string newUrl = null;
			if (generateLink)
				newUrl = (actionData != null && actionData.RouteData != null) ? Url.Action(actionDescriptor.ActionName, actionData.RouteData) : Url.Action(actionDescriptor.ActionName);

			string caption = actionData == null || actionData.FormatArgs == null ? breadCrumbAttribute.Text : string.Format(CultureInfo.CurrentCulture, breadCrumbAttribute.Text, actionData.FormatArgs);

			result.Enqueue(new BreadcrumbNode(caption, newUrl));
		}

		/// <summary>
		/// Guid.Empty when no project is resolved.
		/// </summary>
		protected System.Guid CurrentProjectId => CurrentProject()?.Id ?? System.Guid.Empty;

		/// <summary>
		/// A non-null result is remembered for the request, but a null result is not, so later
		/// calls try again. The "serviceunavailable" slug belongs to the unavailable page route,
		/// not a project. Service faults propagate; BuildBreadcrumb catches ResourceMissingFault.
		/// </summary>
		protected SecurableEntityDTO CurrentProject() {
			if (_currentProject != null)
				return _currentProject;

			if (Helpers.TryGetValue(ControllerContext.RouteData.Values, "slug", out string projectSlug) && projectSlug != "serviceunavailable" && !string.IsNullOrEmpty(projectSlug)) {
				With<IProjectService>(x => _currentProject = x.ResolveProjectEntity(projectSlug));

			} else {
				_currentProject = null;
			}

			return _currentProject;
		}

		/// <summary>
		/// Returns the cached project when no slug is given or the slug matches exactly
		/// (case-sensitive); otherwise it resolves the slug, from the route if none was passed.
		/// Example: with "alpha" cached, GetProjectDTO("beta") fetches beta while GetProjectDTO()
		/// returns alpha. A missing project becomes a 404 HttpException, and both project fields
		/// are refreshed or cleared together.
		/// </summary>
		protected ProjectDTO GetProjectDTO(string projectSlug = null) {
			//cachedProject may not be null, but it may not be for the required project. If we given an override projectSlug, and the cachedProject is different, we need to update it
			//if ProjectSlug is empty, that means we don't know the current project, which is fine.
			if (_project != null) {
				if (string.IsNullOrEmpty(projectSlug) || _project.Slug == projectSlug)//is the cached project the one we want now?
				{
					return _project;
				}
			}

			//Not cached, or the cached project is not what we wanted
			//If a project slug wasn't supplied, try to get it from the route
			if (string.IsNullOrEmpty(projectSlug))
				Helpers.TryGetValue(ControllerContext.RouteData.Values, "slug", out projectSlug);

			if (projectSlug != "serviceunavailable" && !string.IsNullOrEmpty(projectSlug)) {
				try {
					With<IProjectService>(x => _project = x.ResolveProject(projectSlug));
					_currentProject = new SecurableEntityDTO(_project.Id, _project.Name, _project.Slug, _project.Permissions);
				} catch (FaultException<ResourceMissingFault> e) {
					throw new HttpException(404, e.Message);
				}

			} else {
				_currentProject = null;
				_project = null;
			}
			return _project;
		}

		#region Flashes

		/// <summary>
		/// Flashes pile up in order in a List under TempData["Flash"]. If that key holds something
		/// other than a List of Flash, the message is silently dropped.
		/// </summary>
		protected void Flash(FlashType type, string message, bool htmlEncode = true) {
			var flash = new Flash(type, message, htmlEncode);
			if (!TempData.ContainsKey("Flash"))
				TempData.Add("Flash", new List<Flash>());

			(TempData["Flash"] as List<Flash>)?.Add(flash);
		}

		/// <summary>
		/// The arguments are formatted with the current culture and the result is HTML-encoded,
		/// because the bool overload's default applies.
		/// </summary>
		protected void Flash(FlashType type, string format, params object[] args) {
			Flash(type, string.Format(CultureInfo.CurrentCulture, format, args));
		}

		// Format as html with safe html formatting
		protected void FlashHtml(FlashType type, string format, params object[] args) {
			Flash(type, string.Format(CultureInfo.CurrentCulture, format, args), false);
		}

		#endregion

		/// <summary>
		/// Opens a client for TService under the current user's identity, runs the action against
		/// its proxy and disposes the client straight after, so a proxy must not be kept beyond the
		/// action. Exceptions from the call propagate. When logging is on, the target method names
		/// and the elapsed time are logged, even when the call throws.
		/// </summary>
		public void With<TService>(Action<TService> action, TimeSpan? operationTimout = null, TransferMode transferMode = TransferMode.Buffered) where TService : class {
			string calledMethod = string.Empty;
			Stopwatch stopWatch = null;
			try {
				if (Log.LoggingEnabled) {
					stopWatch = Stopwatch.StartNew();
					// Each delegate in the invocation list adds " > Type.Method", so a multicast
					// action logs every target.
					foreach (var del in action.GetInvocationList()) {
						calledMethod += " > " + del.Method.ReflectedType.FullName + "." + del.Method.Name;
					}

					Log.Debug("Calling service method: " + calledMethod);
				}

				using (var proxy = ServiceClientFactory<TService>.CreateClient(User?.Identity, operationTimeout: operationTimout, transferMode: transferMode)) {
					action(proxy.Proxy);
				}
			} finally {
				if (!string.IsNullOrEmpty(calledMethod)) {
					long duration = stopWatch?.ElapsedMilliseconds ?? -1;

					Log.Debug($"Took {duration}ms to call service method: {calledMethod}");
				}
			}
		}

		/// <summary>
		/// Turns an exception from an action into user feedback. Endpoint-not-found and timeouts
		/// become error flashes. InvalidContextFault becomes a 404 and SecurityFault is rethrown
		/// for OnException. Other faults flash their message unencoded, UnexpectedExceptionFault
		/// flashes an encoded message, PageNotFoundException is only logged, and anything else goes
		/// to the server's event log with no flash.
		/// </summary>
		public void HandleException(Exception exception) {
			string message = exception.Message;
			Log.Debug("Handling web exception : " + exception.ToDetailedString());
			if (exception is EndpointNotFoundException) {
				Log.Debug("Showing flash message for EndpointNotFound exception");
				Flash(FlashType.Error, Resources.Flash_EndpointNotFound, [message]);
			} else if (exception is FaultException<InvalidContextFault>) {
				Log.Debug("Throwing InvalidContextFault as 404");
				throw new HttpException(404, message);
			} else if (exception is FaultException<SecurityFault>) {
				Log.Debug("Throwing SecurityFault exception");
				throw exception;
			} else if (exception is TimeoutException) {
				Log.Debug("Showing flash message for Timeout exception");
				Flash(FlashType.Error, Resources.Flash_TimeoutException, true);
			} else {
				// ValidationFault and ToolMissingFault are only logged here; their flash comes
				// from the general FaultException branch below.
				if (exception is FaultException<ValidationFault>) {
					Log.Debug("Message for ValidationFault exception is " + message);
				}

				if (exception is FaultException<ToolMissingFault>) {
					message = exception.Message;
					Log.Debug("Message for ToolMissingFault exception is " + message);
				}

				if (exception is FaultException && !(exception is FaultException<UnexpectedExceptionFault>)) {
					Log.Debug("Showing flash message for FaultException which is not of type UnexpectedExceptionFault");
					Flash(FlashType.Error, message, false);
				} else if (exception is FaultException<UnexpectedExceptionFault>) {
					Log.Debug("Showing flash message for UnexpectedExceptionFault exception");
					Flash(FlashType.Error, "An unexpected error occurred: {0}", [message]);
				} else if (exception is PageNotFoundException) {
					Log.Debug($"Page not found: {exception.Message}");
				} else {
					Log.Debug("Writing unexpected error to event log");
					//Write unexpected exception to EventLog
					WriteUnexpectedErrorToEventLog(exception);
				}
			}
		}

		/// <summary>
		/// Builds the JSON error for an AJAX action instead of flashing. ErrorRedirect follows
		/// allowRedirection only for endpoint and security failures. Validation faults OR
		/// overrideValidationException into ErrorOverride and copy the fault's AllowBypass.
		/// Unrecognised exceptions get a message pointing at the administration events page and are
		/// written to the event log.
		/// </summary>
		public AjaxError HandleAjaxException(Exception exception, bool errorOverride = false, bool overrideValidationException = true, bool allowRedirection = true) {
			AjaxError error = new AjaxError();
			error.ErrorOverride = errorOverride;
			if (exception is EndpointNotFoundException) {
				error.ErrorMessage = string.Format(Resources.Flash_EndpointNotFound, exception.Message);
				error.ErrorRedirect = allowRedirection;
			} else if (exception is FaultException<InvalidContextFault>) {
				error.ErrorMessage = "The callback URL contained an invalid project or user name.";
			} else if (exception is FaultException<SecurityFault>) {
				error.ErrorMessage = exception.Message;
				error.ErrorRedirect = allowRedirection;
			} else if (exception is FaultException<ResourceMissingFault> || exception is FaultException<ToolMissingFault> || exception is FaultException<LdapFault> || exception is FaultException<SessionTimeoutFault>) {
				error.ErrorMessage = exception.Message;
			} else if (exception is FaultException<ValidationFault> validationEx) {
				error.ErrorMessage = exception.Message;
				error.ErrorOverride = errorOverride | overrideValidationException;
				// The only place allow bypass is checked is DataEntryFields.js
				error.AllowBypass = validationEx.Detail.AllowBypass;
			} else if (exception is TimeoutException) {
				error.ErrorMessage = Resources.Flash_TimeoutException;
			} else {
				// The events page URL is put into the message template's first placeholder.
				error.ErrorMessage = string.Format(Resources.Flash_UnexpectedServerFault, Url.RouteUrl("Administration_default", new { controller = "events", action = "index" }));
				//Write unexpected exception to EventLog
				WriteUnexpectedErrorToEventLog(exception);
			}

			return error;
		}

		private string GetIPAddress(HttpRequestBase request) {
			var ip = request.ServerVariables["HTTP_X_FORWARDED_FOR"];

			if (!string.IsNullOrEmpty(ip)) {
				var addresses = ip.Split(',');
				if (addresses.Length != 0)
					return addresses[0];
			}

			return request.ServerVariables["REMOTE_ADDR"];
		}

		/// <summary>
		/// The Referer header wins; the HTTP_REFERRER server variable is used only when the header
		/// is empty.
		/// </summary>
		private string GetReferringPage(HttpRequestBase request) {
			var referer = request.Headers["Referer"];

			if (string.IsNullOrEmpty(referer))
				referer = request.ServerVariables["HTTP_REFERRER"];

			return referer;
		}

		/// <summary>
		/// Builds one text report: HTTP method, path with query string, full exception detail,
		/// client address, referrer and every server variable except ALL_* entries, HTTP_COOKIE,
		/// HTTP_AUTHORIZATION and AUTH_PASSWORD. WriteToEventLog then sends it in the background.
		/// </summary>
		private void WriteUnexpectedErrorToEventLog(Exception exception) {
			// Retrieve the relative URL of the current request.
			var request = HttpContext?.Request;
			var relativeUrl = request?.Path;
			var httpMethod = request?.HttpMethod;
			var queryString = request?.QueryString?.ToString();
			if (!string.IsNullOrEmpty(queryString)) {
				relativeUrl += "?" + queryString;
			}

			var exceptionMessage = $"An unexpected error occurred when handling a {httpMethod} request for the relative url {relativeUrl} : {exception.ToDetailedString()}.";
			var ip = GetIPAddress(request);
			var referer = GetReferringPage(request);

			exceptionMessage += "\nThe request was from the IP address " + ip + ".";
			exceptionMessage += "\nThe referring page is: " + referer + ".";

			//show all variables on server
			exceptionMessage += "\n\nServer Variables";
			exceptionMessage += "\n------------------------------";

			foreach (string key in request.ServerVariables) {
				if (key.StartsWith("ALL_") || key == "HTTP_COOKIE" || key == "HTTP_AUTHORIZATION" || key == "AUTH_PASSWORD")
					continue;
				exceptionMessage += "\n" + key + ": " + request.ServerVariables[key];
			}

			WriteToEventLog(exceptionMessage);
		}

		/// <summary>
		/// Reads the current request each time rather than a stored flag.
		/// </summary>
		public bool IsAjaxRequest => HttpContext.Request.IsAjaxRequest();

		/// <summary>
		/// Writes a ticket only after a successful authentication and returns false otherwise.
		/// "Remember" gives a persistent cookie valid for 90 days; otherwise the ticket lasts one
		/// forms timeout in a session cookie.
		/// </summary>
		protected static bool DoLogIn(AuthenticationResponse response, bool remember) {
			// Make sure authentication was successful
			if (response.Result != AuthenticationResult.Successful) return false;

			// Redirect user to correct landing page
			if (remember)
				SetAuthCookie(response.AuthenticatedUserName, true, null, DateTime.Now.AddDays(90));
			else
				SetAuthCookie(response.AuthenticatedUserName, false);

			return true;
		}

		/// <summary>
		/// Returns the user name from the forms ticket, or null when there is no cookie or the
		/// ticket is too old. Example of the AJAX grace period: with a 30-minute timeout, a ticket
		/// that expired at 10:00 is still accepted and renewed at 10:20, because 10:30 is not yet
		/// past.
		/// </summary>
		protected static string GetAuthCookie(AuthorizationContext filterContext) {
			var request = filterContext.HttpContext.Request;

			// Convert ASP.NET's encrypted authentication cookie to an un-encrypted string
			var aspNetCookie = request.Cookies[FormsAuthentication.FormsCookieName];
			var encryptedTicket = aspNetCookie?.Value;
			if (string.IsNullOrWhiteSpace(encryptedTicket))
				return null;
			var ticket = FormsAuthentication.Decrypt(encryptedTicket);
			var isExpired = ticket?.Expired ?? true;
			// A ticket that expired within the last timeout on an AJAX request is still accepted
			// and renewed in place, so a burst of parallel AJAX calls keeps the user signed in
			// instead of each one bouncing to a logon page.
			if (isExpired && request.IsAjaxRequest() && ticket?.Expiration.AddMinutes(FormsAuthentication.Timeout.TotalMinutes) >= DateTime.Now) {
				// Due to a sliding expiration being set in the web.config, the ticket can expire every 30 minutes.  This is encountered with longer screen reading operations
				// with updates (modifying more and more widgets on the screen at once) that result in sending many ajax calls.  At any time, as soon as a cookie is expired an
				// ajax call is made, then it can return a response with cookies to set.  If more requests happen during the time that a cookie is set, they will all respond
				// saying to set the cookie (often in slow connection environments).  If the first response to set a cookie took 2 seconds and another AJAX call happens in the 
				// middle, the response will have another cookie to set, which will interrupt the process of the first response.

				var renewedTicket = FormsAuthentication.RenewTicketIfOld(ticket);
				aspNetCookie.Value = FormsAuthentication.Encrypt(renewedTicket);
				filterContext.HttpContext.Response.Cookies.Set(aspNetCookie);

				return ticket.Name;
			}

			// We have to do this check manually in this context in addition to what is done automatically in .NET for other contexts (like Session["PreviousLogin"]), since we're doing this very early in the initialization sequence
			if (isExpired) {
				// Other expired tickets still return their name when issued less than one timeout
				// ago; with a 30-minute timeout, one issued at 09:50 passes at 10:10 but not at
				// 10:21.
				var issueDate = ticket.IssueDate;
				if (issueDate.AddMinutes(FormsAuthentication.Timeout.TotalMinutes) < DateTime.Now) {
					return null;
				}
			}

			return ticket.Name;
		}

		/// <summary>
		/// Called only for requests IIS already authenticated; a missing or empty forms cookie
		/// leaves the response untouched.
		/// </summary>
		protected static void RenewOldAuthCookie(AuthorizationContext filterContext, string userName) {
			var request = filterContext.HttpContext.Request;

			// Convert ASP.NET's encrypted authentication cookie to an un-encrypted string
			var aspNetCookie = request.Cookies[FormsAuthentication.FormsCookieName];
			var encryptedTicket = aspNetCookie?.Value;
			if (string.IsNullOrWhiteSpace(encryptedTicket))
				return;
			var ticket = FormsAuthentication.Decrypt(encryptedTicket);
			// A ticket is renewed only when expired and issued to the same user Windows reported.
			if ((ticket?.Expired ?? true) && ticket?.Name == userName) {
				// The renewed ticket is encrypted back into the same cookie, so the browser
				// replaces it under the same name.
				var renewedTicket = FormsAuthentication.RenewTicketIfOld(ticket);
				aspNetCookie.Value = FormsAuthentication.Encrypt(renewedTicket);
				filterContext.HttpContext.Response.Cookies.Set(aspNetCookie);
			}
		}

		/// <summary>
		/// Issues a version-2 forms ticket that expires one forms timeout from now unless expires
		/// is given, using the forms cookie path when none is passed. Only persistent tickets give
		/// the cookie an Expires date, so others end with the browser session. The cookie is
		/// SameSite strict and marked Secure when forms require SSL or the request is HTTPS.
		/// Example: DoLogIn with remember sets both ticket and cookie to expire in 90 days.
		/// </summary>
		protected static void SetAuthCookie(string userName, bool createPersistentCookie = false, string cookiePath = null, DateTime? expires = null, AuthorizationContext filterContext = null) {
			var now = DateTime.Now;
			expires ??= now.AddMinutes(FormsAuthentication.Timeout.TotalMinutes);
			if (string.IsNullOrWhiteSpace(cookiePath)) {
				cookiePath = FormsAuthentication.FormsCookiePath;
			}

			var ticket = new FormsAuthenticationTicket(
				2,
				userName ?? string.Empty,
				now, expires.Value,
				createPersistentCookie, string.Empty, cookiePath);

			// Encrypt the ticket.
			var encryptedTicket = FormsAuthentication.Encrypt(ticket);

			// Create the cookie.
			var aspNetCookie = new HttpCookie(FormsAuthentication.FormsCookieName, encryptedTicket) {
				HttpOnly = true//our functionality depends on this being HttpOnly, so don't allow it to be volatile
			};
			if (ticket.IsPersistent)
				aspNetCookie.Expires = ticket.Expiration;
			aspNetCookie.SameSiteStrict();
			// HttpContext.Current is used for the secure check and the cache callback even when
			// filterContext supplies the response.
			var httpContext = System.Web.HttpContext.Current;
			aspNetCookie.Secure = FormsAuthentication.RequireSSL || httpContext.Request.IsSecureConnection;
			// IIS's output cache never keeps a response that sets a cookie; Mono's does, so the response that logs this
			// user in is made invalid there and is never served to another visitor.
			httpContext.Response.Cache.AddValidationCallback((HttpContext context, object data, ref HttpValidationStatus status) => status = HttpValidationStatus.Invalid, null);
			if (filterContext == null)
				httpContext.Response.Cookies.Set(aspNetCookie);
			else
				filterContext.HttpContext.Response.Cookies.Set(aspNetCookie);
		}

		/// <summary>
		/// Permission failures are thrown as SecurityFault faults carrying the permission names, so
		/// OnException can show the HTML message and redirect.
		/// </summary>
		protected internal void ThrowRequiresPermissionError(string permission) {
			var faultMessage = FormatPermissionString(permission);
			throw new FaultException<SecurityFault>(new SecurityFault([permission]), faultMessage);
		}

		protected internal void ThrowRequiresPermissionsError(bool requiresAllPassedInPermissions, params string[] permissions) {
			var faultMessage = FormatPermissionString(requiresAllPassedInPermissions, permissions);
			throw new FaultException<SecurityFault>(new SecurityFault(permissions), faultMessage);
		}

		/// <summary>
		/// A null securable falls back to the permissions of the signed-in principal.
		/// </summary>
		protected internal void RequirePermission(ISecurableDTO securable, string permission) {
			if (!HasPermission(securable, permission)) {
				var faultMessage = FormatPermissionString(permission);
				throw new FaultException<SecurityFault>(new SecurityFault([permission]), faultMessage);
			}
		}

		protected internal void RequireAllPermissions(ISecurableDTO securable, params string[] permissions) {
			if (!HasAllPermissions(securable, permissions)) {
				var faultMessage = FormatPermissionString(true, permissions);
				throw new FaultException<SecurityFault>(new SecurityFault(permissions), faultMessage);
			}
		}

		protected internal void RequireAnyPermissions(ISecurableDTO securable, params string[] permissions) {
			if (!HasAnyPermission(securable, permissions)) {
				var faultMessage = FormatPermissionString(false, permissions);
				throw new FaultException<SecurityFault>(new SecurityFault(permissions), faultMessage);
			}
		}

		/// <summary>
		/// Builds the HTML text shown as the flash: the missing permission, the signed-in user's
		/// name or a note that there is none, and a hint to contact an administrator.
		/// </summary>
		private string FormatPermissionString(string permission) {
			var principal = HttpContext.User as ContinuaPrincipal;
			var userName = principal?.Identity == null ? "The logged-in user is null" : "The logged-in user is: " + principal.Identity.Name;
			return "<b>Invalid Permission</b><br /><br />You have been redirected to the homepage as you do not have the following permission:" + permission + userName + "<br />If you should have permission, please contact your administrator.";
		}

		private string FormatPermissionString(bool requiresAllPassedInPermissions, string[] permissions) {

			// "Any of" wording is used when one permission from the list would be enough; the list
			// is rendered as a ul of flashPermissions items.
			var anyOf = requiresAllPassedInPermissions ? string.Empty : " any of the";
			var principal = HttpContext.User as ContinuaPrincipal;
			var userName = principal?.Identity == null ? "The logged-in user is null" : "The logged-in user is: " + principal.Identity.Name;
			var permissionList = "<ul class=\"flashPermissions\"><li>" + string.Join("</li><li>", permissions) + "</li></ul>";
			return "<b>Invalid Permission</b><br /><br />You have been redirected to the homepage as you do not have" + anyOf + " the following permissions:" + permissionList + userName + "<br />If you should have permission, please contact your administrator.";
		}

		protected internal void RequireAllPermissions(params string[] permissions) {
			RequireAllPermissions(null, permissions);
		}

		protected internal void RequirePermission(string permission) {
			RequirePermission(null, permission);
		}

		protected internal void RequireAnyPermissions(params string[] permissions) {
			RequireAnyPermissions(null, permissions);
		}


		/// <summary>
		/// A fresh policy per insert, expiring six seconds after it is stored.
		/// </summary>
		private CacheItemPolicy AnyProjectOrConfigurationHasPermissionCachePolicy() {
			return new CacheItemPolicy { AbsoluteExpiration = DateTimeOffset.UtcNow.AddSeconds(6) };
		}

		protected internal void RequireThatAnyProjectHasAnyPermission(bool includeGlobal, params string[] permissions) {
			if (!AnyProjectHasAnyPermission(includeGlobal, permissions)) {
				ThrowRequiresPermissionsError(false, permissions);
			}
		}

		/// <summary>
		/// Needs an authenticated ContinuaPrincipal. With includeGlobal, the principal's own
		/// permissions are checked first and no service call is made on a match. Otherwise the
		/// answer from the project service is cached for six seconds per user and permission list,
		/// and the list is joined in the order given, so ("A","B") and ("B","A") get separate
		/// entries.
		/// </summary>
		protected internal bool AnyProjectHasAnyPermission(bool includeGlobal, params string[] permissions) {
			if (!Request.IsAuthenticated) return false;
			var principal = HttpContext.User as ContinuaPrincipal;
			if (principal == null) return false;

			if (includeGlobal && principal.HasAnyPermission(permissions)) return true;

			var key = "anyProjectHasPermission_" + principal.Identity.Name + "_" + string.Join(",", permissions);
			var anyProjectHasAnyPermission = MemoryCache.Default.Get(key) as bool?;

			if (!anyProjectHasAnyPermission.HasValue) {
				With<IProjectService>(x => anyProjectHasAnyPermission = x.DoesAnyProjectHaveAnyPermission(permissions));
				MemoryCache.Default.Set(key, anyProjectHasAnyPermission, AnyProjectOrConfigurationHasPermissionCachePolicy());
			}

			return anyProjectHasAnyPermission.Value ? true : false;
		}

		protected internal void RequireThatAnyConfigurationHasAnyPermission(bool includeGlobal, params string[] permissions) {
			if (!AnyConfigurationHasAnyPermission(includeGlobal, permissions)) {
				ThrowRequiresPermissionsError(false, permissions);
			}
		}

		/// <summary>
		/// Same flow as AnyProjectHasAnyPermission, asking about configurations under its own cache
		/// key prefix.
		/// </summary>
		protected internal bool AnyConfigurationHasAnyPermission(bool includeGlobal, params string[] permissions) {
			if (!Request.IsAuthenticated) return false;
			var principal = HttpContext.User as ContinuaPrincipal;
			if (principal == null) return false;

			if (includeGlobal && principal.HasAnyPermission(permissions)) return true;

			var key = "anyConfigHasPermission_" + principal.Identity.Name + "_" + string.Join(",", permissions);
			var anyConfigurationHasAnyPermission = MemoryCache.Default.Get(key) as bool?;

			if (!anyConfigurationHasAnyPermission.HasValue) {
				With<IProjectService>(x => anyConfigurationHasAnyPermission = x.DoesAnyConfigurationHaveAnyPermission(permissions));
				MemoryCache.Default.Set(key, anyConfigurationHasAnyPermission, AnyProjectOrConfigurationHasPermissionCachePolicy());
			}

			return anyConfigurationHasAnyPermission.Value ? true : false;
		}

		/// <summary>
		/// Any admin permission on the securable grants everything; otherwise one permission must
		/// match.
		/// </summary>
		protected internal bool HasPermission(ISecurableDTO securable, string permission) {
			return securable == null ? HasPermission(permission) : securable.Permissions.Any(x => x.IsAdmin) || securable.Permissions.Any(x => x.Matches(permission));
		}

		/// <summary>
		/// Admins pass at once, and an empty permission list also passes because the loop has
		/// nothing to reject.
		/// </summary>
		protected internal bool HasAllPermissions(ISecurableDTO securable, params string[] permissions) {
			if (securable == null) return HasAllPermissions(permissions);

			// Admins have all permissions
			if (securable.Permissions.Any(x => x.IsAdmin)) return true;

			// Normal users need to have all permissions
			foreach (string p in permissions) {
				if (!securable.Permissions.Any(x => x.Matches(p)))
					return false;
			}

			return true;
		}

		/// <summary>
		/// Principal-wide checks need both an authenticated request and a ContinuaPrincipal;
		/// anything else counts as no permission.
		/// </summary>
		protected internal bool HasAllPermissions(params string[] permissions) {
			if (!Request.IsAuthenticated) return false;
			var principal = HttpContext.User as ContinuaPrincipal;
			if (principal != null && principal.HasAllPermissions(permissions)) return true;
			return false;
		}

		protected internal bool HasPermission(string permission) {
			if (!Request.IsAuthenticated) return false;
			var principal = HttpContext.User as ContinuaPrincipal;
			if (principal != null && principal.HasPermission(permission)) return true;
			return false;
		}

		/// <summary>
		/// True when the securable grants any permission at all; a null securable gives false.
		/// </summary>
		protected internal bool HasAnyPermission(ISecurableDTO securable) {
			return securable != null && securable.Permissions.Any();
		}

		/// <summary>
		/// Admins pass; otherwise a single permission on the securable must match one of the names.
		/// </summary>
		protected internal bool HasAnyPermission(ISecurableDTO securable, params string[] permissions) {
			if (securable == null) return HasAnyPermission(permissions);

			// Admins have all permissions
			if (securable.Permissions.Any(x => x.IsAdmin)) return true;

			return securable.Permissions.Any(x => x.MatchesAny(permissions));
		}

		protected internal bool HasAnyPermission(params string[] permissions) {
			if (!Request.IsAuthenticated) return false;
			var principal = HttpContext.User as ContinuaPrincipal;
			if (principal != null && principal.HasAnyPermission(permissions)) return true;
			return false;
		}

		/// <summary>
		/// True only when the signed-in principal has at least one permission of any kind.
		/// </summary>
		protected internal bool HasAnyPermission() {
			if (!Request.IsAuthenticated) return false;
			var principal = HttpContext.User as ContinuaPrincipal;
			if (principal != null && principal.Permissions.Any())
				return true;
			return false;
		}

		/// <summary>
		/// Returns a new list each time, empty for anonymous requests, so callers can change it
		/// freely.
		/// </summary>
		protected internal IList<PermissionDTO> GetPermissions() {
			var result = new List<PermissionDTO>();
			if (!Request.IsAuthenticated)
				return result;

			var principal = HttpContext.User as ContinuaPrincipal;
			if (principal != null) {
				result.AddRange(principal.Permissions);
			}

			return result;
		}
		/// <summary>
		/// Delegates the category match to the signed-in principal.
		/// </summary>
		protected internal bool HasAnyPermissionsInCategory(string category) {
			if (!Request.IsAuthenticated) return false;
			var principal = HttpContext.User as ContinuaPrincipal;
			if (principal != null && principal.HasAnyPermissionsInCategory(category)) return true;
			return false;
		}

		/// <summary>
		/// projectId must have a value; the project is fetched from the service and checked for
		/// Projects.Edit, where project admins pass as well.
		/// </summary>
		protected bool HasProjectEditPermissions(Guid? projectId) {
			ProjectDTO project = null;

			With<IProjectService>(x => project = x.GetProjectById(projectId.Value));

			return HasPermission(project, "Projects.Edit");
		}

		#region rendering helpers

		/// <summary>
		/// A null or empty view name means the current action's name. The model is written into the
		/// controller's own ViewData, which stays changed after rendering; the view is released
		/// once its output has been captured.
		/// </summary>
		protected string RenderPartialViewToString(string viewName, object model) {
			if (string.IsNullOrEmpty(viewName))
				viewName = ControllerContext.RouteData.GetRequiredString("action");

			ViewData.Model = model;

			using (var sw = new StringWriter()) {
				var viewResult = ViewEngines.Engines.FindPartialView(ControllerContext, viewName);
				var viewContext = new ViewContext(ControllerContext, viewResult.View, ViewData, TempData, sw);
				viewResult.View.Render(viewContext, sw);
				viewResult.ViewEngine.ReleaseView(ControllerContext, viewResult.View);
				return sw.ToString();
			}
		}

		#endregion

		#region Unexpected Error Logging

		/// <summary>
		/// The report is sent on a thread-pool thread so the request does not wait, and any failure
		/// there is swallowed.
		/// </summary>
		protected void WriteToEventLog(string message) {
			ThreadPool.QueueUserWorkItem(x => {
				try {
					With<ICoreService>(c => c.LogError("Web", "The web server reported the following error:\n" + message));
				} catch (Exception) {
					// Make sure we don't get an exception when writing the existing exception
				}
			});
		}

		#endregion

		/// <summary>
		/// Every Json result from these controllers lifts the serializer's length limit to
		/// int.MaxValue, so large payloads are not refused.
		/// </summary>
		protected override JsonResult Json(object data, string contentType, Encoding contentEncoding, JsonRequestBehavior behavior) {
			return new JsonResult {
				Data = data,
				ContentType = contentType,
				ContentEncoding = contentEncoding,
				JsonRequestBehavior = behavior,
				MaxJsonLength = int.MaxValue,
			};
		}

		/// <summary>
		/// Sets the back-end to use or not use Windows (Kerberos) authentication.  This will have no affect
		/// unless Windows Authentication is the authentication mode that was set.  NOTE: This can be set
		/// any time.
		/// </summary>
		/// <param name="context">The context.</param>
		/// <param name="enable">If set to <c>true</c>, enables Windows Authentication, otherwise, disables it.</param>
		public static void ToggleWindowsAuthentication(HttpContextBase context, bool enable) {
			// The cookie never expires and is HttpOnly; IsWindowsAuthenticationEnabled reads it in
			// OnAuthorization.
			var cookie = new HttpCookie("Continua-winmode", enable ? "enabled" : "disabled");
			cookie.Expires = DateTime.MaxValue;
			cookie.HttpOnly = true;
			if (context.Request.IsSecureConnection) {
				//add secure flag - this cookie should only be returned over a secure connection.
				cookie.Secure = true;
			}

			context.Response.Cookies.Set(cookie);
		}

		/// <summary>
		/// The comparison is case-sensitive, so "Disabled" or an empty value still counts as
		/// enabled.
		/// </summary>
		public static bool IsWindowsAuthenticationEnabled(HttpContextBase context) {
			var cookie = context.Request.Cookies["Continua-winmode"];
			// Windows authentication counts as enabled unless the cookie value is exactly
			// "disabled".
			return cookie == null || cookie.Value != "disabled";
		}

		/// <summary>
		/// Poll URLs are cached for ten seconds from the moment they are stored.
		/// </summary>
		private CacheItemPolicy RepositoryPollUrlCachePolicy() {
			return new CacheItemPolicy { AbsoluteExpiration = DateTimeOffset.UtcNow.AddSeconds(10) };
		}
		private static readonly object _repositoryPollUrlLock = new object();
		protected string GetRepositoryPollUrl() {
			const string key = "repositoryPollUrl";
			var url = MemoryCache.Default.Get(key) as string;

			if (url != null) {
				return url;
			}

			lock (_repositoryPollUrlLock) {
				url = MemoryCache.Default.Get(key) as string;
				if (url == null) {
					string serverBaseUrl = null;

					With<ICoreService>(x => {
						var dtoProperty = x.GetServerPropertyByName("Server", "HostUrl");
						if (dtoProperty != null)
							serverBaseUrl = dtoProperty.Value;
					});
					if (serverBaseUrl == null) {
						var uri = Request?.RequestContext?.HttpContext?.Request?.Url;
						if (uri != null) {
							serverBaseUrl = uri.Scheme + "://" + uri.Host;
							if (uri.Port != 80)
								serverBaseUrl = string.Format("{0}:{1}", serverBaseUrl, uri.Port);
						}
					}

					url = serverBaseUrl == null ?
						"/ci/repositories/poll" :
						string.Concat(serverBaseUrl.TrimEnd('/', '\\'), "/ci/repositories/poll");
					MemoryCache.Default.Set(key, url, RepositoryPollUrlCachePolicy());
				}
			}
			return url;
		}

		/// <summary>
		/// The ShowStageWarnings setting is cached for thirty seconds from the moment it is stored.
		/// </summary>
		private static CacheItemPolicy ServerPropShowStageWarningsCIP() {
			return new CacheItemPolicy {
				AbsoluteExpiration = DateTimeOffset.UtcNow.AddSeconds(30)
			};
		}
		private static readonly object _serverPropShowStageWarningsLock = new object();
		/// <summary>
		/// Reads the cached flag, and on a miss rechecks under the lock before asking the core
		/// service. An unparsable value is cached as false. A missing property is not cached, so
		/// the service is asked again on the next read. Any exception is logged and false returned.
		/// </summary>
		protected bool ShowStageWarnings {
			get {
				bool? showStageWarnings = false;
				try {
					showStageWarnings = (bool?)MemoryCache.Default.Get("Server.AllViews.ShowStageWarnings");
					if (!showStageWarnings.HasValue) {
						lock (_serverPropShowStageWarningsLock) {
							showStageWarnings = (bool?)MemoryCache.Default.Get("Server.AllViews.ShowStageWarnings");
							if (!showStageWarnings.HasValue) {
								Shared.PropertyCollectors.DTO.PropertyDTO serverProperty = null;
								With<ICoreService>(x => {
									serverProperty = x.GetServerPropertyByName("Server.AllViews", "ShowStageWarnings");
								});
								if (serverProperty != null) {
									bool.TryParse(serverProperty.Value, out bool showStageWarningsBool);
									MemoryCache.Default.Set("Server.AllViews.ShowStageWarnings", showStageWarningsBool, ServerPropShowStageWarningsCIP());
									return showStageWarningsBool;
								}
							}
						}
					}
				} catch (Exception ex) {
					Log.Debug("An error occurred while getting ShowStageWarnings property: " + ex.ToDetailedString());
				}

				return showStageWarnings.GetValueOrDefault();
			}
		}
	}
}
