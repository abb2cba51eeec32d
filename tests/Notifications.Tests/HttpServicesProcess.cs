using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Notifications.Tests
{
    /// <summary>
    /// The HTTP services stand-in run as its program (mono HttpServices.exe --port=N) on 127.0.0.1, and read and
    /// set through its control routes. It runs in a process of its own because System.Web, which it parses query
    /// strings with, swaps Mono's configuration system and so hides the test's app settings (the encryption keys).
    /// </summary>
    public sealed class HttpServicesProcess : IDisposable
    {
        private readonly Process _process;
        private readonly HttpClient _client = new HttpClient();

        public HttpServicesProcess()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            BaseUrl = "http://127.0.0.1:" + port;

            var program = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HttpServices.exe");
            _process = Process.Start(new ProcessStartInfo("mono", $"\"{program}\" --port={port}")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            });
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port))
                        break;
                }
                catch (SocketException) when (attempt < 100)
                {
                    if (_process.HasExited)
                        throw new InvalidOperationException($"mono {program} stopped with exit code {_process.ExitCode}");
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// http://127.0.0.1:port, with no trailing slash.
        /// </summary>
        public string BaseUrl { get; }

        private JToken Call(HttpMethod method, string route, JToken body = null)
        {
            var request = new HttpRequestMessage(method, BaseUrl + route);
            if (body != null)
                request.Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");
            using (var response = _client.SendAsync(request).Result)
            {
                var text = response.Content.ReadAsStringAsync().Result;
                if (!response.IsSuccessStatusCode)
                    throw new InvalidOperationException($"{method} {route}: {(int)response.StatusCode} {text}");
                return string.IsNullOrEmpty(text) ? null : JToken.Parse(text);
            }
        }

        /// <summary>
        /// Forgets what was received, the error answers and the data held.
        /// </summary>
        public void Reset() => Call(HttpMethod.Delete, "/_store");

        /// <summary>
        /// Adds an item the service holds ("mattermost/users"), and gives it as stored (with its id).
        /// </summary>
        public JObject Add(string collection, JObject item) => (JObject)Call(HttpMethod.Post, "/_store/" + collection, item);

        public List<JObject> Items(string collection) => ((JArray)Call(HttpMethod.Get, "/_store/" + collection)).Cast<JObject>().ToList();

        /// <summary>
        /// The next request whose path starts with pathPrefix is answered with this status, body and headers.
        /// </summary>
        public void Fail(string pathPrefix, int status, JToken body = null, Dictionary<string, string> headers = null)
        {
            Call(HttpMethod.Post, "/_fail", new JObject
            {
                ["Path"] = pathPrefix,
                ["Status"] = status,
                ["Body"] = body,
                ["Headers"] = headers == null ? null : JObject.FromObject(headers)
            });
        }

        public List<JObject> Received => ((JArray)Call(HttpMethod.Get, "/_received")).Cast<JObject>().ToList();

        public void Dispose()
        {
            _client.Dispose();
            if (!_process.HasExited)
                _process.Kill();
            _process.WaitForExit();
        }
    }
}
