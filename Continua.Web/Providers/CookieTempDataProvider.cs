namespace Continua.Web.Providers
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Runtime.Serialization.Formatters.Binary;
    using System.Web;
    using System.Web.Mvc;
    using System.Web.Security;

    public class CookieTempDataProvider : ITempDataProvider
    {
        public const string TempDataCookieKey = "__ContinuaTempData";
        private const string _tempDataProtectionPurpose = "__Continua.Web.Providers.CookieTempDataProvider";

        /// <summary>
        /// Loads any existing temp data from the cookie. If the cookie does not exist or is empty
        /// then an empty <see cref="IDictionary{TKey,TValue}"/> is returned.
        /// Once the cookie has been read, it is deleted to ensure the temp data is only available for the next request
        /// after it has been set.
        /// </summary>
        /// <param name="controller">Controller context to load temp data into.</param>
        /// <returns><see cref="IDictionary{TKey,TValue}"/> with the TempData details or empty.</returns>
        public IDictionary<string, object> LoadTempData(ControllerContext controller)
        {
            var cookie = controller.HttpContext.Request.Cookies[TempDataCookieKey];
            var tempData = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            if (cookie == null)
            {
                return tempData;
            }

            for (var i = 0; i < cookie.Values.Count; i++)
            {
                var key = cookie.Values.GetKey(i);
                if (string.IsNullOrWhiteSpace(key))
                {
                    continue;
                }

                var bytes = Convert.FromBase64String(cookie.Values.Get(i));
                var unprotectedBytes = Unprotect(bytes);
                if (unprotectedBytes == null)
                {
                    continue;
                }

                using (var stream = new MemoryStream(unprotectedBytes))
                {
                    var binaryFormatter = new BinaryFormatter();
                    // ReSharper disable once SecurityVulnerability
                    var data = binaryFormatter.Deserialize(stream);

                    tempData.Add(key, data);
                }
            }

            // Delete the cookie by making it expired.
            //
            // We can't just delete it (even by setting the value to empty string) since that will result in the
            // creation of a http only cookie which JS can't delete.
            cookie.Expires = DateTime.Now.AddDays(-1);
            controller.HttpContext.Response.SetCookie(cookie);

            return tempData;
        }

        /// <summary>
        /// Saves the Temp Data values to a cookie if we have any temp data.
        /// If there is no temp data to save we expire the cookie.
        /// </summary>
        /// <param name="controller">Controller context to save temp data</param>
        /// <param name="values">Dictionary containing the temp data</param>
        public void SaveTempData(ControllerContext controller, IDictionary<string, object> values)
        {
            var httpContext = controller.HttpContext;
            var request = httpContext.Request;
            var response = httpContext.Response;

            if (response.AreHeadersWritten())
            {
                return;
            }

            var cookie = request.Cookies[TempDataCookieKey];
            var hasTempData = values != null && values.Count > 0;

            if (cookie == null)
            {
                cookie = new HttpCookie(TempDataCookieKey)
                {
                    HttpOnly = true,
                    Path = request.ApplicationPath,
                    Secure = request.IsSecureConnection,
                };
                response.Cookies.Add(cookie.SameSiteStrict());
            }

            if (hasTempData)
            {
                cookie.Values.Clear();
                foreach (var pair in values)
                {
                    var binaryFormatter = new BinaryFormatter();
                    using (var stream = new MemoryStream())
                    {
                        // ReSharper disable once SecurityVulnerability
                        binaryFormatter.Serialize(stream, pair.Value);

                        var bytes = stream.GetBuffer();
                        var protectedBytes = Protect(bytes);

                        if (protectedBytes == null)
                        {
                            continue;
                        }

                        var base64 = Convert.ToBase64String(protectedBytes);

                        if (cookie.Values.Get(pair.Key) == null)
                        {
                            cookie.Values.Add(pair.Key, base64);
                        }
                        else
                        {
                            cookie.Values.Set(pair.Key, base64);
                        }
                    }
                }

                // The cookie is available for the next request since we are setting it explicitly but also we are persisting it till for the next day.
                cookie.Expires = DateTime.Now.AddDays(1);
                response.SetCookie(cookie);
            }
            else
            {
                if (request.Cookies[TempDataCookieKey] != null)
                {
                    cookie.Expires = DateTime.Now.AddDays(-1);
                }
            }
        }

        private byte[] Protect(byte[] data)
        {
            if (data == null || data.Length == 0)
            {
                return null;
            }

            return MachineKey.Protect(data, _tempDataProtectionPurpose);
        }

        private byte[] Unprotect(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0)
            {
                return null;
            }

            try
            {
                return MachineKey.Unprotect(bytes, _tempDataProtectionPurpose);
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                return null;
            }
        }
    }
}
