using System;

namespace Continua.Modules.Builds.API.Triggers
{
    /// <summary>
    /// Interface to be implemented by an executable trigger
    /// </summary>
    public interface IExecutableTriggerPlugin
    {
        /// <summary>
        /// Executes the trigger
        /// </summary>
        bool Execute(ITriggerExecutionContext context);
        /// <summary>
        /// Gets if this trigger require its execution in an asynchronous manner
        /// </summary>
        bool ExecuteAsynchronously { get; }
        /// <summary>
        /// Gets the corrected last triggered time
        /// </summary>
        DateTime? CorrectedLastTriggeredTime { get; }
    }
}
