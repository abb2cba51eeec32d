using Continua.Shared.Utils;
using Continua.Stepping.Common;

namespace Continua.Modules.Builds.API.EventHandlers
{
    /// <summary>
    /// Build event that can trigger a build event handler.
    /// </summary>
    public interface IBuildEventType : IEnumeration
    {
        /// <summary>
        /// Returns whether the event potentially provides a status to the build.
        /// </summary>
        System.Boolean HasStatus { get; }

        /// <summary>
        /// Whether the event is related to a stage
        /// </summary>
        System.Boolean IsStageEvent { get; }

        /// <summary>
        /// Using MessageLocationType we determine if downstream we should generated a stage message or a build one (only on an Error case)
        /// </summary>
        MessageLocationType MessageLocation { get; }
    }
}
