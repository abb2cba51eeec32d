using System;
using System.Web;

namespace Continua.Web
{
    /// <summary>
    /// Cookie and response members of .NET 4.5.2 and 4.7.2 that Mono's System.Web lacks or leaves unimplemented:
    /// used where they exist, skipped where they don't.
    /// </summary>
    public static class HttpCompatibilityExtensions
    {
        private static readonly System.Reflection.PropertyInfo SameSiteProperty = typeof(HttpCookie).GetProperty("SameSite");

        /// <summary>
        /// Marks the cookie SameSite=Strict where System.Web knows the attribute.
        /// </summary>
        public static HttpCookie SameSiteStrict(this HttpCookie cookie)
        {
            if (SameSiteProperty != null)
                SameSiteProperty.SetValue(cookie, Enum.Parse(SameSiteProperty.PropertyType, "Strict"));
            return cookie;
        }

        /// <summary>
        /// HttpResponseBase.HeadersWritten, taken as false where the host does not implement it.
        /// </summary>
        public static bool AreHeadersWritten(this HttpResponseBase response)
        {
            try
            {
                return response.HeadersWritten;
            }
            catch (NotImplementedException)
            {
                return false;
            }
        }
    }
}
