/*
 * Drives the first-run setup flow. Polling actions report server status and startup records as
 * JSON. The GET and POST Index actions show and submit the form that creates the first user and
 * logs that user in, and the other actions render fixed pages. When GetStartupRecords sees an
 * Online server, it asks the membership service for the authentication configuration state,
 * records a matching status, and re-reads the status before replying. Service access goes through
 * With<T>, whose lambdas write captured locals that the action reads afterwards.
 */
using System.Linq;
using Continua.Common;
using System;
using System.ServiceModel;
using System.Web;
using System.Web.Mvc;
using Continua.Common.Enums;
using Continua.Common.Expressions;
using Continua.Common.Services;
using Continua.Common.Services.Contracts;
using Continua.Common.Services.DataTransferObjects;
using Continua.Common.Services.Faults;
using Continua.Common.Status;
using Continua.Shared;
using Continua.Shared.Exceptions;

namespace Continua.Web.Controllers
{
    public class InstallationController : ContinuaController
    {
        protected override void OnAuthorization(AuthorizationContext filterContext)
        {
            // The name is lowercased before the comparison, so any casing matches; that action
            // skips the base authorization check entirely.
            if (filterContext.ActionDescriptor.ActionName.ToLower() == "getmaintrecords")
            {
                return;
            }

            base.OnAuthorization(filterContext);
        }

        /// <summary>
        /// The body is empty and base.OnActionExecuting is never called, so the base pre-action
        /// work runs for none of this controller's actions.
        /// </summary>
        protected override void OnActionExecuting(ActionExecutingContext filterContext)
        {
        }

        [AcceptVerbs(HttpVerbs.Get)]
        public ActionResult Index()
        {
            // The setup form is only offered while the server reports Online (ConfigurationPending once
            // authorization found no administrator); other states go to the unavailable page.
            if (ContinuaServerStatusDetails.Status != ServerStatus.Online && ContinuaServerStatusDetails.Status != ServerStatus.ConfigurationPending)
            {
                return RedirectToAction("serviceunavailable");
            }

            var user = new UserDTO();
            // ViewBag flags the view reads to render the install variant for the current
            // authentication mode.
            ViewBag.Installing = true;
            ViewBag.AuthenticationMode = CurrentAuthenticationMode;
            return View(user);
        }


        [HttpGet]
        public ActionResult NoLDAPAdministrators()
        {
            return View();
        }

        [AcceptVerbs(HttpVerbs.Post)]
        public JsonResult CheckServiceState()
        {
            // These defaults are what the client receives if the status call throws: success
            // false, status Error and the exception text.
            bool success = false;
            string message = string.Empty;
            var foundStatus = ServerStatus.Error;

            try
            {
                With <IServerStatusService>(x =>
                {
                    foundStatus = x.GetServerStatus();
                    success = true;
                });
            }
            catch (Exception e)
            {
                message = e.Message;
            }

            // The client gets success, the ServerStatus value and the message; message stays empty
            // on success.
            var result = new { success, status = foundStatus, message };

            return Json(result);
        }

        [AcceptVerbs(HttpVerbs.Post)]
        public JsonResult GetStartupRecords()
        {
            // The outer handlers only see what escapes the inner catch, such as failures in the
            // authentication check or record mapping below.
            try
            {
                var success = false;
                var message = string.Empty;
                var statusDTO = new ServerStatusDetailsDTO();


                // A failure inside the service call is caught here, so success stays false and
                // statusDTO remains the freshly constructed DTO.
                With<IServerStatusService>(statusService =>
                {
                    try
                    {
                        statusDTO = statusService.GetServerStatusInfo();
                        success = true;
                    }
                    catch (Exception e)
                    {
                        message = e.Message;
                    }
                });

                // Only an Online server triggers the authentication check, which may record a new
                // status and replace statusDTO.
                if (statusDTO.Status == ServerStatus.Online)
                {
                    statusDTO = CheckAuthenticationStatus(statusDTO);
                }

                // Each record becomes client-local time text, a duration split into whole seconds
                // and the millisecond component, and a message ending in a period. For example,
                // 2.345 s gives seconds 2 and milliseconds 345, "Started  " becomes "Started.",
                // and a blank message becomes empty.
                var timeArray = statusDTO.Records
                            .Select(x => new
                            {
                                                      time = Helpers.ToClientTime(x.StartTime, TimeZoneOffsetInfo).ToLongTimeString(),
                                                      milliseconds = x.Duration.Milliseconds,
                                                      seconds = (int)Math.Floor(x.Duration.TotalSeconds),
                                                      message = string.IsNullOrWhiteSpace(x.Message) ? string.Empty : x.Message.EndsWith(".") ? x.Message : x.Message.TrimEnd() + "."
                                                  }).ToArray();

                var result = new { success, status = statusDTO.Status, records = timeArray, message };
                return Json(result);
            }
            catch (EndpointNotFoundException e)
            {
                // An unreachable endpoint produces a plain failure with status 0 and an empty
                // records array, so the client can still iterate the records.
                var result = new { success = false, status = 0, records = new object[] { }, message = e.Message };
                return Json(result);
            }
            catch (Exception e)
            {
                // Any other exception is converted by HandleAjaxException and serialized as the
                // response.
                var error = HandleAjaxException(e);

                return Json(error);
            }
        }

