/*
 * Event data with just a build id, so CurrentResult keeps the base default of Success.
 */
using Continua.Modules.Builds.API.EventHandlers.Arguments;

namespace Continua.Modules.Builds.EventHandlers.Arguments
{
    public class BuildStoppingEventArgs : BuildEventArgs, IBuildStoppingEventArgs
    {
        public BuildStoppingEventArgs(int buildId) : base(buildId)
        {
        }
    }
}
