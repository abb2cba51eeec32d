// Stand-in for the JabberNet XMPP library (not served): only the types and members the Jabber
// plug-in (014) calls. The client in XmppStream.cs/JabberClient.cs speaks plain XMPP (RFC 6120:
// STARTTLS, SASL PLAIN, resource binding, presence).
using System;
using JabberNet.jabber;

namespace JabberNet
{
    public static class XmppNamespaces
    {
        public const string Client = "jabber:client";
        public const string Stream = "http://etherx.jabber.org/streams";
        public const string Tls = "urn:ietf:params:xml:ns:xmpp-tls";
        public const string Sasl = "urn:ietf:params:xml:ns:xmpp-sasl";
        public const string Bind = "urn:ietf:params:xml:ns:xmpp-bind";
        public const string Session = "urn:ietf:params:xml:ns:xmpp-session";
        public const string Roster = "jabber:iq:roster";
    }
}

namespace JabberNet.bedrock
{
    public delegate void ExceptionHandler(object sender, Exception ex);

    public delegate void ObjectHandler(object sender);
}

namespace JabberNet.jabber
{
    /// <summary>An XMPP address: user@server/resource.</summary>
    public class JID
    {
        public JID(string jid)
        {
            var slash = jid.IndexOf('/');
            Resource = slash >= 0 ? jid.Substring(slash + 1) : null;
            var bare = slash >= 0 ? jid.Substring(0, slash) : jid;
            var at = bare.IndexOf('@');
            User = at >= 0 ? bare.Substring(0, at) : null;
            Server = at >= 0 ? bare.Substring(at + 1) : bare;
        }

        public JID(string user, string server, string resource)
        {
            User = user;
            Server = server;
            Resource = resource;
        }

        public string User { get; }
        public string Server { get; }
        public string Resource { get; }

        public JID BareJID => new JID(User, Server, null);

        public override string ToString()
        {
            return (User != null ? User + "@" : "") + Server + (Resource != null ? "/" + Resource : "");
        }
    }
}

namespace JabberNet.jabber.protocol.client
{
    /// <summary>
    /// This stub has only three values, whereas JabberNet's enum also has subscribe, subscribed,
    /// unsubscribe, unsubscribed, probe and error, so JabberClient.OnElement drops presences of
    /// those types.
    /// </summary>
    public enum PresenceType
    {
        available,
        unavailable,
        invisible
    }

    public class Presence
    {
        public JID From { get; set; }
        public PresenceType Type { get; set; }
        public string Show { get; set; }
        public string Status { get; set; }
    }
}
