/*
 * Holds an action name, a route-values object and format arguments for a breadcrumb.
 */
namespace Continua.Web
{
    public class BreadcrumbData
    {
        #region Constructors

        public BreadcrumbData(string actionName, object routeData, params string[] formatArgs)
        {
            ActionName = actionName;
            RouteData = routeData;
            FormatArgs = formatArgs;
        }

        /// <summary>
        /// Uses an empty anonymous object for route data and passes null, so FormatArgs ends up
        /// null rather than empty.
        /// </summary>
        public BreadcrumbData(string actionName)
            : this(actionName, new { }, null)
        { }

        #endregion Constructors

        #region Properties

        public string ActionName { get; set; }

        public string[] FormatArgs { get; set; }

        public object RouteData { get; set; }

        #endregion Properties
    }
}
