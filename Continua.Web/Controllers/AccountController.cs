/*
 * Handles everything tied to a user's own account: forms, guest and Windows/LDAP sign-in,
 * first-visit LDAP registration, password reset, profile and notification preferences,
 * notification subscriptions and private messages. Each action reaches the back end only through
 * the inherited With<T> helper, assigning locals captured inside the lambda and reading them after
 * the call returns. OnAuthorization runs before OnActionExecuting, and both filters consult the
 * same _anonymousActions list: the first decides which actions skip authorization, the second
 * keeps guest identities confined to them. Two pieces of state are shared across requests: the
 * remember-me flag, held in MemoryCache.Default under a static lock, and PrincipleCache, which is
 * cleared on log off and after a profile update.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Caching;
using System.ServiceModel;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using System.Web.Security;
using Continua.API.PlugIns;
using Continua.Common;
using Continua.Common.Enums;
using Continua.Common.Expressions;
using Continua.Common.Membership;
using Continua.Common.PrivateMessages;
using Continua.Common.Services.Contracts;
using Continua.Common.Services.DataTransferObjects;
using Continua.Common.Status;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Plugins.DTO;
using Continua.Shared;
using Continua.Shared.Constants;
using Continua.Shared.Extensions;
using Continua.Shared.PropertyCollectors.DTO;
using Continua.Shared.Utils;
using Continua.Web.Models;
using Continua.Web.PlugIn;
using Continua.Web.Tools;
using EntityDTO = Continua.Common.Services.DataTransferObjects.EntityDTO;
using Exceptions = Continua.Shared.Exceptions;
using FaultExceptions = Continua.Common.Services.Faults;
using Log = Continua.Web.Utils.Log;
using Resources = Continua.Web.Resources;

namespace Continua.Web.Controllers
{
    /// <summary>
    /// Actions whose lower-cased name is missing from _anonymousActions go through base
    /// authorization, and a guest identity reaching any of them is redirected to LogIn before the
    /// action runs.
    /// </summary>
    public class AccountController : ContinuaController
    {
        // caching for the server property Server.Login/EnableRememberMe
        private static readonly object _serverPropLock = new object();

        /// <summary>
        /// Lower-case action names that bypass authorization and stay open to the guest identity.
        /// Both filters compare against ActionName.ToLower(), so an entry spelled with capitals
        /// would never match. For example, a request for LogOff lowers to "logoff" and is let
        /// through.
        /// </summary>
        private readonly string[] _anonymousActions = new[]
        {
            "login",
            "passwordresetrequest",
            "passwordresetrequestconfirmation",
            "resetpassword",
            "welcome",
            "ldaplogin",
            "loginasguest",
            "logoff",
            "unauthorised",
            "ldapaccountdisabled",
            "unauthorisedldapaccess",
            "ldapnotconfigured"
        };

        /// <summary>
        /// A new policy is built on every store, so each cached remember-me value expires 10
        /// seconds after it was written and a changed server property takes effect within that
        /// window.
        /// </summary>
        private static CacheItemPolicy ServerPropEnableRememberMeCIP()
        {
            return new CacheItemPolicy { AbsoluteExpiration = DateTimeOffset.UtcNow.AddSeconds(10) };
        }

        /// <summary>
        /// Double-checked read of the Server.Login/EnableRememberMe server property. A cache hit
        /// returns without locking. On a miss, one thread at a time re-checks the cache and queries
        /// ICoreService, so requests arriving together after expiry make one service call rather
        /// than many.
        /// </summary>
        private bool GetEnableRememberMeProperty()
        {
            // Result used when the property does not exist. That path returns before
            // MemoryCache.Set, so a missing property is reported as true and looked up again on
            // the next call.
            bool returnValue = true;

            var enableRememberMe = (bool?)MemoryCache.Default.Get("Server.Login.EnableRememberMe");
            if (enableRememberMe == null)
            {
                lock (_serverPropLock)
                {
                    // Read again inside the lock, because another thread may have filled the entry
                    // while this one was waiting.
                    enableRememberMe = (bool?)MemoryCache.Default.Get("Server.Login.EnableRememberMe");
                    if (enableRememberMe == null)
                    {
                        PropertyDTO serverProperty = null;

                        With<ICoreService>(x => serverProperty = x.GetServerPropertyByName("Server.Login", "EnableRememberMe"));
                        if (serverProperty == null)
                        {
                            return returnValue;
                        }

                        // TryParse writes false when the text is not a boolean, so only "true" in
                        // any letter case enables the option; a false produced this way is cached
                        // like any other value.
                        bool.TryParse(serverProperty.Value, out returnValue);

                        // Stored as a boxed bool, which the (bool?) casts above unbox on later
                        // reads.
                        MemoryCache.Default.Set(
                            "Server.Login.EnableRememberMe",
                            returnValue,
                            ServerPropEnableRememberMeCIP());
                    }
                    else
                    {
                        returnValue = enableRememberMe.Value;
                    }
                }
            }
            else
            {
                returnValue = enableRememberMe.Value;
            }

            return returnValue;
        }

        /// <summary>
        /// Anonymous actions return before any check. For an AJAX call to an action carrying its
        /// own [Authorize] while ContinuaServerStatusDetails reports Offline, the result becomes a
        /// JSON error built from an EndpointNotFoundException, and the base authorization is
        /// skipped.
        /// </summary>
        protected override void OnAuthorization(AuthorizationContext filterContext)
        {
            if (_anonymousActions.Contains(filterContext.ActionDescriptor.ActionName.ToLower()))
            {
                return;
            }

            if (IsAjaxRequest)
            {
                // With inherit set to false, only attributes declared on the action method itself
                // are counted; a controller-level attribute does not trigger the offline check.
                if (filterContext.ActionDescriptor.GetCustomAttributes(typeof(AuthorizeAttribute), false).Any())
                {
                    if (ContinuaServerStatusDetails.Status == ServerStatus.Offline)
                    {
                        filterContext.Result = Json(HandleAjaxException(new EndpointNotFoundException(), false, true, true));
                        return;
                    }
                }
            }

            base.OnAuthorization(filterContext);
        }


        /// <summary>
        /// filterContext.Result is set for a guest calling any non-anonymous action. MVC then
        /// short-circuits and never runs the action, even though base.OnActionExecuting still
        /// executes below.
        /// </summary>
        protected override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            if (Helpers.IsGuest(filterContext.HttpContext.User.Identity) && !_anonymousActions.Contains(filterContext.ActionDescriptor.ActionName.ToLower()))
            {
                filterContext.Result = RedirectToAction("LogIn");
            }

            base.OnActionExecuting(filterContext);
        }

        /// <summary>
        /// Feeds LogInModel.GuestEnabled from the enabled state of the well-known Guest user. The
        /// value stays false if the callback never assigns it.
        /// </summary>
        private bool IsGuestEnabled()
        {
            bool isEnabled = false;

            With<IMembershipService>(x =>
            {
                isEnabled = x.IsUserEnabled(WellKnownID.User.Guest);
            });
            return isEnabled;
        }

        /// <summary>
        /// With no id and the site in Windows authentication mode, the browser goes straight to the
        /// Windows authentication area, carrying the return URL. Any non-empty id, such as
        /// /account/login/x, forces the forms page instead.
        /// </summary>
        [HttpGet, Breadcrumb("Log In")]
        public ActionResult LogIn(string id)
        {
            var returnUrl = Helpers.ReturnUrl(Url);
            if (string.IsNullOrEmpty(id) && CurrentAuthenticationMode == AuthenticationMode.Windows)
            {
                return new RedirectResult(GetWindowsAuthenticationAreaUrl(returnUrl));
            }

            var enableRememberMe = GetEnableRememberMeProperty();

            // The return URL is HTML-attribute-encoded here, and LogIn POST passes the posted
            // value through UrlDecode before using it.
            var model = new LogInModel
            {
                ReturnUrl = HttpUtility.HtmlAttributeEncode(returnUrl),
                CurrentAuthenticationMode = CurrentAuthenticationMode,
                GuestEnabled = IsGuestEnabled(),
                EnableRememberMe = enableRememberMe
            };

            return View(model);

        }


        /// <summary>
        /// Removes any forms ticket first, then switches Windows authentication on for this context
        /// and sends the browser to the Windows authentication area with "/" as the return target.
        /// LogIn POST and LogOff call ToggleWindowsAuthentication with false.
        /// </summary>
        [HttpPost]
        public ActionResult LdapLogIn()
        {
            FormsAuthentication.SignOut();
            ToggleWindowsAuthentication(HttpContext, true);

            return new RedirectResult(GetWindowsAuthenticationAreaUrl("/"));
        }
        

        /// <summary>
        /// Windows-only mode redirects away at once, and Mixed mode first switches Windows
        /// authentication off for this context. An empty user name is rejected without a service
        /// call. Otherwise the membership service authenticates, a SyncRequired result in Mixed
        /// mode gets one LDAP sync attempt, and success signs in through DoLogIn and redirects to a
        /// vetted local URL.
        /// </summary>
        [HttpPost]
        public ActionResult LogIn(string userName, string password, bool? remember, string returnURL)
        {
            AuthenticationResponse authenticationResponse = null;

            if (CurrentAuthenticationMode == AuthenticationMode.Windows)
            {
                return new RedirectResult(GetWindowsAuthenticationAreaUrl(returnURL));
            }

            if (CurrentAuthenticationMode == AuthenticationMode.Mixed)
            {
                ToggleWindowsAuthentication(HttpContext, false);
            }

            var enableRememberMe = GetEnableRememberMeProperty();

            // remember == true turns a missing checkbox (null) into false, and the user name is
            // kept so a redisplayed form is prefilled.
            var model = new LogInModel(userName, remember == true)
            {
                ReturnUrl = HttpUtility.HtmlAttributeEncode(Helpers.ReturnUrl(Url)),
                CurrentAuthenticationMode = CurrentAuthenticationMode,
                GuestEnabled = IsGuestEnabled(),
                EnableRememberMe = enableRememberMe
            };

            if (string.IsNullOrEmpty(userName))
            {
                model.ValidationError = "The username has not been provided. Please try again.";
                return View(model);
            }

            try
            {
                With<IMembershipService>(x =>
                {
                    authenticationResponse = x.Authenticate(userName, password);
                });

                // A disabled account is reported before any other result is looked at, with its
                // own flash message.
                if (authenticationResponse.Result == AuthenticationResult.Disabled)
                {
                    Flash(FlashType.Error, Resources.Flash_UserDisabled);
                    return View(model);
                }

                // If we've got an authentication response it means that we've validated
                // the username and password against our database, as well as performing the LDAP
                // authentication check.
                if (authenticationResponse != null)
                {
                    // If we are in ContinuaOrLdap mode and the authentication result is that we have succesfully logged in, but we
                    // need to synchronise our information (display name and email) with LDAP first, then we'll do that here.
                    if (CurrentAuthenticationMode == AuthenticationMode.Mixed && authenticationResponse.Result == AuthenticationResult.SyncRequired)
                    {
                        // we've got the username from the response to ensure we're seting the LDAP properties from the correct account (regardless of case or spacing)
                        userName = authenticationResponse.MatchedUserName.Trim();

                        // syncOk stays false when the LDAP call assigns nothing. The response then
                        // keeps SyncRequired and falls into the credential-mismatch branch below.
                        bool syncOk = false;

                        With<IMembershipService>(x => syncOk = x.AuthenticateWithLDAP(userName, password));

                        if (syncOk)
                        {
                            // if the LDAP synchronisation succeeded, we set the response to Successful so that the
                            // method can continue on.
                            authenticationResponse = new AuthenticationResponse(AuthenticationResult.Successful, userName);
                        }
                    }

                    // SyncRequired can still arrive here when the mode is not Mixed or the LDAP
                    // sync failed, and it is shown to the user exactly like wrong credentials.
                    if (authenticationResponse.Result == AuthenticationResult.SyncRequired ||
                        authenticationResponse.Result == AuthenticationResult.Failed)
                    {
                        Flash(FlashType.Error, Resources.Flash_LoginCredentialsDoNotMatch);
                        return View(model);
                    }

                    // When DoLogIn returns false, control leaves the try block and ends at the
                    // generic authentication-failure flash at the bottom.
                    if (DoLogIn(authenticationResponse, remember == true))
                    {
                        // The value is decoded because the form posts it attribute-encoded.
                        // Anything non-local becomes "/", as does a one-character value, a
                        // protocol-relative "//host" or "/\host", or a target that would loop back
                        // to the login or Windows-auth pages. Example: "%2F%2Fexample.org" decodes
                        // to "//example.org" and becomes "/", while "/projects/5" is kept.
                        returnURL = HttpUtility.UrlDecode(returnURL);
                        if (!Url.IsLocalUrl(returnURL) || returnURL.Length <= 1 || !returnURL.StartsWith("/") || returnURL.StartsWith("//") || returnURL.StartsWith("/\\") || returnURL.ToLower().StartsWith("/account/login") || returnURL.ToLower().StartsWith("/windowsauthentication"))
                        {
                            returnURL = "/";
                        }

                        return Redirect(returnURL);
                    }
                }
            }
            catch (CommunicationException)
            {
                // A communication failure redisplays the form without a flash message. Any other
                // exception goes through HandleException first.
                authenticationResponse = null;
                return View(model);
            }
            catch (Exception e)
            {
                // We don't care about the exception in this case as we will use the generic error message.
                HandleException(e);
                return View(model);
            }

            Flash(FlashType.Error, Resources.Flash_AuthenticationFailure);
            return View(model);
        }

        /// <summary>
        /// Signs in the built-in guest account through AuthenticateAsGuest, with remember-me always
        /// off. The return-URL check compares /account/login case-insensitively and, unlike LogIn,
        /// does not exclude /windowsauthentication.
        /// </summary>
        [HttpPost]
        public ActionResult LogInAsGuest(string returnURL)
        {
            AuthenticationResponse authenticationResponse = null;

            var enableRememberMe = GetEnableRememberMeProperty();

            var model = new LogInModel("Guest", false)
            {
                ReturnUrl = HttpUtility.HtmlAttributeEncode(Helpers.ReturnUrl(Url)),
                CurrentAuthenticationMode = CurrentAuthenticationMode,
                EnableRememberMe = enableRememberMe
            };

            try
            {
                With<IMembershipService>(x =>
                {
                    authenticationResponse = x.AuthenticateAsGuest();
                });
            }
            catch (CommunicationException)
            {
                authenticationResponse = null;
                // The view name is given explicitly because View(model) would otherwise look for a
                // view named after this action.
                return View("login", model);
            }
            catch (Exception e)
            {
                // We don't care about the exception in this case as we will use the generic error message.
                HandleException(e);
                return View("login", model);
            }

            // A null response, or a DoLogIn that returns false, ends at the disabled-guest flash
            // message below.
            if (authenticationResponse != null)
            {
                if (DoLogIn(authenticationResponse, false))
                {
                    returnURL = HttpUtility.UrlDecode(returnURL);
                    if (!Url.IsLocalUrl(returnURL) || returnURL.Length <= 1 || !returnURL.StartsWith("/") || returnURL.StartsWith("//") || returnURL.StartsWith("/\\") || returnURL.StartsWith("/account/login", StringComparison.OrdinalIgnoreCase))
                    {
                        returnURL = "/";
                    }

                    return Redirect(returnURL);
                }
            }

            Flash(FlashType.Error, "Unable to login. The Guest user account has been disabled.");
            return View("login", model);
        }

        /// <summary>
        /// Plain status pages listed in _anonymousActions; each renders the view of the same name
        /// with no model.
        /// </summary>
        [HttpGet]
        public ActionResult LdapAccountDisabled(string id)
        {
            return View();
        }

        [HttpGet]
        public ActionResult UnauthorisedLDAPAccess()
        {
            return View();
        }

        [HttpGet]
        public ActionResult LDAPNotConfigured()
        {
            return View();
        }

        /// <summary>
        /// First-visit registration page for the directory account whose SID arrives as id. It is
        /// passed to GetLdapUser and kept as WelcomeModel.LdapSid for the POST. A missing id, or a
        /// user who is already authenticated, goes home.
        /// </summary>
        [HttpGet]
        public ActionResult Welcome(string id)
        {
            var user = new UserDTO();

            if (string.IsNullOrWhiteSpace(id))
            {
                return Redirect("~/");
            }

            // skip user registration if the user is already logged in
            if (User != null && User.Identity != null && User.Identity.IsAuthenticated)
            {
                return Redirect("~/");
            }

            bool hasAdminUsers = false;

            try
            {
                With<IMembershipService>(x =>
                {
                    // Both lookups share one service callback, so an exception in either skips the
                    // membership check below and lands in the catch.
                    hasAdminUsers = x.HasAdminUsers();

                    user = x.GetLdapUser(id, true);
                });

                if (user == null || !user.IsMemberOfLinkedGroup)
                {
                    // from=welcome selects the registration wording in Unauthorised.
                    return new RedirectToRouteResult(new RouteValueDictionary { { "action", "unauthorised" }, { "controller", "account" }, { "from", "welcome" }, { "id", id } });
                }
            }

            catch (Exception e)
            {
                // We don't care about the exception in this case as we will use the generic error message.
                HandleException(e);
            }

            // If the lookup threw before returning, user is still the empty UserDTO created above,
            // and the form renders with blank fields.
            var model = new WelcomeModel
            {
                FirstName = user.FirstName,
                LastName = user.LastName,
                UserName = user.UserName,
                HtmlEmail = user.HtmlEmail,
                LdapSid = id,
                Email = user.Email,
                IsMemberOfLdapAdministatorsGroup = user.IsMemberOfLdapAdministatorsGroup,
                HasAdminUsers = hasAdminUsers
            };

            return View(model);
        }

        /// <summary>
        /// Builds the explanation shown on the login view. baseResultMsg takes the user name as {0}
        /// and an optional linked-group sentence as {1}. Example: from="welcome", userName "user1",
        /// groups "Devs" gives "Unable to register the current Windows account 'user1' ... groups.
        /// The following LDAP groups are registered: Devs".
        /// </summary>
        [HttpGet]
        public ActionResult Unauthorised(string from, string userName)
        {
            var baseResultMsg = (from == "welcome")
                ? "Unable to register the current Windows account '{0}' as it is not a member of any registered LDAP groups.{1}"
                : "The current Windows account '{0}' is not registered with Continua and is not a member of any registered LDAP groups.{1}";

            string ldapLinkedGroups = string.Empty;

            try
            {
                With<IMembershipService>(x =>
                {
                    ldapLinkedGroups = x.GetListOfLinkedLdapGroups();
                });
            }
            catch (Exception ex)
            {
                // A failure to list the groups becomes part of the message instead of an error
                // page.
                ldapLinkedGroups = $"Unable to retrieve ldap linked group. Error: {ex.Message}";
            }

            // ensure that the LDAP cache is refreshed
            try
            {
                // The refresh is best-effort, and its failure is swallowed by the empty catch
                // below.
                With<IMembershipService>(x =>
                {
                    x.RefreshLdap();
                });
            }
            catch
            {
                // we dont want to produce an error on this page if this fails..
            }

            // An empty group list produces no second sentence, so {1} formats as nothing.
            var linkedGroups = string.IsNullOrEmpty(ldapLinkedGroups) ? string.Empty : $" The following LDAP groups are registered: {ldapLinkedGroups}";
            var resultMsg = string.Format(baseResultMsg, userName, linkedGroups);

            var enableRememberMe = GetEnableRememberMeProperty();

            var model = new LogInModel
            {
                Unauthorised = true,
                CurrentAuthenticationMode = CurrentAuthenticationMode,
                UnauthorisedReason = resultMsg,
                EnableRememberMe = enableRememberMe
            };

            return View("LogIn", model);
        }

        /// <summary>
        /// Registers the account named by model.LdapSid with the submitted profile, then signs it
        /// in. If no projects exist yet and the new principal is an admin or holds Projects.Create,
        /// it opens the first-install project wizard; otherwise it goes home. Any exception
        /// redisplays the form.
        /// </summary>
        [HttpPost]
        public ActionResult Welcome(WelcomeModel model)
        {
            try
            { 
                // skip user registration if the user is already logged in
                if (User != null && User.Identity != null && User.Identity.IsAuthenticated)
                {
                    return Redirect("~/");
                }

                // A post without a SID has nothing to register, so the form is shown again
                // unchanged.
                if (model == null || string.IsNullOrEmpty(model.LdapSid))
                {
                    return View(model);
                }

                // As on the welcome page, only an account of a linked LDAP group is registered.
                UserDTO ldapUser = null;
                With<IMembershipService>(x => ldapUser = x.GetLdapUser(model.LdapSid, true));
                if (ldapUser == null || !ldapUser.IsMemberOfLinkedGroup)
                {
                    return new RedirectToRouteResult(new RouteValueDictionary { { "action", "unauthorised" }, { "controller", "account" }, { "from", "welcome" }, { "id", model.LdapSid } });
                }

                UserDTO user = new UserDTO();

                user.FirstName = model.FirstName;
                // LastName is optional; null is stored as an empty string, the same as in the
                // Preferences update.
                user.LastName = model.LastName ?? string.Empty;
                user.UserName = model.UserName;
                user.HtmlEmail = model.HtmlEmail;
                user.Email = model.Email;
                user.SyncEmailWithLdap = true;
                user.SyncNameWithLdap = true;
                UserPrincipalDTO principal = null;
                With<IMembershipService>(x =>
                {
                    // RegisterLdapUser's return value replaces the local DTO. The principal is
                    // read by SID in the same callback for the permission check below.
                    user = x.RegisterLdapUser(model.LdapSid, user, true);
                    principal = x.GetUserPrincipalBySid(model.LdapSid);
                });

                if (user != null)
                {
                    // The cookie is set only when registration returned a user; a null result
                    // still continues to the redirect logic.
                    SetAuthCookie(user.UserName, true);
                }
                var existingProjectCount = 0;
                With<IProjectService>(x => existingProjectCount = x.GetProjectCount());

                // Example: a fresh install with 0 projects and an admin registering goes to the
                // wizard. With 1 or more projects, or without admin or Projects.Create permission,
                // the user goes home.
                if (principal != null && existingProjectCount == 0)
                    if (principal.Permissions.Any(p => p.IsAdmin || p.Matches("Projects.Create")))
                        return RedirectToRoute("ProjectWizard_Default", new { controller = "projectwizard", action = "firstinstall" });

                return Redirect("~/");


            }
            catch (Exception e)
            {
                // Log the exception...
                HandleException(e);
                return View(model);
            }
        }

        [HttpGet]
        public ActionResult LogOff()
        {
            // In Mixed mode Windows authentication is switched off first, then the forms ticket is
            // removed and the principal cache is cleared before returning to Login.
            if (CurrentAuthenticationMode == AuthenticationMode.Mixed)
            {
                ToggleWindowsAuthentication(HttpContext, false);
            }

            FormsAuthentication.SignOut();
            PrincipleCache.Default.Clear();

            return RedirectToAction("Login");
        }

        /// <summary>
        /// Fills UserPreferencesModel from the user looked up by the identity name. On any failure
        /// HandleException runs and the empty model is rendered.
        /// </summary>
        [HttpGet, Authorize, Breadcrumb("Preferences")]
        public ActionResult Preferences()
        {
            var model = new UserPreferencesModel();

            try
            {
                With<IMembershipService>(x =>
                {
                    var user = x.GetUserByUserName(User.Identity.Name);
                    model.Email = user.Email;
                    model.FirstName = user.FirstName;
                    model.LastName = user.LastName;
                    model.Password = user.Password;
                    model.UserName = user.UserName;
                });


            }
            catch (Exception e)
            {
                HandleException(e);
            }

            return View(model);
        }

        /// <summary>
        /// Builds one renderer per editable notification plug-in. Each description is paired with
        /// the user's saved settings of the same Name, or with null when none are saved. The
        /// renderers are laid out as Div blocks with category properties wrapped.
        /// </summary>
        [HttpPost]
        public ActionResult GetUserPreferencePlugIns()
        {
            var renderers = new PlugInPropertyRendererList();
            List<PlugInDTO> plugInDtos = null;

            try
            {
                var plugInDescriptions = GetUserPreferencePlugInDescriptions().ToList();
                With<IMembershipService>(x => { plugInDtos = x.GetUserNotificationPreferences(User.Identity.Name); });

                if (plugInDescriptions != null)
                {
                    var permissions = GetPermissions();
                    foreach (var plugInDescription in plugInDescriptions)
                    {
                        if (!plugInDescription.NonEditable)
                        {
                            PlugInDTO plugInDto = null;
                            if (plugInDtos != null)
                            {
                                plugInDto = plugInDtos.FirstOrDefault(x => x.Name == plugInDescription.Name);
                            }

                            var renderer = new PlugInPropertyRenderer(TimeZoneOffsetInfo, plugInDescription, plugInDto, permissions, true)
                            {
                                Style = RenderStyle.Div,
                                WrapCategoryProperties = true
                            };
                            renderers.Renderers.Add(renderer);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                HandleException(e);
            }

            return View(renderers);
        }

        /// <summary>
        /// Returns the service's list as it comes back, or null if the callback never assigns it.
        /// </summary>
        private IList<PlugInDescription> GetUserPreferencePlugInDescriptions()
        {
            IList<PlugInDescription> plugInDescriptions = null;

            With<INotificationService>(
                x =>
                {
                    plugInDescriptions = x.GetNotificationPreferencePlugIns();
                });

            return plugInDescriptions;
        }

        /// <summary>
        /// AJAX save for the preferences form. Plug-in settings arrive as form fields prefixed
        /// plugIn_ and are rebuilt into PlugInPropertyDTO lists per editable plug-in. Password
        /// fields are then checked as a group, and profile and notification preferences are saved
        /// in one service callback. Validation errors return JSON with isValidationError; other
        /// errors go through HandleAjaxException.
        /// </summary>
        [HttpPost, Authorize]
        public ActionResult Preferences(UserPreferencesModel userPreferences, string passwordConfirm, string currentPassword)
        {
            // The user name comes from the Continua identity, not from the posted model, so the
            // form cannot target another account.
            var userName = Helpers.AsContinuaIdentity(User.Identity).User.UserName;

            try
            {
                // Get all form keys and get the ones that start with plugIn
                var form = Request.Form;
                // A lazy query: it re-scans the form keys each time it is searched below.
                var formKeys = form.Keys.Cast<string>().Where(x => x.StartsWith("plugIn_"));

                // Deserialise the plugIn properties
                var plugInDescriptions = GetUserPreferencePlugInDescriptions();
                var propertyDtoDictionary = new Dictionary<string, List<PlugInPropertyDTO>>();

                // Loop through the plugin descriptions
                foreach (var plugInDescription in plugInDescriptions)
                {
                    if (!plugInDescription.NonEditable)
                    {
                        var propertyDtos = new List<PlugInPropertyDTO>();
                        foreach (var propertyDescription in plugInDescription.Properties)
                        {
                            var plugIn = plugInDescription.Name;
                            var propertyName = propertyDescription.PropertyName;
                            // Example: plug-in Email with property EmailAddress gives keyName
                            // "Email_EmailAddress". That is looked up as form key
                            // plugIn_Email_EmailAddress, or as the shortest key starting with it.
                            var keyName = plugIn + "_" + propertyName;

                            // Get the values from the form by the key name
                            var values = GetNameValuePairValues(form, formKeys, keyName);

                            // If values is null, then we've exhausted attempts to obtain any values for the property; move on to the next property.
                            if (values == null)
                            {
                                var propertyKey = "plugIn_" + keyName;

                                // The shortest matching key wins, so plugIn_X_Name is preferred
                                // over plugIn_X_NameExtra when both are present.
                                var key = formKeys.Where(x => x.StartsWith(propertyKey)).OrderBy(x => x.Length).FirstOrDefault();

                                // A property with no posted field is left out entirely, rather
                                // than sent as an empty value.
                                if (key == null) continue;

                                // The fixed marker value is removed so only real selections
                                // remain. A list posted with nothing but the marker becomes an
                                // empty array and is saved as an empty string.
                                values = form.GetValues(key)
                                    .Where(x => x != "__☼CheckBoxList☺Marker☼__").ToArray();
                            }

                            string val;
                            if (values.Length < 1)
                            {
                                val = string.Empty;
                                propertyDtos.Add(new PlugInPropertyDTO(propertyName, val));
                            }
                            else
                            {
                                // If there is more than one checkbox ticked, then use the seperator; otherwise, join() will just convert
                                // our single bool? into a string representation.
                                val = values.Length > 1 ? string.Join("\n", values) : values[0];
                                propertyDtos.Add(new PlugInPropertyDTO(propertyName, val));
                            }
                        }

                        // Dictionary.Add throws on a repeated plug-in Name, which would end in the
                        // generic error handler.
                        propertyDtoDictionary.Add(plugInDescription.Name, propertyDtos);
                    }
                }

                // Validate the current password etc.
                if (propertyDtoDictionary.ContainsKey("Email"))
                {
                    // When the Email plug-in is editable, its EmailAddress property replaces the
                    // posted Email; if that property is absent, Email becomes null.
                    var properties = propertyDtoDictionary["Email"];
                    userPreferences.Email = properties.FirstOrDefault(x => x.Name == "EmailAddress")?.Value;
                }

                // The password fields are all-or-nothing. Example: a new password and confirmation
                // without the current password returns "All password fields are required."
                if (!string.IsNullOrEmpty(currentPassword) || !string.IsNullOrEmpty(userPreferences.Password) || !string.IsNullOrEmpty(passwordConfirm))
                {
                    if (string.IsNullOrEmpty(currentPassword) || string.IsNullOrEmpty(userPreferences.Password) || string.IsNullOrEmpty(passwordConfirm))
                    {
                        return Json(new { isValidationError = true, message = "All password fields are required." });
                    }
                }

                // This runs after the completeness check, so when a change is requested both
                // values here are non-empty.
                if (!string.IsNullOrEmpty(userPreferences.Password) && !userPreferences.Password.Equals(passwordConfirm))
                {
                    return Json(new { isValidationError = true, message = "Passwords do not match." });
                }

                With<IMembershipService>(x =>
                {
                    var user = x.GetUserByUserName(userName);
                    // The current password is checked only when supplied; the group rule above
                    // ensures it is supplied whenever a new password is.
                    if (!string.IsNullOrEmpty(currentPassword))
                    {
                        x.ValidateCurrentPassword(user, currentPassword);
                    }

                    // Each field is compared before assignment, so UpdateUser and the cache reset
                    // run only when something changed. Notification preferences are saved in
                    // either case.
                    var modified = false;

                    if (user.FirstName != userPreferences.FirstName)
                    {
                        user.FirstName = userPreferences.FirstName;
                        modified = true;
                    }

                    var lastName = userPreferences.LastName ?? string.Empty;
                    if (user.LastName != lastName)
                    {
                        user.LastName = lastName;
                        modified = true;
                    }

                    if (user.Email != userPreferences.Email)
                    {
                        user.Email = userPreferences.Email;
                        modified = true;
                    }

                    // Any non-null Password counts as a change and is copied onto the user.
                    if (userPreferences.Password != null)
                    {
                        user.Password = userPreferences.Password;
                        modified = true;
                    }

                    if (modified)
                    {
                        x.UpdateUser(user);
                        PrincipleCache.Default.Clear();
                    }

                    x.UpdateUserNotificationPreferences(user.Id, propertyDtoDictionary);
                });

                Flash(FlashType.Information, "Your preferences have been saved.");
            }
            catch (Exception ex) when (ex is Exceptions.ValidationException || ex is FaultException<FaultExceptions.ValidationFault>)
            {
                var message = ex.Message;
                message += "\nYour preferences have not been saved!";
                Flash(FlashType.Warning, message, false);
                return Json(new { isValidationError = true, message });
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e, false, true, true));
            }

            return Json(new { success = true });
        }

        /// <summary>
        /// Handles properties edited as name/value pairs. The ...Key field lists the names, and
        /// each ...Value&lt;name&gt; field holds the values for one name. Every value becomes a
        /// KeyValuePair, and the whole list is serialised to JSON as a one-element array. Returns
        /// null when either kind of field is missing, so the caller falls back to the plain layout.
        /// </summary>
        private static string[] GetNameValuePairValues(NameValueCollection form, IEnumerable<string> plugInKeys, string keyName)
        {
            // We are looking for values that have the suffix *Key and *Value
            var nameValuePairPropertyNameKey = "plugIn_" + keyName + "Key";
            var nameValuePairPropertyValueKey = "plugIn_" + keyName + "Value";
            string[] values = null;

            // As in the caller, the shortest key with the prefix is taken as the names field.
            var key = plugInKeys.Where(x => x.StartsWith(nameValuePairPropertyNameKey)).OrderBy(x => x.Length).FirstOrDefault();

            if (key != null)
            {
                var keys = plugInKeys.Where(x => x.StartsWith(nameValuePairPropertyValueKey));
                if (keys.Any())
                {
                    var nameValuePairs = new List<KeyValuePair<string, string>>();
                    var formKeyNames = form.GetValues(key);
                    foreach (var nameValuePairValuesKey in keys)
                    {
                        var nameValuePairValues = form.GetValues(nameValuePairValuesKey);

                        // Get the value from the matching name.
                        var name = formKeyNames.FirstOrDefault(x => nameValuePairValuesKey.EndsWith(x));

                        // Ignore if we didn't find the name for the value; otherwise, add each value to the collection as a KVP
                        if (!string.IsNullOrEmpty(name))
                        {
                            foreach (var nameValuePairValue in nameValuePairValues)
                            {
                                var keyValuePair = new KeyValuePair<string, string>(name, nameValuePairValue);
                                nameValuePairs.Add(keyValuePair);
                            }
                        }
                    }

                    // We need to serialise our key value pairs for the plugin
                    var jsonKeyValuePairs = nameValuePairs.ToJson().ToString();
                    values = new[] { jsonKeyValuePairs };
                }
            }
            return values;
        }

        /// <summary>
        /// Loads personal and group subscriptions, the first default page of each, together with
        /// the lookup lists, all in one service callback. Source names are filled in and the
        /// lookups are handed to the view through ViewBag. After a failure the empty defaults set
        /// above are rendered, so the page still opens.
        /// </summary>
        [Authorize, Breadcrumb("Subscriptions")]
        public ActionResult Notifications()
        {
            List<NotificationSourceDTO> sources = new List<NotificationSourceDTO>();
            List<NotificationTypeDTO> notifTypes = new List<NotificationTypeDTO>();
            List<PublisherLiteDTO> publishers = new List<PublisherLiteDTO>();
            IPageableEnumeration<SubscriptionDTO> subscriptions = PageableEnumeration<SubscriptionDTO>.Empty;
            IPageableEnumeration<SubscriptionDTO> groupNotifications = PageableEnumeration<SubscriptionDTO>.Empty;

            string userName = User.Identity.Name;

            try
            {
                With<INotificationService>(x =>
                {
                    subscriptions = x.GetSubscriptionsForUser(userName, Paging.Default);
                    groupNotifications = x.GetGroupSubscriptionsForUser(userName, Paging.Default);
                    notifTypes = x.GetCategorisedNotificationTypes().ToList();
                    publishers = x.GetLitePublishers(true).ToList();
                    sources = x.GetSources().ToList();
                });

                ApplySourceNamesToSubscriptions(subscriptions, sources);
                ApplySourceNamesToSubscriptions(groupNotifications, sources);
            }
            catch (Exception e)
            {
                // Log the exception...
                HandleException(e);
            }

            ViewBag.sources = sources;
            ViewBag.notifTypes = notifTypes;
            ViewBag.publishers = publishers;

            // Both DTO pages are wrapped as SubscriptionModel pages, keeping total count, page
            // size and page number.
            var groupSubModels = new PageableEnumeration<Areas.Administration.Models.SubscriptionModel>(
                groupNotifications.Items.Select(s => new Areas.Administration.Models.SubscriptionModel(s)),
                groupNotifications.TotalCount,
                groupNotifications.PageSize,
                groupNotifications.PageNo);

            ViewBag.GroupNotifications = groupSubModels;

            var subModels = new PageableEnumeration<Areas.Administration.Models.SubscriptionModel>(
                subscriptions.Items.Select(s => new Areas.Administration.Models.SubscriptionModel(s)),
                subscriptions.TotalCount,
                subscriptions.PageSize,
                subscriptions.PageNo);

            return View(subModels);
        }

        /// <summary>
        /// Flattens every source's SourceTypes and copies onto each subscription the Name of the
        /// type whose Id equals its Source.Id. Subscriptions with no match keep their current name.
        /// The DTOs are changed in place, and the flattened sequence is lazy, so it is re-scanned
        /// for each subscription.
        /// </summary>
        private static void ApplySourceNamesToSubscriptions(IEnumerable<SubscriptionDTO> subscriptions, IList<NotificationSourceDTO> sources)
        {
            var sourceTypes = sources.SelectMany(x => x.SourceTypes);

            foreach (var sub in subscriptions)
            {
                var sourceType = sourceTypes.FirstOrDefault(x => x.Id == sub.Source.Id);
                if (sourceType != null)
                {
                    sub.Source.Name = sourceType.Name;
                }
            }
        }

        /// <summary>
        /// Returns one subscription by id as a SubscriptionModel for an edit dialog; failures come
        /// back through HandleAjaxException.
        /// </summary>
        [HttpPost]
        public ActionResult EditNotification(Guid id)
        {
            var subscription = new SubscriptionDTO();
            try
            {
                With<INotificationService>(x => subscription = x.GetSubscriptionById(id));
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e, false, true, true));
            }

            return Json(new Areas.Administration.Models.SubscriptionModel(subscription));
        }

        /// <summary>
        /// The owner is always set from the signed-in user's name, overriding whatever the client
        /// posted. An empty Id creates a new subscription and any other Id updates an existing one.
        /// Sources are read afterwards only to name the returned subscription.
        /// </summary>
        [HttpPost, Authorize]
        public ActionResult UpdateNotification(SubscriptionDTO subscription)
        {
            subscription.User = new EntityDTO { Name = User.Identity.Name };
            try
            {
                IList<NotificationSourceDTO> sources = null;

                With<INotificationService>(x =>
                {
                    if (subscription.Id == Guid.Empty)
                    {
                        subscription = x.CreateSubscription(subscription);
                    }
                    else
                    {
                        subscription = x.UpdateSubscription(subscription);
                    }

                    sources = x.GetSources();
                });

                ApplySourceNamesToSubscriptions(new List<SubscriptionDTO> { subscription }, sources);
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e, false, true, true));
            }

            return Json(new Areas.Administration.Models.SubscriptionModel(subscription));

        }

        [HttpPost, Authorize]
        public ActionResult DisableSubscription(Guid id, bool disabled)
        {
            // The service's bool is returned as the JSON body; it stays false if the callback
            // never assigns it.
            bool result = false;

            try
            {
                With<INotificationService>(x => result = x.DisableSubscription(id, disabled));
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e, false, true, true));
            }
            return Json(result);
        }

        [HttpPost, Authorize]
        public ActionResult DeleteSubscription(Guid id)
        {
            try
            {
                // The JSON true below is sent only when the delete call completes without
                // throwing.
                With<INotificationService>(x => x.DeleteSubscription(id));

            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e, false, true, true));
            }

            return Json(true, JsonRequestBehavior.AllowGet);
        }

        [HttpPost, Authorize]
        public ActionResult PagedGroupSubscriptions(int page, int pageSize, string sort, string filter)
        {
            // Paging is built from the page, pageSize, sort and filter arguments. The {data,
            // recordsFiltered} response shape is shared with the user-subscription and
            // private-message endpoints.
            var paging = new Paging(page, pageSize, sort, filter);

            IPageableEnumeration<SubscriptionDTO> subscriptions = PageableEnumeration<SubscriptionDTO>.Empty;

            var sources = new List<NotificationSourceDTO>();

            With<INotificationService>(x =>
            {
                subscriptions = x.GetGroupSubscriptionsForUser(User.Identity.Name, paging);
                sources = x.GetSources().ToList();
            });

            ApplySourceNamesToSubscriptions(subscriptions, sources);

            return Json(new { data = subscriptions, recordsFiltered = subscriptions.TotalCount });
        }

        [HttpPost, Authorize]
        public ActionResult PagedUserSubscriptions(int page, int pageSize, string sort, string filter)
        {
            // Same as the group version, but lists the user's own subscriptions. Neither endpoint
            // catches exceptions, so service errors leave the action unhandled here.
            var paging = new Paging(page, pageSize, sort, filter);

            IPageableEnumeration<SubscriptionDTO> subscriptions = PageableEnumeration<SubscriptionDTO>.Empty;

            var sources = new List<NotificationSourceDTO>();

            With<INotificationService>(x =>
            {
                subscriptions = x.GetSubscriptionsForUser(User.Identity.Name, paging);
                sources = x.GetSources().ToList();
            });

            ApplySourceNamesToSubscriptions(subscriptions, sources);

            return Json(new { data = subscriptions, recordsFiltered = subscriptions.TotalCount });
        }

        [HttpPost, Authorize]
        public ActionResult SystemMessagesLatest()
        {
            // Returns unread private messages, requested with Filter "unread" and the remaining
            // paging values at the Paging object's defaults.
            IPageableEnumeration<PrivateMessageDTO> pms = PageableEnumeration<PrivateMessageDTO>.Empty;
            try
            {
                var userId = Helpers.GetUserId(User.Identity);
                var paging = new Paging
                {
                    Filter = "unread"
                };
                With<IPrivateMessageService>(x => pms = x.GetUnreadPrivateMessagesForUser(userId, paging));
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e, false, true, true));
            }

            var messages = new List<object>();
            foreach (var pm in pms)
            {
                // Only id, subject and type go into the payload.
                messages.Add(new { id = pm.Id, subject = pm.Subject, type = pm.Type });
            }

            var result = Json(new { data = messages, recordsFiltered = pms.TotalCount });
            var hash = result.ToString().GetHashCode();
            // The response is marked private and given a quoted ETag built from the hash of
            // result.ToString().
            Response.Cache.SetCacheability(HttpCacheability.Private);
            Response.Cache.SetETag(string.Format("\"{0}\"", hash));
            return result;
        }

        [HttpGet]
        public ActionResult PasswordResetRequest()
        {
            try
            {
                bool isEmailConfigured = false;
                With<IMembershipService>(x => isEmailConfigured = x.IsEmailConfigured());

                // Without email settings the user returns to the login page with a warning instead
                // of seeing the request form.
                if (!isEmailConfigured)
                {
                    Flash(FlashType.Warning, "Unable to send a password reset request email as Continua's email settings have not been configured. See your administrator to reset your password.");
                    return RedirectToAction("login", "account", new { id = string.Empty });
                }
            }
            catch (Exception e)
            {
                // Log the exception...
                HandleException(e);
            }
            return View(new PasswordResetRequestModel());
        }

        [HttpPost]
        public ActionResult PasswordResetRequestConfirmation(PasswordResetRequestModel model)
        {
            var userName = model.UserName;
            // A blank user name redisplays the request form without any service call.
            if (string.IsNullOrWhiteSpace(userName))
            {
                return View("passwordresetrequest", model);
            }

            try
            {
                // we need to get the server property Server.HostUrl to send to the email sender
                var hostUrl = string.Empty;
                PropertyDTO serverProperty = null;
                With<ICoreService>(x => serverProperty = x.GetServerPropertyByName("Server", "HostUrl"));

                // where the property exists and has been populated... (not for things like localhost)
                hostUrl = serverProperty != null && !string.IsNullOrWhiteSpace(serverProperty.Value) && (serverProperty.IsUserCreated || !serverProperty.Value.Contains("//localhost"))
                    ? serverProperty.Value
                    : Urls.GetSiteRoot();

                With<IMembershipService>(x => x.SendTemporaryPassword(userName, hostUrl));
            }
            catch (FaultException<FaultExceptions.ValidationFault>)
            {
                // A validation fault from the service redisplays the request form with no extra
                // message.
                return View("passwordresetrequest", model);
            }
            catch (Exception e)
            {
                HandleException(e);
                return View("passwordresetrequest", model);
            }
            return View();
        }

        [HttpGet]
        public ActionResult ResetPassword(string id)
        {
            // ValidToken starts false and becomes true only for a parseable, non-empty Guid that
            // the service accepts. Authorised stays null to mark that no reset has been attempted
            // yet.
            Guid token;
            var model = new PasswordResetModel { ValidToken = false, Authorised = null };
            if (!string.IsNullOrWhiteSpace(id) && Guid.TryParse(id, out token) && token != Guid.Empty)
            {
                model.Token = token;
                try
                {
                    With<IMembershipService>(x => model.ValidToken = x.CheckPasswordResetLinkToken(token));
                }
                catch (Exception e)
                {
                    HandleException(e);
                }
            }
            return View(model);
        }

        [HttpPost]
        public ActionResult ResetPassword(PasswordResetModel passwordResetModel)
        {
            var userName = passwordResetModel.UserName;
            var token = passwordResetModel.Token;
            var temporaryPassword = passwordResetModel.TemporaryPassword;
            var newPassword = passwordResetModel.NewPassword;

            // Set to false first, so a skipped or failed attempt shows the form in its failed
            // state.
            passwordResetModel.Authorised = false;
            // The service is called only when user name, temporary password and new password are
            // all non-blank and the token is not Guid.Empty.
            if (!string.IsNullOrWhiteSpace(userName) && !string.IsNullOrWhiteSpace(temporaryPassword) && !string.IsNullOrWhiteSpace(newPassword) && token != Guid.Empty)
            {
                try
                {
                    With<IMembershipService>(x => passwordResetModel.Authorised = x.ResetPassword(userName, temporaryPassword, newPassword, token));
                }
                catch (FaultException<FaultExceptions.ValidationFault> ex)
                {
                    // The fault message is shown on the redisplayed form.
                    passwordResetModel.ValidationMessage = ex.Message;
                }
                catch (Exception e)
                {
                    HandleException(e);
                }
            }

            // Success renders the login view directly, with JustReset set, rather than
            // redirecting.
            if (passwordResetModel.Authorised == true)
            {
                var enableRememberMe = GetEnableRememberMeProperty();

                var model = new LogInModel
                {
                    CurrentAuthenticationMode = CurrentAuthenticationMode,
                    GuestEnabled = IsGuestEnabled(),
                    EnableRememberMe = enableRememberMe,
                    JustReset = true
                };

                // user is now reset, so we allow them to go to the login page normally.
                return View("login", model);
            }

            return View(passwordResetModel);
        }

        [Authorize, Breadcrumb("Private Messages")]
        public ActionResult PrivateMessages()
        {
            // Loads the first default page of messages and the user's "Private Message"
            // notification plug-in settings. One Stopwatch, restarted between the two calls, times
            // each one, and both times go into a single debug log entry.
            var pms = new PageableEnumeration<PrivateMessageDTO>();
            PlugInDTO plugInDto = null;
            try
            {
                var stopWatch = Stopwatch.StartNew();
                string logOutput = string.Empty;
                var userId = Helpers.GetUserId(User.Identity);
                With<IPrivateMessageService>(x => pms = x.GetPrivateMessagesForUser(userId, Paging.Default));
                logOutput += string.Format("Time taken to get list of user's private messages from service is {0}ms", stopWatch.ElapsedMilliseconds);
                stopWatch.Restart();
                With<IMembershipService>(x =>
                {
                    plugInDto = x.GetUserNotificationPlugInPreferences(userId, "Private Message");
                });
                Log.Debug(
                    logOutput +
                    string.Format("\nTime taken to user's notification plugin preferences from service is {0}ms",
                        stopWatch.ElapsedMilliseconds));
            }
            catch (Exception e)
            {
                HandleException(e);
            }

            var models = new List<Models.PrivateMessageModel>();

            foreach (var pm in pms.Items)
            {
                models.Add(new Models.PrivateMessageModel
                {
                    Id = pm.Id,
                    Message = pm.Message,
                    Sender = pm.Sender != null ? $"{pm.Sender.FullName} ({pm.Sender.UserName})" : "System",
                    SentClientTime = Helpers.ToClientTime(pm.Sent, TimeZoneOffsetInfo).ToString(),
                    SentSummary = Helpers.ToHumanizedSummary(pm.Sent, TimeZoneOffsetInfo, true),
                    Subject = pm.Subject,
                    Type = pm.Type,
                    Viewed = pm.Viewed
                });
            }

            // plugInDto?.Properties passes null when the preferences could not be loaded.
            var model = new Models.PrivateMessagesModel(new PageableEnumeration<Models.PrivateMessageModel>(models, pms.TotalCount, Paging.Default), plugInDto?.Properties);
            return View(model);
        }

        [HttpPost, Authorize]
        public ActionResult PagedPrivateMessages(int page, int pageSize, string sort, string filter)
        {
            try
            {
                var paging = new Paging(page, pageSize, sort, filter);
                ViewBag.Paging = paging;

                IPageableEnumeration<PrivateMessageDTO> messages = PageableEnumeration<PrivateMessageDTO>.Empty;

                var userId = Helpers.GetUserId(User.Identity);

                With<IPrivateMessageService>(x => messages = x.GetPrivateMessagesForUser(userId, paging));

                var msgs = new List<object>();
                foreach (var pm in messages)
                {
                    // Messages without a Sender show "System"; unread ones get the pmUnread CSS
                    // class for styling.
                    var sender = pm.Sender == null ? "System" : pm.Sender.FullName + " (" + pm.Sender.UserName + ")";
                    var classForViewed = pm.Viewed ? string.Empty : "pmUnread";
                    string summaryMessage;
                    if (pm.Message == null)
                    {
                        summaryMessage = string.Empty;
                    }
                    else
                    {
                        // Newlines are turned into <br /> before RemoveHtmlXss runs, then the
                        // result is cut down with TruncateSkippingHtml using a limit of 500.
                        summaryMessage = pm.Message.Replace("\n", "<br />");
                        summaryMessage = summaryMessage.RemoveHtmlXss(null);
                        summaryMessage = summaryMessage.TruncateSkippingHtml(500);
                    }

                    // The view link carries page, pageSize, sort and filter, so the message page
                    // knows which list page it came from.
                    var row = new
                    {
                        id = pm.Id,
                        sentDate = Helpers.ToClientTime(pm.Sent, TimeZoneOffsetInfo).ToString(),
                        sentSummary = Helpers.ToHumanizedSummary(pm.Sent, TimeZoneOffsetInfo, true),
                        subject = pm.Subject,
                        sender,
                        classForViewed,
                        message = summaryMessage,
                        type = pm.Type.ToString(),
                        view = Url.Action("viewprivatemessage", new { id = pm.Id, page, pageSize, sort, filter }),
                        delete = Url.Action("deleteprivatemessage", new { id = pm.Id })
                    };
                    msgs.Add(row);
                }


                return Json(new { data = msgs, recordsFiltered = messages.TotalCount });
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e, false, true, true));
            }
        }

        [Authorize, Breadcrumb("View", "PrivateMessages")]
        public ActionResult ViewPrivateMessage(Guid id, int page = 1, string sort = null, string filter = null)
        {
            var pm = new PrivateMessageDTO();
            try
            {
                // The paging values are placed in ViewBag for the view. A failed lookup redirects
                // back to the message list.
                var paging = Paging.Default;
                paging.Page = page;
                paging.Sort = sort;
                paging.Filter = filter;
                ViewBag.Paging = paging;

                With<IPrivateMessageService>(x => pm = x.GetPrivateMessageById(id));

            }
            catch (Exception e)
            {
                HandleException(e);
                return RedirectToAction("PrivateMessages");
            }

            return View(pm);
        }

        [HttpPost, Authorize]
        public ActionResult MarkPrivateMessageAsRead(Guid id)
        {
            try
            {
                var userId = Helpers.GetUserId(User.Identity);
                // Wraps the single id in a list so it can reuse the bulk mark-as-read service
                // call.
                var ids = new List<Guid> { id };
                With<IPrivateMessageService>(x => x.MarkPrivateMessagesAsRead(userId, ids));

            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e, false, true, true));
            }

            return Json(true);
        }

        [HttpPost, Authorize]
        public ActionResult MarkPrivateMessagesAsRead(Guid[] ids)
        {
            try
            {
                var userId = Helpers.GetUserId(User.Identity);
                // The id array is passed through as posted, together with the current user's id.
                With<IPrivateMessageService>(x => x.MarkPrivateMessagesAsRead(userId, ids));

            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e, false, true, true));
            }

            return Json(true);
        }

        [HttpPost, Authorize]
        public ActionResult DeleteMessages(Guid[] ids)
        {
            try
            {
                var userId = Helpers.GetUserId(User.Identity);
                // Deletes the posted ids for the current user and returns JSON true when the call
                // does not throw.
                With<IPrivateMessageService>(x => x.DeletePrivateMessages(userId, ids));
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e, false, true, true));
            }

            return Json(true);
        }


        [HttpPost, Authorize]
        public ActionResult DeletePrivateMessage(Guid id)
        {
            try
            {
                // Single-id form of DeleteMessages, using the same service call.
                var ids = new List<Guid> { id };
                var userId = Helpers.GetUserId(User.Identity);
                With<IPrivateMessageService>(x => x.DeletePrivateMessages(userId, ids));
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e, false, true, true));
            }

            return Json(true);
        }

        [HttpGet, Authorize]
        public ActionResult DeleteMessage(Guid id, int page = 1, string sort = null, string filter = null)
        {
            var pms = new PageableEnumeration<PrivateMessageDTO>();
            try
            {
                var paging = Paging.Default;
                paging.Page = page;
                paging.Sort = sort;
                paging.Filter = filter;
                ViewBag.Paging = paging;

                var userId = Helpers.GetUserId(User.Identity);
                var ids = new List<Guid> { id };
                // The delete and the page reload share one callback. The action always ends with a
                // redirect to PrivateMessages, even after HandleException has dealt with a
                // failure.
                With<IPrivateMessageService>(x =>
                {
                    x.DeletePrivateMessages(userId, ids);
                    pms = x.GetPrivateMessagesForUser(userId, paging);
                });
            }
            catch (Exception e)
            {
                HandleException(e);
            }
            return RedirectToAction("PrivateMessages");
        }

        [HttpPost, Authorize]
        public ActionResult SavePrivateMessagePreferences(int expiryCount, MessageExpiryUnitType expiryType, int maximumCount)
        {
            try
            {
                var result = false;
                var userId = Helpers.GetUserId(User.Identity);
                // The expiry count, unit and maximum count are passed through unchanged, and the
                // service's bool becomes the JSON body.
                With<IPrivateMessageService>(x =>
                    result = x.SavePrivateMessagePreferencesForUser(userId, expiryCount, expiryType, maximumCount));

                return Json(result);
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e, false, true, true));
            }
        }

        [HttpPost, Authorize]
        public ActionResult ResetPrivateMessagePreferences()
        {
            try
            {
                var result = false;
                var userId = Helpers.GetUserId(User.Identity);
                // Returns the service's bool as JSON, or an AJAX error payload if the call throws.
                With<IPrivateMessageService>(x => result = x.ResetPrivateMessagePreferencesForUser(userId));

                return Json(result);
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e, false, true, true));
            }
        }

        [HttpPost, Authorize]
        public ActionResult UserAndGroupNames(string current)
        {
            IEnumerable<UserDTO> users = new UserDTO[0];
            IEnumerable<GroupDTO> groups = new GroupDTO[0];

            // Asks for page 1 with size 20, filtered by the typed text; blank input skips the
            // service and returns an empty list.
            var paging = new Paging(1, 20, string.Empty, current);
            try
            {
                if (!string.IsNullOrWhiteSpace(current))
                {
                    With<IMembershipService>(x =>
                    {
                        // The same Paging object serves both calls, so Sort is reassigned in
                        // between: users sort by FirstName, groups by Name.
                        paging.Sort = "FirstName";
                        users = x.GetUsersPaged(paging);
                        paging.Sort = "Name";
                        groups = x.GetGroupsPaged(paging);
                    });
                }
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e, false, true, true));
            }

            var options = new List<object>();
            foreach (var user in users)
            {
                // User options show "Full Name (username)" and submit the user name; group options
                // show and submit the group name.
                var text = user.FullName + " (" + user.UserName + ")";
                var userRow = new
                {
                    Description = "Users",
                    Values = new
                    {
                        Text = text,
                        Value = user.UserName
                    }
                };
                options.Add(userRow);
            }

            foreach (var group in groups)
            {
                var groupRow = new
                {
                    Description = "Groups",
                    Values = new
                    {
                        Text = group.Name,
                        Value = group.Name
                    }
                };
                options.Add(groupRow);
            }
            return Json(options);
        }

        [Authorize, HttpGet]
        public ActionResult NoOp()
        {
            // Returns an empty body; because of [Authorize], the request succeeds only when
            // authorization passes.
            return new EmptyResult();
        }
    }
}
