// Stand-in for System.DirectoryServices bound to Active Directory. Mono's copy lacks what LdapUtilities calls:
// its DirectoryEntry.NativeObject is not implemented, it binds with "DOMAIN\user" as given (only Active Directory
// takes that name) and it gives every value as a string. Only the members LdapUtilities calls are here. They hand
// on to Mono's Novell.Directory.Ldap and do what Active Directory does for these calls:
//   - a path is LDAP://host[:port][/dn]; with no dn the entry is the directory's naming context (from its root DSE);
//   - a "DOMAIN\user" name is looked up as sAMAccountName=user (searched with no bind), then bound by its DN;
//   - a bind is made when NativeObject, Properties or a search first needs it; a rejected name or password throws
//     DirectoryServicesCOMException, a server that cannot be reached throws COMException;
//   - values of attributes with a binary syntax in the directory's schema (such as objectSid) come as byte[].
using System.Runtime.InteropServices;
using Novell.Directory.Ldap;

namespace System.DirectoryServices
{
    public class DirectoryEntry : IDisposable
    {
        private const int ServerNotOperational = unchecked((int)0x8007203A);
        private const int LogonFailure = unchecked((int)0x8007052E);
        private const int Failure = unchecked((int)0x80004005);

        private readonly string _server;
        private readonly string _host;
        private readonly int _port = LdapConnection.DEFAULT_PORT;
        private readonly string _username;
        private readonly string _password;
        private string _distinguishedName;
        private LdapConnection _connection;
        private PropertyCollection _properties;

        public DirectoryEntry(string path) : this(path, null, null)
        {
        }

        public DirectoryEntry(string path, string username, string password)
        {
            var rest = path.Substring("LDAP://".Length);
            var slash = rest.IndexOf('/');
            _server = slash < 0 ? rest : rest.Substring(0, slash);
            _distinguishedName = slash < 0 ? "" : rest.Substring(slash + 1);

            var colon = _server.LastIndexOf(':');
            _host = colon < 0 ? _server : _server.Substring(0, colon);
            if (colon >= 0)
                _port = int.Parse(_server.Substring(colon + 1));

            _username = username;
            _password = password;
        }

        /// <summary>
        /// Binds to the directory with the entry's credentials (once) and gives the connection.
        /// </summary>
        public object NativeObject
        {
            get { return Bind(); }
        }

        /// <summary>
        /// The entry's attributes, read from the directory on first use.
        /// </summary>
        public PropertyCollection Properties
        {
            get
            {
                if (_properties == null)
                {
                    var connection = Bind();
                    try
                    {
                        var entry = connection.Read(_distinguishedName);
                        _properties = new PropertyCollection(entry.getAttributeSet(), connection.FetchSchema(connection.GetSchemaDN()));
                    }
                    catch (LdapException ex)
                    {
                        throw ToComException(ex);
                    }
                }
                return _properties;
            }
        }

        /// <summary>
        /// Searches the subtree under this entry and gives the DN of the first match, or null.
        /// </summary>
        internal string FindOne(string filter, string[] propertiesToLoad)
        {
            var connection = Bind();
            try
            {
                var constraints = new LdapSearchConstraints { MaxResults = 1 };
                var results = connection.Search(_distinguishedName, LdapConnection.SCOPE_SUB, filter, propertiesToLoad, false, constraints);
                return results.hasMore() ? results.next().DN : null;
            }
            catch (LdapException ex)
            {
                throw ToComException(ex);
            }
        }

        /// <summary>
        /// The entry with the given DN on the same server, with the same credentials.
        /// </summary>
        internal DirectoryEntry GetEntry(string distinguishedName)
        {
            return new DirectoryEntry("LDAP://" + _server + "/" + distinguishedName, _username, _password);
        }

        private LdapConnection Bind()
        {
            if (_connection != null)
                return _connection;

            var connection = new LdapConnection();
            try
            {
                connection.Connect(_host, _port);
                var namingContext = GetNamingContext(connection);
                if (_distinguishedName.Length == 0)
                    _distinguishedName = namingContext;

                if (_username != null)
                {
                    // A simple bind with a name and no password is an anonymous bind (RFC 4513); Active Directory
                    // refuses a sign-in with an empty password.
                    if (string.IsNullOrEmpty(_password))
                        throw new LdapException("Invalid Credentials", LdapException.INVALID_CREDENTIALS, null, (string)null);

                    var backslash = _username.IndexOf('\\');
                    var bindName = backslash < 0 ? _username : FindAccount(connection, namingContext, _username.Substring(backslash + 1));
                    connection.Bind(LdapConnection.Ldap_V3, bindName, _password);
                }
            }
            catch (LdapException ex)
            {
                if (connection.Connected)
                    connection.Disconnect();
                throw ToComException(ex);
            }

            _connection = connection;
            return connection;
        }

        /// <summary>
        /// Active Directory gives its domain as defaultNamingContext; other directories list their naming contexts.
        /// </summary>
        private static string GetNamingContext(LdapConnection connection)
        {
            var rootDse = connection.Read("", new[] { "defaultNamingContext", "namingContexts" });
            var namingContext = rootDse.getAttribute("defaultNamingContext") ?? rootDse.getAttribute("namingContexts");
            return namingContext == null ? "" : namingContext.StringValueArray[0];
        }

        /// <summary>
        /// The DN of the account with the given sAMAccountName; an unknown name is refused as a wrong sign-in.
        /// </summary>
        private static string FindAccount(LdapConnection connection, string namingContext, string accountName)
        {
            var filter = "(sAMAccountName=" + EscapeFilterValue(accountName) + ")";
            var results = connection.Search(namingContext, LdapConnection.SCOPE_SUB, filter, new[] { LdapConnection.NO_ATTRS }, false);
            if (!results.hasMore())
                throw new LdapException("Invalid Credentials", LdapException.INVALID_CREDENTIALS, null, (string)null);
            return results.next().DN;
        }

        private static string EscapeFilterValue(string value)
        {
            return value.Replace("\\", "\\5c").Replace("*", "\\2a").Replace("(", "\\28").Replace(")", "\\29").Replace("\0", "\\00");
        }

        private static Exception ToComException(LdapException ex)
        {
            switch (ex.ResultCode)
            {
                case LdapException.CONNECT_ERROR:
                case LdapException.SERVER_DOWN:
                    return new COMException("The server is not operational. " + ex.Message, ServerNotOperational);
                case LdapException.INVALID_CREDENTIALS:
                    return new DirectoryServicesCOMException("The user name or password is incorrect.", LogonFailure, ex);
                default:
                    return new DirectoryServicesCOMException(ex.LdapErrorMessage ?? ex.Message, Failure, ex);
            }
        }

        public void Dispose()
        {
            if (_connection != null && _connection.Connected)
                _connection.Disconnect();
            _connection = null;
        }
    }
}
