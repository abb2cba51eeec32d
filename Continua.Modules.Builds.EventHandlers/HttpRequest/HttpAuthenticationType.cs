/*
 * Authentication choices for a request; None comes last, so its value is 4.
 */
namespace Continua.Modules.Builds.EventHandlers.HttpRequest;

public enum HttpAuthenticationType
{
    Basic,
    Ntlm,
    AccessTokenAsParameter,
    CredentialsAsParameters,
    None
}
