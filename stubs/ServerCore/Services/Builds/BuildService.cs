// Stand-in for the server core: the build service, which queues builds of the configurations (run by BuildLifecycle,
// with no agent), stops and deletes them, and answers from the builds kept in memory.
using System;
using System.Collections.Generic;
using System.Linq;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Enums;
using Continua.ServerCore.EventHandlers;
using Continua.Shared.Data;
using Continua.Shared.Logging;
using Continua.Variables.Common.DataTransferObjects;

namespace Continua.Server.Services
{
	public partial class BuildService : IBuildService
	{
		private readonly BuildServerData _data;
		private readonly BuildLifecycle _lifecycle;

		public BuildService(IDatabaseFactory databaseFactory, MembershipService membership, ILogger log)
		{
			_data = databaseFactory.Store.Builds;
			_lifecycle = new BuildLifecycle(databaseFactory.Store, membership, log);
		}

		public BuildDTO GetBuildById(int id)
		{
			return _data.Build(id).ToDTO();
		}

		public ConfigurationDTO GetConfigurationByBuildId(int buildId)
		{
			return _data.Build(buildId).Configuration.ToDTO(true, false);
		}

		public IEnumerable<IssueDTO> GetIssuesForBuild(int buildId)
		{
			_data.Build(buildId);
			return new List<IssueDTO>();
		}

		public CommentDTO AddBuildComment(int buildId, string comment)
		{
			var build = _data.Build(buildId);
			ServiceHelpers.RequireText(comment, "The comment");
			var added = new CommentDTO { Hash = Guid.NewGuid().ToString("N"), Message = comment, PostDate = DateTime.UtcNow, User = new Continua.Common.Services.DataTransferObjects.NamedEntityDTO { Name = ServiceHelpers.CallerName } };
			lock (build.Stages)
			{
				build.Comments.Add(added);
			}
			return added;
		}

		public CommentDTO UpdateBuildComment(int buildId, string commentHash, string comment)
		{
			var existing = Comment(_data.Build(buildId), commentHash);
			ServiceHelpers.RequireText(comment, "The comment");
			existing.Message = comment;
			existing.LastEditedDate = DateTime.UtcNow;
			return existing;
		}

		public bool DeleteBuildComment(int buildId, string commentHash)
		{
			var build = _data.Build(buildId);
			lock (build.Stages)
			{
				return build.Comments.Remove(Comment(build, commentHash));
			}
		}

		/// <summary>
		/// Asks a queued or running build to stop: it stops before its next stage and ends Cancelled.
		/// </summary>
		public BuildDTO Stop(int buildId)
		{
			var build = _data.Build(buildId);
			if (build.State.IsFinished())
			{
				throw ServiceHelpers.Invalid($"Build {build.Version} has finished and cannot be stopped.");
			}
			build.Stop();
			return build.ToDTO();
		}

		public (EntityWithProjectDTO configuration, bool isOnlyBuildInVersion) DeleteBuild(int buildId, bool decrementVersionCounter)
		{
			var build = _data.Build(buildId);
			if (!build.State.IsFinished())
			{
				throw ServiceHelpers.Invalid($"Build {build.Version} has not finished; stop it first.");
			}
			var configuration = build.Configuration;
			bool isOnlyBuildInVersion;
			lock (_data)
			{
				_data.RemoveBuild(build);
				isOnlyBuildInVersion = !_data.Builds.Any(b => b.Configuration == configuration && b.Version == build.Version);
			}
			lock (configuration)
			{
				if (decrementVersionCounter && configuration.NextBuildNumber == build.BuildNumber + 1)
				{
					configuration.NextBuildNumber--;
				}
			}
			return (new EntityWithProjectDTO { Id = configuration.Id, Name = configuration.Name, Project = configuration.Project.ToEntity() }, isOnlyBuildInVersion);
		}

		/// <summary>
		/// Stops the configuration's unfinished builds, all of them or all but the newest "keep"; returns how many.
		/// </summary>
		public int StopAllBuildsForConfiguration(Guid configurationId, StopAllBuildsActions action, int keep)
		{
			var configuration = _data.Configuration(configurationId);
			List<Build> running;
			lock (_data)
			{
				running = _data.Builds.Where(b => b.Configuration == configuration && !b.State.IsFinished()).OrderByDescending(b => b.Id).Skip(Math.Max(keep, 0)).ToList();
			}
			running.ForEach(b => b.Stop());
			return running.Count;
		}

		public BuildDTO ReQueue(int buildId, string clientIpAddress, bool withOptions = false, bool skipQueueConditions = false, bool ignoreMissingRepositories = false, BuildPriority priority = BuildPriority.Normal, string comment = null, Dictionary<string, string> variables = null)
		{
			var build = _data.Build(buildId);
			var values = build.Variables.Values.ToDictionary(v => v.Name, v => v.Value, StringComparer.OrdinalIgnoreCase);
			foreach (var variable in variables ?? new Dictionary<string, string>())
			{
				values[variable.Key] = variable.Value;
			}
			return Queue(build.Configuration, priority, comment ?? build.StartComment, values, clientIpAddress);
		}

