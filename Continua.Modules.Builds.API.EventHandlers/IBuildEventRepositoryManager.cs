using System.Collections.Generic;
using Continua.Modules.Builds.API.Common;
using Continua.Modules.Builds.Enums;
using Continua.Stepping.Common;
using System;

namespace Continua.Modules.Builds.API.EventHandlers
{
    /// <summary>
    /// Represents the operations available for interacting with a repository from a build event.
    /// </summary>
    public interface IBuildEventRepositoryManager
    {
        /// <summary>
        /// Sets up stepping log, should be called before any more calls made 
        /// </summary>
        /// <param name="log"></param>
        void SetUpSteppingLog(ISteppingLog log);

        /// <summary>
        /// Gets the <see cref="IRepository" /> by ID from the build context's repository manager.
        /// </summary>
        /// <param name="repositoryId">The ID of the repository.</param>
        /// <returns>The repository requested, or null if the repository cannot be found.</returns>
        IRepository GetRepositoryById(System.Guid repositoryId);

        /// <summary>
        /// Checks if a repository is tag aware
        /// </summary>
        /// <param name="repositoryId">The repository id</param>
        /// <returns></returns>
        Boolean IsRepositoryTagAware(Guid repositoryId);

        /// <summary>
        /// Add changesets to the repository
        /// </summary>
        /// <param name="repositoryId"></param>
        /// <param name="changesets"></param>
        /// <param name="tags"></param>
        void AddChangesets(Guid repositoryId, List<IChangeset> changesets, List<IRevisionTag> tags);

        /// <summary>
        /// Validate the name of a tag
        /// </summary>
        /// <param name="tagName">The tag name to validate</param>
        /// <param name="repositoryId">The id of the repository for which the tag name should be validated</param>
        void ValidateTagName(string tagName, Guid repositoryId);
    
        /// <summary>
        /// Tags the repository revision for the current build.
        /// </summary>
        /// <param name="repositoryId">The id of the repository for which the changeset should be tagged.</param>
        /// <param name="buildId">The id of the build</param>
        /// <param name="tagName">The tag name</param>
        /// <param name="tagComment">The tag comment</param>
        /// <param name="updateExisting">If a tag with the same tag name exists, flag whether it should be updated or not</param>
        /// <param name="changesetToTag">The changeset to apply the tag to</param>
        /// <param name="allowTaggingExistingTagChangeset">Flag whether a changeset with an existing tag should be tagged</param>
        /// <param name="logBuildMessages">Whether build messages should be logged for this operation</param>
        /// <param name="tagUpdated">Whether the tag has been updated or not</param>
        /// <returns>The new tagged changeset</returns>
        IChangeset CreateTag(
            Guid repositoryId,
            Int32 buildId,
            String tagName,
            String tagComment,
            Boolean updateExisting,
            TaggingChangesetType changesetToTag,
            Boolean allowTaggingExistingTagChangeset,
            Boolean logBuildMessages,
            ref Result tagUpdated);

        /// <summary>
        /// Deletes the tag in the repository from the current build.
        /// </summary>
        /// <param name="repositoryId">The id of the repository for which the changeset should be tagged.</param>
        /// <param name="buildId">The id of the build</param>
        /// <param name="tagName">The tag name</param>
        /// <param name="tagComment">The tag comment</param>
        /// <param name="logBuildMessages">Whether build messages should be logged for this operation</param>
        /// <param name="name"></param>
        /// <param name="tagDeleted">Whether the tag has been deleted or not</param>
        /// <returns>The changeset the tag was removed from</returns>
        IChangeset DeleteTag(Guid repositoryId, Int32 buildId, string tagName, string tagComment, Boolean logBuildMessages,
            Boolean name, ref Result tagDeleted);

        /// <summary>
        /// Force update of the repository
        /// </summary>
        /// <param name="repositoryId">The repository id</param>
        void ForcePoll(Guid repositoryId);

        /// <summary>
        /// Get the test or live Git commit of the repository in Git Commitish (hash @ {timestamp}) format
        /// </summary>
        string GetGitCommitish(Guid repositoryId, Int32 buildId, ReleaseCommitType commitType, bool logBuildMessages, ref Result result);
    }
}
