/*
 * Wraps MVC's view location cache in a per-request dictionary stored in HttpContext.Items, so
 * repeated lookups of a key within one request skip the inner cache. Inserts go straight to the
 * inner cache, and lookups require debugging to be off.
 */
using System.Collections.Generic;
using System.Web;
using System.Web.Mvc;

namespace Continua.Web
{
    public class TwoLevelViewCache : IViewLocationCache
    {
        private static readonly object s_key = new object();

        private readonly IViewLocationCache _cache;

        public TwoLevelViewCache(IViewLocationCache cache)
        {
            _cache = cache;
        }

        /// <summary>
        /// A private static object as the key cannot clash with other Items entries. The dictionary
        /// is created on first use and lives only as long as the request.
        /// </summary>
        private static IDictionary<string, string> GetRequestCache(HttpContextBase httpContext)
        {
            var requestCache = httpContext.Items[s_key] as IDictionary<string, string>;
            if (requestCache == null)
            {
                requestCache = new Dictionary<string, string>();
                httpContext.Items[s_key] = requestCache;
            }

            return requestCache;
        }

        public string GetViewLocation(HttpContextBase httpContext, string key)
        {
            // Every lookup throws while the request runs with debugging enabled.
            if (httpContext.IsDebuggingEnabled)
                throw new HttpException("Debugging is enabled in production");

            var dictionary = GetRequestCache(httpContext);
            string location;
            if (!dictionary.TryGetValue(key, out location))
            {
                location = _cache.GetViewLocation(httpContext, key);
                // Null results from the inner cache are stored too, so a key the inner cache does
                // not hold is not queried again within the request.
                dictionary[key] = location;
            }

            return location;
        }

        public void InsertViewLocation(HttpContextBase httpContext, string key, string virtualPath)
        {
            _cache.InsertViewLocation(httpContext, key, virtualPath);
        }
    }
}
