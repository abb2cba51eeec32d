/*
 * Route constraints that reject a route value equal, ignoring case, to any of several given
 * strings (NotIn) or to one string (NotEqual).
 */
using System.Linq;
using System.Web;
using System.Web.Routing;

namespace Continua.Web
{
    public class NotIn : IRouteConstraint
    {
        private readonly string[] _match;

        public NotIn(params string[] match)
        {
            _match = match;
        }

        public bool Match(HttpContextBase httpContext, Route route, string parameterName,
                          RouteValueDictionary values, RouteDirection routeDirection)
        {
            // True only when the value matches none of the list. For example, NotIn("api",
            // "admin") rejects "Admin" and accepts "about", and an empty list accepts everything.
            return _match.All(x => string.Compare(values[parameterName].ToString(), x, true) != 0);
        }
    }

    public class NotEqual : IRouteConstraint
    {
        private readonly string _match = string.Empty;

        public NotEqual(string match)
        {
            _match = match;
        }

        public bool Match(HttpContextBase httpContext, Route route, string parameterName,
                          RouteValueDictionary values, RouteDirection routeDirection)
        {
            return string.Compare(values[parameterName].ToString(), _match, true) != 0;
        }
    }
}
