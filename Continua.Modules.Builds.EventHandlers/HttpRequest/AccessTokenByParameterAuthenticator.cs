/*
 * Adds a fixed access token to each RestSharp request as one named parameter. The ParameterType
 * given to the constructor decides where RestSharp places it, so services that read a token from
 * an ordinary request field can be called.
 */
using RestSharp;
using RestSharp.Authenticators;

namespace Continua.Modules.Builds.EventHandlers.HttpRequest
{
    public class AccessTokenByParameterAuthenticator : IAuthenticator
    {
        #region Private Fields

        private readonly string _accessTokenKey;
        private readonly string _accessToken;
        private readonly ParameterType _parameterType;

        #endregion Private Fields

        #region Constructors

        public AccessTokenByParameterAuthenticator(string accessTokenKey, string accessToken, ParameterType parameterType)
        {
            _accessTokenKey = accessTokenKey;
            _accessToken = accessToken;
            _parameterType = parameterType;
        }

        #endregion Constructors

        #region Public Methods

        public void Authenticate(IRestClient client, IRestRequest request)
        {
            // Only the request is changed. The same key and token are added on every call, so one
            // instance gives identical values to all requests.
            request.AddParameter(_accessTokenKey, _accessToken, _parameterType);
        }

        #endregion Public Methods
    }
}
