// Stand-in for the server core: the builds module's administration services (agents, shared resources, issue
// connectors, cleanup policies) and a build's artifacts and metrics, answered from what is kept in memory. No agent
// registers with this server: it runs its builds itself, so every agent asked for is missing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Continua.API.Notifications;
using Continua.Common.Enums;
using Continua.Common.Expressions.DataTransferObjects;
using Continua.Common.Services.DataTransferObjects;
using Continua.Common.SharedResources;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Agents;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Server.Notifications;
using Continua.ServerCore.EventHandlers;
using Continua.Shared;
using Continua.Shared.Data;
using Continua.Shared.Messaging;
using Continua.Shared.PropertyCollectors.DTO;
using Continua.Stepping.Common;

namespace Continua.Server.Services
{
	public partial class AgentRegistrationService : IAgentRegistrationService
	{
		private readonly BuildServerData _data;

		public AgentRegistrationService(IDatabaseFactory databaseFactory)
		{
			_data = databaseFactory.Store.Builds;
		}

		public IEnumerable<RegisteredAgentSlimDTO> GetRegisteredAgents(bool includeOffline, bool includeUnauthorised, string filter)
		{
			return new List<RegisteredAgentSlimDTO>();
		}

		public IEnumerable<RegisteredAgentSlimDTO> GetRegisteredAgentsWithStatus(AgentStatus[] statuses)
		{
			return new List<RegisteredAgentSlimDTO>();
		}

		public RegisteredAgentDTO GetRegisteredAgentById(Guid id)
		{
			throw ServiceHelpers.Missing("agent", id);
		}

		public RegisteredAgentSlimDTO Authorize(Guid id)
		{
			throw ServiceHelpers.Missing("agent", id);
		}

		public RegisteredAgentSlimDTO Deauthorize(Guid id)
		{
			throw ServiceHelpers.Missing("agent", id);
		}

		public void AuthorizeAll(AgentStatus[] statuses)
		{
		}

		public void DeauthorizeAll(AgentStatus[] statuses)
		{
		}

		public void Delete(Guid id)
		{
			throw ServiceHelpers.Missing("agent", id);
		}

		public RegisteredAgentSlimDTO SetConcurrentStages(Guid id, int maximumConcurrentStages)
		{
			throw ServiceHelpers.Missing("agent", id);
		}

		public int GetAgentConcurrentStages(Guid id)
		{
			throw ServiceHelpers.Missing("agent", id);
		}

		public PropertyDTO GetAgentProperty(Guid agentId, Guid propertyId)
		{
			throw ServiceHelpers.Missing("agent", agentId);
		}

		public PropertyDTO SetAgentProperty(Guid agentId, PropertyDTO property)
		{
			throw ServiceHelpers.Missing("agent", agentId);
		}

		public PropertyDTO UnsetAgentProperty(Guid agentId, Guid propertyId)
		{
			throw ServiceHelpers.Missing("agent", agentId);
		}

		public void RefreshAgentProperties(Guid agentId)
		{
			throw ServiceHelpers.Missing("agent", agentId);
		}

		public bool SetConditionsAvailability(Guid agentId, bool enabled)
		{
			throw ServiceHelpers.Missing("agent", agentId);
		}

		public List<ExpressionDTO> UpdateAgentConditions(Guid agentId, List<ExpressionDTO> conditions, bool enabled)
		{
			throw ServiceHelpers.Missing("agent", agentId);
		}

		public IEnumerable<Suggestion> GetQuerySuggestions(string query)
		{
			return new List<Suggestion>();
		}

		public PageableEnumeration<AgentCompatibilityDTO> GetAgentCompatibilityList(Paging paging)
		{
			return new PageableEnumeration<AgentCompatibilityDTO>(new List<AgentCompatibilityDTO>(), 0, paging ?? Paging.Default);
		}

		public IEnumerable<AgentCompatibilityDTO> GetAgentCompatibilityListForAgent(Guid agentId)
		{
			throw ServiceHelpers.Missing("agent", agentId);
		}

