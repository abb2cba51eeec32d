/*
 * Registers the Administration area's routes, sending notification URLs to the notification
 * controller in Continua.Web.Controllers and other administration URLs to the area's own
 * controllers. Routes are tried in registration order, so the specific notification patterns must
 * come before the generic {controller} patterns. Those generic patterns would otherwise also match
 * administration/notification/... and look for the controller in the area namespace. Each
 * administration pattern exists both with and without a leading {slug} segment.
 */
using System.Web.Mvc;


namespace Continua.Web.Areas.Administration
{
    public class AdministrationAreaRegistration : AreaRegistration
    {
        public override string AreaName
        {
            get
            {
                return "Administration";
            }
        }

        public override void RegisterArea(AreaRegistrationContext context)
        {
            context.MapRoute(
                name: "Notifications_Slug",
                url: "{slug}/administration/notification/{action}/{id}",
                defaults: new { controller = "notification", action = "publishers", id = UrlParameter.Optional },
                namespaces: new[] { "Continua.Web.Controllers" }
            );

            // User-level subscription URLs live under account/ rather than administration/, with
            // usersubcriptions as the default action.
            context.MapRoute(
                name: "Notifications_User",
               url: "account/notification/{action}/{id}",
               defaults: new { controller = "notification", action = "usersubcriptions", id = UrlParameter.Optional },
               namespaces: new[] { "Continua.Web.Controllers" }
           );

            context.MapRoute(
                name: "Notifications_Admin",
               url: "administration/notification/{action}/{id}",
               defaults: new { controller = "notification", action = "publishers", id = UrlParameter.Optional },
               namespaces: new[] { "Continua.Web.Controllers" }
           );

            // The controller segment is checked by a NotIn constraint built from "ci" and "wiki".
            // When no controller is given, a .../administration URL resolves to projects/index.
            context.MapRoute(
                name: "Administration_slug_default",
                url: "{slug}/administration/{controller}/{action}/{id}",
                defaults: new { controller = "projects", action = "index", id = UrlParameter.Optional },
                constraints: new { controller = new NotIn("ci","wiki") },
                namespaces: new[] { "Continua.Web.Areas.Administration.Controllers" }
            );


            context.MapRoute(
                name: "Administration_default",
                url: "administration/{controller}/{action}/{id}",
                defaults: new { controller = "projects", action = "index", id = UrlParameter.Optional },
                constraints: new { controller = new NotIn("ci", "wiki") },
                namespaces: new[] { "Continua.Web.Areas.Administration.Controllers" }
            );
        }
    }
}
