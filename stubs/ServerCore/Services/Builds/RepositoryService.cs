// Stand-in for the server core: the repository service, answering from the builds module's repositories kept in
// memory. No repository plug-in is loaded by this server, so repositories are kept as their settings say and are
// never polled: their changesets are the ones the server recorded.
using System;
using System.Collections.Generic;
using System.Linq;
using Continua.API.PlugIns;
using Continua.Modules.Builds.Common.Services;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.ServerCore.EventHandlers;
using Continua.Shared;
using Continua.Shared.Data;

namespace Continua.Server.Services
{
	public partial class RepositoryService : IRepositoryService
	{
		private readonly BuildServerData _data;
		private readonly Table<RepositoryUserMapDTO> _userMaps;
		private readonly MembershipService _membership;

		public RepositoryService(IDatabaseFactory databaseFactory, MembershipService membership)
		{
			_data = databaseFactory.Store.Builds;
			_userMaps = databaseFactory.Store.Table<RepositoryUserMapDTO>();
			_membership = membership;
		}

		#region Repositories

		/// <summary>
		/// All repositories, those kept for the project (with the global ones), or those a configuration may use: its
		/// own, its project's and the global ones.
		/// </summary>
		public IEnumerable<RepositoryDTO> GetRepositories(RepositoryFetchOptions fetchOptions, bool includeStatus = false)
		{
			return Repositories(fetchOptions).Select(r => r.ToDTO(_data)).OrderBy(r => r.Name, StringComparer.OrdinalIgnoreCase).ToList();
		}

		public PageableEnumeration<RepositoryDTO> GetRepositoriesPaged(RepositoryFetchOptions fetchOptions, Paging paging, bool includeStatus)
		{
			return ServiceHelpers.Page(Repositories(fetchOptions).Select(r => r.ToDTO(_data)), paging, r => r.Name);
		}

		public RepositoryDTO GetRepositoryById(Guid id, bool includeLabels = false)
		{
			return _data.Repository(id).ToDTO(_data);
		}

		public RepositoryDTO AddRepository(RepositoryDTO repository)
		{
			Validate(repository);
			var added = _data.AddRepository(repository.Name.Trim(), repository.PlugIn.Name, UrlOf(repository));
			Update(added, repository);
			return added.ToDTO(_data);
		}

		public RepositoryDTO UpdateRepository(RepositoryDTO repository)
		{
			var existing = _data.Repository(repository.Id);
			Validate(repository);
			if (!string.Equals(existing.RepositoryType, repository.PlugIn.Name, StringComparison.OrdinalIgnoreCase))
			{
				throw ServiceHelpers.Invalid("The type of a repository cannot be changed.");
			}
			existing.Name = repository.Name.Trim();
			existing.RepositoryUrl = UrlOf(repository);
			Update(existing, repository);
			return existing.ToDTO(_data);
		}

		/// <summary>
		/// A repository needs a name of letters, digits and dashes not used by another, and a type.
		/// </summary>
		public bool Validate(RepositoryDTO repository)
		{
			ServiceHelpers.RequireText(repository.Name, "The repository name");
			if (!repository.Name.Trim().All(c => char.IsLetterOrDigit(c) || c == '-'))
			{
				throw ServiceHelpers.Invalid($"The repository name '{repository.Name}' may only have letters, digits and '-'.");
			}
			ServiceHelpers.RequireText(repository.PlugIn?.Name, "The repository type");
			lock (_data)
			{
				if (_data.Repositories.Any(r => r.Id != repository.Id && string.Equals(r.Name, repository.Name.Trim(), StringComparison.OrdinalIgnoreCase)))
				{
					throw ServiceHelpers.Invalid($"A repository named '{repository.Name}' already exists.");
				}
			}
			return true;
		}

