/*
 * Three build states with implicit values 0, 1 and 2: in progress, successful and failed.
 */
namespace Continua.Modules.Builds.EventHandlers.Enums
{
    public enum BitbucketServerBuildStatus
    {
        InProgress,
        Successful,
        Failed
    }
}
