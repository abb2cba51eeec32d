// Stand-in for the vendor's cloud action queue that the Webhook (035) and Zapier (036) plug-ins
// poll: an HttpListener on 127.0.0.1 that hands out ids (GET /webhook/v1/register_user as JSON,
// GET /generate_id as hex text), keeps the last action sent to each id and answers
// GET /get_status/{id} with it (404 for an id that has no action yet).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace VendorCloud
{
    public class StatusLightService : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly Dictionary<string, Dictionary<string, string>> _lastActions = new Dictionary<string, Dictionary<string, string>>();
        private readonly HashSet<string> _ids = new HashSet<string>();
        private readonly Random _random = new Random();
        private int _actionCount;

        public StatusLightService()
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
        /// When not 0, every request is answered with this status, as the service does when it
        /// fails.
        /// </summary>
        public int FailureStatus { get; set; }

        /// <summary>
        /// What a webhook or Zap does: queues an action for an id; it replaces the id's last one.
        /// </summary>
        public void SendAction(string id, string actionType, string actionData, string customColor = null, DateTime? createdUtc = null)
        {
            lock (_lastActions)
            {
                _lastActions[id] = new Dictionary<string, string>
                {
                    ["id"] = (++_actionCount).ToString(CultureInfo.InvariantCulture),
                    ["actionType"] = actionType,
                    ["actionData"] = actionData,
                    ["customColor"] = customColor,
                    ["created"] = (createdUtc ?? DateTime.UtcNow).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                };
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

                var path = context.Request.Url.AbsolutePath;
                var status = 200;
                string body = null;
                var contentType = "application/json";
                lock (_lastActions)
                {
                    if (FailureStatus != 0)
                    {
                        status = FailureStatus;
                    }
                    else if (path == "/webhook/v1/register_user")
                    {
                        body = JsonConvert.SerializeObject(new Dictionary<string, object> { ["userId"] = NewId() });
                    }
                    else if (path == "/generate_id")
                    {
                        body = NewId();
                        contentType = "text/plain";
                    }
                    else if (path.StartsWith("/get_status/") && _lastActions.TryGetValue(path.Substring("/get_status/".Length), out var action))
                    {
                        body = JsonConvert.SerializeObject(action);
                    }
                    else
                    {
                        status = 404;
                    }
                }

                context.Response.StatusCode = status;
                if (body != null)
                {
                    var bytes = Encoding.UTF8.GetBytes(body);
                    context.Response.ContentType = contentType;
                    context.Response.ContentLength64 = bytes.Length;
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                }
                context.Response.Close();
            }
        }

        private string NewId()
        {
            string id;
            do
            {
                id = _random.Next(0x100000, 0x7fffffff).ToString("x", CultureInfo.InvariantCulture);
            } while (!_ids.Add(id));
            return id;
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
