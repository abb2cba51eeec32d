/*
 * Runs after authentication on each request: a path ending in "/test" gets an HTML page of
 * identity and server-variable details, and any other path goes to
 * Authentication.SetAuthenticationCookieAndReturn, which issues the "Continua-auth" cookie and
 * redirects. At the end of a request whose status starts with "401", the body is replaced by a
 * script that sends the browser to the parent application's "/account/login/authfailed" page. The
 * handlers are bound by ASP.NET's method-name convention.
 */
using System;
using System.Web;

namespace Continua.Web.WindowsAuthentication
{
	public class MvcApplication : HttpApplication
	{
		protected void Application_Start()
		{
			// Application_PostAuthenticateRequest is wired up by its naming convention.
		}

		protected void Application_PostAuthenticateRequest(object sender, EventArgs e)
		{
			// The match is case-sensitive and covers any path ending this way, so "/app/test"
			// matches but "/app/Test" does not.
			if (Context.Request.Url.AbsolutePath.EndsWith("/test"))
			{
				OutputRequestDetails();
				return;
			}

			// The called method builds the token from the user's SID and client address, sets the
			// cookie and redirects to a return URL that stays on the current host.
			if (!Authentication.SetAuthenticationCookieAndReturn(HttpContext.Current))
			{
				Context.Response.Status = "403 Forbidden: Access to the WindowsAuthentication area requires that Windows authentication is enabled on the virtual application.";
				Context.Response.StatusCode = 403;
				Context.Response.End();
			}
		}

		private void OutputRequestDetails()
		{
			Context.Response.ClearContent();
			Context.Response.ContentType = "text/HTML";
			Context.Response.Write("<html><body style=\"font-family: Frutiger, 'Frutiger Linotype', Univers, Calibri, 'Gill Sans', 'Gill Sans MT', 'Myriad Pro', Myriad, 'DejaVu Sans Condensed', 'Liberation Sans', 'Nimbus Sans L', Tahoma, Geneva, 'Helvetica Neue', Helvetica, Arial, sans-serif\">");
			Context.Response.Write("<h1 style=\"color: blue; font-size: 20px\">Continua windows authentication request details</h1><ul>");

			// The checks are chained so each later one only runs once the earlier value is known
			// to exist.
			if (Context.User == null)
				Context.Response.Write("<li>Context.User is <b>null</b></li>");
			else if (Context.User.Identity == null)
				Context.Response.Write("<li>Context.User.Identity is <b>null</b></li>");
			else if (!(Context.User.Identity is System.Security.Principal.WindowsIdentity))
			{
				Context.Response.Write("<li>(WindowsIdentity) Context.User.Identity) is <b>null</b></li>");
				Context.Response.Write("<li>Context.User.Identity.GetType()) is <b>" + Context.User.Identity.GetType().FullName + "</b></li>");
			}
			else
			{
				var ident = Context.User.Identity as System.Security.Principal.WindowsIdentity;
				Context.Response.Write("<li>(WindowsIdentity) Context.User.Identity).Name is <b>" + ident.Name + "</b></li>");

				if (ident.User == null)
					Context.Response.Write("<li>(WindowsIdentity) Context.User.Identity).User is <b>null</b></li>");
				else
					Context.Response.Write("<li>((WindowsIdentity) Context.User.Identity).User.Value is <b>" + ident.User.Value + "</b></li>");
			}
			if (Context.Request == null)
				Context.Response.Write("<li>Context.Request is <b>null</b></li>");
			else
			{
				Context.Response.Write(string.Format("<li>Context.Request.IsAuthenticated is <b>{0}</b></li>", Context.Request.IsAuthenticated));

				Context.Response.Write("<li>Context.Request.UserHostAddress is <b>" + Context.Request.UserHostAddress + "</b></li>");

				Context.Response.Write("<li>&nbsp;</li>");
				Context.Response.Write("<li><b><u>Server Variables</u></b></li>");
				foreach (string h in Request.ServerVariables.Keys)
				{
					// Names and values are HTML-encoded because server variables include request
					// header text.
					Context.Response.Write("<li>Request.ServerVariables[\"" + HttpUtility.HtmlEncode(h) + "\"] is <b>" + HttpUtility.HtmlEncode(Request.ServerVariables[h]) + "</b></li>");
				}
			}
			Context.Response.Write("</ul></body></html>");
			Context.Response.StatusCode = 200;
			// End stops the request here, so no later pipeline stage writes to this page.
			Context.Response.End();
		}

		protected void Application_EndRequest(object sender, EventArgs e)
		{
			var context = HttpContext.Current;

			// We want to send our own redirect response if the windows challenge fails
			if (!context.Response.Status.Substring(0, 3).Equals("401"))
				return;

			// Only the body is cleared: the 401 status and headers stay, and the script below
			// becomes the whole content.
			context.Response.ClearContent();

			//Overriding the redirect URL set in the web.config ...
			var redirectUrl = Urls.GetParentAppPath(context.Request) + "/account/login/authfailed";

			//... with our own
			context.Response.Write("<script language=\"javascript\">self.location='" + redirectUrl + "';</script>");
		}
	}
}
