/*
 * Turns an entity type id and an id into a redirect to that entity's page. Index tries the two
 * types this controller handles first, then asks each web module of the running MvcApplication in
 * registry order, and the first that claims the type produces the result; anything else is a 404.
 */
using Continua.API.PlugIns;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Shared.Extensions;
using System;
using System.Web.Mvc;

namespace Continua.Web.Controllers
{
	public class GenericViewController : ContinuaController
	{
		public ActionResult Index(int type, string id)
		{
			if (GenericViewController.CanRouteEntity(type))
			{
				return this.RouteEntity(base.ControllerContext, type, id);
			}
			MvcApplication mvcApplication = base.HttpContext.ApplicationInstance as MvcApplication;
			if (mvcApplication == null)
			{
				return base.HttpNotFound();
			}
			foreach (WebModule webModule in mvcApplication.WebModuleRegistry.Modules)
			{
				if (webModule.CanRouteEntity(type))
				{
					return webModule.RouteEntity(base.ControllerContext, type, id);
				}
			}
			return base.HttpNotFound();
		}

		private static bool CanRouteEntity(int entityTypeId)
		{
			return entityTypeId.In(new int[]
			{
				1010,
				1004
			});
		}

		private ActionResult RouteEntity(ControllerContext context, int entityTypeId, string id)
		{
			if (entityTypeId == 1010)
			{
				// The event log names a project by its id, the project's pages by its slug.
				if (Guid.TryParse(id, out var projectId))
				{
					// A Guid id is swapped for the project's slug; any other id is taken to be the
					// slug already.
					With<IProjectService>(x => id = x.GetProjectById(projectId).Slug);
				}
				return WebModule.RedirectToAction(context, "view", "projects", new
				{
					slug = id
				});
			}
			// Only reachable for types CanRouteEntity rejects, which Index never passes here.
			if (entityTypeId != 1004)
			{
				return null;
			}
			return WebModule.RedirectToRoute(context, "Administration_default", "index", "events", new
			{
				id = id
			});
		}
	}
}
