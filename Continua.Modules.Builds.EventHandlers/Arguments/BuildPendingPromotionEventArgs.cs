/*
 * Event data holding a build id and a related stage name, with the result kept at the Success
 * default from BuildEventArgs.
 */
using Continua.Modules.Builds.API.EventHandlers.Arguments;

namespace Continua.Modules.Builds.EventHandlers.Arguments;

public class BuildPendingPromotionEventArgs : BuildEventArgs, IBuildPendingPromotionEventArgs
{
    public BuildPendingPromotionEventArgs(int buildId, string relatedStageName) : base(buildId)
    {
        RelatedStageName = relatedStageName;
    }
}
