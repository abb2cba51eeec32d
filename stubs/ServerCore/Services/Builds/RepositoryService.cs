// Stand-in for the server core: the repository service, answering from the builds module's repositories kept in
// memory. The server's repository plug-ins are not part of this code: a repository of the stand-in's own folder type
// (FolderRepositoryPlugIn) is checked when it is polled; those of other types are kept as their settings say and
// their changesets are the ones the server recorded.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Common;
using Continua.Modules.Builds.API.Repositories;
using Continua.Modules.Builds.Common.Services;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Server.Notifications;
using Continua.ServerCore.EventHandlers;
using Continua.Shared;
using Continua.Shared.Data;
using Continua.Stepping.Common;

namespace Continua.Server.Services
{
	public partial class RepositoryService : IRepositoryService
	{
		/// <summary>
		/// The repository plug-ins this server has: its own folder type.
		/// </summary>
		internal static readonly Type[] PlugInTypes = { typeof(FolderRepositoryPlugIn) };

		private static readonly PlugInManager<RepositoryPlugIn> PlugInManager = new PlugInManager<RepositoryPlugIn>();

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
			return Repositories(fetchOptions).Select(r => r.ToDTO(_data, includeStatus)).OrderBy(r => r.Name, StringComparer.OrdinalIgnoreCase).ToList();
		}

		public PageableEnumeration<RepositoryDTO> GetRepositoriesPaged(RepositoryFetchOptions fetchOptions, Paging paging, bool includeStatus)
		{
			return ServiceHelpers.Page(Repositories(fetchOptions).Select(r => r.ToDTO(_data, includeStatus)), paging, r => r.Name);
		}

		public RepositoryDTO GetRepositoryById(Guid id, bool includeLabels = false)
		{
			return _data.Repository(id).ToDTO(_data);
		}

