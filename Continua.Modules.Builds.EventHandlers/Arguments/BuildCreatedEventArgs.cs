/*
 * Event data carrying only a build id, with the default Success result.
 */
using Continua.Modules.Builds.API.EventHandlers.Arguments;

namespace Continua.Modules.Builds.EventHandlers.Arguments;

public class BuildCreatedEventArgs : BuildEventArgs, IBuildCreatedEventArgs
{
    public BuildCreatedEventArgs(int buildId) : base(buildId)
    {
    }
}
