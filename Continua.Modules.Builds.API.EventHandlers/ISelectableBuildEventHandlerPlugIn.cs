using System.Collections.Generic;

namespace Continua.Modules.Builds.API.EventHandlers
{
    /// <summary>
    /// Extension interface to allow plugins that implement this interface to
    /// filter what build events can be selected in the designer
    /// </summary>
    public interface ISelectableBuildEventHandlerPlugIn
    {
        /// <summary>
        /// Get the build events that are available for selection in the designer UI
        /// </summary>
        /// <param name="filter">A filter to only return the events of interest</param>
        /// <returns>A list of selectable build events</returns>
        List<IBuildEventType> GetSelectableEvents(string filter);
    }
}
