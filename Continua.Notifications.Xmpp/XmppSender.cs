using System;
using System.Collections.Generic;
using System.Linq;
using Continua.API.PlugIns;
using XmppClient;

namespace Continua.Notifications.Xmpp
{
    /// <summary>
    /// Sends XMPP messages to users and rooms over one client connection, opened on the first
    /// send and opened again after a failure. Errors are collected until ClearErrors; callers
    /// hold Lock around a send and the reading of its errors.
    /// </summary>
    public class XmppSender : IDisposable
    {
        private readonly ISimpleLogger _log;
        private readonly List<string> _errors = new List<string>();
        private readonly HashSet<string> _joinedRooms = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private XmppConnection _connection;
        private string _xmppId;
        private string _server;
        private string _password;
        private int _port;
        private string _networkHost;
        private XmppEncryptionMode _encryptionMode;
        private bool _allowUntrustedCertificates;
        private bool _plaintextAuth;
        private string _resourceName;

        public XmppSender(ISimpleLogger log)
        {
            _log = log;
        }

        public object Lock { get; } = new object();

        /// <summary>
        /// True when the connection failed or was lost, so that sending again may succeed.
        /// </summary>
        public bool Retry { get; private set; }

        public string FirstError => _errors.FirstOrDefault();

        /// <summary>
        /// The settings of the connection; it is opened by the first SendMessage. Compression is
        /// not started by this client.
        /// </summary>
        public void CreateClient(string xmppId, string server, string password, int port, string networkHost, XmppEncryptionMode encryptionMode,
            bool allowUntrustedCertificates, bool autoStartCompression, bool plaintextAuth, string resourceName)
        {
            _xmppId = xmppId;
            _server = server;
            _password = password;
            _port = port;
            _networkHost = networkHost;
            _encryptionMode = encryptionMode;
            _allowUntrustedCertificates = allowUntrustedCertificates;
            _plaintextAuth = plaintextAuth;
            _resourceName = string.IsNullOrWhiteSpace(resourceName) ? "Continua CI" : resourceName;
        }

        /// <summary>
        /// Sends body to user@server, or to the room user@chatService.server when isRoom.
        /// Returns false when it fails, with the reason in the errors.
        /// </summary>
        public bool SendMessage(string user, string server, string body, bool isRoom, string chatService)
        {
            if (_connection == null)
            {
                try
                {
                    _log.Debug("XMPP Sender", "Connecting to XMPP server {0}:{1} as {2}", _server, _port, _xmppId);
                    _connection = new XmppConnection
                    {
                        Tls = _encryptionMode == XmppEncryptionMode.Plaintext ? TlsMode.None : TlsMode.StartTlsWhenOffered,
                        AllowUntrustedCertificates = _allowUntrustedCertificates,
                        PlaintextAuth = _plaintextAuth
                    };
                    _connection.Open(_server, _networkHost, _port, _xmppId, _password, _resourceName);
                }
                catch (Exception ex)
                {
                    CloseConnection();
                    _errors.Add("Could not connect to XMPP server '" + _server + "': " + ex.Message);
                    Retry = true;
                    return false;
                }
            }

            try
            {
                if (isRoom)
                {
                    var roomJid = user + "@" + (string.IsNullOrWhiteSpace(chatService) ? "conference" : chatService) + "." + server;
                    if (!_joinedRooms.Contains(roomJid))
                    {
                        _connection.JoinRoom(roomJid, _resourceName);
                        _joinedRooms.Add(roomJid);
                    }
                    _connection.SendMessage(roomJid, body, true);
                }
                else
                {
                    _connection.SendMessage(user + "@" + server, body, false);
                }

                var errors = _connection.ReadErrors();
                _errors.AddRange(errors);
                return errors.Length == 0;
            }
            catch (Exception ex)
            {
                CloseConnection();
                _errors.Add(ex.Message);
                Retry = true;
                return false;
            }
        }

        public string GetErrors()
        {
            return _errors.Count == 0 ? string.Empty : ": " + string.Join("; ", _errors);
        }

        public void ClearErrors()
        {
            _errors.Clear();
            Retry = false;
        }

        private void CloseConnection()
        {
            _connection?.Dispose();
            _connection = null;
            _joinedRooms.Clear();
        }

        public void Dispose()
        {
            CloseConnection();
        }
    }
}
