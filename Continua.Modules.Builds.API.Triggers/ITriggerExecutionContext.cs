using System;

namespace Continua.Modules.Builds.API.Triggers
{
    /// <summary>
    /// Context for a trigger execution.
    /// </summary>
    public interface ITriggerExecutionContext
    {
        /// <summary>
        /// Gets a value indicating whether the trigger has been
        /// triggered since its properties were last modified.
        /// </summary>
        /// <remarks>True when the trigger has never had a value for 
        /// the <see cref="LastTriggered"/> property set. False 
        /// otherwise.</remarks>
        bool TriggeredSinceModification { get; }

        /// <summary>
        /// Gets the last time the trigger was triggered in Coordinated Universal Time (UTC).
        /// Returns <c>null</c> when the build configuration has
        /// never been triggered. This means that the configuration should be triggered.
        /// </summary>
        DateTime? LastTriggered { get; }

        /// <summary>
        /// The last time, the properties this trigger were modified in Coordinated Universal Time (UTC).
        /// </summary>
        DateTime LastModified { get; }

        /// <summary>
        /// The current time in Coordinated Universal Time (UTC) when the
        /// trigger was executed.
        /// </summary>
        DateTime Time { get; }

        /// <summary>
        /// The name of the trigger.
        /// </summary>
        string TriggerName { get; }
    }
}
