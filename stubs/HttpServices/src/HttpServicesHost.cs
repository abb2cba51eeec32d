// Stand-in for the outside HTTP services of the notification and build event handler plug-ins (Slack, Stride,
// Mattermost, HipChat, Teams, GitHub, Bitbucket Server, Octopus Deploy, any HTTP target): an HttpListener on
// 127.0.0.1 that keeps every request it is sent, hands it to the service whose paths it matches, and offers
// control routes under /_ for tests and people (what was received, data to hold, errors to answer with).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace HttpServices
{
    /// <summary>
    /// One request as it arrived, and the status it was answered with.
    /// </summary>
    public sealed class ReceivedRequest
    {
        public int Id { get; set; }
        public DateTime Time { get; set; }
        public string Method { get; set; }
        public string Path { get; set; }
        public string Query { get; set; }
        public Dictionary<string, string> Headers { get; set; }
        public string ContentType { get; set; }
        public string Body { get; set; }
        public string BodyBase64 { get; set; }
        public int Status { get; set; }

        public JToken Json() => string.IsNullOrWhiteSpace(Body) ? null : JToken.Parse(Body);
    }

    /// <summary>
    /// An answer to give instead of the service's own, to the next requests whose path starts with Path.
    /// </summary>
    public sealed class FailRule
    {
        public string Method { get; set; }
        public string Path { get; set; }
        public int Status { get; set; } = 500;
        public JToken Body { get; set; }
        public string ContentType { get; set; }
        public Dictionary<string, string> Headers { get; set; }
        public int Times { get; set; } = 1;
    }

    public sealed class HttpServicesHost : IDisposable
    {
        readonly object _sync = new object();
        readonly List<ReceivedRequest> _received = new List<ReceivedRequest>();
        readonly List<FailRule> _failRules = new List<FailRule>();
        readonly List<StandInService> _services;
        HttpListener _listener;
        Thread _thread;
        int _nextReceivedId;

        public HttpServicesHost(int port = 0)
        {
            Port = port == 0 ? FreePort() : port;
            BaseUrl = "http://127.0.0.1:" + Port;
            Store = new Store();
            _services = new List<StandInService>
            {
                new SlackService(this), new StrideService(this), new MattermostService(this), new HipChatService(this),
                new TeamsService(this), new GitHubService(this), new BitbucketServerService(this),
                new OctopusDeployService(this), new EchoService(this)
            };
            Reset();
        }

        public int Port { get; }

        /// <summary>
        /// http://127.0.0.1:port, with no trailing slash.
        /// </summary>
        public string BaseUrl { get; }

        public Store Store { get; }

        public IList<ReceivedRequest> Received
        {
            get { lock (_sync) return _received.ToList(); }
        }

        public void Start()
        {
            _listener = new HttpListener();
            _listener.Prefixes.Add(BaseUrl + "/");
            _listener.Start();
            _thread = new Thread(Listen) { IsBackground = true, Name = "HttpServices" };
            _thread.Start();
        }

        public void Stop()
        {
            if (_listener == null)
                return;
            _listener.Close();
            _listener = null;
        }

        public void Dispose() => Stop();

        public void ClearReceived()
        {
            lock (_sync) _received.Clear();
        }

        /// <summary>
        /// The next <paramref name="times"/> requests whose path starts with <paramref name="pathPrefix"/> (and of
        /// <paramref name="method"/>, when given) are answered with this status and body instead.
        /// </summary>
        public void Fail(string pathPrefix, int status, JToken body = null, string method = null, int times = 1, Dictionary<string, string> headers = null)
        {
            lock (_sync) _failRules.Add(new FailRule { Path = pathPrefix, Status = status, Body = body, Method = method, Times = times, Headers = headers });
        }

        /// <summary>
        /// Adds (or replaces, by id) an item the services hold, e.g. "octopus/projects", "mattermost/users",
        /// giving it an id as the service would. Returns the item as stored.
        /// </summary>
        public JObject Add(string collection, JObject item)
        {
            lock (_sync)
            {
                var slash = collection.IndexOf('/');
                var family = slash < 0 ? collection : collection.Substring(0, slash);
                var service = _services.FirstOrDefault(s => s.Family == family)
                              ?? throw new ArgumentException("No service is named '" + family + "'");
                return service.Add(collection.Substring(slash + 1), item);
            }
        }

        /// <summary>
        /// Forgets everything: received requests, error answers and held data.
        /// </summary>
        public void Reset()
        {
            lock (_sync)
            {
                _received.Clear();
                _failRules.Clear();
                Store.Clear();
                foreach (var service in _services)
                    service.Initialise();
            }
        }

        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        void Listen()
        {
            var listener = _listener;
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Serve(context));
            }
        }

        void Serve(HttpListenerContext context)
        {
            Exchange exchange;
            try
            {
                exchange = new Exchange(context.Request);
            }
            catch (Exception ex)
            {
                Write(context.Response, 400, "text/plain", Encoding.UTF8.GetBytes(ex.Message), null);
                return;
            }

            lock (_sync)
            {
                try
                {
                    if (exchange.Path.StartsWith("/_"))
                    {
                        Control(exchange);
                    }
                    else
                    {
                        var received = exchange.ToReceived(++_nextReceivedId);
                        _received.Add(received);
                        if (!AnswerFailRule(exchange) && !_services.Any(s => s.Handle(exchange)))
                            exchange.Reply(404, new JObject { ["message"] = "Not Found", ["path"] = exchange.Path });
                        received.Status = exchange.Status;
                    }
                }
                catch (Exception ex)
                {
                    exchange.Reply(500, new JObject { ["message"] = ex.Message });
                }
            }

            Write(context.Response, exchange.Status, exchange.ResponseContentType, exchange.Method == "HEAD" ? null : exchange.ResponseBytes, exchange.ResponseHeaders);
        }

        bool AnswerFailRule(Exchange exchange)
        {
            var rule = _failRules.FirstOrDefault(r => exchange.Path.StartsWith(r.Path ?? "/", StringComparison.OrdinalIgnoreCase)
                                                     && (string.IsNullOrEmpty(r.Method) || r.Method.Equals(exchange.Method, StringComparison.OrdinalIgnoreCase)));
            if (rule == null)
                return false;

            if (--rule.Times <= 0)
                _failRules.Remove(rule);

            if (rule.Body == null || rule.Body.Type == JTokenType.Null)
                exchange.ReplyText(rule.Status, string.Empty, rule.ContentType ?? "text/plain");
            else if (rule.Body.Type == JTokenType.String)
                exchange.ReplyText(rule.Status, rule.Body.Value<string>(), rule.ContentType ?? "text/plain");
            else
                exchange.ReplyText(rule.Status, rule.Body.ToString(Formatting.None), rule.ContentType ?? "application/json; charset=utf-8");

            if (rule.Headers != null)
                foreach (var header in rule.Headers)
                    exchange.ResponseHeaders[header.Key] = header.Value;
            return true;
        }

        /// <summary>
        /// GET/DELETE /_received, POST/DELETE /_fail, GET/POST /_store/{family}/{collection}, DELETE /_store.
        /// </summary>
        void Control(Exchange x)
        {
            var route = x.Segments.Length > 0 ? x.Segments[0] : string.Empty;
            if (route == "_received" && x.Method == "GET")
            {
                var path = x.Query["path"];
                var list = _received.Where(r => path == null || r.Path.StartsWith(path, StringComparison.OrdinalIgnoreCase));
                x.Reply(200, JArray.FromObject(list));
            }
            else if (route == "_received" && x.Method == "DELETE")
            {
                _received.Clear();
                x.Reply(204, null);
            }
            else if (route == "_fail" && x.Method == "POST")
            {
                var rule = x.Json()?.ToObject<FailRule>();
                if (rule == null)
                {
                    x.Reply(400, new JObject { ["message"] = "Send {\"Path\":\"/prefix\",\"Status\":500,\"Body\":...}" });
                    return;
                }
                _failRules.Add(rule);
                x.Reply(201, JObject.FromObject(rule));
            }
            else if (route == "_fail" && x.Method == "DELETE")
            {
                _failRules.Clear();
                x.Reply(204, null);
            }
            else if (route == "_store" && x.Method == "GET")
            {
                var data = Store.ToJson();
                x.Reply(200, x.Segments.Length > 2 ? data[x.Segments[1] + "/" + x.Segments[2]] ?? new JArray() : data);
            }
            else if (route == "_store" && x.Method == "POST" && x.Segments.Length > 2)
            {
                var body = x.Json();
                var items = body is JArray array ? array.OfType<JObject>() : new[] { body as JObject };
                if (items.Any(i => i == null))
                {
                    x.Reply(400, new JObject { ["message"] = "Send a JSON object or an array of objects" });
                    return;
                }
                var stored = new JArray(items.Select(i => Add(x.Segments[1] + "/" + x.Segments[2], i)).ToArray());
                x.Reply(201, body is JArray ? stored : stored[0]);
            }
            else if (route == "_store" && x.Method == "DELETE")
            {
                Reset();
                x.Reply(204, null);
            }
            else
            {
                x.Reply(404, new JObject { ["message"] = "Control routes: GET|DELETE /_received, POST|DELETE /_fail, GET|POST /_store/{family}/{collection}, DELETE /_store" });
            }
        }

        static void Write(HttpListenerResponse response, int status, string contentType, byte[] body, Dictionary<string, string> headers)
        {
            try
            {
                response.StatusCode = status;
                response.StatusDescription = Exchange.Description(status);
                if (headers != null)
                    foreach (var header in headers)
                        response.Headers[header.Key] = header.Value;
                if (body != null && body.Length > 0 && status != 204)
                {
                    response.ContentType = contentType;
                    response.ContentLength64 = body.Length;
                    response.OutputStream.Write(body, 0, body.Length);
                }
                else
                {
                    response.ContentLength64 = 0;
                }
                response.Close();
            }
            catch (Exception)
            {
                // the caller went away
                response.Abort();
            }
        }
    }

    /// <summary>
    /// A request being answered: what came in, and the answer the service puts together.
    /// </summary>
    public sealed class Exchange
    {
        static readonly Encoding StrictUtf8 = new UTF8Encoding(false, true);

        public Exchange(HttpListenerRequest request)
        {
            Method = request.HttpMethod.ToUpperInvariant();
            var rawUrl = request.RawUrl ?? "/";
            var question = rawUrl.IndexOf('?');
            Path = question < 0 ? rawUrl : rawUrl.Substring(0, question);
            QueryString = question < 0 ? string.Empty : rawUrl.Substring(question + 1);
            Query = System.Web.HttpUtility.ParseQueryString(QueryString);
            Segments = Path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
            Headers = request.Headers.AllKeys.ToDictionary(k => k, k => request.Headers[k], StringComparer.OrdinalIgnoreCase);
            ContentType = request.ContentType ?? string.Empty;
            using (var memory = new MemoryStream())
            {
                if (request.HasEntityBody)
                    request.InputStream.CopyTo(memory);
                BodyBytes = memory.ToArray();
            }
            try
            {
                Body = StrictUtf8.GetString(BodyBytes);
            }
            catch (DecoderFallbackException)
            {
                Body = null;
            }
        }

        public string Method { get; }
        public string Path { get; }
        public string QueryString { get; }
        public System.Collections.Specialized.NameValueCollection Query { get; }
        public string[] Segments { get; }
        public Dictionary<string, string> Headers { get; }
        public string ContentType { get; }
        public byte[] BodyBytes { get; }

        /// <summary>
        /// The body as text, or null when it is not UTF-8.
        /// </summary>
        public string Body { get; }

        public int Status { get; private set; } = 200;
        public string ResponseContentType { get; private set; }
        public byte[] ResponseBytes { get; private set; }
        public Dictionary<string, string> ResponseHeaders { get; } = new Dictionary<string, string>();

        public string Header(string name) => Headers.TryGetValue(name, out var value) ? value : null;

        /// <summary>
        /// The token of an "Authorization: Bearer ..." header, or null.
        /// </summary>
        public string Bearer
        {
            get
            {
                var value = Header("Authorization");
                return value != null && value.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) && value.Length > 7 ? value.Substring(7).Trim() : null;
            }
        }

        /// <summary>
        /// The body parsed as JSON, or null when it is empty or not JSON.
        /// </summary>
        public JToken Json()
        {
            if (string.IsNullOrWhiteSpace(Body))
                return null;
            try
            {
                return JToken.Parse(Body);
            }
            catch (JsonException)
            {
                return null;
            }
        }

        public void Reply(int status, JToken json)
        {
            if (json == null)
                ReplyText(status, string.Empty, null);
            else
                ReplyText(status, json.ToString(Formatting.None), "application/json; charset=utf-8");
        }

        public void ReplyText(int status, string text, string contentType)
        {
            Status = status;
            ResponseContentType = contentType;
            ResponseBytes = Encoding.UTF8.GetBytes(text ?? string.Empty);
        }

        public ReceivedRequest ToReceived(int id) => new ReceivedRequest
        {
            Id = id,
            Time = DateTime.UtcNow,
            Method = Method,
            Path = Path,
            Query = QueryString,
            Headers = new Dictionary<string, string>(Headers),
            ContentType = ContentType,
            Body = Body,
            BodyBase64 = Body == null ? Convert.ToBase64String(BodyBytes) : null
        };

        public static string Description(int status)
        {
            switch (status)
            {
                case 200: return "OK";
                case 201: return "Created";
                case 202: return "Accepted";
                case 204: return "No Content";
                case 400: return "Bad Request";
                case 401: return "Unauthorized";
                case 403: return "Forbidden";
                case 404: return "Not Found";
                case 405: return "Method Not Allowed";
                case 409: return "Conflict";
                case 422: return "Unprocessable Entity";
                case 429: return "Too Many Requests";
                case 500: return "Internal Server Error";
                case 502: return "Bad Gateway";
                case 503: return "Service Unavailable";
                default: return "Status " + status;
            }
        }
    }

    /// <summary>
    /// What the services hold, by collection ("octopus/projects", "github/releases", ...), as JSON objects.
    /// </summary>
    public sealed class Store
    {
        readonly Dictionary<string, List<JObject>> _collections = new Dictionary<string, List<JObject>>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, int> _counters = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        public List<JObject> Items(string collection)
        {
            if (!_collections.TryGetValue(collection, out var items))
                _collections[collection] = items = new List<JObject>();
            return items;
        }

        public int Next(string counter)
        {
            _counters.TryGetValue(counter, out var value);
            return _counters[counter] = value + 1;
        }

        public JObject Find(string collection, string key, string value, StringComparison comparison = StringComparison.Ordinal) =>
            Items(collection).FirstOrDefault(i => string.Equals((string)i[key], value, comparison));

        /// <summary>
        /// Adds the item, or replaces the one with the same value of idKey.
        /// </summary>
        public JObject Put(string collection, string idKey, JObject item)
        {
            var items = Items(collection);
            var index = items.FindIndex(i => string.Equals((string)i[idKey], (string)item[idKey], StringComparison.Ordinal));
            if (index < 0)
                items.Add(item);
            else
                items[index] = item;
            return item;
        }

        public void Clear()
        {
            _collections.Clear();
            _counters.Clear();
        }

        public JObject ToJson() => new JObject(_collections.Select(c => new JProperty(c.Key, new JArray(c.Value.ToArray()))));
    }

    /// <summary>
    /// One outside service: it answers the requests whose paths are its own, and holds its data in the store
    /// under "family/collection".
    /// </summary>
    public abstract class StandInService
    {
        protected StandInService(HttpServicesHost host)
        {
            Host = host;
        }

        protected HttpServicesHost Host { get; }
        protected Store Store => Host.Store;

        public abstract string Family { get; }

        /// <summary>
        /// Answers the request and returns true when its path is this service's.
        /// </summary>
        public abstract bool Handle(Exchange x);

        /// <summary>
        /// Puts in the data the service has before anyone uses it.
        /// </summary>
        public virtual void Initialise()
        {
        }

        /// <summary>
        /// Adds an item a test or person gives; the default gives it an "id" when it has none.
        /// </summary>
        public virtual JObject Add(string collection, JObject item)
        {
            if (item["id"] == null)
                item["id"] = Store.Next(Family).ToString();
            return Store.Put(Collection(collection), "id", item);
        }

        protected string Collection(string name) => Family + "/" + name;

        protected List<JObject> Items(string name) => Store.Items(Collection(name));

        protected static string NewGuid() => Guid.NewGuid().ToString();

        protected static bool Is(Exchange x, string method, int segments) => x.Method == method && x.Segments.Length == segments;

        protected static string Iso(DateTime time) => time.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
    }
}
