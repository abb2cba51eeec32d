// Stand-in for the JabberNet XMPP library (not served): the client half (sign-in and presence).
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using JabberNet.bedrock;
using JabberNet.jabber.connection;
using JabberNet.jabber.protocol.client;

namespace JabberNet.jabber.client
{
    public delegate void PresenceHandler(object sender, Presence pres);

    public class JabberClient : XmppStream
    {
        private static readonly XNamespace Client = XmppNamespaces.Client;
        private const string Resource = "Jabber.Net";

        public string User { get; set; }
        public string Password { get; set; }
        public bool AutoPresence { get; set; } = true;
        public bool AutoRoster { get; set; } = true;

        /// <summary>The full address the server bound this connection to.</summary>
        public JID JID { get; private set; }

        public event ObjectHandler OnAuthenticate;
        public event PresenceHandler OnPresence;

        /// <summary>Sends the user's presence; priority below 0 leaves it out.</summary>
        public void Presence(PresenceType type, string status, string show, int priority)
        {
            var presence = new XElement(Client + "presence");
            if (type != PresenceType.available)
                presence.SetAttributeValue("type", type.ToString());
            if (!string.IsNullOrEmpty(show))
                presence.Add(new XElement(Client + "show", show));
            if (!string.IsNullOrEmpty(status))
                presence.Add(new XElement(Client + "status", status));
            if (priority >= 0)
                presence.Add(new XElement(Client + "priority", priority));
            Write(presence);
        }

        protected override void Login(XElement features)
        {
            var mechanisms = features.Element(XName.Get("mechanisms", XmppNamespaces.Sasl));
            // Only SASL PLAIN is tried here; JabberNet also supports other SASL mechanisms, such
            // as DIGEST-MD5.
            if (mechanisms == null || mechanisms.Elements().All(m => m.Value != "PLAIN"))
                throw new IOException("The server offers no PLAIN sign-in");
            var credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes("\0" + User + "\0" + Password));
            Write("<auth xmlns='" + XmppNamespaces.Sasl + "' mechanism='PLAIN'>" + credentials + "</auth>");
            if (ReadElement()?.Name.LocalName != "success")
                throw new IOException("Authentication failed");

            features = OpenStream();
            var bind = new XElement(Client + "iq", new XAttribute("type", "set"), new XAttribute("id", "bind_1"),
                new XElement(XName.Get("bind", XmppNamespaces.Bind), new XElement(XName.Get("resource", XmppNamespaces.Bind), Resource)));
            Write(bind);
            var bound = ReadElement()?.Descendants(XName.Get("jid", XmppNamespaces.Bind)).FirstOrDefault();
            if (bound == null)
                throw new IOException("The server bound no resource");
            JID = new JID(bound.Value);
            if (features.Element(XName.Get("session", XmppNamespaces.Session)) != null)
            {
                Write(new XElement(Client + "iq", new XAttribute("type", "set"), new XAttribute("id", "session_1"),
                    new XElement(XName.Get("session", XmppNamespaces.Session))));
            }

            OnAuthenticate?.Invoke(this);
            if (AutoRoster)
                Write(new XElement(Client + "iq", new XAttribute("type", "get"), new XAttribute("id", "roster_1"),
                    new XElement(XName.Get("query", XmppNamespaces.Roster))));
            if (AutoPresence)
                Presence(PresenceType.available, null, null, 0);
        }

        protected override void OnElement(XElement element)
        {
            if (element.Name.LocalName != "presence" || OnPresence == null)
                return;
            var type = PresenceType.available;
            if (element.Attribute("type") != null && !Enum.TryParse((string)element.Attribute("type"), out type))
                return;
            var from = (string)element.Attribute("from");
            OnPresence(this, new Presence
            {
                From = from != null ? new JID(from) : JID.BareJID,
                Type = type,
                Show = (string)element.Element(Client + "show"),
                Status = (string)element.Element(Client + "status")
            });
        }
    }
}
