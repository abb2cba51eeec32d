/*
 * Redirects project URLs to the named CI and CI_Default routes, passing the slug through.
 */
using System.Web.Mvc;


namespace Continua.Web.Controllers
{
	public class ProjectsController : ContinuaController
	{
        [HttpGet]
		public ActionResult Index()
		{
			return RedirectToRoute("CI_Default", new { controller = "projects", action = "index" });
		}

		[ActionName("view")]
		public ActionResult ViewProject(string slug)
		{
			// The view action maps to the CI route's index action for the same slug.
			return RedirectToRoute("CI", new { action = "index", slug = slug });
		}

		[ActionName("agents")]
        public ActionResult ViewAgents(string slug)
        {
            return RedirectToRoute("CI", new { action = "agents", slug = slug });
        }

    }
}
