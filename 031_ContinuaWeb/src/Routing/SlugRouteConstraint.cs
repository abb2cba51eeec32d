using System.Web;
using System.Web.Routing;

namespace Continua.Web.Routing
{
    public class SlugRouteConstraint : IRouteConstraint
    {
        public bool Match(HttpContextBase httpContext, Route route, string parameterName, RouteValueDictionary values, RouteDirection routeDirection)
        {
            // Rejects values starting with "api" in any case, keeping slugs from hiding API
            // routes; a missing value throws.
            return !values[parameterName].ToString().ToLower().StartsWith("api");
        }
    }
}
