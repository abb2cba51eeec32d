using System;
using System.Collections.Generic;

namespace Continua.Modules.Builds.API.EventHandlers
{
    /// <summary>
    /// Extension interface to allow plugins that implement this interface to
    /// determine the edit Id of stages used in build events
    /// </summary>
    public interface ISelectableStagesPlugIn
    {
        /// <summary>
        /// Gets the stage edit identifiers associated with each of the stages property names
        /// </summary>
        /// <returns>The dictionary containing pairs of stage edit identifier and stage property names</returns>
        IDictionary<String, Guid> GetStageDefinitionIds();

        /// <summary>
        /// Updates the dictionary containing stage edit identifier and stage property names
        /// </summary>
        /// <param name="newStageDefinitionPropertyIds">New stage edit identifiers</param>
        void UpdateStageDefinitionIds(IDictionary<String, Guid> newStageDefinitionPropertyIds);
    }
}