		public IEnumerable<AgentCompatibilityDTO> GetAgentCompatibilityListForConfiguration(string projectSlug, string configurationName)
		{
			_data.ConfigurationByName(_data.ProjectBySlug(projectSlug).Id, configurationName);
			return new List<AgentCompatibilityDTO>();
		}

		public IEnumerable<AgentCompatibilityDTO> GetAgentCompatibilityListForProject(string projectSlug)
		{
			_data.ProjectBySlug(projectSlug);
			return new List<AgentCompatibilityDTO>();
		}
	}

	public partial class SharedResourceService : ISharedResourceService
	{
		private readonly Table<SharedResourceDTO> _sharedResources;

		public SharedResourceService(IDatabaseFactory databaseFactory)
		{
			_sharedResources = databaseFactory.Store.Table<SharedResourceDTO>();
		}

		public IEnumerable<SharedResourceDTO> GetServerSharedResources()
		{
			return _sharedResources.All().OrderBy(r => r.Name, StringComparer.OrdinalIgnoreCase).ToList();
		}

		public IEnumerable<SharedResourceDTO> GetAgentSharedResources(Guid agentId)
		{
			throw ServiceHelpers.Missing("agent", agentId);
		}

		public SharedResourceDTO GetSharedResource(Guid id, Guid? agentId)
		{
			RequireServer(agentId);
			return ServiceHelpers.Require(_sharedResources.Get(id), "shared resource", id);
		}

		public SharedResourceDTO SaveSharedResource(SharedResourceDTO sharedResource, Guid? agentId)
		{
			RequireServer(agentId);
			ServiceHelpers.RequireText(sharedResource.Name, "The shared resource name");
			if (_sharedResources.Find(r => r.Id != sharedResource.Id && string.Equals(r.Name, sharedResource.Name, StringComparison.OrdinalIgnoreCase)) != null)
			{
				throw ServiceHelpers.Invalid($"A shared resource named '{sharedResource.Name}' already exists.");
			}
			if (sharedResource.Id == Guid.Empty)
			{
				sharedResource.Id = Guid.NewGuid();
			}
			else
			{
				GetSharedResource(sharedResource.Id, null);
			}
			_sharedResources.Save(sharedResource.Id, sharedResource);
			return sharedResource;
		}

		public SharedResourceDTO DeleteSharedResource(Guid id, Guid? agentId)
		{
			RequireServer(agentId);
			return ServiceHelpers.Require(_sharedResources.Remove(id), "shared resource", id);
		}

		public IEnumerable<KeyValuePair<Guid, string>> GetSharedResourceNameMatches(string query, SharedResourceLocation location)
		{
			return _sharedResources.Where(r => string.IsNullOrEmpty(query) || r.Name.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
				.OrderBy(r => r.Name, StringComparer.OrdinalIgnoreCase).Select(r => new KeyValuePair<Guid, string>(r.Id, r.Name)).ToList();
		}

		public int GetSharedResourceQuota(Guid id)
		{
			return GetSharedResource(id, null).Items.SelectMany(i => i.Quotas).Where(q => q.AgentId == null).Sum(q => q.Quota);
		}

		public Dictionary<string, int> GetSharedResourceQuotaList(Guid id)
		{
			return GetSharedResource(id, null).Items.ToDictionary(i => i.Name, i => i.Quotas.Where(q => q.AgentId == null).Sum(q => q.Quota));
		}

		private static void RequireServer(Guid? agentId)
		{
			if (agentId.HasValue)
			{
				throw ServiceHelpers.Missing("agent", agentId.Value);
			}
		}
	}

	public partial class IssueService : IIssueService
	{
		private readonly Table<IssueConnectorDTO> _issueConnectors;

		public IssueService(IDatabaseFactory databaseFactory)
		{
			_issueConnectors = databaseFactory.Store.Table<IssueConnectorDTO>();
		}