		public void DeleteRepository(Guid id)
		{
			var repository = _data.Repository(id);
			var users = BuildsData.ConfigurationsUsing(_data, repository).ToList();
			if (users.Any())
			{
				throw ServiceHelpers.Invalid($"The repository '{repository.Name}' is used by {string.Join(", ", users.Select(c => c.Project.Name + "/" + c.Name))}.");
			}
			lock (_data)
			{
				_data.Repositories.Remove(repository);
			}
		}

		public void ResetRepository(Guid id, bool deleteChangesets)
		{
			var repository = _data.Repository(id);
			if (deleteChangesets)
			{
				lock (repository.Changesets)
				{
					repository.Changesets.Clear();
				}
			}
		}

		/// <summary>
		/// Asks for the repository to be checked; with no repository plug-in loaded, the check finds nothing new.
		/// </summary>
		public string PollRepository(Guid id)
		{
			var repository = _data.Repository(id);
			repository.ForcedPolls++;
			return $"Repository '{repository.Name}' has no new changesets.";
		}

		/// <summary>
		/// Keeps the repository for the configuration (and its project), for the project, or for every project.
		/// </summary>
		public RepositoryDTO UpdateRepositoryScope(Guid id, Guid? projectId, Guid? configurationId)
		{
			var repository = _data.Repository(id);
			if (configurationId.HasValue)
			{
				var configuration = _data.Configuration(configurationId.Value);
				repository.ConfigurationId = configuration.Id;
				repository.ProjectId = configuration.Project.Id;
			}
			else
			{
				repository.ConfigurationId = null;
				repository.ProjectId = projectId.HasValue ? _data.Project(projectId.Value).Id : (Guid?)null;
			}
			return repository.ToDTO(_data);
		}

		/// <summary>
		/// No repository plug-in is loaded by this server.
		/// </summary>
		public IEnumerable<PlugInDescription> GetPlugIns()
		{
			return new List<PlugInDescription>();
		}

		public PlugInDescription GetPlugInByName(string name)
		{
			throw ServiceHelpers.Missing("repository plug-in", name);
		}

		public ConfigurationRepositoriesDTO GetConfigurationRepositories(Guid configurationId)
		{
			var configuration = _data.Configuration(configurationId);
			return new ConfigurationRepositoriesDTO
			{
				Configuration = new SecurableEntityWithProjectDTO { Id = configuration.Id, Name = configuration.Name, Slug = configuration.Slug, Project = configuration.Project.ToEntity() },
				Repositories = configuration.Repositories.ToList().Select(r => r.ToDTO(_data)).ToList()
			};
		}

		public IEnumerable<RepositoryDTO> GetAssociatedRepositoriesByConfigurationName(string projectSlug, string configurationName)
		{
			var configuration = _data.ConfigurationByName(_data.ProjectBySlug(projectSlug).Id, configurationName);
			return configuration.Repositories.ToList().Select(r => r.ToDTO(_data)).ToList();
		}

		public IEnumerable<RepositoryStatusDTO> GetRepositoryStatusDetailsFromRepositoryIds(List<Guid> repositoryIds, bool includeStats)
		{
			return (repositoryIds ?? new List<Guid>()).Select(id => _data.Repository(id)).Select(r => new RepositoryStatusDTO
			{
				Id = r.Id,
				Enabled = r.Enabled,
				IsInitialized = true,
				Status = r.Enabled ? "Idle" : "Disabled"
			}).ToList();
		}

		#endregion

		#region Branches, tags and changesets

