/*
 * Holds a build id and a related stage name, and is exposed through the same
 * IBeforeBuildContinueEventArgs interface as the before-continue event data.
 */
using Continua.Modules.Builds.API.EventHandlers.Arguments;

namespace Continua.Modules.Builds.EventHandlers.Arguments
{
    public class BeforeBuildStageRequeuedEventArgs : BuildEventArgs, IBeforeBuildContinueEventArgs
    {
        public BeforeBuildStageRequeuedEventArgs(int buildId, string relatedStageName) : base(buildId)
        {
            RelatedStageName = relatedStageName;
        }
    }
}
