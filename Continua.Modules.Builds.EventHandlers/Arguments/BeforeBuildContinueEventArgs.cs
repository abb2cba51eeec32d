/*
 * Event data holding a build id and a related stage name, with CurrentResult left at the Success
 * default from the base.
 */
using Continua.Modules.Builds.API.EventHandlers.Arguments;

namespace Continua.Modules.Builds.EventHandlers.Arguments;

public class BeforeBuildContinueEventArgs : BuildEventArgs, IBeforeBuildContinueEventArgs
{
    public BeforeBuildContinueEventArgs(int buildId, string relatedStageName) : base(buildId)
    {
        RelatedStageName = relatedStageName;
    }
}
