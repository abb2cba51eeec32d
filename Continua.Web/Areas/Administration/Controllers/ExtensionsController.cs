/*
 * Shows the server extensions to administrators, fetching them through IServerExtensionService
 * after a permission check.
 */
using Continua.Common.Services.Contracts;
using Continua.Common.Services.DataTransferObjects;
using System.Web.Mvc;


namespace Continua.Web.Areas.Administration.Controllers
{
    public class ExtensionsController : ContinuaController
    {
        public ActionResult Index()
        {
            RequirePermission("Administration.Administrator");
            // Starts as an empty list so the view still gets a collection when the service call
            // throws. The exception goes to HandleException and the page is rendered anyway.
            System.Collections.Generic.IEnumerable<ExtensionInfoDTO> result = new System.Collections.Generic.List<ExtensionInfoDTO>();
            try
            {
                With<IServerExtensionService>(delegate (IServerExtensionService x)
                {

                    result = x.GetServerExtensions();
                });
            }
            catch (System.Exception ex)
            {
                HandleException(ex);
            }



            return View(result);
        }

    }
}
