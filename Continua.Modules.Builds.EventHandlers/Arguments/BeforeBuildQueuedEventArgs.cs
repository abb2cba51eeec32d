/*
 * Event data carrying only a build id; the base constructor sets CurrentResult to Success.
 */
using Continua.Modules.Builds.API.EventHandlers.Arguments;

namespace Continua.Modules.Builds.EventHandlers.Arguments;

public class BeforeBuildQueuedEventArgs : BuildEventArgs, IBeforeBuildQueuedEventArgs
{
    public BeforeBuildQueuedEventArgs(int buildId) : base(buildId)
    {
    }
}
