/*
 * Configures the MVC application. At start it installs a single Razor view engine with a
 * per-request location cache, a model binder for PlugInDTO, area routes given a shared
 * WebModuleRegistry, and the core routes. Until a call succeeds, each request tries to report the
 * public scheme, host and port to the local server status service. Unhandled errors and 404s
 * outside "/api/" paths are rendered by ErrorController, with a static error page as fallback.
 * HTTPS sessions get a secure session cookie.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.Compilation;
using System.Web.Hosting;
using System.Web.Mvc;
using System.Web.Routing;
using Continua.Common.Enums;
using Continua.Common.Services.Contracts;
using Continua.Plugins.DTO;
using Continua.Shared.Configuration;
using Continua.Shared.WCF.Client;
using Continua.Shared.Constants;
using Continua.Web.Controllers;
using Continua.Web.PlugIn;
using Continua.Web.Routing;
using System.Security.Permissions;
using System.Security.Claims;

namespace Continua.Web
{
    public class MvcApplication : HttpApplication
    {
        /// <summary>
        /// Kept in application state under "modules" so that all HttpApplication instances share
        /// one registry. The getter returns null until Application_Start sets it.
        /// </summary>
        public WebModuleRegistry WebModuleRegistry
        {
            get
            {
                return (Application["modules"] as WebModuleRegistry);
            }
            set
            {
                Application["modules"] = value;
            }
        }

        /// <summary>
        /// Ignore rules come first so that static files, .axd handlers and the Content and Scripts
        /// folders never reach a controller. Routes match in order, so fixed prefixes such as
        /// "account" are mapped before Default_Slug, whose "{slug}" segment would otherwise take
        /// them.
        /// </summary>
        public static void RegisterCoreRoutes(RouteCollection routes)
        {
            routes.IgnoreRoute("websurge-allow.txt");
            routes.IgnoreRoute("{resource}.axd/{*pathInfo}");
            // Matches favicon.ico at any depth, e.g. "a/b/favicon.ico".
            routes.IgnoreRoute("{*favicon}", new { favicon = @"(.*/)?favicon.ico(/.*)?" });
            routes.IgnoreRoute("{folder}/{*pathInfo}", new { folder = "Content" });
            routes.IgnoreRoute("{folder}/{*pathInfo}", new { folder = "Scripts" });
            routes.IgnoreRoute("{*staticfile}", new { staticfile = @".*\.(jpg|gif|jpeg|png|js|css|htm|html|htc|ico|map|ts)$" });

            // View URL schema /view/buildInfo/123
            routes.MapRoute("GenericView", "view/{type}/{id}",
                new { controller = "genericview", action = "index" });

            routes.MapRoute("DynamicScripts", "dynamicscripts/{action}/{id}",
                new { controller = "dynamicscripts", action = "index", id = UrlParameter.Optional },
                new[] { "Continua.Web.Controllers" });

            routes.MapRoute("Account", "account/{action}/{id}",
                new { controller = "account", action = "index", id = UrlParameter.Optional },
                new[] { "Continua.Web.Controllers" });

            routes.MapRoute("Install", "install/{action}/{id}",
                new { controller = "installation", action = "index", id = UrlParameter.Optional },
                new[] { "Continua.Web.Controllers" });

            routes.MapRoute("Updates", "updates/{action}/{id}",
                new { controller = "updates", action = "index", id = UrlParameter.Optional },
                new[] { "Continua.Web.Controllers" });

            routes.MapRoute("ActivityStream", "activities/{action}/{id}",
                new { controller = "activitystream", action = "index", id = UrlParameter.Optional },
                new[] { "Continua.Web.Controllers" });

            routes.MapRoute("Messaging", "messaging/{action}/{id}",
                new { controller = "messaging", action = "index", id = UrlParameter.Optional },
                new[] { "Continua.Web.Controllers" });
             
            // Matches only when SlugRouteConstraint accepts the first segment. Otherwise the
            // request falls through to the root-only Default route and, failing that, ends as a
            // 404.
            routes.MapRoute(
               "Default_Slug",
               "{slug}/{action}/{id}",
               new { controller = "projects", action = "index", id = UrlParameter.Optional },
               new { slugExists = new SlugRouteConstraint() },
               new[] { "Continua.Web.Controllers" }
            );

            // The empty URL pattern matches only the site root and sends it to projects/index.
            routes.MapRoute(
               "Default",
               "",
               new { controller = "projects", action = "index", id = UrlParameter.Optional },
               new[] { "Continua.Web.Controllers" }
            );
        }

        protected void Application_Start()
        {            
            // Clearing first leaves Razor as the sole engine, and its location cache is then
            // wrapped to add a per-request layer.
            ViewEngines.Engines.Clear();
            var viewEngine = new RazorViewEngine();
            viewEngine.ViewLocationCache = new TwoLevelViewCache(viewEngine.ViewLocationCache);
            ViewEngines.Engines.Add(viewEngine);

            ModelBinders.Binders.Add(typeof(PlugInDTO), new PlugInDTOModelBinder());

            WebModuleRegistry = new WebModuleRegistry();
            // Areas are registered before RegisterCoreRoutes, so their routes sit earlier in the
            // table and win over the slug route. The registry is passed as state to each area
            // registration.
            AreaRegistration.RegisterAllAreas(WebModuleRegistry);

            RegisterCoreRoutes(RouteTable.Routes);
        }

        private void HandleApplicationErrors(int? statusCode = null)
        {
            // Requests whose path contains "/api/", in any case, are left to their own error
            // handling.
            if (Request.Url.PathAndQuery.ToLower().Contains("/api/")) return;

            try
            {
                var exception = Server.GetLastError();
                Response.Clear();

                var httpContext = new HttpContextWrapper(Context);
                var controller = new ErrorController();

                var routeData = ErrorController.GetExceptionRoute(statusCode, exception);
                // Clearing the error before the controller runs keeps ASP.NET from showing its own
                // error page over the output.
                Server.ClearError();

                // Keeps IIS from replacing this response with its configured custom error page.
                Response.TrySkipIisCustomErrors = true;

                controller.Run(new RequestContext(httpContext, routeData));
            }
            catch
            {
                // Any failure while rendering the error view falls back to a static page.
                Response.Redirect("/Errors/FatalError.htm");
            }
        }

        protected void Application_Error(object sender, EventArgs e)
        {
            try
            {
                HandleApplicationErrors();
                Response.TrySkipIisCustomErrors = true;
            }
            catch
            {
                Response.Redirect("/Errors/FatalError.htm");
            }
        }

        protected void Application_BeginRequest(object source, EventArgs e)
        {
            // IsInit becomes true only after a successful registration, so a failed or skipped
            // call is tried again on later requests.
            if (!FirstRequestInitialization.IsInit)
            {
                FirstRequestInitialization.Initialize(((HttpApplication)source).Context);
            }
        }

        protected void Application_EndRequest()
        {
            // Detect 404
            if (Context.Response.StatusCode == 404 && !Context.Request.Url.PathAndQuery.EndsWith("favicon.ico"))
            {
                // unset the 404 error if it was triggered by loading a URL with a slug
                if (Context.Response.SubStatusCode == 99)
                {
                    Context.Response.SubStatusCode = 0;
                }
                else
                {
                    // Any other 404 is rendered through ErrorController with status 404.
                    HandleApplicationErrors(404);
                }
            }
        }

        private class FirstRequestInitialization
        {
            private static readonly object _lock = new object();

            public static Boolean IsInit { get; private set; }

            public static void Initialize(HttpContext context)
            {
                if (IsInit)
                    return;

                // Initial startup from default URL
                var uri = context.Request.Url;
                // Registration is skipped for host localhost on port 80 and runs for any other
                // host or port.
                if (!string.Equals(uri.Host, "localhost", StringComparison.OrdinalIgnoreCase) || uri.Port != 80)
                {
                    lock (_lock)
                    {
                        var client = ServiceClientFactory<IServerStatusService>.CreateClient(null, "localhost");

                        // Exceptions are swallowed so that a failed registration never breaks the
                        // request, and IsInit stays false.
                        try
                        {
                            var registerUri = uri.Scheme + "://" + uri.Host;

                            if (uri.Port != 80)
                            {
                                registerUri = string.Format("{0}:{1}", registerUri, uri.Port);
                            }

                            // Tells the local service the base address the site was reached on.
                            client.Proxy.RegisterWebHostAndPort(registerUri);

                            IsInit = true;
                        }
                        catch
                        {
                        }
                        finally
                        {
                            if (client != null) client.Dispose();
                        }
                    }
                }
            }
        }

        protected void Application_AuthenticateRequest(object sender, EventArgs e)
        {
        }

        protected void Session_Start(object sender, EventArgs e)
        {
            // Only sessions started over HTTPS get the Secure flag, so the cookie still works over
            // plain HTTP.
            if (!Request.IsSecureConnection)
                return;

            var sessionIdCookie = Response.Cookies["ASP.NET_SessionID"];
            if (sessionIdCookie != null)
            {
                sessionIdCookie.Secure = true;
            }
        }
    }
}
