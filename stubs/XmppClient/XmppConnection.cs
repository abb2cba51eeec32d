// Stand-in for the XMPP client library of the XMPP notification plug-in (012), which is not served: one client
// connection speaking plain XMPP (RFC 6120: STARTTLS, SASL PLAIN, resource binding; XEP-0045 room join), with only
// what the plug-in's XmppSender calls.
using System;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace XmppClient
{
    public enum TlsMode
    {
        /// <summary>Never start TLS.</summary>
        None,

        /// <summary>Start TLS when the server offers it.</summary>
        StartTlsWhenOffered
    }

    /// <summary>
    /// A client connection: Open connects, signs in and binds a resource; stanzas are then written in order.
    /// Errors the server answers with arrive on the stream and are read by ReadErrors.
    /// </summary>
    public sealed class XmppConnection : IDisposable
    {
        private const string ClientNs = "jabber:client";
        private const string StreamNs = "http://etherx.jabber.org/streams";
        private const string TlsNs = "urn:ietf:params:xml:ns:xmpp-tls";
        private const string SaslNs = "urn:ietf:params:xml:ns:xmpp-sasl";
        private const string BindNs = "urn:ietf:params:xml:ns:xmpp-bind";
        private const string SessionNs = "urn:ietf:params:xml:ns:xmpp-session";
        private static readonly XNamespace Client = ClientNs;

        private TcpClient _tcp;
        private Stream _stream;
        private XmlReader _reader;
        private int _nextId;

        public TlsMode Tls { get; set; } = TlsMode.StartTlsWhenOffered;

        /// <summary>Accept a server certificate that does not validate.</summary>
        public bool AllowUntrustedCertificates { get; set; }

        /// <summary>Allow the password to go over a connection that is not encrypted.</summary>
        public bool PlaintextAuth { get; set; }

        private bool IsEncrypted => _stream is SslStream;

        /// <summary>Connects to networkHost (or server) on port and signs in as user@server/resource.</summary>
        public void Open(string server, string networkHost, int port, string user, string password, string resource)
        {
            _tcp = new TcpClient(string.IsNullOrEmpty(networkHost) ? server : networkHost, port);
            _stream = _tcp.GetStream();
            var features = OpenStream(server);
            if (Tls == TlsMode.StartTlsWhenOffered && features.Element(XName.Get("starttls", TlsNs)) != null)
            {
                Write("<starttls xmlns='" + TlsNs + "'/>");
                if (ReadElement()?.Name.LocalName != "proceed")
                    throw new IOException("The server refused to start TLS");
                var ssl = new SslStream(_stream, false, (s, certificate, chain, errors) => errors == SslPolicyErrors.None || AllowUntrustedCertificates);
                ssl.AuthenticateAsClient(server);
                _stream = ssl;
                features = OpenStream(server);
            }
            else if (features.Element(XName.Get("starttls", TlsNs))?.Element(XName.Get("required", TlsNs)) != null)
            {
                throw new IOException("The server requires TLS");
            }

            var mechanisms = features.Element(XName.Get("mechanisms", SaslNs));
            if (mechanisms == null || mechanisms.Elements().All(m => m.Value != "PLAIN"))
                throw new IOException("The server offers no PLAIN authentication" + (IsEncrypted ? "" : " on a connection without TLS"));
            if (!IsEncrypted && !PlaintextAuth)
                throw new IOException("Plaintext authentication is not allowed on a connection without TLS");
            var credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes("\0" + user + "\0" + password));
            Write("<auth xmlns='" + SaslNs + "' mechanism='PLAIN'>" + credentials + "</auth>");
            var answer = ReadElement();
            if (answer?.Name.LocalName != "success")
                throw new IOException("Authentication failed for " + user + "@" + server + (answer?.Elements().FirstOrDefault() is XElement reason ? ": " + reason.Name.LocalName : ""));

            features = OpenStream(server);
            var bound = Query(new XElement(Client + "iq", new XAttribute("type", "set"),
                new XElement(XName.Get("bind", BindNs), new XElement(XName.Get("resource", BindNs), resource ?? string.Empty))));
            if (bound.Descendants(XName.Get("jid", BindNs)).FirstOrDefault() == null)
                throw new IOException("The server bound no resource");
            if (features.Element(XName.Get("session", SessionNs)) != null)
                Query(new XElement(Client + "iq", new XAttribute("type", "set"), new XElement(XName.Get("session", SessionNs))));
            Write(new XElement(Client + "presence"));
        }

        /// <summary>Enters a room (room@service) under a nickname and waits until the room has taken us in.</summary>
        public void JoinRoom(string roomJid, string nickname)
        {
            Write(new XElement(Client + "presence", new XAttribute("to", roomJid + "/" + nickname),
                new XElement(XName.Get("x", "http://jabber.org/protocol/muc"), new XElement(XName.Get("history", "http://jabber.org/protocol/muc"), new XAttribute("maxstanzas", 0)))));
            for (var element = ReadElement(); element != null; element = ReadElement())
            {
                if (element.Name.LocalName != "presence" || !((string)element.Attribute("from") ?? "").StartsWith(roomJid + "/", StringComparison.OrdinalIgnoreCase))
                    continue;
                if ((string)element.Attribute("type") == "error")
                    throw new IOException("Could not enter room " + roomJid + ": " + ErrorText(element));
                if (element.Descendants().Any(e => e.Name.LocalName == "status" && (string)e.Attribute("code") == "110"))
                    return;
            }
            throw new IOException("The server closed the stream");
        }

        /// <summary>Sends a message of type chat (to a user) or groupchat (to a room).</summary>
        public void SendMessage(string to, string body, bool groupChat)
        {
            Write(new XElement(Client + "message", new XAttribute("to", to), new XAttribute("type", groupChat ? "groupchat" : "chat"),
                new XAttribute("id", "m" + ++_nextId), new XElement(Client + "body", body)));
        }

        /// <summary>
        /// Sends a ping to the server and reads up to its answer: gives the text of every error the server answered
        /// with before it (such as a message that could not be delivered).
        /// </summary>
        public string[] ReadErrors()
        {
            var id = "p" + ++_nextId;
            Write(new XElement(Client + "iq", new XAttribute("type", "get"), new XAttribute("id", id), new XElement(XName.Get("ping", "urn:xmpp:ping"))));
            var errors = new System.Collections.Generic.List<string>();
            for (var element = ReadElement(); element != null; element = ReadElement())
            {
                if (element.Name.LocalName == "iq" && (string)element.Attribute("id") == id)
                    return errors.ToArray();
                if ((string)element.Attribute("type") == "error")
                    errors.Add(element.Name.LocalName + " to " + (string)element.Attribute("from") + ": " + ErrorText(element));
            }
            throw new IOException("The server closed the stream");
        }

        public void Dispose()
        {
            try
            {
                if (_stream != null)
                    Write("</stream:stream>");
            }
            catch (Exception)
            {
            }
            _tcp?.Close();
            _stream = null;
        }

        private static string ErrorText(XElement element)
        {
            var error = element.Element(Client + "error");
            var text = error?.Elements().FirstOrDefault(e => e.Name.LocalName == "text")?.Value;
            return text ?? error?.Elements().FirstOrDefault()?.Name.LocalName ?? "error";
        }

        private XElement Query(XElement iq)
        {
            var id = "q" + ++_nextId;
            iq.SetAttributeValue("id", id);
            Write(iq);
            for (var element = ReadElement(); element != null; element = ReadElement())
            {
                if (element.Name.LocalName != "iq" || (string)element.Attribute("id") != id)
                    continue;
                if ((string)element.Attribute("type") == "error")
                    throw new IOException("The server answered " + iq.Elements().First().Name.LocalName + " with " + ErrorText(element));
                return element;
            }
            throw new IOException("The server closed the stream");
        }

        private XElement OpenStream(string server)
        {
            Write("<?xml version='1.0'?><stream:stream to='" + System.Security.SecurityElement.Escape(server) + "' xmlns='" + ClientNs +
                  "' xmlns:stream='" + StreamNs + "' version='1.0'>");
            _reader = XmlReader.Create(_stream, new XmlReaderSettings { ConformanceLevel = ConformanceLevel.Fragment, IgnoreWhitespace = true });
            while (_reader.Read())
            {
                if (_reader.NodeType == XmlNodeType.Element && _reader.LocalName == "stream")
                    break;
            }
            var features = ReadElement();
            if (features == null || features.Name.LocalName != "features")
                throw new IOException("The server sent no stream features");
            return features;
        }

        private XElement ReadElement()
        {
            while (_reader.Read())
            {
                if (_reader.NodeType == XmlNodeType.EndElement)
                    return null;
                if (_reader.NodeType != XmlNodeType.Element)
                    continue;
                using (var subtree = _reader.ReadSubtree())
                {
                    var element = XElement.Load(subtree);
                    if (element.Name == XName.Get("error", StreamNs))
                        throw new IOException("Stream error: " + (element.Elements().FirstOrDefault()?.Name.LocalName ?? "unknown"));
                    return element;
                }
            }
            return null;
        }

        private void Write(string xml)
        {
            var bytes = Encoding.UTF8.GetBytes(xml);
            _stream.Write(bytes, 0, bytes.Length);
            _stream.Flush();
        }

        private void Write(XElement element)
        {
            Write(element.ToString(SaveOptions.DisableFormatting));
        }
    }
}
