// Stand-in for the vendor server's Zoom OAuth token endpoint that the Zoom plug-in's token cache
// (016) refreshes its tokens at: an HttpListener on 127.0.0.1 answering
// POST /zoom/oauth/token (grant_type=refresh_token) with new tokens for a refresh token it issued,
// and with 400 invalid_grant for any other.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using Newtonsoft.Json;

namespace VendorCloud
{
    public class ZoomOAuthService : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly HashSet<string> _refreshTokens = new HashSet<string>();

        public ZoomOAuthService()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            Url = "http://127.0.0.1:" + port;
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            Task.Run(Serve);
        }

        public string Url { get; }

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

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }

                string form;
                using (var reader = new StreamReader(context.Request.InputStream))
                    form = reader.ReadToEnd();
                var fields = HttpUtility.ParseQueryString(form);

                var status = 404;
                object answer = null;
                if (context.Request.HttpMethod == "POST" && context.Request.Url.AbsolutePath == "/zoom/oauth/token")
                {
                    lock (_refreshTokens)
                    {
                        if (fields["grant_type"] == "refresh_token" && _refreshTokens.Remove(fields["refresh_token"] ?? ""))
                        {
                            var refreshToken = Guid.NewGuid().ToString("N");
                            _refreshTokens.Add(refreshToken);
                            status = 200;
                            answer = new Dictionary<string, object>
                            {
                                ["access_token"] = Guid.NewGuid().ToString("N"),
                                ["refresh_token"] = refreshToken,
                                ["expires_in"] = 3600,
                                ["token_type"] = "Bearer"
                            };
                        }
                        else
                        {
                            status = 400;
                            answer = new Dictionary<string, object> { ["error"] = "invalid_grant" };
                        }
                    }
                }

                context.Response.StatusCode = status;
                if (answer != null)
                {
                    var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer));
                    context.Response.ContentType = "application/json";
                    context.Response.ContentLength64 = bytes.Length;
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                }
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
