using Continua.Modules.Builds.API.Common;
using JetBrains.Annotations;
using System;
using System.Collections.Generic;
using System.Threading;

namespace Continua.Modules.Builds.API.Repositories
{
    /// <summary>
    /// Represents the interface for the repository context that is passed to plug-ins/triggers.
    /// </summary>
    [PublicAPI]
    public interface IRepositoryExecutionContext : IRepositoryExpansionContext
    {
        /// <summary>
        /// Performs operations needed at the end of a single operation (get source/get changesets)
        /// </summary>
        void ResetCurrentOperation();

        /// <summary>
        /// Set the next currentOperation part (ex. getting changesets, getting source, finding changesets)
        /// </summary>
        /// <param name="currentOperation">The next step in the process</param>
        void SetCurrentOperation(string currentOperation);

        /// <summary>
        /// The current execution id.  Used by the plug-in context for storing results/crash reports per execution.
        /// </summary>
        [PublicAPI]
        Guid ExecutionId { get; }

        /// <summary>
        /// Cancellation token that maintains complete cancellation for the agent job.
        /// </summary>
        [PublicAPI]
        CancellationTokenSource CancelTokenSource { get; }

        /// <summary>
        /// Cancellation token that only inhibits operations until the source is reset.
        /// </summary>
        [PublicAPI]
        CancellationTokenSource ResetCancelTokenSource { get; }

        /// <summary>
        /// Server properties validated by the repository plug-in.
        /// </summary>
        [PublicAPI]
        IDictionary<string, string> ServerProperties { get; }

        /// <summary>
        /// Whether this context is being executed on an agent.
        /// </summary>
        [PublicAPI]
        bool IsOnAgent { get; }

        /// <summary>
        /// Requests that the repository plug-in 
        /// </summary>
        [PublicAPI]
        void RequestTerminate(bool resetting = false);

        /// <summary>
        /// Sets the execution cancellation tokens.
        /// </summary>
        [PublicAPI]
        void SetCancellationTokens();

        /// <summary>
        /// The most recent cached update.  Writes must cascade to the cached data and the adjusted version saved.
        /// </summary>
        [PublicAPI]
        DateTime LatestCachedUpdate { get; set; }

        /// <summary>
        /// The last time this context was checked to see if the repo had been updated.
        /// </summary>
        [PublicAPI]
        DateTime LastChecked { get; set; }

        /// <summary>
        /// The repository internal changeset ID of the most recently discovered changeset.
        /// Will be associated with changesets downloaded in the next check.
        /// </summary>
        [PublicAPI]
        int LastChangeSetID { get; set; }

        /// <summary>
        /// The repository internal changeset revision of the most recently discovered changeset.
        /// Will be associated with changesets downloaded in the next check.
        /// </summary>
        [PublicAPI]
        string LastChangeSetRevision { get; set; }

        /// <summary>
        /// The repository internal changeset branch of the most recently discovered changeset.
        /// Will be associated with changesets downloaded in the next check.
        /// </summary>
        [PublicAPI]
        string LastChangeSetBranch { get; set; }

        /// <summary>
        /// The repository internal changeset date of the most recently discovered changeset.
        /// Will be associated with changesets downloaded in the next check.
        /// </summary>
        [PublicAPI]
        DateTime? LastChangeSetDateTime { get; set; }

        /// <summary>
        /// The shorter version of the repository's unique identifier.
        /// </summary>
        [PublicAPI]
        string RepositoryShortId { get; }

        /// <summary>
        /// The repository's unique identifier.
        /// </summary>
        [PublicAPI]
        Guid RepositoryId { get; }

        /// <summary>
        /// The number of seconds before the repository activity should timeout.  Set at -1 to infinitely wait.
        /// </summary>
        [PublicAPI]
        int RepositoryTimeout { get; }

        /// <summary>
        /// The repository's state storage.
        /// </summary>
        [PublicAPI]
        Dictionary<string, string> RepositoryState { get; }

        /// <summary>
        /// The repository's friendly name.
        /// </summary>
        [PublicAPI]
        string RepositoryName { get; }

        /// <summary>
        /// Factory class for creating Revision Tags.
        /// </summary>
        [PublicAPI]
        ITagFactory RevisionTagFactory { get; }

        /// <summary>
        /// Factory class for creating Tag Info.
        /// </summary>
        [PublicAPI]
        ITagInfoFactory TagInfoFactory { get; }

        /// <summary>
        /// Factory class for creating changesets.
        /// </summary>
        [PublicAPI]
        IChangesetFactory ChangesetFactory { get; }

        /// <summary>
        /// Factory class for creating repository branches.
        /// </summary>
        [PublicAPI]
        IRepositoryBranchFactory BranchFactory { get; }

        /// <summary>
        /// Gets or sets the open branch hash code.
        /// </summary>
        [PublicAPI]
        string OpenBranchListHashCode { get; set; }

        /// <summary>
        /// Save the state of the plug-in
        /// </summary>
        void SaveRepoData();

        /// <summary>
        /// Represents the build option to checkout files.
        /// </summary>
        [PublicAPI]
        bool CheckoutFiles { get; }

        /// <summary>
        /// Paths to exclude from a specific build.
        /// </summary>
        [PublicAPI]
        string PathExcludePatterns { get; set; }

        /// <summary>
        /// Paths to include from a specific build.
        /// </summary>
        [PublicAPI]
        string PathIncludePatterns { get; set; }

        /// <summary>
        /// The repository internal changeset ID of the most recently discovered changeset from the previous build.
        /// </summary>
        [PublicAPI]
        int PreviousLastChangeSetID { get; set; }

        /// <summary>
        /// The repository internal changeset revision of the most recently discovered changeset from the previous build (previous build in the context of concurrent builds).
        /// </summary>
        [PublicAPI]
        string PreviousLastChangeSetRevision { get; set; }

        /// <summary>
        /// The repository internal changeset date of the most recently discovered changeset from the previous build (previous build in the context of concurrent builds).
        /// </summary>
        [PublicAPI]
        DateTime? PreviousLastChangeSetDateTime { get; set; }

        /// <summary>
        /// The repository internal changeset BRANCH of the most recently discovered changeset from the previous build (previous build in the context of concurrent builds).
        /// </summary>
        [PublicAPI]
        string PreviousLastChangeSetBranch { get; set; }

        /// <summary>
        /// Whether this is a full clone or a partial one.
        /// </summary>
        [PublicAPI]
        bool? IsFullClone { get; set; }

    }

    /// <summary>
    /// Interface for implementing an expansion capability
    /// </summary>
    [PublicAPI]
    public interface IRepositoryExpansionContext : IDisposable
    {
        /// <summary>
        /// Expand any expressions in a string
        /// </summary>
        [PublicAPI]
        string ExpandQueryExpression(string expression, bool throwOnError = true);
        /// <summary>
        /// Check if a string is an expression
        /// </summary>
        [PublicAPI]
        (bool, string) ValidateExpression(string text);

    }
}
