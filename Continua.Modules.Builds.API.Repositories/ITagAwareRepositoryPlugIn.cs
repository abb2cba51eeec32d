using System.Collections.Generic;
using Continua.Modules.Builds.API.Common;
using JetBrains.Annotations;

namespace Continua.Modules.Builds.API.Repositories
{
    /// <summary>
    /// Plug-ins that read, create, update and delete repository tags; CanUpdateTags and
    /// TagNamesAreCaseSensitive tell callers which operations are allowed.
    /// </summary>
    [PublicAPI]
    public interface ITagAwareRepositoryPlugIn
    {
        /// <summary>
        /// Specifies how the repository tags are monitored during a change check.
        /// </summary>
        [PublicAPI]
        TagsMode TagMonitoringMode { get; set; }

        /// <summary>
        /// Whether the repository has been configured to create a new changeset when a tag has changed (not just been added).
        /// </summary>
        [PublicAPI]
        bool PersistTagChangeChangesets { get; }

        /// <summary>
        /// Whether to ignore tags when querying the repository.
        /// </summary>
        [PublicAPI]
        bool IgnoreTags { get; }

        /// <summary>
        /// Gets the revision tags from a specified folder.
        /// </summary>
        /// <param name="context">The repository execution context.</param>
        /// <param name="factory">The tag factory.</param>
        /// <param name="folder">The changeset folder to retrieve repository tags for.</param>
        [PublicAPI]
        List<IRevisionTag> GetTags(IRepositoryExecutionContext context, ITagFactory factory, string folder);

        /// <summary>
        /// Validates the tag name from a repository point of view.
        /// </summary>
        /// <param name="tagName">The proposed tag name.</param>
        [PublicAPI]
        void ValidateTagName(string tagName);

        /// <summary>
        /// Creates a new tag in the repository.
        /// </summary>
        /// <param name="context">The repository execution context.</param>
        /// <param name="cache">The cache.</param>
        /// <param name="tagName">The tag name.</param>
        /// <param name="comment">The tag comment.</param>
        /// <param name="username">The current user.</param>
        /// <param name="changesetToTag">The changeset to tag.</param>
        /// <param name="updateExisting">When true, the tag will be updated if it exists.  Otherwise an exception will be thrown.</param>
        [PublicAPI]
        IChangeset CreateTag(
            IRepositoryExecutionContext context,
            IRepositoryCache cache,
            string tagName,
            string comment,
            string username,
            IChangeset changesetToTag,
            bool updateExisting);

        /// <summary>
        /// Deletes a tag in the repository.
        /// </summary>
        /// <param name="context">The repository execution context.</param>
        /// <param name="cache">The repository cache.</param>
        /// <param name="tagName">The tag name.</param>
        /// <param name="comment">The tag deletion comment.</param>
        /// <param name="username">The current user.</param>
        [PublicAPI]
        IChangeset DeleteTag(
            IRepositoryExecutionContext context,
            IRepositoryCache cache,
            string tagName, 
            string comment,
            string username);

        /// <summary>
        /// Whether rename operations on tags require case sensitive exact match to work.
        /// </summary>
        [PublicAPI]
        bool TagNamesAreCaseSensitive { get; }

        /// <summary>
        /// Whether the repository plug-in can update existing tags to a different VCS revision.
        /// </summary>
        [PublicAPI]
        bool CanUpdateTags { get; }

        /// <summary>
        /// Targeted functionality to return Encrypted Commit Password
        /// </summary>
        string GetCommitPassword();

        /// <summary>
        /// Whether the plugin can change tags on existing changesets. 
        /// </summary>
        bool CanTagExistingTagChanges { get; }
    }
}
