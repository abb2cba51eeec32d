/*
 * Event data that takes an explicit result, unlike most build events here, which keep the Success
 * default set by BuildEventArgs.
 */
using Continua.Modules.Builds.API.EventHandlers.Arguments;

namespace Continua.Modules.Builds.EventHandlers.Arguments;

using Enums = Continua.Modules.Builds.Enums;

public class BuildCompletedEventArgs : BuildEventArgs, IBuildCompletedEventArgs
{
    public BuildCompletedEventArgs(int buildId, Enums.Result currentResult) : base(buildId, currentResult)
    {
    }
}