		public IEnumerable<IssueConnectorDTO> GetIssueConnectors()
		{
			return _issueConnectors.All().OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase).ToList();
		}

		public PageableEnumeration<IssueConnectorDTO> GetIssueConnectorsPaged(Paging paging)
		{
			return ServiceHelpers.Page(_issueConnectors.All(), paging, c => c.Name);
		}

		public IssueConnectorDTO GetIssueConnector(Guid id)
		{
			return ServiceHelpers.Require(_issueConnectors.Get(id), "issue connector", id);
		}

		public IssueConnectorDTO CreateIssueConnector(IssueConnectorDTO issueConnector)
		{
			issueConnector.Id = Guid.NewGuid();
			return Save(issueConnector);
		}

		public IssueConnectorDTO UpdateIssueConnector(IssueConnectorDTO issueConnector)
		{
			GetIssueConnector(issueConnector.Id);
			return Save(issueConnector);
		}

		public void DeleteIssueConnector(Guid id)
		{
			ServiceHelpers.Require(_issueConnectors.Remove(id), "issue connector", id);
		}

		/// <summary>
		/// A connector needs a name not used by another, a server URL and a commit message pattern that is a regular expression.
		/// </summary>
		private IssueConnectorDTO Save(IssueConnectorDTO issueConnector)
		{
			ServiceHelpers.RequireText(issueConnector.Name, "The issue connector name");
			ServiceHelpers.RequireText(issueConnector.ServerUrl, "The server URL");
			ServiceHelpers.RequireText(issueConnector.CommitMessageRegex, "The commit message pattern");
			try
			{
				new System.Text.RegularExpressions.Regex(issueConnector.CommitMessageRegex);
			}
			catch (ArgumentException e)
			{
				throw ServiceHelpers.Invalid($"The commit message pattern is not a regular expression: {e.Message}");
			}
			if (_issueConnectors.Find(c => c.Id != issueConnector.Id && string.Equals(c.Name, issueConnector.Name, StringComparison.OrdinalIgnoreCase)) != null)
			{
				throw ServiceHelpers.Invalid($"An issue connector named '{issueConnector.Name}' already exists.");
			}
			_issueConnectors.Save(issueConnector.Id, issueConnector);
			return issueConnector;
		}
	}

	/// <summary>
	/// The global cleanup policy and the policies projects and configurations set over it. Running a policy deletes
	/// the finished, unpinned builds its enabled rules that clean up builds let go: beyond the newest MaximumBuilds
	/// (when set), and those older than its expiry (a number of days, or of newest builds), always keeping the newest
	/// MinimumBuilds. Each run raises the events Cleanup Started and Cleanup Completed.
	/// </summary>
	public partial class BuildExpirationPolicyService : IBuildExpirationPolicyService
	{
		private readonly BuildServerData _data;
		private readonly Table<BuildCleanupPolicyDTO> _policies;
		private readonly IMessageBroker _broker;

		public BuildExpirationPolicyService(IDatabaseFactory databaseFactory, IMessageBroker broker)
		{
			_data = databaseFactory.Store.Builds;
			_policies = databaseFactory.Store.Table<BuildCleanupPolicyDTO>();
			_broker = broker;
		}

		public BuildCleanupPolicyDTO GetGlobalPolicy()
		{
			return _policies.Find(p => p.ProjectId == null && p.ConfigurationId == null) ?? new BuildCleanupPolicyDTO();
		}

		public BuildCleanupPolicyDTO GetEffectivePolicyForProject(Guid projectId)
		{
			_data.Project(projectId);
			return _policies.Find(p => p.ProjectId == projectId && p.ConfigurationId == null) ?? GetGlobalPolicy();
		}

		public BuildCleanupPolicyDTO GetEffectivePolicyForConfiguration(Guid configurationId)
		{
			var configuration = _data.Configuration(configurationId);
			return _policies.Find(p => p.ConfigurationId == configurationId) ?? GetEffectivePolicyForProject(configuration.Project.Id);
		}

