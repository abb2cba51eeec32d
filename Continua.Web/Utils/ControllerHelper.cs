using System.Web.Mvc;

namespace Continua.Web.Utils
{
    public static class ControllerHelper
    {
        /// <summary>
        /// The route name of a controller: its class name without "Controller".
        /// </summary>
        public static string GetName<TController>() where TController : IController
        {
            var name = typeof(TController).Name;
            return name.EndsWith("Controller") ? name.Substring(0, name.Length - "Controller".Length) : name;
        }
    }
}