        /// <summary>
        /// Checks the state of the authentication configuration of the system.  If valid, it continues the startup process,
        /// otherwise it errors out.
        /// </summary>
        private ServerStatusDetailsDTO CheckAuthenticationStatus(ServerStatusDetailsDTO statusDTO)
        {
            AuthConfigurationState configStatus = AuthConfigurationState.Unknown;
            With<IMembershipService>(s =>
            {
                configStatus = s.GetAuthenticationConfigurationState();
            });

            With<IServerStatusService>(statusService =>
            {
                bool status = false;
                // AdministratorsFound records Running, and the no-administrators-in-LDAP state
                // records Error. Unknown records Error only when the server is not already in
                // Error, which avoids repeated error records across polls. Any other state records
                // nothing.
                switch (configStatus)
                {
                    case AuthConfigurationState.AdministratorsFound:
                        statusService.Record(ServerStatus.Running, "Application is now running.");
                        status = true;
                        break;
                    case AuthConfigurationState.NoAdministratorsFoundWhenLIDAP:
                        statusService.Record(ServerStatus.Error, "No administrators found when configured in LDAP mode.");
                        status = true;
                        break;
                    case AuthConfigurationState.Unknown:
                        if (statusService.GetServerStatus() != ServerStatus.Error)
                        {
                            statusService.Record(ServerStatus.Error, "Application is errored.");
                            status = true;
                        }
                        break;
                }

                // The status is re-read only after a record was written, so the returned DTO
                // includes the new status and record; otherwise the caller's DTO is returned
                // unchanged.
                if (status)
                {
                    statusDTO = statusService.GetServerStatusInfo();
                }
            });
            return statusDTO;
        }

        /// <summary>
        /// Posted changes to the user model.
        /// </summary>
        /// <param name="userDTO">Updated model</param>
        /// <param name="submit">Value of submit button</param>
        /// <returns>Redirects user based on setup phase of application on Success, Otherwise displays error to user</returns>
        [AcceptVerbs(HttpVerbs.Post)]
        public ActionResult Index(UserDTO userDTO, string submit, string passwordConfirm)
        {
            // Creating the first administrator is refused unless the server is Online or pending configuration.
            if (ContinuaServerStatusDetails.Status != ServerStatus.Online && ContinuaServerStatusDetails.Status != ServerStatus.ConfigurationPending)
            {
                return RedirectToAction("serviceunavailable");
            }

            // Ensure passwords are equal
            if (userDTO.Password != passwordConfirm)
            {
                // A mismatch is answered with a JSON AjaxError, unlike the view results and
                // redirects on every other path of this action.
                var userError = new AjaxError
                {
                    ErrorMessage = "Passwords did not match"
                };

                return Json(userError);
            }

            try
            {
                With<IMembershipService>(x =>
                {
                    // The first user is always created enabled, so the login that follows can
                    // succeed.
                    userDTO.Enabled = true;
                    x.CreateUser(userDTO);
                    // The credentials just created are authenticated immediately, and the result
                    // is passed to DoLogIn.
                    DoLogIn(x.Authenticate(userDTO.UserName, userDTO.Password), false);
                });
            }
            catch (FaultException<ValidationFault> e)
            {
                // The validation message is shown on the redisplayed form; other exceptions go
                // through HandleException before the same view is returned.
                ViewBag.ValidationMessage = e.Message;
                return View(userDTO);
            }
            catch (Exception e)
            {
                HandleException(e);
                return View(userDTO);
            }
            // The flash is reached only when creation and login both completed without an
            // exception.
            Flash(FlashType.Information, "User '{0} ({1})' has successfully been created.", userDTO.FullName, userDTO.UserName);
            // A submit value of "Next" in any casing continues to configuration; any other value,
            // including null, goes to the project wizard's first-install route.
            if (string.Equals(submit, "Next", StringComparison.OrdinalIgnoreCase))
            {
                return RedirectToAction("configuration");
            }
            return RedirectToRoute("ProjectWizard_Default",
                new { controller = "projectwizard", action = "firstinstall" });
        }

        [AcceptVerbs(HttpVerbs.Get)]
        public ActionResult Configuration()
        {
            return View();
        }

        public ActionResult ServiceUnavailable()
        {
            return View();
        }

        public ActionResult ServiceError()
        {
            // The error page is shown only when TempData carries a non-blank message; otherwise
            // the user is sent back to the setup index.
            if (string.IsNullOrWhiteSpace((string)TempData["message"]))
            {
                return RedirectToAction("index");
            }
            return View();
        }
    }
}
