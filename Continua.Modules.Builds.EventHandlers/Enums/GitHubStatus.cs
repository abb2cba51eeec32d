/*
 * Four status values with implicit numbers 0 to 3, starting at Pending.
 */
namespace Continua.Modules.Builds.EventHandlers.Enums
{
    public enum GitHubStatus
    {
        Pending,
        Success,
        Error,
        Failure
    }
}
