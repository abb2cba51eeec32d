/*
 * Stage event data whose agent host name is always null, because the constructor passes null to
 * the base, and which also records the related stage name.
 */
using Continua.Modules.Builds.API.EventHandlers.Arguments;
using System;

namespace Continua.Modules.Builds.EventHandlers.Arguments
{
    public class BeforeStageStartEventArgs : StageEventArgs, IBeforeStageStartEventArgs
    {
        public BeforeStageStartEventArgs(int buildId, Guid stageDefinitionEditId, string relatedStageName, bool isFirstStage, bool isLastStage) : base(buildId, stageDefinitionEditId, isFirstStage, isLastStage, null)
        {
            RelatedStageName = relatedStageName;
        }
    }
}
