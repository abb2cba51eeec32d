// Stand-in for the vendor server's Zoom OAuth token endpoint that the Zoom plug-in's token cache
// (016) refreshes its tokens at: an HttpListener on 127.0.0.1 answering
// POST /zoom/oauth/token (grant_type=refresh_token) with new tokens for a refresh token it issued,
// and with 400 invalid_grant for any other.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Web;
using Newtonsoft.Json;

namespace VendorCloud
{
    public class ZoomOAuthService : LocalService
    {
        private readonly HashSet<string> _refreshTokens = new HashSet<string>();

        /// <summary>
        /// What a login does on the service: hands out a refresh token it will later accept once.
        /// </summary>
        public string IssueRefreshToken()
        {
            lock (_refreshTokens)
            {
                var token = Guid.NewGuid().ToString("N");
                _refreshTokens.Add(token);
                return token;
            }
        }

        protected override (int status, string body, string contentType) Answer(HttpListenerRequest request)
        {
            string form;
            using (var reader = new StreamReader(request.InputStream))
                form = reader.ReadToEnd();
            var fields = HttpUtility.ParseQueryString(form);

            if (request.HttpMethod != "POST" || request.Url.AbsolutePath != "/zoom/oauth/token")
            {
                return (404, null, null);
            }
            lock (_refreshTokens)
            {
                if (fields["grant_type"] == "refresh_token" && _refreshTokens.Remove(fields["refresh_token"] ?? ""))
                {
                    var refreshToken = Guid.NewGuid().ToString("N");
                    _refreshTokens.Add(refreshToken);
                    return (200, JsonConvert.SerializeObject(new Dictionary<string, object>
                    {
                        ["access_token"] = Guid.NewGuid().ToString("N"),
                        ["refresh_token"] = refreshToken,
                        ["expires_in"] = 3600,
                        ["token_type"] = "Bearer"
                    }), "application/json");
                }
                return (400, JsonConvert.SerializeObject(new Dictionary<string, object> { ["error"] = "invalid_grant" }), "application/json");
            }
        }
    }
}
