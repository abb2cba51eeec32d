/*
 * Renders error pages for forbidden, missing and failed requests. GetExceptionRoute picks the
 * action and stores the exception in the route values; Run executes this controller with that
 * route, and each action builds a CustomErrorModel, passes an exception to HandleException and
 * sets the response status before returning the view.
 */
using Continua.API.PlugIns;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Utils;
using Continua.Web.Models;
using System;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;

namespace Continua.Web.Controllers
{
	public class ErrorController : ContinuaController
	{
		public ErrorController()
		{
			this.HandlingError = true;
		}

		/// <summary>
		/// Left empty without calling the base, so the base class's authorization does not run for
		/// error pages.
		/// </summary>
		protected override void OnAuthorization(AuthorizationContext filterContext)
		{
		}

		protected override void OnActionExecuting(ActionExecutingContext filterContext)
		{
			base.OnActionExecuting(filterContext);
		}

		public void Run(RequestContext requestContext)
		{
			((IController)this).Execute(requestContext);
		}

		private CustomErrorModel GetModel(Exception ex)
		{
			CustomErrorModel model = new CustomErrorModel();
			model.RequestedUrl = base.Request.Url.OriginalString;
			// A missing referrer, or one equal to the requested URL, is left null.
			model.ReferrerUrl = (base.Request.UrlReferrer == null || model.RequestedUrl == base.Request.UrlReferrer.OriginalString) ? null : base.Request.UrlReferrer.OriginalString;
			model.Exception = ex;
			return model;
		}

		public ActionResult ServerError(Exception exception)
		{
			CustomErrorModel model = this.GetModel(exception);
			// If HandleException throws, the status lines in this try are skipped too.
			try
			{
				base.HandleException(exception);
				base.Response.StatusCode = 500;
				base.Response.Status = "500 Internal Server Error";
			}
			catch
			{
			}
			return base.View(model);
		}

		public ActionResult NotFound(Exception exception)
		{
			CustomErrorModel model = this.GetModel(exception);
			try
			{
				// Reports a PageNotFoundException for the requested URL instead of the exception
				// passed in.
				base.HandleException(new PageNotFoundException(model.RequestedUrl));
			}
			catch
			{
			}
			base.Response.StatusCode = 404;
			base.Response.Status = "404 Not Found";
			// Setting SubStatusCode can throw outside the IIS integrated pipeline; the response
			// then falls back to 200.
			try
			{
				base.Response.SubStatusCode = 99;
			}
			catch
			{
				base.Response.StatusCode = 200;
			}
			return base.View(model);
		}

		public ActionResult Forbidden(Exception exception)
		{
			CustomErrorModel model = this.GetModel(exception);
			try
			{
				base.HandleException(exception);
			}
			catch
			{
			}
			base.Response.StatusCode = 403;
			base.Response.Status = "403 Forbidden";
			return base.View(model);
		}

		public static RouteData GetExceptionRoute(int? statusCode, Exception ex)
		{
			HttpException httpEx = ex as HttpException;
			// An explicit status code wins: (null, HttpException 404) gives NotFound, while (500,
			// HttpException 404) gives ServerError.
			if (statusCode == null && httpEx != null)
			{
				statusCode = httpEx.GetHttpCode();
			}
			RouteData route = new RouteData();
			route.Values.Add("controller", "Error");
			if (statusCode == 403)
			{
				route.Values.Add("action", "Forbidden");
			}
			else if (statusCode == 404)
			{
				route.Values.Add("action", "NotFound");
			}
			else
			{
				route.Values.Add("action", "ServerError");
			}
			route.Values.Add("exception", ex);
			return route;
		}
	}
}
