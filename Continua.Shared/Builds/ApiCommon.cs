using System;
using System.Collections.Generic;
using Continua.Modules.Builds.Enums;

namespace Continua.Modules.Builds.API.Common
{
    /// <summary>
    /// A changeset of a repository.
    /// </summary>
    public interface IChangeset
    {
        IRepositoryBranch Branch { get; }
    }

    /// <summary>
    /// A branch of a repository.
    /// </summary>
    public interface IRepositoryBranch
    {
        string Path { get; }
    }

    /// <summary>
    /// A file changed in a changeset.
    /// </summary>
    public interface IChangesetFile
    {
    }

    /// <summary>
    /// A tag on a repository revision.
    /// </summary>
    public interface IRevisionTag
    {
    }

    /// <summary>
    /// A tag change read from a repository.
    /// </summary>
    public interface ITagInfo
    {
    }

    /// <summary>
    /// A repository of a build.
    /// </summary>
    public interface IRepositoryInfo
    {
        Guid Id { get; }

        string Name { get; }

        string RepositoryType { get; }

        string NormalisedRepositoryUrl { get; }

        bool HasMatchingNameAndValidRemoteUrl(string name);
    }

    /// <summary>
    /// A changeset associated with a build.
    /// </summary>
    public interface IChangesetInfo
    {
        Guid RepositoryId { get; }

        int OrderNumber { get; }

        DateTime Created { get; }

        string RepositoryChangeId { get; }

        string Branch { get; }
    }

    /// <summary>
    /// A build, with its project, configuration and changesets.
    /// </summary>
    public interface IBuildInfo
    {
        IProjectInfo Project { get; }

        IConfigurationInfo Configuration { get; }

        string Version { get; }

        int BuildNumber { get; }

        IList<IChangesetInfo> Changesets { get; }
    }

    public interface IProjectInfo
    {
        string Name { get; }

        string Slug { get; }
    }

    public interface IConfigurationInfo
    {
        string Name { get; }

        string Slug { get; }
    }

    /// <summary>
    /// The build details that are sent to deployment servers.
    /// </summary>
    public interface IBuildInformation
    {
    }
}
