namespace Continua.Web.Routing
{
    using System.Web.Mvc;
    using System.Web.Routing;

    /// <summary>
    /// The route collection extensions.
    /// </summary>
    public static class RouteCollectionExtensions
    {
        /// <summary>
        /// Adds a route to this collection of routes.
        /// </summary>
        /// <param name="routes">
        /// The routes.
        /// </param>
        /// <param name="name">
        /// The name of the route to map.
        /// </param>
        /// <param name="url">
        /// The URL pattern for the route.
        /// </param>
        /// <returns>
        /// A reference to the mapped route.
        /// </returns>
        public static Route Map(this RouteCollection routes, string name, string url)
        {
            // Every overload forwards to the six-argument Map and passes null for each omitted
            // argument.
            return routes.Map(name, url, null /* defaults */, null /* constraints */);
        }

        /// <summary>
        /// Adds a route to this collection of routes.
        /// </summary>
        /// <param name="routes">
        /// The routes.
        /// </param>
        /// <param name="name">
        /// The name of the route to map.
        /// </param>
        /// <param name="url">
        /// The URL pattern for the route.
        /// </param>
        /// <param name="defaults">
        /// An object that contains default route values.
        /// </param>
        /// <returns>
        /// A reference to the mapped route.
        /// </returns>
        public static Route Map(this RouteCollection routes, string name, string url, object defaults)
        {
            return routes.Map(name, url, defaults, null /* constraints */);
        }

        /// <summary>
        /// Adds a route to this collection of routes.
        /// </summary>
        /// <param name="routes">
        /// The routes.
        /// </param>
        /// <param name="name">
        /// The name of the route to map.
        /// </param>
        /// <param name="url">
        /// The URL pattern for the route.
        /// </param>
        /// <param name="defaults">
        /// An object that contains default route values.
        /// </param>
        /// <param name="constraints">
        /// A set of expressions that specify values for the <paramref name="url"/> parameter.
        /// </param>
        /// <returns>
        /// A reference to the mapped route.
        /// </returns>
        public static Route Map(this RouteCollection routes, string name, string url, object defaults, object constraints)
        {
            return routes.Map(name, url, defaults, constraints, null /* namespaces */);
        }

        /// <summary>
        /// Adds a route to this collection of routes.
        /// </summary>
        /// <param name="routes">
        /// The routes.
        /// </param>
        /// <param name="name">
        /// The name of the route to map.
        /// </param>
        /// <param name="url">
        /// The URL pattern for the route.
        /// </param>
        /// <param name="namespaces">
        /// An enumerable set of namespaces for the application.
        /// </param>
        /// <returns>
        /// A reference to the mapped route.
        /// </returns>
        public static Route Map(this RouteCollection routes, string name, string url, string[] namespaces)
        {
            return routes.Map(name, url, null /* defaults */, null /* constraints */, namespaces);
        }

        /// <summary>
        /// Adds a route to this collection of routes.
        /// </summary>
        /// <param name="routes">
        /// The routes.
        /// </param>
        /// <param name="name">
        /// The name of the route to map.
        /// </param>
        /// <param name="url">
        /// The URL pattern for the route.
        /// </param>
        /// <param name="defaults">
        /// An object that contains default route values.
        /// </param>
        /// <param name="namespaces">
        /// An enumerable set of namespaces for the application.
        /// </param>
        /// <returns>
        /// A reference to the mapped route.
        /// </returns>
        public static Route Map(this RouteCollection routes, string name, string url, object defaults, string[] namespaces)
        {
            return routes.Map(name, url, defaults, null /* constraints */, namespaces);
        }

        /// <summary>
        /// Adds a route to this collection of routes.
        /// </summary>
        /// <param name="routes">
        /// The routes.
        /// </param>
        /// <param name="name">
        /// The name of the route to map.
        /// </param>
        /// <param name="url">
        /// The URL pattern for the route.
        /// </param>
        /// <param name="defaults">
        /// An object that contains default route values.
        /// </param>
        /// <param name="constraints">
        /// A set of expressions that specify values for the <paramref name="url"/> parameter.
        /// </param>
        /// <param name="namespaces">
        /// An enumerable set of namespaces for the application.
        /// </param>
        /// <returns>
        /// The route.
        /// </returns>
        /// <exception cref="System.ArgumentNullException">
        /// A null reference is passed in a parameter.
        /// </exception>
        public static Route Map(
            this RouteCollection routes, 
            string name, 
            string url, 
            object defaults, 
            object constraints, 
            string[] namespaces)
        {
            // Only routes and url are checked. A null name adds an unnamed route, and a name
            // already in the collection makes routes.Add throw.
            if (routes == null)
            {
                throw new System.ArgumentNullException(nameof(routes));
            }

            if (url == null)
            {
                throw new System.ArgumentNullException(nameof(url));
            }

            // Null defaults or constraints become empty dictionaries. MvcRouteHandler passes
            // matched requests to MVC controllers.
            Route route = new Route(
                url,
                new RouteValueDictionary(defaults),
                new RouteValueDictionary(constraints),
                dataTokens: new RouteValueDictionary(),
                routeHandler: new MvcRouteHandler());

            // MVC reads the "Namespaces" data token to limit controller lookup. It is set only for
            // a non-empty array, so null or an empty array leaves lookup unrestricted.
            if (namespaces != null && namespaces.Length > 0)
            {
                route.DataTokens["Namespaces"] = namespaces;
            }

            // Routes are tried in the order they were added, so the order of calls decides which
            // pattern matches first.
            routes.Add(name, route);

            // The route is returned after it is added, so callers can still change it, for example
            // by adding data tokens.
            return route;
        }
    }
}
