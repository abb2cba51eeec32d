// Stand-in for the server core: the build service, which queues builds of the configurations (run by BuildLifecycle,
// with no agent), lets them skip their queue conditions, stops, deletes and requeues them or their stages, and answers
// from the builds kept in memory. The configurations here have no triggers or stage gates: no build waits in a quiet
// period or for promotion.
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
using Continua.Shared.Messaging;
using Continua.Variables.Common.DataTransferObjects;

namespace Continua.Server.Services
{
	public partial class BuildService : IBuildService
	{
		private readonly BuildServerData _data;
		private readonly BuildLifecycle _lifecycle;
		private readonly RepositoryService _repositories;

		public BuildService(IDatabaseFactory databaseFactory, MembershipService membership, IMessageBroker broker, ILogger log)
		{
			_data = databaseFactory.Store.Builds;
			_lifecycle = new BuildLifecycle(databaseFactory.Store, broker, log);
			_repositories = new RepositoryService(databaseFactory, membership);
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
			return Queue(build.Configuration, priority, comment ?? build.StartComment, values, clientIpAddress, skipQueueConditions);
		}

		/// <summary>
		/// Queues a build of the configuration on the newest changesets of its repositories, checked first when asked.
		/// </summary>
		public BuildDTO Start(Guid configurationId, BuildPriority priority, BuildChangesetAssociationOptions changesetAssociation, bool forceRepositoryCheck, bool accumulateChanges, bool skipQueueConditions, string comment, Dictionary<string, string> variables, Dictionary<Guid, ChangesetIdentifier> changesets, string clientIpAddress)
		{
			var configuration = _data.Configuration(configurationId);
			if (forceRepositoryCheck)
			{
				configuration.Repositories.ToList().Where(r => _data.GetRepository(r.Id) != null).ToList().ForEach(r => _repositories.PollRepository(r.Id));
			}
			return Queue(configuration, priority, comment, variables, clientIpAddress, skipQueueConditions);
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
			return configuration.Variables.ToList().Select(v => v.ToDTO()).Where(v => v.OptionListLabels != null)
				.ToDictionary(v => v.Name, v => (IEnumerable<KeyValuePair<string, string>>)v.OptionListLabels
					.Select((label, i) => new KeyValuePair<string, string>(label, v.OptionListValues != null && i < v.OptionListValues.Length ? v.OptionListValues[i] : null)).ToList());
		}

		/// <summary>
		/// What the queue dialog offers for the configuration: its variables, whether it has queue conditions, and the
		/// branches and tags of each of its repositories from their recorded changesets, with the tabs to pick a revision by.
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
				HasQueueConditions = HasQueueConditions(configuration),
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
				}).ToList(),
				TabSequence = TabSequence(repositories)
			};
		}

		public string GetQueueOptionsTabSequence(Guid configurationId)
		{
			var configuration = _data.Configuration(configurationId);
			lock (configuration.Repositories)
			{
				return TabSequence(configuration.Repositories.ToList());
			}
		}

		/// <summary>
		/// Runs a stage of a finished build again, and the stages after it, with the configuration as the build had it or
		/// as it is now, as the version given says.
		/// </summary>
		public (bool success, string status) RequeueStage(Guid stageId, int configurationVersion)
		{
			var found = BuildLifecycle.FindStage(_data, stageId);
			Build build = found.Item1;
			var stage = found.Item2;
			lock (build)
			{
				if (!build.State.IsFinished())
				{
					return (false, $"Build {build.Version} has not finished.");
				}
				if (build.IsStopRequested)
				{
					return (false, $"Build {build.Version} was stopped: queue it again instead.");
				}
				var latest = build.Configuration.CurrentVersion();
				List<StageDefinition> definitions;
				if (configurationVersion == build.ConfigurationVersion)
				{
					definitions = build.StageDefinitions;
				}
				else if (configurationVersion == latest)
				{
					definitions = BuildLifecycle.StagesOf(build.Configuration);
				}
				else
				{
					return (false, $"Version {configurationVersion} of the configuration is neither the build's ({build.ConfigurationVersion}) nor the latest ({latest}).");
				}
				if (!definitions.Any(d => d.Enabled && d.EditId == stage.DefinitionId))
				{
					return (false, $"Stage '{stage.Name}' is not an enabled stage of version {configurationVersion} of the configuration.");
				}
				_lifecycle.RequeueStage(build, stage, definitions, configurationVersion);
				return (true, $"Stage '{stage.Name}' of build {build.Version} was requeued.");
			}
		}

		/// <summary>
		/// No stage definition here has a gate, so no stage ever waits for promotion.
		/// </summary>
		public BuildDTO PromoteStage(Guid stageId, Dictionary<string, string> variables)
		{
			var found = BuildLifecycle.FindStage(_data, stageId);
			throw ServiceHelpers.Invalid($"Stage '{found.Item2.Name}' of build {found.Item1.Version} is {found.Item2.State}, not waiting for promotion.");
		}

		/// <summary>
		/// No trigger here starts a build with a quiet period.
		/// </summary>
		public void EndQuietPeriod(int buildId)
		{
			var build = _data.Build(buildId);
			throw ServiceHelpers.Invalid($"Build {build.Version} is {build.State}, not in a quiet period.");
		}

		/// <summary>
		/// Lets a build waiting for its queue conditions go on, unless one it does not meet must pass.
		/// </summary>
		public void SkipQueueConditions(int buildId)
		{
			var build = _data.Build(buildId);
			if (build.State != BuildState.WaitingForConditions)
			{
				throw ServiceHelpers.Invalid($"Build {build.Version} is {build.State}, not waiting for its queue conditions.");
			}
			if (BuildLifecycle.UnmetQueueConditions(build).Any(c => c.Behaviour == ConfigurationConditionBehaviour.MustPass))
			{
				throw ServiceHelpers.Invalid($"Build {build.Version} waits for a queue condition that must pass and cannot be skipped.");
			}
			build.SkipConditions = true;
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

		private BuildDTO Queue(Configuration configuration, BuildPriority priority, string comment, IDictionary<string, string> variables, string clientIpAddress, bool skipQueueConditions)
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
			return _lifecycle.Queue(configuration, priority, comment, variables, ServiceHelpers.CallerName, clientIpAddress, skipQueueConditions).ToDTO();
		}

		private static bool HasQueueConditions(Configuration configuration)
		{
			lock (configuration.Conditions)
			{
				return configuration.Conditions.Any(c => c.Enabled && c.AppliedTo == ConfigurationConditionAppliedTo.Queue);
			}
		}

		/// <summary>
		/// The tabs the queue dialog picks a revision of the repositories by, the first selected: by branch and by tag
		/// where their recorded changesets have any, and by revision where they have changesets at all.
		/// </summary>
		private static string TabSequence(List<Repository> repositories)
		{
			var changesets = repositories.SelectMany(r =>
			{
				lock (r.Changesets)
				{
					return r.Changesets.ToList();
				}
			}).ToList();
			var tabs = new List<ChangesetIdentifierType>();
			if (changesets.Any(c => !string.IsNullOrEmpty(c.Branch.Path)))
			{
				tabs.Add(ChangesetIdentifierType.Branch);
			}
			if (changesets.Any(c => c.Tags.Any()))
			{
				tabs.Add(ChangesetIdentifierType.Tag);
			}
			if (changesets.Any())
			{
				tabs.Add(ChangesetIdentifierType.Revision);
			}
			return string.Join(",", tabs);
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
