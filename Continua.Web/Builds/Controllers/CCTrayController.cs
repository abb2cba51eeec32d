/*
 * Serves a CCTray-style XML feed listing the build configurations returned for a project slug.
 * Authorization first swaps the request's user for the guest principal fetched from the membership
 * service. Index then reads project rows from the build UI service and writes one Project element
 * per row, each with an absolute link to that configuration's view page.
 */
#region Usings
using System.Collections.Generic;
using System.Globalization;
using System.Security;
using System.Security.Principal;
using System.ServiceModel;
using System.Web.Mvc;
using Continua.Modules.Builds.Common.Services;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Plugins;
using Continua.Shared.WCF.Client;
using System.Text;
using System.Web.Routing;
using Continua.Common.Services.Contracts;
using Continua.Common.Services.DataTransferObjects;
#endregion

namespace Continua.Web.Builds.Controllers
{
    public class CCTrayController : BuildsModuleController
    {
        /// <summary>
        /// Runs before the action, so the action always sees the guest identity and permissions,
        /// whatever user the request arrived as.
        /// </summary>
        protected override void OnAuthorization(AuthorizationContext filterContext)
        {
            UserPrincipalDTO userInfo;
            using (var service = ServiceClientFactory<IMembershipService>.CreateClient(filterContext.HttpContext.User.Identity))
            {
                userInfo = service.Proxy.GetGuestUserPrincipal();
            }
            var userPrincipal = new ContinuaPrincipal(new ContinuaIdentity(userInfo.User, false), userInfo.Permissions);
            userPrincipal.UICulture = CultureInfo.CurrentUICulture;
            filterContext.HttpContext.User = userPrincipal;
        }

        public ActionResult Index(string slug)
        {
            // Starting empty means that if nothing is assigned, the response is just an empty
            // Projects wrapper.
            IEnumerable<CCTrayProjectDTO> configurations = new List<CCTrayProjectDTO>();
            With<IBuildUIService>(x => { configurations = x.GetCCTrayData(slug); });

            StringBuilder xmlDocument = new StringBuilder();
            xmlDocument.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\" ?>");
            xmlDocument.AppendLine("<Projects>");
            foreach (CCTrayProjectDTO p in configurations)
            {
                var data = new RouteValueDictionary();
                data.Add("slug", p.ProjectSlug);
                data.Add("id", p.ConfigSlug);

                // The host goes without its port: Url.Action adds the request's port itself.
                string host = Request.Url.Host;

                // Because a scheme is passed, Url.Action returns an absolute URL rather than a
                // relative path, which a tray client outside the site needs.
                string url = Url.Action("view", "configurations", data, Request.Url.Scheme, host);

                // Name, label and URL are escaped because quotes or ampersands in them would break
                // the attribute. The time format gives milliseconds plus a colon-separated UTC
                // offset.
                xmlDocument.AppendLine(
                    $"<Project name=\"{SecurityElement.Escape(p.Name)}\" activity=\"{p.Activity}\" lastBuildStatus=\"{p.LastBuildStatus}\" lastBuildLabel=\"{SecurityElement.Escape(p.LastBuildLabel)}\" lastBuildTime=\"{p.LastBuildTime.ToString("yyyy-MM-ddTHH:mm:ss.fffzzz")}\" webUrl=\"{SecurityElement.Escape(url)}\" />");
            }
            xmlDocument.AppendLine("</Projects>");

            // The XML declaration says UTF-8, so the response encoding is set to match.
            return Content(xmlDocument.ToString(), "application/xml", UTF8Encoding.UTF8);
        }
    }
}
