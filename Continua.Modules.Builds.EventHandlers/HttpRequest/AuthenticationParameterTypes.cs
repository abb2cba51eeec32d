/*
 * Places an authentication value can go: cookie, form, header or query string.
 */
namespace Continua.Modules.Builds.EventHandlers.HttpRequest;

public enum AuthenticationParameterTypes
{
    Cookie,
    Form,
    Header,
    QueryString
}
