/*
 * HTTP methods with Description names; PATCH is set explicitly to 6, so no member has value 4 or
 * 5.
 */
using System.ComponentModel;

namespace Continua.Modules.Builds.EventHandlers.HttpRequest;

public enum SupportedHttpMethods
{
    [Description("GET")]
    GET = 0,
    [Description("POST")]
    POST,
    [Description("PUT")]
    PUT,
    [Description("DELETE")]
    DELETE,
    [Description("PATCH")]
    PATCH = 6
}