		/// <summary>
		/// Adds the repository, kept for the configuration or project it names, if any, else for every project.
		/// </summary>
		public RepositoryDTO AddRepository(RepositoryDTO repository)
		{
			Validate(repository);
			var project = repository.Project == null ? null : _data.Project(repository.Project.Id);
			var configuration = repository.Configuration == null ? null : _data.Configuration(repository.Configuration.Id);
			var added = _data.AddRepository(repository.Name.Trim(), repository.PlugIn.Name, UrlOf(repository));
			Update(added, repository);
			added.ConfigurationId = configuration?.Id;
			added.ProjectId = configuration?.Project.Id ?? project?.Id;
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
		/// A repository needs a name of letters, digits and dashes not used by another, and a type; one of a type this
		/// server has a plug-in for needs its required settings, with which the plug-in must find it.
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
			var plugIn = PlugInOf(repository.PlugIn);
			if (plugIn != null)
			{
				var missing = PlugInManager.GetPlugInDescriptionFromInstance(plugIn).Properties
					.Where(p => p.IsRequired && string.IsNullOrWhiteSpace(PlugInManager.GetInstancePropertyValue(plugIn, p)?.ToString())).Select(p => p.Name).ToList();
				if (missing.Any())
				{
					throw ServiceHelpers.Invalid($"The repository '{repository.Name}' needs {string.Join(", ", missing)}.");
				}
				using (var context = new RepositoryExecutionContext(new Repository(repository.Name, repository.PlugIn.Name, UrlOf(repository))))
				{
					if (!plugIn.Validate(context))
					{
						throw ServiceHelpers.Invalid($"The {plugIn.GetRepoTypeName()} repository '{plugIn.GetRepoUrl()}' cannot be found.");
					}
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

		/// <summary>
		/// Forgets what the repository's plug-in kept, so that its next check reads the repository anew, and its
		/// changesets when asked to.
		/// </summary>
		public void ResetRepository(Guid id, bool deleteChangesets)
		{
			var repository = _data.Repository(id);
			lock (repository.State)
			{
				repository.State.Clear();
			}
			if (deleteChangesets)
			{
				lock (repository.Changesets)
				{
					repository.Changesets.Clear();
				}
			}
		}

		/// <summary>
		/// Checks the repository now: its plug-in, where this server has one, gives the changesets made since the last
		/// check, which are recorded with their users resolved. Gives the repository's name.
		/// </summary>
		public string PollRepository(Guid id)
		{
			var repository = _data.Repository(id);
			repository.ForcedPolls++;
			var plugIn = PlugInOf(repository.Settings);
			if (plugIn == null || !repository.Enabled)
			{
				return repository.Name;
			}
			lock (repository.State)
			{
				List<IChangeset> changesets;
				try
				{
					lock (repository.Changesets)
					{
						using (var context = new RepositoryExecutionContext(repository))
						{
							changesets = plugIn.GetNewChangesets(context, null).ToList();
						}
					}
				}
				catch (IOException e)
				{
					throw ServiceHelpers.Invalid($"The repository '{repository.Name}' could not be checked: {e.Message}");
				}
				repository.LastChecked = DateTime.UtcNow;
				foreach (var changeset in changesets.Cast<Changeset>())
				{
					Resolve(repository, changeset);
					lock (repository.Changesets)
					{
						repository.Changesets.Add(changeset);
					}
				}
			}
			return repository.Name;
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

		public IEnumerable<PlugInDescription> GetPlugIns()
		{
			return PlugInTypes.Select(t => PlugInManager.GetPlugInDescriptionFromInstance((RepositoryPlugIn)Activator.CreateInstance(t))).ToList();
		}

		public PlugInDescription GetPlugInByName(string name)
		{
			var type = ServiceHelpers.Require(PlugInTypes.FirstOrDefault(t => ConfigurationService.PlugInName(t) == name), "repository plug-in", name);
			return PlugInManager.GetPlugInDescriptionFromInstance((RepositoryPlugIn)Activator.CreateInstance(type));
		}

		/// <summary>
		/// A suggestion carries nothing a caller could show, so none is offered; the entities named must exist.
		/// </summary>
		public IEnumerable<Suggestion> GetQuerySuggestions(Guid? repositoryId, Guid? configurationId, Guid? projectId, string current)
		{
			if (repositoryId.HasValue)
			{
				_data.Repository(repositoryId.Value);
			}
			if (configurationId.HasValue)
			{
				_data.Configuration(configurationId.Value);
			}
			if (projectId.HasValue)
			{
				_data.Project(projectId.Value);
			}
			return new List<Suggestion>();
		}

		public ConfigurationRepositoriesDTO GetConfigurationRepositories(Guid configurationId)
		{
			var configuration = _data.Configuration(configurationId);
			return new ConfigurationRepositoriesDTO
			{
				Configuration = new SecurableEntityWithProjectDTO { Id = configuration.Id, Name = configuration.Name, Slug = configuration.Slug, Project = configuration.Project.ToEntity() },
				Repositories = configuration.Repositories.ToList().Select(r => r.ToDTO(_data)).ToList(),
				RepositoryStats = configuration.Repositories.ToList().Select(StatsOf).ToList()
			};
		}

		/// <summary>
		/// How many changesets, branches and tags the repository has recorded, and its latest changeset.
		/// </summary>
		private static RepositoryStatsDTO StatsOf(Repository repository)
		{
			var changesets = ChangesetsOf(repository);
			var latest = changesets.LastOrDefault();
			return new RepositoryStatsDTO
			{
				RepositoryId = repository.Id,
				ChangesetCount = changesets.Count,
				BranchCount = changesets.Select(c => c.Branch.Path).Distinct().Count(),
				TagCount = changesets.Sum(c => c.Tags.Count),
				LatestChangesetCreated = latest?.Created,
				LatestChangesetComment = latest?.Comment,
				LatestBranchDisplayName = latest?.Branch.Path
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
				Status = r.Enabled ? "Idle" : "Disabled",
				LastChecked = r.LastChecked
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

		public ChangesetDTO GetChangesetById(Guid id, bool includeFiles = true)
		{
			var found = Changeset(id);
			return Details(found.Item2.ToDTO(found.Item1), found.Item2, includeFiles);
		}

		public ChangesetDTO GetChangesetByVcsRevision(string revision)
		{
			return ServiceHelpers.Require(RecordedChangesets(Repositories(null)).FirstOrDefault(c => c.RepositoryChangeId == revision), "changeset", revision);
		}

		public PageableEnumeration<SourceFileDTO> GetFilesForChangeset(Guid changesetId, Paging paging)
		{
			var found = Changeset(changesetId);
			List<SourceFileDTO> files;
			lock (found.Item1.Changesets)
			{
				files = found.Item2.Files.ToList();
			}
			return ServiceHelpers.Page(files, paging, f => f.RelativePathAndFile);
		}

		/// <summary>
		/// The changesets whose users were resolved to the user, of every repository or of one, newest first.
		/// </summary>
		public PageableEnumeration<ChangesetDTO> GetChangesetsForUserPaged(Guid userId, Paging paging, Guid? repositoryId = null)
		{
			_membership.GetUserById(userId);
			paging = paging ?? Paging.Default;
			var repositories = repositoryId.HasValue ? new List<Repository> { _data.Repository(repositoryId.Value) } : Repositories(null);
			var changesets = repositories.SelectMany(r => ChangesetsOf(r).Where(c => c.UserId == userId).Select(c => Details(c.ToDTO(r), c, false)))
				.Where(c => string.IsNullOrEmpty(paging.Filter) || (c.Comment ?? string.Empty).IndexOf(paging.Filter, StringComparison.OrdinalIgnoreCase) >= 0)
				.OrderByDescending(c => c.Created).ToList();
			var page = paging.IsPaged ? changesets.Skip(paging.SkipCount).Take(paging.PageSize) : changesets;
			return new PageableEnumeration<ChangesetDTO>(page, changesets.Count, paging);
		}

		/// <summary>
		/// Resolves the changeset's repository user again, with the user mappings as they are now; gives what is still
		/// wrong, or nothing.
		/// </summary>
		public string ResolveChangesetError(Guid changesetId)
		{
			var found = Changeset(changesetId);
			Resolve(found.Item1, found.Item2);
			return found.Item2.ErrorMessage ?? string.Empty;
		}

		public IEnumerable<ChangesetTagDTO> GetTagsForChangeset(Guid changesetId)
		{
			return GetChangesetById(changesetId, false).Tags;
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

		/// <summary>
		/// The configuration's repositories whose changesets are on more than one branch, which its builds can map.
		/// </summary>
		public IEnumerable<RepositoryDTO> GetBranchAwareReposForConfig(Guid configurationId)
		{
			var configuration = _data.Configuration(configurationId);
			List<Repository> repositories;
			lock (configuration.Repositories)
			{
				repositories = configuration.Repositories.ToList();
			}
			return repositories.Where(r => BranchesOf(r).Count > 1).Select(r =>
			{
				var dto = r.ToDTO(_data);
				dto.IsBranchAware = true;
				return dto;
			}).ToList();
		}

		/// <summary>
		/// The branches of those of the repositories that have several, the default one being the branch of their first changeset.
		/// </summary>
		public IList<BranchAwareRepositoryDetailsDTO> GetListOfBranchAwareRepositoryDetails(IList<Guid> repositoryIds)
		{
			return (repositoryIds ?? new List<Guid>()).Select(id => _data.Repository(id)).Select(r => new { Repository = r, Branches = BranchesOf(r) }).Where(r => r.Branches.Count > 1)
				.Select(r => new BranchAwareRepositoryDetailsDTO { RepositoryId = r.Repository.Id, RepositoryName = r.Repository.Name, DefaultBranch = r.Branches[0], Branches = r.Branches.OrderBy(b => b, StringComparer.OrdinalIgnoreCase).ToList() })
				.ToList();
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

		private IEnumerable<ChangesetDTO> RecordedChangesets(IEnumerable<Repository> repositories)
		{
			return repositories.SelectMany(r => ChangesetsOf(r).Select(c => Details(c.ToDTO(r), c, false)));
		}

		private Tuple<Repository, Changeset> Changeset(Guid id)
		{
			return ServiceHelpers.Require(Repositories(null).SelectMany(r => ChangesetsOf(r).Select(c => Tuple.Create(r, c))).FirstOrDefault(c => BuildsData.ChangesetId(c.Item1.Id, c.Item2.Id) == id), "changeset", id);
		}

		/// <summary>
		/// Adds to the changeset its files (their count, or all of them) and its user, or why the user is not known.
		/// </summary>
		private ChangesetDTO Details(ChangesetDTO dto, Changeset changeset, bool includeFiles)
		{
			dto.FileCount = changeset.Files.Count;
			dto.HasFileCommits = dto.FileCount > 0;
			dto.SupportsListingAllChangesetFiles = dto.HasFileCommits;
			if (includeFiles)
			{
				dto.Files = changeset.Files.ToList();
			}
			dto.RepositoryUserName = changeset.RepositoryUserName;
			dto.ErrorMessage = changeset.ErrorMessage;
			if (changeset.UserId.HasValue)
			{
				var user = _membership.GetUsers().FirstOrDefault(u => u.Id == changeset.UserId.Value);
				dto.UserId = user?.Id;
				dto.UserName = user?.UserName;
				dto.FirstName = user?.FirstName;
				dto.LastName = user?.LastName;
				dto.FullName = user?.FullName;
			}
			return dto;
		}

		/// <summary>
		/// The user of this server the changeset's repository user is: the one a mapping for the repository names, else
		/// one a mapping for its type names, else the user of that name. A changeset whose user cannot be resolved keeps
		/// the reason as its error.
		/// </summary>
		private void Resolve(Repository repository, Changeset changeset)
		{
			var name = changeset.RepositoryUserName;
			if (string.IsNullOrEmpty(name))
			{
				return;
			}
			var map = _userMaps.Find(m => m.User != null && m.Repository?.Id == repository.Id && string.Equals(m.Username, name, StringComparison.OrdinalIgnoreCase))
					  ?? _userMaps.Find(m => m.User != null && m.Repository == null && string.Equals(m.RepositoryType, repository.RepositoryType, StringComparison.OrdinalIgnoreCase) && string.Equals(m.Username, name, StringComparison.OrdinalIgnoreCase));
			var userId = map?.User.Id ?? _membership.GetUsers().FirstOrDefault(u => string.Equals(u.UserName, name, StringComparison.OrdinalIgnoreCase))?.Id;
			changeset.UserId = userId;
			changeset.ErrorMessage = userId.HasValue ? null : $"The repository user '{name}' could not be resolved to a user of this server: map it to one and resolve again.";
		}

		/// <summary>
		/// The branches of the repository's changesets, in the order they first came.
		/// </summary>
		private static List<string> BranchesOf(Repository repository)
		{
			return ChangesetsOf(repository).Select(c => c.Branch.Path).Distinct().ToList();
		}

		/// <summary>
		/// A new plug-in of the repository's type, if this server has one, with the repository's settings.
		/// </summary>
		internal static RepositoryPlugIn PlugInOf(Continua.Plugins.DTO.PlugInDTO settings)
		{
			var type = PlugInTypes.FirstOrDefault(t => string.Equals(ConfigurationService.PlugInName(t), settings?.Name, StringComparison.OrdinalIgnoreCase));
			if (type == null)
			{
				return null;
			}
			var plugIn = (RepositoryPlugIn)Activator.CreateInstance(type);
			NotificationManager.SetProperties(plugIn, NotificationService.ToDictionary(settings.Properties));
			plugIn.Loaded(false);
			return plugIn;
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

	public partial class ConfigurationService
	{
		/// <summary>
		/// The entries under the path of the repository: of a folder repository its folder's, sub-folders ending in
		/// "/"; of another, the files its recorded changesets changed there.
		/// </summary>
		public IEnumerable<string> GetRepoFileList(Guid repositoryId, string path)
		{
			var repository = _data.Repository(repositoryId);
			if (RepositoryService.PlugInOf(repository.Settings) is FolderRepositoryPlugIn folder)
			{
				return folder.GetEntries(path);
			}
			var prefix = string.IsNullOrEmpty(path) ? string.Empty : path.Trim('/') + "/";
			lock (repository.Changesets)
			{
				return repository.Changesets.SelectMany(c => c.Files).Select(f => f.RelativePathAndFile).Where(f => f.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
					.Distinct().OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
			}
		}
	}
}
