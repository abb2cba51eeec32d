using System.Web;

namespace Continua.Web.Tools
{
    public static class Urls
    {
        public static string GetSiteRoot()
        {
            var httpRequest = HttpContext.Current.Request;

            var baseUrl = httpRequest.Url.IsDefaultPort ? httpRequest.Url.Host : httpRequest.Url.Authority;
            baseUrl = $"{httpRequest.Url.Scheme}://{baseUrl}";

            // A root application path of "/" is skipped, so the URL never ends in a slash.
            if (httpRequest.ApplicationPath != "/")
                baseUrl += httpRequest.ApplicationPath;

            return baseUrl;
        }
    }
}
