/*
 * Delegate that builds a URL string from an MVC UrlHelper and a slug.
 */
using System.Web.Mvc;

namespace Continua.Web
{
    public delegate string UrlBuilder(UrlHelper url, string slug);
}
