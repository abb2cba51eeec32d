/*
 * Stage event data with an agent host name and a related stage name. Its parameters come in the
 * same order as StageStartedEventArgs, with relatedStageName last, so callers must not swap the
 * two strings.
 */
using Continua.Modules.Builds.API.EventHandlers.Arguments;
using System;

namespace Continua.Modules.Builds.EventHandlers.Arguments
{
    public class SendingStageToAgentEventArgs : StageEventArgs, ISendingStageToAgentEventArgs
    {
        public SendingStageToAgentEventArgs(int buildId, Guid stageDefinitionEditId, bool isFirstStage, bool isLastStage, string agentHostName, string relatedStageName) : base(buildId, stageDefinitionEditId, isFirstStage, isLastStage, agentHostName)
        {
            RelatedStageName = relatedStageName;
        }
    }
}
