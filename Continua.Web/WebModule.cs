/*
 * Forms the base for pluggable MVC areas and a registry that tracks them by name. RegisterArea
 * adds each module to the WebModuleRegistry passed as area state and then maps its routes.
 * Subclasses supply their name, routes, default URL, entity routing and menus. Shared helpers
 * build redirect results and run a callback against a service proxy.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Web.Mvc;
using System.Web.Routing;
using Continua.Shared.WCF.Client;

namespace Continua.Web
{
    public abstract class WebModule : AreaRegistration
    {
        public abstract string Name { get; }

        protected abstract void RegisterRoutes(AreaRegistrationContext context);

        protected abstract void RegisterAPIRoutes(AreaRegistrationContext context);

        public abstract string GetDefaultUrl(UrlHelper url, string slug);

        /// <summary>
        /// Sealed so that the area name always equals Name, which is the registry key.
        /// </summary>
        public sealed override string AreaName
        {
            get { return this.Name; }
        }

        public sealed override void RegisterArea(AreaRegistrationContext context)
        {
            var registry = context.State as WebModuleRegistry;
            // Any other registration state is rejected before routes are added.
            if (registry == null)
                throw new ApplicationException("This module can only be registered in the Continua web application.");

            // The module is registered first, so a duplicate name throws before any of its routes
            // are mapped.
            registry.Register(this);

            // MVC tries routes in the order they were added, so API routes come before page routes
            // and match first.
            RegisterAPIRoutes(context);
            RegisterRoutes(context);
        }

        public Menu Menu { get; protected set; }
        public Menu AdministrationMenu { get; protected set; }
        public Menu ProjectAdministrationMenu { get; protected set; }
        public Menu UserPreferencesMenu { get; protected set; }

        /// <summary>
        /// Defaults to true; subclasses override it to return false.
        /// </summary>
        public virtual bool ModuleNeedsProjectMenu => true;

        public abstract bool CanRouteEntity(int entityTypeId);

        public abstract ActionResult RouteEntity(ControllerContext context, int entityTypeId, string id);

        /// <summary>
        /// Builds the route values in three layers. The current action and controller come first,
        /// then routeValues, then any non-null actionName or controllerName. For example, with a
        /// current route of Home/Index, routeValues { id = 5 } and actionName "Details", the result
        /// is controller Home, action Details, id 5.
        /// </summary>
        protected internal static RedirectToRouteResult RedirectToAction(ControllerContext context, string actionName, string controllerName, object routeValues)
        {
            var routeValueDictionary = new RouteValueDictionary();
            if (context.RouteData != null)
            {
                object value;
                var names = new[] { "action", "controller" };
                foreach (string name in names)
                    if (context.RouteData.Values.TryGetValue(name, out value))
                        routeValueDictionary[name] = value;
            }

            if (routeValues != null)
                foreach (var pair in new RouteValueDictionary(routeValues))
                    routeValueDictionary[pair.Key] = pair.Value;

            if (actionName != null)
                routeValueDictionary["action"] = actionName;
            if (controllerName != null)
                routeValueDictionary["controller"] = controllerName;

            return new RedirectToRouteResult(routeValueDictionary);
        }

        /// <summary>
        /// Layers the route values the same way as RedirectToAction, but targets the named route.
        /// </summary>
        protected internal static RedirectToRouteResult RedirectToRoute(ControllerContext context, string routeName, string actionName, string controllerName, object routeValues)
        {
            var routeValueDictionary = new RouteValueDictionary();
            if (context.RouteData != null)
            {
                object value;
                var names = new[] { "action", "controller" };
                foreach (string name in names)
                    if (context.RouteData.Values.TryGetValue(name, out value))
                        routeValueDictionary[name] = value;
            }

            if (routeValues != null)
                foreach (var pair in new RouteValueDictionary(routeValues))
                    routeValueDictionary[pair.Key] = pair.Value;

            if (actionName != null)
                routeValueDictionary["action"] = actionName;
            if (controllerName != null)
                routeValueDictionary["controller"] = controllerName;

            return new RedirectToRouteResult(routeName, routeValueDictionary);
        }

        /// <summary>
        /// Opens a buffered service client to localhost under the current user's identity, passes
        /// its proxy to action, and disposes the client afterwards, even if action throws.
        /// </summary>
        protected internal static void With<TService>(ControllerContext context, Action<TService> action) where TService : class
        {
            var serviceClient = ServiceClientFactory<TService>.CreateClient(
                context.HttpContext.User.Identity,
                "localhost",
                null,
                TransferMode.Buffered);
            using (serviceClient)
            {
                action(serviceClient.Proxy);
            }
        }
    }

    public class WebModuleRegistry
    {
        /// <summary>
        /// Keys use the default ordinal, case-sensitive comparer, so names differing only in case
        /// can both register.
        /// </summary>
        private readonly Dictionary<string, WebModule> _modules;

        public WebModuleRegistry()
        {
            _modules = new Dictionary<string, WebModule>();
        }

        public void Register(WebModule module)
        {
            if (_modules.ContainsKey(module.Name))
                throw new ApplicationException("An existing module has already been registered with the same name.");

            _modules.Add(module.Name, module);
        }

        public IEnumerable<WebModule> Modules
        {
            get { return _modules.Values; }
        }

        /// <summary>
        /// Tries an exact key match first and then a case-insensitive scan; for example, a module
        /// named "Builds" is found by "builds" in the scan. A null name skips the exact lookup and
        /// matches nothing in the scan.
        /// </summary>
        public bool TryGetModuleByAreaName(string name, out WebModule module)
        {
            if (!String.IsNullOrEmpty(name) && _modules.ContainsKey(name))
            {
                module = _modules[name];
                return true;
            }

            module = null;

            foreach (var pair in _modules)
                if (pair.Key.Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    module = pair.Value;
                    return true;
                }

            return false;
        }
    }
}
