// Stand-in for the vendor's cloud action queue that the Webhook (035) and Zapier (036) plug-ins
// poll: an HttpListener on 127.0.0.1 that hands out ids (GET /webhook/v1/register_user as JSON,
// GET /generate_id as hex text), keeps the last action sent to each id and answers
// GET /get_status/{id} with it (404 for an id that has no action yet).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using Newtonsoft.Json;

namespace VendorCloud
{
    public class StatusLightService : LocalService
    {
        private readonly Dictionary<string, Dictionary<string, string>> _lastActions = new Dictionary<string, Dictionary<string, string>>();
        private readonly HashSet<string> _ids = new HashSet<string>();
        private readonly Random _random = new Random();
        private int _actionCount;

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

        protected override (int status, string body, string contentType) Answer(HttpListenerRequest request)
        {
            var path = request.Url.AbsolutePath;
            lock (_lastActions)
            {
                if (FailureStatus != 0)
                {
                    return (FailureStatus, null, null);
                }
                if (path == "/webhook/v1/register_user")
                {
                    return (200, JsonConvert.SerializeObject(new Dictionary<string, object> { ["userId"] = NewId() }), "application/json");
                }
                if (path == "/generate_id")
                {
                    return (200, NewId(), "text/plain");
                }
                if (path.StartsWith("/get_status/") && _lastActions.TryGetValue(path.Substring("/get_status/".Length), out var action))
                {
                    return (200, JsonConvert.SerializeObject(action), "application/json");
                }
                return (404, null, null);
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
    }
}
