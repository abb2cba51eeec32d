/*
 * Controller deriving from ContinuaController that adds a single overridable breadcrumb flag.
 */
namespace Continua.Web
{
    using Continua.Shared.Configuration;
    using System.Web.Mvc;

    public class AdministrationController : ContinuaController
    {
        #region Methods - protected - virtual

        /// <summary>
        /// Defaults to true; subclasses may override it.
        /// </summary>
        protected virtual bool ShowAreaInBreadcrumb
        {
            get { return true; }
        }

        #endregion Methods - protected - virtual
    }
}
