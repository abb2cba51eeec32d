/*
 * Adds stage details to the build event data: the stage definition edit id, whether the stage is
 * first or last, and the agent host name. Both constructors assign the same four properties and
 * differ only in whether a result is passed to the base, so the five-argument one leaves Success
 * in place.
 */
using Continua.Modules.Builds.API.EventHandlers.Arguments;
using System;

namespace Continua.Modules.Builds.EventHandlers.Arguments
{
    using Enums = Continua.Modules.Builds.Enums;

    public class StageEventArgs : BuildEventArgs, IStageEventArgs
    {
        public StageEventArgs(int buildId, Guid stageDefinitionEditId, bool isFirstStage, bool isLastStage, string agentHostName) : base(buildId)
        {
            StageDefinitionEditId = stageDefinitionEditId;
            AgentHostName = agentHostName;
            IsFirstStage = isFirstStage;
            IsLastStage = isLastStage;
        }

        public StageEventArgs(int buildId, Guid stageDefinitionEditId, bool isFirstStage, bool isLastStage, string agentHostName, Enums.Result currentResult) : base(buildId, currentResult)
        {
            StageDefinitionEditId = stageDefinitionEditId;
            AgentHostName = agentHostName;
            IsFirstStage = isFirstStage;
            IsLastStage = isLastStage;
        }

        public Guid StageDefinitionEditId { get; set; }

        public bool IsFirstStage { get; set; }

        public bool IsLastStage { get; set; }

        /// <summary>
        /// Null when built through BeforeStageStartEventArgs, which passes null for it.
        /// </summary>
        public string AgentHostName { get; set; }
    }
}
