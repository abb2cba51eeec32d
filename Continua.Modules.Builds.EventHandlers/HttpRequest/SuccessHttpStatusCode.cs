/*
 * Lists 1xx and 2xx HTTP status codes, each member valued at its own code, so casting OK to int
 * gives 200. Each Description attribute holds display text such as "200: OK".
 */
using System.ComponentModel;

namespace Continua.Modules.Builds.EventHandlers.HttpRequest;

public enum SuccessHttpStatusCode
{
    [Description("100: Continue")]
    Continue = 100,
    [Description("101: Switching Protocols")]
    SwitchingProtocols = 101,
    [Description("200: OK")]
    OK = 200,
    [Description("201: Created")]
    Created = 201,
    [Description("202: Accepted")]
    Accepted = 202,
    [Description("203: Non Authoritative Information")]
    NonAuthoritativeInformation = 203,
    [Description("204: No Content")]
    NoContent = 204,
    [Description("205: Reset Content")]
    ResetContent = 205,
    [Description("206: Partial Content")]
    PartialContent = 206
}
