/*
 * Event data with only a build id; CurrentResult defaults to Success and RelatedStageName stays
 * null.
 */
using Continua.Modules.Builds.API.EventHandlers.Arguments;

namespace Continua.Modules.Builds.EventHandlers.Arguments
{
    public class BeforeBuildStartEventArgs : BuildEventArgs, IBeforeBuildStartEventArgs
    {
        public BeforeBuildStartEventArgs(int buildId) : base(buildId)
        {
        }
    }
}
