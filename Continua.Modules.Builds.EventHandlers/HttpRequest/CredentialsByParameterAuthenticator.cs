/*
 * Adds a username and password to each RestSharp request as two named parameters, both placed by
 * the same ParameterType, for services that read credentials from ordinary request fields.
 */
using RestSharp;
using RestSharp.Authenticators;

namespace Continua.Modules.Builds.EventHandlers.HttpRequest
{
    public class CredentialsByParameterAuthenticator : IAuthenticator
    {
        #region Private Fields

        private readonly string _usernameKey;
        private readonly string _username;
        private readonly string _passwordKey;
        private readonly string _password;
        private readonly ParameterType _parameterType;

        #endregion Private Fields

        #region Constructors

        public CredentialsByParameterAuthenticator(string usernameKey, string username, string passwordKey, string password, ParameterType parameterType)
        {
            _usernameKey = usernameKey;
            _username = username;
            _passwordKey = passwordKey;
            _password = password;
            _parameterType = parameterType;
        }

        #endregion Constructors

        #region Public Methods

        public void Authenticate(IRestClient client, IRestRequest request)
        {
            // The username is added before the password. Both keys are used exactly as given, and
            // no null or empty check is made before adding them.
            request.AddParameter(_usernameKey, _username, _parameterType);
            request.AddParameter(_passwordKey, _password, _parameterType);
        }

        #endregion Public Methods
    }
}
