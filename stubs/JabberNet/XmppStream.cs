// Stand-in for the JabberNet XMPP library (not served): the connection half of the client.
using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using JabberNet.bedrock;

namespace JabberNet.jabber.connection
{
    /// <summary>
    /// One XMPP client connection: Connect runs the stream on a thread of its own and raises
    /// OnError when it fails; elements that arrive after the stream is set up go to OnElement.
    /// </summary>
    public abstract class XmppStream
    {
        private readonly object _writeLock = new object();
        private TcpClient _tcp;
        private Stream _stream;
        private XmlReader _reader;
        private volatile bool _closing;

        public string Server { get; set; }
        public string NetworkHost { get; set; }
        public int Port { get; set; } = 5222;

        /// <summary>Seconds to wait before connecting again after the connection is lost; below 0, never.</summary>
        public float AutoReconnect { get; set; } = 30f;

        public event ExceptionHandler OnError;
        public event RemoteCertificateValidationCallback OnInvalidCertificate;

        public void Connect()
        {
            _closing = false;
            new Thread(Run) { IsBackground = true, Name = "XMPP " + Server }.Start();
        }

        public void Close()
        {
            _closing = true;
            try
            {
                Write("</stream:stream>");
            }
            catch (Exception)
            {
            }
            _tcp?.Close();
        }

        private void Run()
        {
            var authenticated = false;
            try
            {
                _tcp = new TcpClient(string.IsNullOrEmpty(NetworkHost) ? Server : NetworkHost, Port);
                _stream = _tcp.GetStream();
                var features = OpenStream();
                if (features.Element(XName.Get("starttls", XmppNamespaces.Tls)) != null)
                {
                    Write("<starttls xmlns='" + XmppNamespaces.Tls + "'/>");
                    if (ReadElement().Name.LocalName != "proceed")
                        throw new IOException("The server refused TLS");
                    var ssl = new SslStream(_stream, false, ValidateCertificate);
                    ssl.AuthenticateAsClient(Server);
                    _stream = ssl;
                    features = OpenStream();
                }

                Login(features);
                authenticated = true;
                for (var element = ReadElement(); element != null; element = ReadElement())
                    OnElement(element);
                if (!_closing)
                    throw new IOException("The server closed the stream");
            }
            catch (Exception ex)
            {
                _tcp?.Close();
                if (_closing)
                    return;
                OnError?.Invoke(this, ex);
                if (authenticated && AutoReconnect >= 0)
                {
                    Thread.Sleep(TimeSpan.FromSeconds(AutoReconnect));
                    if (!_closing)
                        Connect();
                }
            }
        }

        private bool ValidateCertificate(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate,
            System.Security.Cryptography.X509Certificates.X509Chain chain, SslPolicyErrors errors)
        {
            if (errors == SslPolicyErrors.None)
                return true;
            return OnInvalidCertificate != null && OnInvalidCertificate(sender, certificate, chain, errors);
        }

        /// <summary>Signs in and binds a resource on a stream whose features are given.</summary>
        protected abstract void Login(XElement features);

        /// <summary>Handles one stanza of the running stream.</summary>
        protected abstract void OnElement(XElement element);

        /// <summary>Starts a new stream (at first and after TLS or SASL) and returns its features.</summary>
        protected XElement OpenStream()
        {
            Write("<?xml version='1.0'?><stream:stream to='" + System.Security.SecurityElement.Escape(Server) + "' xmlns='" + XmppNamespaces.Client +
                  "' xmlns:stream='" + XmppNamespaces.Stream + "' version='1.0'>");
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

        /// <summary>The next whole child element of the stream, or null at its end.</summary>
        protected XElement ReadElement()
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
                    if (element.Name == XName.Get("error", XmppNamespaces.Stream))
                        throw new IOException(element.ToString());
                    return element;
                }
            }
            return null;
        }

        protected void Write(string xml)
        {
            var bytes = Encoding.UTF8.GetBytes(xml);
            lock (_writeLock)
            {
                _stream.Write(bytes, 0, bytes.Length);
                _stream.Flush();
            }
        }

        protected void Write(XElement element)
        {
            Write(element.ToString(SaveOptions.DisableFormatting));
        }
    }
}