		public BuildCleanupPolicyDTO CreatePolicy(BuildCleanupPolicyDTO policy, bool runNow)
		{
			if (_policies.Find(p => p.ProjectId == policy.ProjectId && p.ConfigurationId == policy.ConfigurationId) != null)
			{
				throw ServiceHelpers.Invalid("There already is a cleanup policy there.");
			}
			policy.Id = Guid.NewGuid();
			return Save(policy, runNow);
		}

		/// <summary>
		/// Saves the policy's settings; its rules stay as the rule operations left them.
		/// </summary>
		public BuildCleanupPolicyDTO UpdatePolicy(BuildCleanupPolicyDTO policy, bool runNow)
		{
			policy.Rules = ServiceHelpers.Require(_policies.Get(policy.Id), "cleanup policy", policy.Id).Rules;
			return Save(policy, runNow);
		}

		public void RemovePolicyForProject(Guid projectId, bool runNow)
		{
			var policy = ServiceHelpers.Require(_policies.Find(p => p.ProjectId == projectId && p.ConfigurationId == null), "cleanup policy of project", projectId);
			_policies.Remove(policy.Id);
			if (runNow)
			{
				RunPolicy(null, projectId);
			}
		}

		public void RemovePolicyForConfiguration(Guid configurationId, bool runNow)
		{
			var policy = ServiceHelpers.Require(_policies.Find(p => p.ConfigurationId == configurationId), "cleanup policy of configuration", configurationId);
			_policies.Remove(policy.Id);
			if (runNow)
			{
				RunPolicy(configurationId);
			}
		}

		public void RunPolicy(Guid? configurationId = null, Guid? projectId = null)
		{
			List<Configuration> configurations;
			var cleanup = new CleanupNotificationModel(NotificationEventType.CleanupStarted) { Started = DateTime.UtcNow };
			lock (_data)
			{
				var all = _data.Projects.SelectMany(p => p.Configurations).ToList();
				configurations = all.Where(c => (configurationId == null || c.Id == configurationId) && (projectId == null || c.Project.Id == projectId)).ToList();
				cleanup.ScopeDescription = configurationId != null ? $"of configuration '{configurations.FirstOrDefault()?.Project.Name}:{configurations.FirstOrDefault()?.Name}'"
					: projectId != null ? $"of project '{_data.Projects.FirstOrDefault(p => p.Id == projectId)?.Name}'" : "of all configurations";
				cleanup.Metrics.TotalNonArchivedConfigurations = all.Count;
				cleanup.Metrics.ConfigurationsToClean = configurations.Count;
				cleanup.Metrics.BuildsToClean = _data.Builds.Count(b => configurations.Contains(b.Configuration) && b.State.IsFinished());
				cleanup.Metrics.ConfigurationsWithoutBuilds = configurations.Count(c => !_data.Builds.Any(b => b.Configuration == c && b.State.IsFinished()));
			}
			_broker.Publish(cleanup);
			var completed = new CleanupNotificationModel(NotificationEventType.CleanupCompleted) { Started = cleanup.Started, ScopeDescription = cleanup.ScopeDescription, Metrics = cleanup.Metrics };
			foreach (var configuration in configurations)
			{
				foreach (var rule in GetEffectivePolicyForConfiguration(configuration.Id).Rules.Where(r => r.Enabled && (r.CleanupOptions & (CleanupFlags.Builds | CleanupFlags.Stats)) != 0).ToList())
				{
					lock (_data)
					{
						var expired = _data.Builds.Where(b => b.Configuration == configuration && b.State.IsFinished()).OrderByDescending(b => b.Id)
							.Where((b, i) => i >= rule.MinimumBuilds && b.Pinned == null && (rule.MaximumBuilds > 0 && i >= rule.MaximumBuilds || Expired(rule, b, i))).ToList();
						expired.ForEach(b => _data.RemoveBuild(b));
						completed.Metrics.BuildsCleaned += expired.Count;
					}
				}
			}
			completed.Completed = DateTime.UtcNow;
			_broker.Publish(completed);
		}

