/*
 * Adds Map overloads for area registration; all of them funnel into the six-argument form, passing
 * null for whatever the caller left out. That form falls back to the area's own namespaces,
 * registers the route in the area's route collection and tags it with the area name.
 * UseNamespaceFallback is set to true only when no namespaces end up supplied.
 */
using System.Linq;
using System.Web.Mvc;
using System.Web.Routing;

namespace Continua.Web.Routing
{
    public static class AreaRegistrationContextExtensions
    {
        public static Route Map(this AreaRegistrationContext context, string name, string url)
        {
            return Map(context, name, url, (object)null);
        }

        public static Route Map(this AreaRegistrationContext context, string name, string url, object defaults)
        {
            return Map(context, name, url, defaults, (object)null);
        }

        public static Route Map(this AreaRegistrationContext context, string name, string url, object defaults, object constraints)
        {
            return Map(context, name, url, defaults, constraints, (string[])null);
        }

        public static Route Map(this AreaRegistrationContext context, string name, string url, string[] namespaces)
        {
            return Map(context, name, url, (object)null, namespaces);
        }

        public static Route Map(this AreaRegistrationContext context, string name, string url, object defaults, string[] namespaces)
        {
            return Map(context, name, url, defaults, (object)null, namespaces);
        }

        public static Route Map(this AreaRegistrationContext context, string name, string url, object defaults, object constraints, string[] namespaces)
        {
            // Namespaces given by the caller win. The area's namespaces are used only when the
            // argument is null, not when it is an empty array.
            if (namespaces == null && context.Namespaces != null)
            {
                namespaces = context.Namespaces.ToArray();
            }

            Route route = RouteCollectionExtensions.Map(context.Routes, name, url, defaults, constraints, namespaces);
            route.DataTokens["area"] = context.AreaName;
            // An empty array counts as no namespaces, the same as null, so fallback is enabled.
            bool useNamespaceFallback = namespaces == null || namespaces.Length == 0;
            route.DataTokens["UseNamespaceFallback"] = useNamespaceFallback;
            return route;
        }
    }
}
