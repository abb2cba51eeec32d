/*
 * Base event data for every build and stage event here. The constructors chain from parameterless,
 * to id, to id plus result, so Success is set first and is overwritten only when a result is
 * passed. RelatedStageName stays null unless a subclass sets it.
 */
using Continua.Modules.Builds.API.EventHandlers.Arguments;

namespace Continua.Modules.Builds.EventHandlers.Arguments
{
    using Enums = Continua.Modules.Builds.Enums;

    public class BuildEventArgs : IBuildEventArgs
    {
        public BuildEventArgs()
        {
            // Every event reports Success unless a constructor is given an explicit result.
            CurrentResult = Enums.Result.Success;
        }

        public BuildEventArgs(int buildId) : this()
        {
            BuildId = buildId;
        }

        public BuildEventArgs(int buildId, Enums.Result currentResult) : this(buildId)
        {
            CurrentResult = currentResult;
        }
        
        public int BuildId { get; set; }

        public Enums.Result CurrentResult { get; set; }

        public string RelatedStageName { get; set; }
    }
}