		public IEnumerable<RepositoryBranchDTO> GetBranchesForRepository(Guid repositoryId, string query = null, bool includeDisplayNames = false)
		{
			return ChangesetsOf(_data.Repository(repositoryId))
				.GroupBy(c => c.Branch.Path)
				.Where(g => string.IsNullOrEmpty(query) || g.Key.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
				.Select(g => new RepositoryBranchDTO { Path = g.Key, DisplayName = g.Key, LastCommitDate = g.Max(c => c.Created) })
				.OrderBy(b => b.Path, StringComparer.OrdinalIgnoreCase).ToList();
		}

		public IEnumerable<string> GetTagsForRepository(Guid repositoryId, bool sortByModifiedDate, string query)
		{
			var tagged = ChangesetsOf(_data.Repository(repositoryId)).SelectMany(c => c.Tags.Select(t => new { Tag = t, c.Created }))
				.Where(t => string.IsNullOrEmpty(query) || t.Tag.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0);
			return (sortByModifiedDate ? tagged.OrderByDescending(t => t.Created) : tagged.OrderBy(t => t.Tag, StringComparer.OrdinalIgnoreCase)).Select(t => t.Tag).ToList();
		}

		public IEnumerable<ChangesetQueryInfoDTO> GetCommitsForRepository(Guid repositoryId, string query)
		{
			return ChangesetsOf(_data.Repository(repositoryId))
				.Where(c => string.IsNullOrEmpty(query) || c.Id.StartsWith(query, StringComparison.OrdinalIgnoreCase))
				.Reverse().Select(c => new ChangesetQueryInfoDTO { Revision = c.Id, Comment = c.Comment }).ToList();
		}

		public ChangesetDTO GetChangesetById(Guid id, bool includeFiles = false)
		{
			return ServiceHelpers.Require(RecordedChangesets(Repositories(null)).FirstOrDefault(c => c.Id == id), "changeset", id);
		}

		public ChangesetDTO GetChangesetByVcsRevision(string revision)
		{
			return ServiceHelpers.Require(RecordedChangesets(Repositories(null)).FirstOrDefault(c => c.RepositoryChangeId == revision), "changeset", revision);
		}

		/// <summary>
		/// The repositories record no files of their changesets.
		/// </summary>
		public PageableEnumeration<SourceFileDTO> GetFilesForChangeset(Guid changesetId, Paging paging)
		{
			GetChangesetById(changesetId);
			return new PageableEnumeration<SourceFileDTO>(new List<SourceFileDTO>(), 0, paging ?? Paging.Default);
		}

		public IEnumerable<ChangesetTagDTO> GetTagsForChangeset(Guid changesetId)
		{
			return GetChangesetById(changesetId).Tags;
		}

		/// <summary>
		/// The changesets of the configuration's repositories, newest first.
		/// </summary>
		public PageableEnumeration<ChangesetDTO> GetChangesetsForConfiguration(Guid configurationId, Paging paging)
		{
			var configuration = _data.Configuration(configurationId);
			List<Repository> repositories;
			lock (configuration.Repositories)
			{
				repositories = configuration.Repositories.ToList();
			}
			paging = paging ?? Paging.Default;
			var changesets = RecordedChangesets(repositories)
				.Where(c => string.IsNullOrEmpty(paging.Filter) || (c.Comment ?? string.Empty).IndexOf(paging.Filter, StringComparison.OrdinalIgnoreCase) >= 0)
				.OrderByDescending(c => c.Created).ToList();
			var page = paging.IsPaged ? changesets.Skip(paging.SkipCount).Take(paging.PageSize) : changesets;
			return new PageableEnumeration<ChangesetDTO>(page, changesets.Count, paging);
		}

		public string GetRepositoryBranchDisplayName(Guid repositoryId, string branch)
		{
			_data.Repository(repositoryId);
			return branch;
		}

		#endregion

		#region User mappings

		public IEnumerable<RepositoryUserMapDTO> GetRepositoryUserMaps()
		{
			return _userMaps.All().OrderBy(m => m.Username, StringComparer.OrdinalIgnoreCase).ToList();
		}

		public RepositoryUserMapDTO GetRepositoryUserMapById(Guid id)
		{
			return ServiceHelpers.Require(_userMaps.Get(id), "repository user mapping", id);
		}

		public RepositoryUserMapDTO AddRepositoryUserMap(RepositoryUserMapDTO map)
		{
			map.Id = Guid.NewGuid();
			return SaveUserMap(map);
		}

		public RepositoryUserMapDTO UpdateRepositoryUserMap(RepositoryUserMapDTO map)
		{
			GetRepositoryUserMapById(map.Id);
			return SaveUserMap(map);
		}

		public RepositoryUserMapDTO DeleteRepositoryUserMap(Guid id)
		{
			return ServiceHelpers.Require(_userMaps.Remove(id), "repository user mapping", id);
		}

		/// <summary>
		/// Maps a repository user name (of one repository, or of every repository of a type) to a user of this server.
		/// </summary>
		private RepositoryUserMapDTO SaveUserMap(RepositoryUserMapDTO map)
		{
			ServiceHelpers.RequireText(map.Username, "The repository user name");
			ServiceHelpers.Require(map.User, "user", "(none)");
			map.User.Name = _membership.GetUserById(map.User.Id).UserName;
			if (map.Repository != null)
			{
				var repository = _data.Repository(map.Repository.Id);
				map.Repository.Name = repository.Name;
				map.RepositoryType = repository.RepositoryType;
			}
			if (_userMaps.Find(m => m.Id != map.Id && string.Equals(m.Username, map.Username, StringComparison.OrdinalIgnoreCase) && m.Repository?.Id == map.Repository?.Id && m.RepositoryType == map.RepositoryType) != null)
			{
				throw ServiceHelpers.Invalid($"The repository user '{map.Username}' is mapped already.");
			}
			_userMaps.Save(map.Id, map);
			return map;
		}

		#endregion

		private List<Repository> Repositories(RepositoryFetchOptions fetchOptions)
		{
			List<Repository> repositories;
			lock (_data)
			{
				repositories = _data.Repositories.ToList();
			}
			if (fetchOptions == null || fetchOptions.IgnoreFetchType)
			{
				return repositories;
			}
			switch (fetchOptions.Type)
			{
				case RepositoryFetchOptions.FetchType.Project:
					return repositories.Where(r => r.ProjectId == null || (r.ProjectId == fetchOptions.ProjectId && r.ConfigurationId == null)).ToList();
				case RepositoryFetchOptions.FetchType.ConfigAndProjectAndGlobal:
					var projectId = fetchOptions.ProjectId ?? (fetchOptions.ConfigurationId.HasValue ? _data.Configuration(fetchOptions.ConfigurationId.Value).Project.Id : (Guid?)null);
					return repositories.Where(r => r.ProjectId == null || (r.ProjectId == projectId && (r.ConfigurationId == null || r.ConfigurationId == fetchOptions.ConfigurationId))).ToList();
				default:
					return repositories;
			}
		}

		private static IEnumerable<ChangesetDTO> RecordedChangesets(IEnumerable<Repository> repositories)
		{
			return repositories.SelectMany(r => ChangesetsOf(r).Select(c => c.ToDTO(r)));
		}

		private static List<Changeset> ChangesetsOf(Repository repository)
		{
			lock (repository.Changesets)
			{
				return repository.Changesets.ToList();
			}
		}

		/// <summary>
		/// Where the repository is, as its plug-in's settings give it (a URL, or a path for the file system types).
		/// </summary>
		private static string UrlOf(RepositoryDTO repository)
		{
			var properties = repository.PlugIn.Properties ?? new List<Continua.Plugins.DTO.PlugInPropertyDTO>();
			var location = properties.FirstOrDefault(p => p.Name.EndsWith("URL", StringComparison.OrdinalIgnoreCase))
						   ?? properties.FirstOrDefault(p => p.Name.EndsWith("Path", StringComparison.OrdinalIgnoreCase));
			return location?.Value;
		}

		private static void Update(Repository repository, RepositoryDTO dto)
		{
			repository.Description = dto.Description;
			repository.Enabled = dto.Enabled;
			repository.Settings = dto.PlugIn;
			repository.Interval = dto.Interval;
			repository.ChangesetExcludePatterns = dto.ChangesetExcludePatterns;
		}
	}
}
