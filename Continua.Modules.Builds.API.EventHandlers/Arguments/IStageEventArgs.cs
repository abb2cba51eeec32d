using System;

namespace Continua.Modules.Builds.API.EventHandlers.Arguments
{
    /// <summary>
    /// Contains all information from a build stage event.
    /// </summary>
    public interface IStageEventArgs
    {
        /// <summary>
        /// The stage definition identifier that triggered the event (will compare equal with one of the Guid values returned via ISelectableStagesPlugIn's GetStageDefinitionIds() method).
        /// </summary>
        Guid StageDefinitionEditId { get; set; }

        /// <summary>
        /// Whether the relevant event was triggered by the the first stage in the configuration.
        /// </summary>
        bool IsFirstStage { get; set; }

        /// <summary>
        /// Whether the relevant event was triggered by the last stage in the configuration.
        /// </summary>
        bool IsLastStage { get; set; }

        /// <summary>
        /// The host name of the agent executing the stage that this plugin is being executed within
        /// </summary>
        string AgentHostName { get; set; }
    }
}