		public BuildDTO Start(Guid configurationId, BuildPriority priority, BuildChangesetAssociationOptions changesetAssociation, bool forceRepositoryCheck, bool accumulateChanges, bool skipQueueConditions, string comment, Dictionary<string, string> variables, Dictionary<Guid, ChangesetIdentifier> changesets, string clientIpAddress)
		{
			return Queue(_data.Configuration(configurationId), priority, comment, variables, clientIpAddress);
		}

		/// <summary>
		/// The variables a build of the configuration would start with: the configuration's own, then its project's.
		/// </summary>
		public IEnumerable<VariableDTO> ExpandVariablesForBuildStart(Guid configurationId, bool includePrompts)
		{
			var configuration = _data.Configuration(configurationId);
			return configuration.Variables.Concat(configuration.Project.Variables).GroupBy(v => v.Name, StringComparer.OrdinalIgnoreCase)
				.Select(g => new VariableDTO { Id = g.First().Id, Name = g.Key, Value = g.First().IsSecure ? null : g.First().Value, MaskValue = g.First().IsSecure }).ToList();
		}

		public IEnumerable<ConfigurationVariableDTO> GetVariablesForBuild(ConfigurationDTO configuration, int buildId)
		{
			var build = _data.Build(buildId);
			return build.Variables.Values.Select(v => new ConfigurationVariableDTO { Name = v.Name, Value = v.IsSecure ? null : v.Value, MaskValue = v.IsSecure }).ToList();
		}

		/// <summary>
		/// The option lists of the configuration's variables that have one, by variable name: each option's label and value.
		/// </summary>
		public IDictionary<string, IEnumerable<KeyValuePair<string, string>>> GetExpandedVariablePrompts(Guid configurationId)
		{
			var configuration = _data.Configuration(configurationId);
			return configuration.Variables.ToList().Where(v => v.Details?.OptionListLabels != null)
				.ToDictionary(v => v.Name, v => (IEnumerable<KeyValuePair<string, string>>)v.Details.OptionListLabels
					.Select((label, i) => new KeyValuePair<string, string>(label, v.Details.OptionListValues != null && i < v.Details.OptionListValues.Length ? v.Details.OptionListValues[i] : null)).ToList());
		}

		/// <summary>
		/// What the queue dialog offers for the configuration: its variables, and the branches and tags of each of its
		/// repositories from their recorded changesets. This server keeps no queue conditions.
		/// </summary>
		public QueueConfigurationDetailsDTO GetQueueConfigurationDetailsByName(Guid projectId, string configurationName, Guid? repositoryId, string revision)
		{
			var configuration = _data.ConfigurationByName(projectId, configurationName);
			List<Repository> repositories;
			lock (configuration.Repositories)
			{
				repositories = configuration.Repositories.ToList();
			}
			return new QueueConfigurationDetailsDTO
			{
				Configuration = configuration.ToDTO(true, false),
				ExpandedVariables = configuration.Variables.ToList().Select(v => v.ToDTO()).ToList(),
				RepositoryBranchesAndTags = repositories.Select(r =>
				{
					lock (r.Changesets)
					{
						return new RepositoryBranchesAndTagsDTO
						{
							RepositoryId = r.Id,
							RepositoryName = r.Name,
							Branches = r.Changesets.Select(c => c.Branch.Path).Distinct().ToList(),
							Tags = r.Changesets.SelectMany(c => c.Tags).Distinct().ToList()
						};
					}
				}).ToList()
			};
		}

		public string[] TagBuild(int buildId, string[] tags, bool replace)
		{
			var build = _data.Build(buildId);
			lock (build.Tags)
			{
				if (replace)
				{
					build.Tags.Clear();
				}
				build.Tags.AddRange((tags ?? new string[0]).Select(t => t.Trim()).Where(t => t.Length > 0 && !build.Tags.Contains(t, StringComparer.OrdinalIgnoreCase)));
				return build.Tags.ToArray();
			}
		}

		public List<BuildTagDTO> GetTagsForBuild(int buildId)
		{
			return _data.Build(buildId).ToDTO().Tags.ToList();
		}

		public void PinBuild(int buildId, string comment)
		{
			var build = _data.Build(buildId);
			build.Pinned = DateTime.UtcNow;
			build.PinComment = comment;
		}

		public void UnpinBuild(int buildId)
		{
			var build = _data.Build(buildId);
			build.Pinned = null;
			build.PinComment = null;
		}

		private BuildDTO Queue(Configuration configuration, BuildPriority priority, string comment, IDictionary<string, string> variables, string clientIpAddress)
		{
			if (!configuration.Enabled)
			{
				throw ServiceHelpers.Invalid($"The configuration '{configuration.Name}' is disabled.");
			}
			var missing = configuration.Repositories.ToList().Where(r => _data.GetRepository(r.Id) == null).Select(r => r.Name).ToList();
			if (missing.Any())
			{
				throw ServiceHelpers.Invalid($"The configuration '{configuration.Name}' uses repositories that no longer exist: {string.Join(", ", missing)}.");
			}
			return _lifecycle.Queue(configuration, priority, comment, variables, ServiceHelpers.CallerName, clientIpAddress).ToDTO();
		}

		private static CommentDTO Comment(Build build, string commentHash)
		{
			lock (build.Stages)
			{
				return ServiceHelpers.Require(build.Comments.FirstOrDefault(c => c.Hash == commentHash), "comment", commentHash);
			}
		}
	}
}
