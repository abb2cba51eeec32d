// Part of the server stand-in (stubs/ServerCore): the repository manager the builds module hands a build event handler
// for one run, over the repositories, changesets and tags it holds.
using System;
using System.Collections.Generic;
using System.Linq;
using Continua.Modules.Builds.API.Common;
using Continua.Modules.Builds.API.EventHandlers;
using Continua.Modules.Builds.Enums;
using Continua.Shared.Exceptions;
using Continua.Stepping.Common;

namespace Continua.ServerCore.EventHandlers
{
	public class BuildEventRepositoryManager : IBuildEventRepositoryManager
	{
		private static readonly char[] InvalidTagCharacters = { ' ', '~', '^', ':', '?', '*', '[', '\\' };

		private readonly BuildServerData _data;
		private BuildLog _log;

		public BuildEventRepositoryManager(BuildServerData data)
		{
			_data = data;
		}

		public void SetUpSteppingLog(ISteppingLog log)
		{
			_log = (BuildLog)log;
		}

		public IRepository GetRepositoryById(Guid repositoryId)
		{
			return _data.GetRepository(repositoryId);
		}

		public bool IsRepositoryTagAware(Guid repositoryId)
		{
			var repository = _data.GetRepository(repositoryId);
			return repository != null && repository.TagAware;
		}

		/// <summary>
		/// Records the changesets with the repository; one it already has (by id) is replaced.
		/// </summary>
		public void AddChangesets(Guid repositoryId, List<IChangeset> changesets, List<IRevisionTag> tags)
		{
			var repository = RequireRepository(repositoryId);
			lock (repository.Changesets)
			{
				foreach (var changeset in changesets.Cast<Changeset>())
				{
					var index = repository.Changesets.FindIndex(c => c.Id == changeset.Id);
					if (index < 0)
						repository.Changesets.Add(changeset);
					else
						repository.Changesets[index] = changeset;
				}
			}
		}

		/// <summary>
		/// Throws unless the name is one git accepts for a tag.
		/// </summary>
		public void ValidateTagName(string tagName, Guid repositoryId)
		{
			RequireRepository(repositoryId);
			if (string.IsNullOrWhiteSpace(tagName))
				throw new ValidationException("The tag name is empty.");
			if (tagName.IndexOfAny(InvalidTagCharacters) >= 0 || tagName.Any(char.IsControl) || tagName.Contains("..") || tagName.Contains("@{")
				|| tagName.StartsWith("/") || tagName.EndsWith("/") || tagName.StartsWith("-") || tagName.EndsWith(".") || tagName.EndsWith(".lock"))
				throw new ValidationException("The tag name '" + tagName + "' is not a valid tag name.");
		}

		/// <summary>
		/// Tags the first or last changeset of the repository that the build is made of. An existing tag of that name is
		/// moved when updateExisting is set, and is otherwise an error.
		/// </summary>
		public IChangeset CreateTag(Guid repositoryId, int buildId, string tagName, string tagComment, bool updateExisting, TaggingChangesetType changesetToTag,
			bool allowTaggingExistingTagChangeset, bool logBuildMessages, ref Result tagUpdated)
		{
			var repository = RequireRepository(repositoryId);
			var buildChangesets = RequireBuild(buildId).Changesets.Where(c => c.RepositoryId == repositoryId).OrderBy(c => c.OrderNumber).ToList();
			if (buildChangesets.Count == 0)
				return Fail("The build has no changesets of repository '" + repository.Name + "' to tag.", ref tagUpdated);

			var changeset = (changesetToTag == TaggingChangesetType.FirstChangesetAssociatedWithBuild ? buildChangesets.First() : buildChangesets.Last()).Changeset;
			lock (repository.Changesets)
			{
				var tagged = repository.FindTag(tagName);
				if (tagged != null && !updateExisting)
					return Fail("The tag '" + tagName + "' already exists in repository '" + repository.Name + "' on changeset '" + tagged.Id + "'.", ref tagUpdated);
				if (tagged != changeset && changeset.Tags.Count > 0 && !allowTaggingExistingTagChangeset)
					return Fail("The changeset '" + changeset.Id + "' already has the tag(s) '" + string.Join("', '", changeset.Tags) + "'.", ref tagUpdated);

				// This only moves the tag between changesets held in memory and ignores
				// tagComment, whereas the server's own manager creates the tag in the repository
				// itself.
				tagged?.Tags.Remove(tagName);
				changeset.Tags.Add(tagName);
			}

			if (logBuildMessages)
				_log.Add(new Message(MessageStatusType.Information, "Tag '{0}' set on changeset '{1}' of repository '{2}'.", tagName, changeset.Id, repository.Name));
			return changeset;
		}

