/*
 * Stage event data with an agent host name and a related stage name, built with the default
 * Success result, taking its arguments in the same order as SendingStageToAgentEventArgs.
 */
using Continua.Modules.Builds.API.EventHandlers.Arguments;
using System;

namespace Continua.Modules.Builds.EventHandlers.Arguments
{
    public class StageStartedEventArgs : StageEventArgs, IStageStartedEventArgs
    {
        public StageStartedEventArgs(int buildId, Guid stageDefinitionEditId, bool isFirstStage, bool isLastStage, string agentHostName, string relatedStageName) : base(buildId, stageDefinitionEditId, isFirstStage, isLastStage, agentHostName)
        {
            RelatedStageName = relatedStageName;
        }
    }
}