		/// <summary>
		/// Whether the finished build, the newest but index, is past the rule's expiry; a rule with no expiry count
		/// lets none expire.
		/// </summary>
		private static bool Expired(BuildCleanupPolicyRuleDTO rule, Build build, int index)
		{
			if (rule.ExpiryCount <= 0)
			{
				return false;
			}
			return rule.ExpiryType == BuildExpiryType.Builds ? index >= rule.ExpiryCount : build.Finished < DateTime.UtcNow.AddDays(-rule.ExpiryCount);
		}

		public BuildCleanupPolicyRuleDTO GetPolicyRuleById(Guid id)
		{
			return ServiceHelpers.Require(_policies.All().SelectMany(p => p.Rules).FirstOrDefault(r => r.Id == id), "cleanup policy rule", id);
		}

		/// <summary>
		/// Deletes the rule that overrides a rule of the project or global policy, so that rule applies again; gives it.
		/// </summary>
		public BuildCleanupPolicyRuleDTO RemoveRuleOverrideById(Guid id)
		{
			var rule = GetPolicyRuleById(id);
			if (!rule.OverridesPolicyRuleId.HasValue)
			{
				throw ServiceHelpers.Invalid("The cleanup policy rule overrides no other rule.");
			}
			var overridden = GetPolicyRuleById(rule.OverridesPolicyRuleId.Value);
			DeletePolicyRuleById(id);
			return overridden;
		}

		/// <summary>
		/// Saves the rule in its scope's policy; answers its id and whether the rule it overrides is a project's.
		/// </summary>
		public (Guid id, bool overridesProjectPolicyRule) CreateOrUpdatePolicyRule(BuildCleanupPolicyRuleDTO rule)
		{
			var overridden = rule.OverridesPolicyRuleId == null ? null : _policies.Find(p => p.Rules.Any(r => r.Id == rule.OverridesPolicyRuleId));
			var overridesProjectPolicyRule = overridden?.ProjectId != null && overridden.ConfigurationId == null;
			var policy = _policies.Find(p => p.ProjectId == rule.ProjectId && p.ConfigurationId == rule.ConfigurationId);
			if (policy == null)
			{
				policy = new BuildCleanupPolicyDTO { Id = Guid.NewGuid(), ProjectId = rule.ProjectId, ConfigurationId = rule.ConfigurationId };
				_policies.Save(policy.Id, policy);
			}
			lock (policy)
			{
				var index = policy.Rules.ToList().FindIndex(r => r.Id == rule.Id);
				if (rule.Id != Guid.Empty && index >= 0)
				{
					policy.Rules[index] = rule;
					return (rule.Id, overridesProjectPolicyRule);
				}
				rule.Id = Guid.NewGuid();
				policy.Rules.Add(rule);
				return (rule.Id, overridesProjectPolicyRule);
			}
		}

		public bool DeletePolicyRuleById(Guid id)
		{
			foreach (var policy in _policies.All())
			{
				lock (policy)
				{
					var rule = policy.Rules.FirstOrDefault(r => r.Id == id);
					if (rule != null)
					{
						return policy.Rules.Remove(rule);
					}
				}
			}
			return false;
		}

		private BuildCleanupPolicyDTO Save(BuildCleanupPolicyDTO policy, bool runNow)
		{
			// rules come over the wire in a fixed-size list; rules are added to the saved one
			policy.Rules = (policy.Rules ?? new List<BuildCleanupPolicyRuleDTO>()).ToList();
			foreach (var rule in policy.Rules.Where(r => r.Id == Guid.Empty))
			{
				rule.Id = Guid.NewGuid();
			}
			_policies.Save(policy.Id, policy);
			if (runNow)
			{
				RunPolicy(policy.ConfigurationId, policy.ProjectId);
			}
			return policy;
		}
	}

