using System;

namespace Continua.Modules.Builds.API.EventHandlers
{
    /// <summary>
    /// Extension interface for build event handlers plugins that require a repository to use.
    /// </summary>
    public interface IRepositoryBuildEventHandlerPlugIn
    {
        /// <summary>
        /// The repository id to use.
        /// </summary>
        Guid RepositoryId { get; set; }
    }
}
