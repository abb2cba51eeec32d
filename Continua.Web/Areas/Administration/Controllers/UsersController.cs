/*
 * Manages user accounts in the administration area. The GET Index renders the user list page with
 * the current user's id and the groups for the dialog, and the POST actions answer AJAX calls with
 * JSON for paging, creating, reading, updating and deleting users, and for looking up LDAP users
 * and their group membership. Every action calls RequirePermission("Administration.Administrator")
 * and reaches IMembershipService through With, whose lambda writes results into captured locals
 * that are serialized afterwards. In the AJAX actions, exceptions are returned as JSON from
 * HandleAjaxException rather than rethrown, and PrincipleCache.Default is cleared after an update
 * or delete.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Mvc;
using Continua.Common.Services.Contracts;
using Continua.Common.Services.DataTransferObjects;
using Continua.Shared;
using Continua.Web.Areas.Administration.Models;
using System.Linq.Expressions;
using System.Security.Principal;

namespace Continua.Web.Areas.Administration.Controllers
{
    [Authorize]
    public class UsersController : AdministrationController
    {
        [HttpGet, Breadcrumb("Users")]
        public ActionResult Index()
        {
            // The model is created outside the try so View(model) still runs after
            // HandleException, with whatever fields were set before the failure.
            var model = new UserDetails();
            Paging paging;

            try
            {
                RequirePermission("Administration.Administrator");
                // Falls back to Guid.Empty when the identity is not a ContinuaIdentity.
                model.UserId = (User.Identity as ContinuaIdentity)?.User.Id ?? Guid.Empty;
                // Empty defaults mean the view still gets non-null collections if the service call
                // below throws.
                model.Users = PageableEnumeration<UserDTO>.Empty;
                model.GroupsForDialog = new List<GroupDTO>();
                paging = Paging.Default;

                // An optional filter from the query string is applied to the first page shown.
                var filter = Request.QueryString["filter"];
                if (!string.IsNullOrEmpty(filter))
                    paging.Filter = filter;

                With<IMembershipService>(s =>
                {
                    model.Users = s.GetUsersPaged(paging);
                    var groups = s.GetGroups();
                    model.GroupsForDialog = groups.ToList();
                });
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
            return View(model);
        }

        [HttpPost]
        public ActionResult Index(int page, int pageSize, string sort, string filter)
        {
            try
            {
                RequirePermission("Administration.Administrator");
                // Paging is built from the values the client grid posts.
                var paging = new Paging(page, pageSize, sort, filter);

                var users = PageableEnumeration<UserDTO>.Empty;

                With<IMembershipService>(s =>
                {
                    users = s.GetUsersPaged(paging);
                });

                // data holds the current page only, while total carries TotalCount so the grid can
                // size its pager.
                return Json(new { data = users, total = users.TotalCount });
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex));
            }
        }

        [HttpPost]
        public ActionResult New(UserDTO userDTO, string confirmPassword)
        {
            try
            {
                // Nulling the password for LDAP users also makes them skip the confirmation check
                // below.
                if (userDTO.IsLdapUser == true)
                {
                    userDTO.Password = null;
                }

                // A null password skips the check, and a mismatch returns an AjaxError before the
                // permission check or any service call.
                if (userDTO.Password != null && userDTO.Password != confirmPassword)
                {
                    var error = new AjaxError();
                    error.ErrorMessage = "Passwords did not match";
                    return Json(error);
                }

                RequirePermission("Administration.Administrator");
                With<IMembershipService>(s =>
                {
                    // The DTO returned by the service replaces the posted one, so the response
                    // reflects what was stored.
                    userDTO = s.CreateUser(userDTO);
                });
                return Json(userDTO);
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex));
            }
        }

        [HttpGet]
        public ActionResult Edit(Guid id)
        {
            try
            {
                RequirePermission("Administration.Administrator");
                var userDTO = new UserDTO();
                With<IMembershipService>(s =>
                {
                    userDTO = s.GetUserById(id);
                });
                // AllowGet is needed because MVC's Json refuses GET requests by default.
                return Json(userDTO, JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex));
            }
        }

        [HttpPost]
        public ActionResult Edit(UserDTO userDTO)
        {
            try
            {
                RequirePermission("Administration.Administrator");
                With<IMembershipService>(x =>
                {
                    // The current user's name is passed along with the edited DTO.
                    userDTO = x.UpdateUser(userDTO, User.Identity.Name);
                });
                // Only reached when UpdateUser did not throw.
                PrincipleCache.Default.Clear();
                return Json(userDTO);
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex));
            }
        }

        [HttpPost]
        public ActionResult GetLdapUserSuggestions(string query, int page, int numberPerPage)
        {
            try
            {
                RequirePermission("Administration.Administrator");
                var matchingUsers = new List<KeyValuePair<string, string>>();
                // All matches are fetched and then paged in memory, so total counts every match.
                With<IMembershipService>(x => matchingUsers.AddRange(x.GetLdapUserNameMatches(query)));
                var totalCount = matchingUsers.Count;

                // page is 1-based: page 3 with numberPerPage 10 skips 20 entries and returns
                // entries 21 to 30.
                var startIndex = (page - 1) * numberPerPage;
                return Json(new
                {
                    data = matchingUsers.Skip(startIndex).Take(numberPerPage).Select(x => new 
                    { 
                        value = x.Key, 
                        text = x.Value 
                    }),
                    total = totalCount
                });
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex, true));
            }
        }

        [HttpPost]
        public ActionResult GetLdapUserName(string ldapUserSid)
        {
            try
            {
                RequirePermission("Administration.Administrator");
                // An empty SID short-circuits to an empty JSON string without calling the service.
                if (string.IsNullOrEmpty(ldapUserSid))
                {
                    return Json(string.Empty);
                }
                var ldapUserName = string.Empty;
                With<IMembershipService>(s =>
                {
                    ldapUserName = s.GetLdapUserDisplayNameAndUserName(ldapUserSid);
                });
                return Json(ldapUserName);

            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex));
            }
        }

        [HttpPost]
        public ActionResult GetUserDetailsAndGroupMembership(string userNameOrSid)
        {
            List<string> userGroupMembership = null;
            UserDTO userDto = null;

            // Stays null unless the input looks like a SID and also parses as one; null means it
            // is treated as a user name.
            SecurityIdentifier sid = null;
            try
            {
                //determine if the ldapUserName is a Sid
                if(!string.IsNullOrWhiteSpace(userNameOrSid) && 
                    userNameOrSid.StartsWith("S-", StringComparison.OrdinalIgnoreCase) && 
                    new Regex("^S-\\d-(\\d+-){1,14}\\d+$", RegexOptions.IgnoreCase).IsMatch(userNameOrSid))
                {
                    // For example "S-1-5-21-100-200-1001" passes the pattern (one digit, 1 to 14
                    // numeric groups, a final number) and is uppercased before parsing; any parse
                    // exception falls to the catch below.
                    sid = new SecurityIdentifier(userNameOrSid.ToUpper());
                }
            }
            catch
            {
                //unable to determine sid, we'll default to false
                sid = null;
            }

            try
            {
                RequirePermission("Administration.Administrator");
                With<IMembershipService>(s =>
                {
                    //does it have a value AND parse to a sid (it has to meet both conditions)
                    var userNameOrSidIsSid = sid != null;
                    //if its a sid, then pass the sid
                    userGroupMembership = s.GetUserGroupMembership(userNameOrSid, userNameOrSidIsSid);

                    // Group membership is requested even for a null input, but the LDAP user
                    // lookup only runs for a non-null one.
                    if(userNameOrSid != null)
                    {
                        userDto = s.GetLdapUser(userNameOrSid, userNameOrSidIsSid);
                    }
                });
                //if null, then create an empty list
                userGroupMembership = userGroupMembership ?? new List<string>();
                // userDetails exposes only the listed fields and is null when no LDAP user was
                // returned.
                return Json(new
                {
                    ldapGroups = userGroupMembership,
                    userDetails = userDto == null ? null : new
                    {
                        userDto.FirstName,
                        userDto.LastName,
                        userDto.Email,
                        userDto.UserName,
                        userDto.Enabled,
                        userDto.SyncEmailWithLdap,
                        userDto.SyncNameWithLdap,
                    }
                });
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex));
            }
        }

        [HttpPost]
        public ActionResult Delete(Guid id)
        {
            try
            {
                UserDTO user = null;
                RequirePermission("Administration.Administrator");
                With<IMembershipService>(x =>
                {
                    // DeleteUser's returned DTO is echoed back; the cache is cleared only if it
                    // did not throw.
                    user = x.DeleteUser(id);
                });
                PrincipleCache.Default.Clear();
                return Json(user);
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex));
            }
        }
    }
}