	/// <summary>
	/// A build's artifacts are the files in its artifacts folder, where its workspace rules and event handlers put them.
	/// </summary>
	public partial class ArtifactService : IArtifactService
	{
		private readonly BuildServerData _data;

		public ArtifactService(IDatabaseFactory databaseFactory)
		{
			_data = databaseFactory.Store.Builds;
		}

		public ArtifactDTO GetArtifact(int buildId, Guid artifactId)
		{
			return ServiceHelpers.Require(ArtifactsOf(_data.Build(buildId)).FirstOrDefault(a => a.Id == artifactId), "artifact", artifactId);
		}

		public PageableEnumeration<ArtifactDTO> GetArtifactsForBuild(int buildId, Paging paging)
		{
			return ServiceHelpers.Page(ArtifactsOf(_data.Build(buildId)), paging, a => a.FileName);
		}

		private static IEnumerable<ArtifactDTO> ArtifactsOf(Build build)
		{
			if (!Directory.Exists(build.ArtifactsPath))
			{
				return new List<ArtifactDTO>();
			}
			using (var md5 = MD5.Create())
			{
				return Directory.GetFiles(build.ArtifactsPath, "*", SearchOption.AllDirectories).Select(f => new ArtifactDTO
				{
					Id = new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(f))),
					FileName = f.Substring(build.ArtifactsPath.Length).TrimStart(Path.DirectorySeparatorChar),
					FileSize = new FileInfo(f).Length,
					LocalFullPath = f,
					Viewable = true
				}).ToList();
			}
		}
	}

	/// <summary>
	/// The metrics charts of a configuration, from its finished builds in the chart's period, oldest first.
	/// </summary>
	public partial class ConfigurationMetricsService : IConfigurationMetricsService
	{
		private readonly BuildServerData _data;

		public ConfigurationMetricsService(IDatabaseFactory databaseFactory)
		{
			_data = databaseFactory.Store.Builds;
		}

		public IEnumerable<BuildHistoryItemDTO> GetBuildHistory(Guid configurationId, MetricsChartOptionsDTO options)
		{
			return Finished(configurationId, options).Select(b => new BuildHistoryItemDTO { BuildId = b.Id, Version = b.Version, State = b.State, Entry = b.Finished.Value + options.CurrentTimeZoneOffset }).ToList();
		}

		public IEnumerable<BuildDurationItemDTO> GetBuildDuration(Guid configurationId, MetricsChartOptionsDTO options)
		{
			return Finished(configurationId, options).Select(b => new BuildDurationItemDTO
			{
				Version = b.Version,
				Finished = b.Finished.Value + options.CurrentTimeZoneOffset,
				Duration = (b.Finished.Value - (b.Started ?? b.Finished.Value)).Ticks,
				TimeOnQueue = ((b.Started ?? b.Finished.Value) - b.Created).Ticks,
				BuildSuccess = b.State.IsSuccess()
			}).ToList();
		}

		/// <summary>
		/// This server records no unit tests, so each build has none.
		/// </summary>
		public IEnumerable<BuildUnitTestItemDTO> GetBuildUnitTests(Guid configurationId, MetricsChartOptionsDTO options)
		{
			return Finished(configurationId, options).Select(b => new BuildUnitTestItemDTO { Version = b.Version, Finished = b.Finished.Value + options.CurrentTimeZoneOffset }).ToList();
		}

		private List<Build> Finished(Guid configurationId, MetricsChartOptionsDTO options)
		{
			var configuration = _data.Configuration(configurationId);
			List<Build> builds;
			lock (_data)
			{
				builds = _data.Builds.Where(b => b.Configuration == configuration && b.State.IsFinished() && b.Finished.HasValue
												 && (options.From == null || b.Finished >= options.From) && (options.To == null || b.Finished <= options.To))
					.OrderByDescending(b => b.Id).ToList();
			}
			return (options.MaximumBuilds > 0 ? builds.Take(options.MaximumBuilds) : builds).Reverse().ToList();
		}
	}
}
