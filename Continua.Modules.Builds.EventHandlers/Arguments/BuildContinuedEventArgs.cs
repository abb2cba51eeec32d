/*
 * Holds a build id and a related stage name with the default Success result, the same shape as the
 * before-continue event data.
 */
using Continua.Modules.Builds.API.EventHandlers.Arguments;

namespace Continua.Modules.Builds.EventHandlers.Arguments
{
    public class BuildContinuedEventArgs : BuildEventArgs, IBuildContinuedEventArgs
    {
        public BuildContinuedEventArgs(int buildId, string relatedStageName) : base(buildId)
        {
            RelatedStageName = relatedStageName;
        }
    }
}
