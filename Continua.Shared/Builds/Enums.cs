using System;

namespace Continua.Modules.Builds.Enums
{
    /// <summary>
    /// The result of a build, a stage or a build event handler.
    /// </summary>
    public enum Result
    {
        Success,
        Warning,
        Error,
        Failure,
        Aborted,
        StopRequested,
        SetBuildStatusToFail,
        Completed,
        WaitingForUser,
        SuccessButPendingPromotion,
        WarningsButPendingPromotion
    }

    /// <summary>
    /// Which build changeset is tagged.
    /// </summary>
    public enum TaggingChangesetType
    {
        FirstChangesetAssociatedWithBuild,
        LastChangesetAssociatedWithBuild
    }

    public enum TaggingActionType
    {
        CreateNewTag,
        MoveExistingTag,
        DeleteExistingTag
    }

    /// <summary>
    /// Which commit a release is made from.
    /// </summary>
    public enum ReleaseCommitType
    {
        BranchAssociatedWithBuild,
        FirstChangesetInBuild,
        LastChangesetInBuild,
        DefaultRemoteBranch,
        SpecificBranchOrCommit
    }

    /// <summary>
    /// The build status a build event handler runs on.
    /// </summary>
    public enum BuildEventStatusType
    {
        Any,
        Successful,
        Failure
    }

    public enum GitHubReleaseOperationType
    {
        CreateNewRelease,
        EditExistingRelease,
        DeleteExistingRelease
    }

    /// <summary>
    /// Which changesets a triggered build is associated with.
    /// </summary>
    public enum BuildChangesetAssociationOptions
    {
        Latest,
        All
    }

    /// <summary>
    /// What was done to a file in a changeset.
    /// </summary>
    public enum RepositoryAction
    {
        Unknown,
        Added,
        Modified,
        Deleted,
        Renamed,
        Branched,
        Merged
    }

    /// <summary>
    /// What happened to a tag in a changeset.
    /// </summary>
    public enum ChangesetTagChangeType
    {
        Added,
        Moved,
        Deleted
    }

    /// <summary>
    /// What a build status update does to the build's status log.
    /// </summary>
    public enum LogAction
    {
        Add,
        Update,
        Remove
    }
}
