using System;

namespace Continua.Modules.Builds.API.EventHandlers.Context
{
    /// <summary>
    /// The context available during description
    /// </summary>
    public interface IBuildEventHandlerDescriptionContext
    {
        /// <summary>
        /// Gets the name of the given repository ID
        /// </summary>
        /// <param name="repositoryId"></param>
        /// <returns></returns>
        String GetRepositoryName(Guid repositoryId);

        /// <summary>
        /// Gets the name of the given stage ID
        /// </summary>
        /// <param name="stageDefinitionEditId"></param>
        /// <returns></returns>
        String GetStageName(Guid stageDefinitionEditId);

        /// <summary>
        /// Gets or sets the configuration version id that the description is for (this will ultimately be used to help with resolving of any tag names that are linked to azure devops work item links)
        /// </summary>
        Guid ConfigurationVersionId { get; set; }
    }
}
