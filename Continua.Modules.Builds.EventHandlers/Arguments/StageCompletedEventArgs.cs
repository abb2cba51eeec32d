/*
 * Stage event data that passes an explicit result through the six-argument StageEventArgs
 * constructor. Its stageDefinitionId argument is stored as StageDefinitionEditId, and
 * RelatedStageName is never set, so it stays null.
 */
using Continua.Modules.Builds.API.EventHandlers.Arguments;
using System;

namespace Continua.Modules.Builds.EventHandlers.Arguments
{
    using Enums = Continua.Modules.Builds.Enums;

    public class StageCompletedEventArgs : StageEventArgs, IStageCompletedEventArgs
    {
        public StageCompletedEventArgs(int buildId, Guid stageDefinitionId, bool isFirstStage, bool isLastStage, string agentHostName, Enums.Result currentResult) : base(buildId, stageDefinitionId, isFirstStage, isLastStage, agentHostName, currentResult)
        {
        }
    }
}