		/// <summary>
		/// Removes the tag; a missing tag is an error unless ignoreMissingTagError is set.
		/// </summary>
		public IChangeset DeleteTag(Guid repositoryId, int buildId, string tagName, string tagComment, bool logBuildMessages, bool ignoreMissingTagError, ref Result tagDeleted)
		{
			var repository = RequireRepository(repositoryId);
			Changeset tagged;
			lock (repository.Changesets)
			{
				tagged = repository.FindTag(tagName);
				// The tag is removed only from the changeset held in memory, and tagComment is
				// ignored, whereas the server's own manager deletes the tag in the repository.
				tagged?.Tags.Remove(tagName);
			}

			if (tagged == null)
			{
				var message = "The tag '" + tagName + "' does not exist in repository '" + repository.Name + "'.";
				if (!ignoreMissingTagError)
					return Fail(message, ref tagDeleted);
				if (logBuildMessages)
					_log.Add(new Message(MessageStatusType.Warning, message));
				return null;
			}

			if (logBuildMessages)
				_log.Add(new Message(MessageStatusType.Information, "Tag '{0}' removed from changeset '{1}' of repository '{2}'.", tagName, tagged.Id, repository.Name));
			return tagged;
		}

		public void ForcePoll(Guid repositoryId)
		{
			// This only counts the request and starts no poll, whereas the server's own manager
			// polls the repository for new changesets.
			RequireRepository(repositoryId).ForcedPolls++;
		}

		/// <summary>
		/// The branch, or the first or last changeset id, of the git repository that the build is made of.
		/// </summary>
		public string GetGitCommitish(Guid repositoryId, int buildId, ReleaseCommitType commitType, bool logBuildMessages, ref Result result)
		{
			var repository = _data.GetRepository(repositoryId);
			if (repository == null || !string.Equals(repository.RepositoryType, "git", StringComparison.OrdinalIgnoreCase))
				return Fail("The repository with id '" + repositoryId + "' is not a Git repository of this server.", ref result)?.Id;

			var buildChangesets = RequireBuild(buildId).Changesets.Where(c => c.RepositoryId == repositoryId).OrderBy(c => c.OrderNumber).ToList();
			if (buildChangesets.Count == 0)
				return Fail("The build has no changesets of repository '" + repository.Name + "'.", ref result)?.Id;

			string commitish;
			switch (commitType)
			{
				case ReleaseCommitType.FirstChangesetInBuild:
					commitish = buildChangesets.First().RepositoryChangeId;
					break;
				case ReleaseCommitType.BranchAssociatedWithBuild:
					commitish = buildChangesets.Last().Branch;
					break;
				default:
					commitish = buildChangesets.Last().RepositoryChangeId;
					break;
			}

			if (logBuildMessages)
				_log.Add(new Message(MessageStatusType.Information, "Commitish of repository '{0}': {1}", repository.Name, commitish));
			return commitish;
		}

		private Changeset Fail(string message, ref Result result)
		{
			_log.Add(new Message(MessageStatusType.Error, message));
			result = Result.Failure;
			return null;
		}

		private Repository RequireRepository(Guid repositoryId)
		{
			return _data.GetRepository(repositoryId) ?? throw new ResourceNotFoundException("Repository was not found", "RepositoryId", repositoryId);
		}

		private Build RequireBuild(int buildId)
		{
			return _data.GetBuild(buildId) ?? throw new ResourceNotFoundException("The build was not found", "Id", buildId);
		}
	}
}
