/*
 * Task states with explicit values from 1 to 8; no member uses 7.
 */
namespace Continua.Modules.Builds.EventHandlers.PlugIns.OctopusDeploy;

public enum TaskState
{
    Queued = 1,
    Executing = 2,
    Failed = 3,
    Cancelled = 4,
    TimedOut = 5,
    Success = 6,
    Cancelling = 8
}
