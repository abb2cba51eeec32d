/*
 * Scope levels a change can target: global, project or configuration.
 */
namespace Continua.Web.Builds.Utils
{
    public enum ScopeChangeType
    {
        Global,
        Project,
        Configuration
    }
}
