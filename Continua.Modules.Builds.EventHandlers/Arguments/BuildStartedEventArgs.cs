/*
 * Carries only a build id, and CurrentResult keeps the Success default.
 */
using Continua.Modules.Builds.API.EventHandlers.Arguments;

namespace Continua.Modules.Builds.EventHandlers.Arguments;

public class BuildStartedEventArgs : BuildEventArgs, IBuildStartedEventArgs
{
    public BuildStartedEventArgs(int buildId) : base(buildId)
    {
    }
}
