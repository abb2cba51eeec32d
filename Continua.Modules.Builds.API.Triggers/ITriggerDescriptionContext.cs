namespace Continua.Modules.Builds.API.Triggers
{
    using System;

    /// <summary>
    /// Context for describing a trigger.
    /// </summary>
    public interface ITriggerDescriptionContext
    {
        /// <summary>
        /// Gets the repository name for the specified ID.
        /// </summary>
        /// <param name="repositoryId">The repository ID.</param>
        /// <returns>The name of the repository.</returns>
        string GetRepositoryName(Guid repositoryId);

        /// <summary>
        /// Gets the name of the configuration, including any
        /// parent folders for the specified ID.
        /// </summary>
        /// <param name="configurationId">The configuration ID.</param>
        /// <returns>The full name of the configuration.</returns>
        string GetFullConfigurationName(Guid configurationId);
    }
}
