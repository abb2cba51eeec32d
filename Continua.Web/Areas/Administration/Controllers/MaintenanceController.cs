/*
 * Renders the maintenance view with no model and no service calls.
 */
using System.Web.Mvc;
using Continua.Web.Controllers;

namespace Continua.Web.Areas.Administration.Controllers
{
    public class MaintenanceController : ContinuaController
    {
        public ActionResult Index()
        {
            return View();
        }
    }
}
