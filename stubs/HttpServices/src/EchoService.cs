// Stand-in for any HTTP target of the HTTP request build event handler: every method on /echo and below is answered
// with what was received (method, path, query, headers, cookies, body, form fields and files), as JSON, or as XML when
// the request's Content-Type names XML (or its Accept names XML and not JSON), so that the handler's status checks and
// JSONPath/XPath reads can run.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace HttpServices
{
    /// <summary>
    /// Any method on /echo[/...] (ServerUrl http://127.0.0.1:port/echo): 200 with the request as JSON
    /// {method, path, query, headers, cookies, contentType, body, json, form, files:[{name, fileName, contentType,
    /// length, content}]}, or as XML &lt;request&gt; with the same names.
    /// </summary>
    public sealed class EchoService : StandInService
    {
        static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        public EchoService(HttpServicesHost host) : base(host)
        {
        }

        public override string Family => "echo";

        public override bool Handle(Exchange x)
        {
            if (x.Path != "/echo" && !x.Path.StartsWith("/echo/"))
                return false;

            var query = Pairs(x.Query);
            var headers = x.Headers.OrderBy(h => h.Key).Select(h => Tuple.Create(h.Key, h.Value)).ToList();
            var cookies = (x.Header("Cookie") ?? string.Empty).Split(';').Select(c => c.Trim()).Where(c => c.Contains('='))
                .Select(c => Tuple.Create(c.Substring(0, c.IndexOf('=')), c.Substring(c.IndexOf('=') + 1))).ToList();
            var form = new List<Tuple<string, string>>();
            var files = new List<JObject>();
            if (x.ContentType.StartsWith("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase))
                form = Pairs(System.Web.HttpUtility.ParseQueryString(x.Body ?? string.Empty));
            else if (x.ContentType.StartsWith("multipart/form-data", StringComparison.OrdinalIgnoreCase))
                ReadMultipart(x, form, files);

            var accept = x.Header("Accept") ?? string.Empty;
            var xml = x.ContentType.IndexOf("xml", StringComparison.OrdinalIgnoreCase) >= 0
                      || accept.IndexOf("xml", StringComparison.OrdinalIgnoreCase) >= 0 && accept.IndexOf("json", StringComparison.OrdinalIgnoreCase) < 0;
            if (xml)
            {
                var request = new XElement("request",
                    new XElement("method", x.Method),
                    new XElement("path", x.Path),
                    new XElement("query", query.Select(p => new XElement("param", new XAttribute("name", p.Item1), p.Item2))),
                    new XElement("headers", headers.Select(p => new XElement("header", new XAttribute("name", p.Item1), p.Item2))),
                    new XElement("cookies", cookies.Select(p => new XElement("cookie", new XAttribute("name", p.Item1), p.Item2))),
                    new XElement("contentType", x.ContentType),
                    new XElement("body", x.Body ?? string.Empty),
                    new XElement("form", form.Select(p => new XElement("field", new XAttribute("name", p.Item1), p.Item2))),
                    new XElement("files", files.Select(f => new XElement("file", f.Properties().Select(p => new XAttribute(p.Name, (string)p.Value ?? string.Empty))))));
                x.ReplyText(200, new XDocument(request).ToString(), "text/xml; charset=utf-8");
            }
            else
            {
                x.Reply(200, new JObject
                {
                    ["method"] = x.Method,
                    ["path"] = x.Path,
                    ["query"] = ToJson(query),
                    ["headers"] = ToJson(headers),
                    ["cookies"] = ToJson(cookies),
                    ["contentType"] = x.ContentType,
                    ["body"] = x.Body,
                    ["json"] = x.Json(),
                    ["form"] = ToJson(form),
                    ["files"] = new JArray(files.ToArray())
                });
            }
            return true;
        }

        /// <summary>
        /// Splits a multipart/form-data body into its fields and files.
        /// </summary>
        static void ReadMultipart(Exchange x, List<Tuple<string, string>> form, List<JObject> files)
        {
            var boundary = x.ContentType.Split(';').Select(p => p.Trim()).FirstOrDefault(p => p.StartsWith("boundary=", StringComparison.OrdinalIgnoreCase));
            if (boundary == null)
                return;
            var marker = "--" + boundary.Substring(9).Trim('"');
            var text = Latin1.GetString(x.BodyBytes);
            foreach (var part in text.Split(new[] { marker }, StringSplitOptions.None).Skip(1))
            {
                if (part.StartsWith("--"))
                    break;
                var split = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                if (split < 0)
                    continue;
                var partHeaders = part.Substring(0, split).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                var content = part.Substring(split + 4);
                if (content.EndsWith("\r\n"))
                    content = content.Substring(0, content.Length - 2);
                var disposition = partHeaders.FirstOrDefault(h => h.StartsWith("Content-Disposition", StringComparison.OrdinalIgnoreCase)) ?? string.Empty;
                var name = Parameter(disposition, "name");
                var fileName = Parameter(disposition, "filename");
                var bytes = Latin1.GetBytes(content);
                if (fileName == null)
                {
                    form.Add(Tuple.Create(name, Encoding.UTF8.GetString(bytes)));
                    continue;
                }
                var type = partHeaders.FirstOrDefault(h => h.StartsWith("Content-Type", StringComparison.OrdinalIgnoreCase));
                files.Add(new JObject
                {
                    ["name"] = name,
                    ["fileName"] = fileName,
                    ["contentType"] = type?.Substring(type.IndexOf(':') + 1).Trim(),
                    ["length"] = bytes.Length,
                    ["content"] = Encoding.UTF8.GetString(bytes)
                });
            }
        }

        static string Parameter(string header, string name)
        {
            foreach (var piece in header.Split(';').Select(p => p.Trim()))
                if (piece.StartsWith(name + "=", StringComparison.OrdinalIgnoreCase))
                    return piece.Substring(name.Length + 1).Trim('"');
            return null;
        }

        static List<Tuple<string, string>> Pairs(NameValueCollection values) =>
            values.AllKeys.Where(k => k != null).SelectMany(k => values.GetValues(k).Select(v => Tuple.Create(k, v))).ToList();

        static JObject ToJson(IEnumerable<Tuple<string, string>> pairs)
        {
            var json = new JObject();
            foreach (var pair in pairs)
                json[pair.Item1] = json[pair.Item1] == null ? pair.Item2 : json[pair.Item1] + "," + pair.Item2;
            return json;
        }
    }
}
