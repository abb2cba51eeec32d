/*
 * Serves the administration pages and JSON endpoints for managing security groups. Every action
 * checks the administrator permission before it reaches the membership service. Each service call
 * runs inside With<IMembershipService> with buffered transfer, and its result leaves the lambda
 * through a captured local. Creating, updating and both delete actions clear
 * PrincipleCache.Default, but only after the service call succeeds. The page action passes errors
 * to HandleException and still renders its view, while the JSON actions return whatever
 * HandleAjaxException produces.
 */
using Continua.Common.Services;
using Continua.Common.Services.Contracts;
using Continua.Common.Services.DataTransferObjects;
using Continua.Shared;
using Continua.Web.Areas.Administration.Models;
using Continua.Web.Controllers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Web.Mvc;

namespace Continua.Web.Areas.Administration.Controllers
{
    public class GroupsController : AdministrationController
    {
		[HttpGet]
		[Authorize]
		[Breadcrumb("Groups")]
		public ActionResult Index()
		{
			// The model is created outside the try so that View always receives one, even when the
			// permission check or the service call throws.
			GroupDetails viewModel = new GroupDetails();

			try
			{
				RequirePermission("Administration.Administrator");

				// These empty defaults are set before the service call, so the view gets empty
				// collections rather than missing ones if that call fails.
				viewModel.Groups = PageableEnumeration<GroupDTO>.Empty;
				viewModel.UsersForDialog = new List<EntityDTO>();
				viewModel.GroupsForDialog = new List<EntityDTO>();

				var paging = Paging.Default;
				string filter = Request.QueryString["filter"];
				// A filter from the query string is applied only when it is non-empty; otherwise
				// Paging.Default is used as it stands.
				if (!string.IsNullOrEmpty(filter))
				{
					paging.Filter = filter;
				}

				With<IMembershipService>(s =>
				{
					viewModel.Groups = s.GetGroupsPaged(paging);

					// A single call fetches users and groups together, leaving out built-in
					// entities. The list is then split locally: TypeId 1002 goes to
					// GroupsForDialog and 1001 goes to UsersForDialog. An entity with any other
					// TypeId ends up in neither list.
					var entities = s.GetSecurityEntities(includeUsers: true, includeGroups: true, includeBuiltin: false);

					viewModel.GroupsForDialog = entities.Where(e => e.TypeId == 1002).ToList();
					viewModel.UsersForDialog = entities.Where(e => e.TypeId == 1001).ToList();
				}, transferMode: TransferMode.Buffered);
			}
			catch (Exception ex)
			{
				HandleException(ex);
			}

			return View(viewModel);
		}

		/// <summary>
		/// Grid refresh endpoint: it builds paging from the posted values and returns one page of
		/// groups plus TotalCount, so the client can size its pager.
		/// </summary>
		[HttpPost]
		[Authorize]
		public ActionResult Index(int page, int pageSize, string sort, string filter)
		{
			// Return a view model for the groups grid
			try
			{
				RequirePermission("Administration.Administrator");

				var paging = new Paging(page, pageSize, sort, filter);

				PageableEnumeration<GroupDTO> groups = PageableEnumeration<GroupDTO>.Empty;

				With<IMembershipService>(s =>
				{
					groups = s.GetGroupsPaged(paging);
				}, transferMode: TransferMode.Buffered);

				return Json(new
				{
					grid = groups,
					total = groups.TotalCount
				});
			}
			catch (Exception ex)
			{
				return Json(HandleAjaxException(ex));
			}
		}

		[HttpPost]
		[Authorize]
		public ActionResult New(GroupDTO group)
		{
			try
			{
				RequirePermission("Administration.Administrator");

				With<IMembershipService>(s =>
				{
					// The local is replaced with what CreateGroup returns, so the JSON response
					// carries the service's copy rather than the posted one.
					group = s.CreateGroup(group);

				}, transferMode: TransferMode.Buffered);

				// If the service call throws, the catch returns first and the cache is left
				// untouched.
				PrincipleCache.Default.Clear();
			}
			catch (Exception ex)
			{
				return Json(HandleAjaxException(ex));
			}

			return Json(group);
		}

