using System.Web;
using System.Web.Routing;

namespace Continua.Web.Routing
{
    public class SlugRouteConstraint : IRouteConstraint
    {
        public bool Match(HttpContextBase httpContext, Route route, string parameterName, RouteValueDictionary values, RouteDirection routeDirection)
        {
            // Rejects slugs starting with "api" in any case, keeping slugs from hiding API
            // routes. The routes register it under their own keys (slugExists, slugConstraint), so
            // the slug value is read by its name.
            return !values["slug"].ToString().ToLower().StartsWith("api");
        }
    }
}
