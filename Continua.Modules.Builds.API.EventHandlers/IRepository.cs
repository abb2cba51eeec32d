namespace Continua.Modules.Builds.API.EventHandlers
{
    /// <summary>
    /// A repository as defined within the context of a build event.
    /// </summary>
    public interface IRepository
    {
        /// <summary>
        /// Readable name for the repository Configured Message:
        /// </summary>
        System.String Name { get; set; }

        /// <summary>
        /// Specify whether the repository will be enabled for all new builds (to ensure backwards compatibility) Configured Message:
        /// </summary>
        System.Boolean Enabled { get; set; }

        /// <summary>
        /// Gets the URL used in the underlying repository plugin to connect to the underlying repository:
        /// </summary>
        System.String RepositoryUrl { get; }
    }
}
