using JetBrains.Annotations;

namespace Continua.Modules.Builds.API.Repositories
{
    /// <summary>
    /// Clean should run only after every changeset has been linked to its cached files.
    /// </summary>
    [PublicAPI]
    public interface IRepositoryCache
    {
        /// <summary>
        /// The target repository cache folder.
        /// </summary>
        string Folder { get; }

        /// <summary>
        /// Checks whether the specified repository cache revision already exists (has been cached).
        /// </summary>
        bool RevisionExists();

        /// <summary>
        /// Creates the repository cache folder if it does not exist.
        /// </summary>
        void CreateFolderIfMissing();

        /// <summary>
        /// Removes the revision specific cache folder.
        /// This should be called by plug-ins after all changesets have been associated with their respective cached files.
        /// </summary>
        void Clean(bool workingFolderOnly = true);

        /// <summary>
        /// Create a file to be checked in when changesets are empty.
        /// </summary>
        void CreateDummyFileForEmptyChangeset();
    }
}