        [HttpGet]
        [Authorize]
        public ActionResult Edit(Guid id)
        {
			GroupDTO group;

			try
            {
                RequirePermission("Administration.Administrator");


                group = new GroupDTO();
				With<IMembershipService>(s =>
				{
					// On success the placeholder GroupDTO is replaced by the service's result.
					group = s.GetGroupById(id);

				}, transferMode: TransferMode.Buffered);
			}
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex));
            }
			
			// JsonRequestBehavior.AllowGet is needed here because MVC's Json refuses to answer GET
			// requests by default.
			return Json(group, JsonRequestBehavior.AllowGet);
		}

		[HttpPost]
		[Authorize]
		public ActionResult Edit(GroupDTO group)
		{
			try
			{
				RequirePermission("Administration.Administrator");

				With<IMembershipService>(s =>
				{
					group = s.UpdateGroup(group);

				}, transferMode: TransferMode.Buffered);



				PrincipleCache.Default.Clear();
			}
			catch (Exception ex)
			{
				return Json(HandleAjaxException(ex));
			}

			return Json(group);
		}

		/// <summary>
		/// Looks up the group by id and returns it as JSON. It never calls DeleteGroup, although it
		/// does clear the cache.
		/// </summary>
		[HttpGet]
		[Authorize]
        public ActionResult Delete(Guid id)
        {
			GroupDTO group;

			try
			{
				RequirePermission("Administration.Administrator");

				group = new GroupDTO();
				With<IMembershipService>(s =>
				{
					group = s.GetGroupById(id);

				}, transferMode: TransferMode.Buffered);

				PrincipleCache.Default.Clear();
			}
			catch (Exception ex)
			{
				return Json(HandleAjaxException(ex), JsonRequestBehavior.AllowGet);
			}

			return Json(group, JsonRequestBehavior.AllowGet);
		}

		[HttpPost]
		[Authorize]
        public ActionResult Delete(GroupDTO group, bool deleteSubscriptions = false)
        {
            try
			{
				RequirePermission("Administration.Administrator");

				With<IMembershipService>(s =>
				{
					// Only the posted Id and the deleteSubscriptions flag reach the service; the
					// flag is false when it is not posted. The response is the DTO that
					// DeleteGroup returns.
					group = s.DeleteGroup(group.Id, deleteSubscriptions);

				}, transferMode: TransferMode.Buffered);

				PrincipleCache.Default.Clear();
			}
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex));
            }

			return Json(group);
		}

		[HttpPost]
		public ActionResult GetLdapGroupSuggestions(string query, int? page, int? numberPerPage)
		{
			// Missing paging values default to page 1 with 30 items per page.
			if (!page.HasValue)
			{
				page = 1;
			}
			if (!numberPerPage.HasValue)
			{
				numberPerPage = 30;
			}

			try
			{
				RequirePermission("Administration.Administrator");

				List<KeyValuePair<string, string>> matchingGroups = new List<KeyValuePair<string, string>>();
				With<IMembershipService>(s =>
				{
					matchingGroups.AddRange(s.GetLdapGroupNameMatches(query));

				}, transferMode: TransferMode.Buffered);

				// The total is counted over all matches before paging, so the client can tell
				// whether more pages exist.
				int totalCount = matchingGroups.Count;
				// For example, page 3 at 30 per page skips 60 matches and returns matches 61 to
				// 90. A last page may hold fewer than 30.
				int skipCount = (page.Value - 1) * numberPerPage.Value;
				var resultSet = matchingGroups.Skip(skipCount).Take(numberPerPage.Value)
												.Select(x => (new
												{
													key = x.Key,
													value = x.Value
												}));

				var returnObj = new
				{
					suggestions = resultSet,
					total_count = totalCount
				};

				return Json(returnObj);
			}
			catch (Exception e)
			{
				return Json(HandleAjaxException(e, true));
			}
		}

		[HttpPost]
		public ActionResult GetLdapGroupName(string ldapGroupSid)
		{
			// An empty or null SID returns an empty string at once, without contacting the
			// service.
			if (String.IsNullOrEmpty(ldapGroupSid))
			{
				return Json(String.Empty);
			}

			try
			{
				RequirePermission("Administration.Administrator");

				string ldapGroupName = String.Empty;
				With<IMembershipService>(s =>
				{
					ldapGroupName = s.GetLdapGroupName(ldapGroupSid);

				}, transferMode: TransferMode.Buffered);

				return Json(ldapGroupName);
			}
			catch (Exception ex)
			{
				return Json(HandleAjaxException(ex));
			}

		}

		[HttpPost]
		public ActionResult GetGroupMembers(string groupId, string ldapGroupSid)
		{
			try
			{
				RequirePermission("Administration.Administrator");
				// This stays null if the service assigns nothing, and in that case null is
				// serialized as the response.
				GroupMembersDTO membersForDialog = null;

				With<IMembershipService>(s =>
				{
					membersForDialog = s.GetGroupMembers(groupId, ldapGroupSid);

				}, transferMode: TransferMode.Buffered);

				return Json(membersForDialog);
			}
			catch (Exception ex)
			{
				return Json(HandleAjaxException(ex));
			}
		}
	}
}
