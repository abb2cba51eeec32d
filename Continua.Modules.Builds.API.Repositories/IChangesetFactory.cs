using Continua.Modules.Builds.API.Common;
using System;
using Continua.Modules.Builds.Enums;
using JetBrains.Annotations;

namespace Continua.Modules.Builds.API.Repositories
{
    /// <summary>
    /// Plug-ins build changesets and their files through this factory rather than constructing them
    /// directly.
    /// </summary>
    [PublicAPI]
    public interface IChangesetFactory
    {
        /// <summary>
        /// Creates a new changeset.
        /// </summary>
        /// <param name="branch">The repository branch for which the changeset has been created.</param>
        /// <param name="userName">The user who committed the changeset.</param>
        /// <param name="created">The changeset created date.</param>
        /// <param name="changesetReference">The changeset reference number.</param>
        /// <param name="comment">The comment</param>
        /// <param name="triggerBuild">Whether the changeset tries to trigger a build.</param>
        IChangeset Create(IRepositoryBranch branch, string userName, DateTime created,
            string changesetReference, string comment = null, string parents = null, bool triggerBuild = true, int orderNumber = 0);

        /// <summary>
        /// Creates a new file associated with the specified changeset.
        /// </summary>
        /// <param name="changeset">The changeset to which the file is associated.</param>
        /// <param name="repositoryPath">The full url (URI) to the file.</param>
        /// <param name="relativePath">The relative path of the file within the repository.</param>
        /// <param name="name">The name of the file.</param>
        /// <param name="date">The file modified date.</param>
        IChangesetFile CreateFile(IChangeset changeset, string repositoryPath, string relativePath, string name, DateTime date);

        /// <summary>
        /// Creates a new file associated with the specified changeset.
        /// </summary>
        /// <param name="changeset">The changeset to which the file is associated.</param>
        /// <param name="repositoryPath">The full url (URI) to the file.</param>
        /// <param name="relativePath">The relative path of the file within the repository.</param>
        /// <param name="name">The name of the file.</param>
        /// <param name="date">The file modified date.</param>
        /// <param name="action">The file action.</param>
        IChangesetFile CreateFile(IChangeset changeset, string repositoryPath, string relativePath, string name, DateTime date, RepositoryAction action, string actionName);

        /// <summary>
        /// Creates a new file associated with the specified changeset.
        /// </summary>
        /// <param name="changeset">The changeset to which the file is associated.</param>
        /// <param name="repositoryPath">The full url (URI) to the file.</param>
        /// <param name="relativePath">The relative path of the file within the repository.</param>
        /// <param name="name">The name of the file.</param>
        /// <param name="date">The file modified date.</param>
        /// <param name="version">The file version.</param>
        /// <param name="action">The file action.</param>
        /// <param name="username">The username.</param>
        /// <param name="actionName">The display name of the action.</param>
        IChangesetFile CreateFile(IChangeset changeset, string repositoryPath, string relativePath, string name,
            DateTime date, string version, RepositoryAction action, string actionName, string username);
    }
}
