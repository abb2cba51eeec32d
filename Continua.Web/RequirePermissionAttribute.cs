/*
 * Checks an MVC action's required permissions before the action runs. The request passes only when
 * the user is authenticated, is a ContinuaPrincipal and holds at least one of the listed names.
 * Otherwise the action is replaced with a 401 result.
 */
using System.Linq;
using System.Web.Mvc;

namespace Continua.Web
{
    [System.AttributeUsage(System.AttributeTargets.Method)]
    public sealed class RequirePermissionAttribute : ActionFilterAttribute
    {
        public RequirePermissionAttribute(params string[] permissions)
        {
            Permissions = permissions;
        }

        public string[] Permissions { get; set; }

        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            // Stays null unless a ContinuaPrincipal was found, which picks the plain 401 over the
            // detailed one.
            string[] missing = null;

            if (filterContext.RequestContext.HttpContext.User.Identity.IsAuthenticated)
            {
                var user = filterContext.RequestContext.HttpContext.User as ContinuaPrincipal;
                if (user != null)
                {
                    if (user.HasAnyPermission(Permissions))
                    {
                        base.OnActionExecuting(filterContext);
                        return;
                    }

                    // Reached only when none of the permissions matched, so the message lists the
                    // names that Missing returns.
                    missing = user.Missing(this.Permissions).ToArray();
                }
            }

            if (missing != null)
                filterContext.Result = new HttpUnauthorizedResult(string.Format("Action could not be completed as you are missing the following permissions: {0}.", string.Join(", ", missing)));
            else
                filterContext.Result = new HttpUnauthorizedResult();
        }
    }
}
