// Stand-in for the server core: the configuration service, answering from the builds module's configurations kept in
// memory with their stages, repositories and branch mappings, variables, triggers, build event handlers (the handlers
// are 028's plug-ins, set up through the event handler host of stubs/ServerCore.EventHandlers), conditions and reports.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Continua.API.Notifications;
using Continua.API.PlugIns;
using Continua.Common.Expressions.DataTransferObjects;
using Continua.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Enums;
using Continua.Plugins.DTO;
using Continua.Server.Notifications;
using Continua.ServerCore.EventHandlers;
using Continua.Shared;
using Continua.Shared.Data;
using Continua.Shared.Exceptions;
using Continua.Shared.Messaging;
using Continua.Stepping.Common;
using Continua.Variables.Common.DataTransferObjects;

namespace Continua.Server.Services
{
	public partial class ConfigurationService : IConfigurationService
	{
		private readonly BuildServerData _data;
		private readonly BuildEventHandlerHost _eventHandlers;
		private readonly VariablesService _variables;
		private readonly MembershipService _membership;
		private readonly Table<SharedResourceDTO> _sharedResources;
		private readonly IMessageBroker _broker;

		public ConfigurationService(IDatabaseFactory databaseFactory, VariablesService variables, MembershipService membership, IMessageBroker broker)
		{
			_data = databaseFactory.Store.Builds;
			_eventHandlers = new BuildEventHandlerHost(_data);
			_variables = variables;
			_membership = membership;
			_sharedResources = databaseFactory.Store.Table<SharedResourceDTO>();
			_broker = broker;
		}

		#region Configurations

		/// <summary>
		/// The configuration with its stages (each with its actions when its details are asked for too) and handlers when
		/// asked for.
		/// </summary>
		public ConfigurationDTO GetConfigurationById(Guid id, bool includeStages = false, bool includeConfigDetails = false, bool includeBuildEventHandlers = false)
		{
			return WithBuildCount(_data.Configuration(id).ToDTO(includeStages, includeBuildEventHandlers, includeConfigDetails));
		}

		public ConfigurationDTO GetConfigurationByName(Guid projectId, string name, bool includeStages = false, bool includeBuildEventHandlers = false, bool markOverriddenVariables = false, bool includeBuildCount = false, bool includeConfigDetails = false)
		{
			return WithBuildCount(_data.ConfigurationByName(projectId, name).ToDTO(includeStages, includeBuildEventHandlers, includeConfigDetails));
		}

		public IEnumerable<ConfigurationDTO> GetConfigurations()
		{
			return Configurations().Select(c => c.ToDTO(false, false)).ToList();
		}

		public SecurableEntityWithProjectDTO GetConfigurationSecurableWithProject(Guid id)
		{
			return ToSecurable(_data.Configuration(id));
		}

		public SecurableEntityWithProjectDTO GetConfigurationSecurableWithProjectByName(Guid projectId, string name)
		{
			return ToSecurable(_data.ConfigurationByName(projectId, name));
		}

		public IList<ConfigurationDTO> GetConfigurationsForProject(Guid projectId, bool includeDisabled)
		{
			var project = _data.Project(projectId);
			lock (project.Configurations)
			{
				return project.Configurations.Where(c => includeDisabled || c.Enabled).Select(c => WithBuildCount(c.ToDTO(false, false))).ToList();
			}
		}

		public IEnumerable<ViewableConfigDTO> GetConfigurationsLite(Guid? projectId)
		{
			return Configurations().Where(c => projectId == null || c.Project.Id == projectId)
				.Select(c => new ViewableConfigDTO
				{
					Id = c.Id,
					Name = c.Name,
					Enabled = c.Enabled,
					SortCode = c.Name.ToLowerInvariant(),
					Project = new ViewableProjectDTO { Id = c.Project.Id, Name = c.Project.Name, SortCode = c.Project.Name.ToLowerInvariant() }
				})
				.OrderBy(c => c.Project.SortCode).ThenBy(c => c.SortCode).ToList();
		}

		public string AddConfigurationDetails(ConfigurationDetailsDTO details)
		{
			ServiceHelpers.Require(details.Project, "project", "(none)");
			var project = _data.Project(details.Project.Id);
			BuildsData.RequirePermission(project.Id, null, "Configurations.Create");
			Validate(project, details.Id, details.Name);
			Configuration configuration;
			lock (project.Configurations)
			{
				configuration = project.AddConfiguration(details.Name.Trim());
			}
			configuration.Description = details.Description;
			configuration.Enabled = details.Enabled;
			Notify(configuration, ChangeType.Created);
			return configuration.Name;
		}

		public string SaveConfigurationDetails(ConfigurationDetailsDTO details)
		{
			var configuration = _data.Configuration(details.Id);
			BuildsData.RequirePermission(configuration.Project.Id, configuration.Id, "Configurations.Edit");
			Validate(configuration.Project, details.Id, details.Name);
			configuration.Name = details.Name.Trim();
			configuration.Description = details.Description;
			configuration.Enabled = details.Enabled;
			Notify(configuration, ChangeType.Updated);
			return configuration.Name;
		}

		public void EnableConfiguration(Guid id)
		{
			_data.Configuration(id).Enabled = true;
		}

		public void DeleteConfigurationByName(Guid projectId, string name)
		{
			var configuration = _data.ConfigurationByName(projectId, name);
			lock (_data)
			{
				if (_data.Builds.Any(b => b.Configuration == configuration && !b.State.IsFinished()))
				{
					throw ServiceHelpers.Invalid($"The configuration '{configuration.Name}' has builds that have not finished.");
				}
				_data.Builds.RemoveAll(b => b.Configuration == configuration);
				configuration.Project.Configurations.Remove(configuration);
			}
			Notify(configuration, ChangeType.Deleted);
		}

		/// <summary>
		/// Deletes the configuration's finished builds (pinned ones only when asked to); returns how many went.
		/// </summary>
		public int ResetConfigurationByName(string projectSlug, string name, bool includePinnedBuilds, bool resetVersionCounter)
		{
			var configuration = _data.ConfigurationByName(_data.ProjectBySlug(projectSlug).Id, name);
			lock (_data)
			{
				var deleted = _data.Builds.RemoveAll(b => b.Configuration == configuration && b.State.IsFinished() && (includePinnedBuilds || b.Pinned == null));
				if (resetVersionCounter)
				{
					configuration.NextBuildNumber = 1;
				}
				return deleted;
			}
		}

		public ConfigurationDTO CloneConfiguration(string projectSlug, string name, string newConfigurationName, Guid projectId, IEnumerable<RepositoryCloneActionDTO> repositoryCloneActions, bool clonePermissions)
		{
			var source = _data.ConfigurationByName(_data.ProjectBySlug(projectSlug).Id, name);
			var project = _data.Project(projectId);
			Validate(project, Guid.Empty, newConfigurationName);
			var clone = source.CloneInto(project, newConfigurationName.Trim());
			Notify(clone, ChangeType.Created);
			return clone.ToDTO(true, true);
		}

		/// <summary>
		/// Publishes the change the server made to the configuration (the event Configuration Updated).
		/// </summary>
		private void Notify(Configuration configuration, ChangeType change)
		{
			_broker.Publish(new EntityNotificationModel(NotificationEventType.ConfigurationUpdated, change) { DisplayName = configuration.Name, Description = configuration.Description, Project = new ProjectModel { Name = configuration.Project.Name },
				ProjectUrl = _data.Link(configuration.Project), ConfigurationUrl = _data.Link(configuration.Project, "/configurations/view/" + Uri.EscapeDataString(configuration.Name)) });
		}

		/// <summary>
		/// The configuration's repositories become the given ones, each of which must exist.
		/// </summary>
		public ConfigurationDTO AssignRepositoriesToConfig(Guid configurationId, IList<EntityDTO> repositories)
		{
			var configuration = _data.Configuration(configurationId);
			var assigned = (repositories ?? new List<EntityDTO>()).Select(r => _data.Repository(r.Id)).Distinct().ToList();
			lock (configuration.Repositories)
			{
				configuration.Repositories.Clear();
				configuration.Repositories.AddRange(assigned);
				ForgetBranchMappings(configuration);
			}
			return configuration.ToDTO(false, false);
		}

		public void UpdateRepositoryConfigurationAssignment(Guid configurationId, Guid repositoryId, bool updateIsAddition)
		{
			var configuration = _data.Configuration(configurationId);
			var repository = _data.Repository(repositoryId);
			lock (configuration.Repositories)
			{
				configuration.Repositories.Remove(repository);
				if (updateIsAddition)
				{
					configuration.Repositories.Add(repository);
				}
				ForgetBranchMappings(configuration);
			}
		}

		/// <summary>
		/// The permissions an access control list of a configuration grants: those on configurations and their builds;
		/// creating configurations only where the list is a project's.
		/// </summary>
		public IEnumerable<PermissionDTO> GetPermissionsForConfigurations(bool includeProject)
		{
			return _membership.GetPermissions().Where(p => (p.Category == "Configurations" || p.Category == "Builds") && (includeProject || p.Name != PermissionConstants.ConfigurationsCreate)).ToList();
		}

		public IEnumerable<SecurableEntityDTO> GetSecurableConfigurationEntitiesForProject(Guid projectId, bool includeDisabled)
		{
			return GetConfigurationsForProject(projectId, includeDisabled).Select(c => new SecurableEntityDTO(c.Id, c.Name, c.Name, c.Permissions)).ToList();
		}

		/// <summary>
		/// No configuration of this server overrides its project's versioning.
		/// </summary>
		public IEnumerable<EntityDTO> ClearVersioningOverridesForProject(Guid projectId)
		{
			return GetOverridingConfigurationsForProject(projectId);
		}

		public IEnumerable<EntityDTO> GetOverridingConfigurationsForProject(Guid projectId)
		{
			var project = _data.Project(projectId);
			lock (project.Configurations)
			{
				return project.Configurations.Where(c => !string.IsNullOrEmpty(c.VersionFormat) && c.VersionFormat != project.VersionFormat)
					.Select(c => new EntityDTO(c.Id, c.Name, EntityTypes.Configuration)).ToList();
			}
		}

		#endregion

		#region Variables

		public ConfigurationVariableDTO AddConfigurationVariable(ConfigurationVariableDTO variable, Guid configurationId, string configurationName)
		{
			var configuration = _data.Configuration(configurationId);
			ValidateVariable(configuration, variable, null);
			var added = new ServerVariable(variable.Name.Trim(), variable.Value, variable.MaskValue) { Details = variable };
			lock (configuration.Variables)
			{
				configuration.Variables.Add(added);
			}
			return added.ToDTO();
		}

		public ConfigurationVariableDTO UpdateConfigurationVariable(ConfigurationVariableDTO variable, Guid configurationId, string configurationName)
		{
			var configuration = _data.Configuration(configurationId);
			var existing = Variable(configuration, variable.Id);
			ValidateVariable(configuration, variable, existing);
			existing.Name = variable.Name.Trim();
			existing.Value = variable.Value;
			existing.IsSecure = variable.MaskValue;
			existing.Details = variable;
			return existing.ToDTO();
		}

		public void DeleteConfigurationVariable(Guid variableId, Guid configurationId)
		{
			var configuration = _data.Configuration(configurationId);
			var existing = Variable(configuration, variableId);
			lock (configuration.Variables)
			{
				configuration.Variables.Remove(existing);
			}
		}

		#endregion

		#region Triggers, event handlers, conditions and reports

		public TriggerDTO GetTrigger(Guid id)
		{
			return ServiceHelpers.Require(FindTrigger(id)?.Item2, "trigger", id);
		}

		public TriggerDTO SaveTrigger(Guid projectId, string configurationName, TriggerDTO trigger)
		{
			var configuration = _data.ConfigurationByName(projectId, configurationName);
			ServiceHelpers.RequireText(trigger.Name, "The trigger name");
			ServiceHelpers.RequireText(trigger.PlugIn?.Name, "The trigger type");
			lock (configuration.Triggers)
			{
				if (configuration.Triggers.Any(t => t.Id != trigger.Id && string.Equals(t.Name, trigger.Name, StringComparison.OrdinalIgnoreCase)))
				{
					throw ServiceHelpers.Invalid($"The configuration already has a trigger named '{trigger.Name}'.");
				}
				var index = configuration.Triggers.FindIndex(t => t.Id == trigger.Id);
				if (trigger.Id == Guid.Empty || index < 0)
				{
					if (trigger.Id != Guid.Empty)
					{
						throw ServiceHelpers.Missing("trigger", trigger.Id);
					}
					trigger.Id = Guid.NewGuid();
					configuration.Triggers.Add(trigger);
				}
				else
				{
					configuration.Triggers[index] = trigger;
				}
			}
			trigger.LastModified = DateTime.UtcNow;
			return trigger;
		}

		public TriggerDTO DeleteTrigger(Guid id)
		{
			var found = ServiceHelpers.Require(FindTrigger(id), "trigger", id);
			lock (found.Item1.Triggers)
			{
				found.Item1.Triggers.Remove(found.Item2);
			}
			return found.Item2;
		}

		public BuildEventHandlerDTO GetBuildEventHandlerByCloneId(Guid cloneId, Guid configurationId)
		{
			var configuration = _data.Configuration(configurationId);
			var handler = EventHandler(configuration, cloneId);
			return handler.ToDTO(configuration);
		}

		/// <summary>
		/// Adds a handler of the named plug-in to the end of the configuration's handlers, or changes the one with the
		/// given id, setting the plug-in's properties as the form sent them, once the plug-in finds them valid; the
		/// handler takes the name given, else the plug-in's.
		/// </summary>
		public BuildEventHandlerDTO SaveBuildEventHandler(Guid projectId, string configurationName, BuildEventHandlerDTO handler)
		{
			var configuration = _data.ConfigurationByName(projectId, configurationName);
			ServiceHelpers.RequireText(handler.PlugIn?.Name, "The build event handler type");
			ConfiguredEventHandler saved;
			if (handler.Id == Guid.Empty)
			{
				if (!_eventHandlers.PlugInTypes.Any(t => PlugInName(t) == handler.PlugIn.Name))
				{
					throw ServiceHelpers.Invalid($"There is no build event handler plug-in named '{handler.PlugIn.Name}'.");
				}
				saved = _eventHandlers.AddEventHandler(configuration, handler.PlugIn.Name);
			}
			else
			{
				saved = EventHandler(configuration, handler.Id);
			}
			try
			{
				NotificationManager.SetProperties(saved.PlugIn, NotificationService.ToDictionary(handler.PlugIn.Properties));
				_eventHandlers.Validate(configuration, saved);
			}
			catch (Exception e) when (e is FormatException || e is ArgumentException || e is InvalidOperationException || e is ValidationException)
			{
				if (handler.Id == Guid.Empty)
				{
					lock (configuration.EventHandlers)
					{
						configuration.EventHandlers.Remove(saved);
					}
				}
				else
				{
					NotificationManager.SetProperties(saved.PlugIn, NotificationService.ToDictionary(saved.Settings.Properties));
				}
				throw ServiceHelpers.Invalid(e.Message);
			}
			if (!string.IsNullOrWhiteSpace(handler.Name))
			{
				saved.Name = handler.Name.Trim();
			}
			saved.Description = handler.Description;
			saved.Enabled = handler.Enabled;
			saved.Settings = handler.PlugIn;
			return saved.ToDTO(configuration);
		}

		public BuildEventHandlerDTO DeleteBuildEventHandler(Guid id, Guid configurationId)
		{
			var configuration = _data.Configuration(configurationId);
			var handler = EventHandler(configuration, id);
			var deleted = handler.ToDTO(configuration);
			lock (configuration.EventHandlers)
			{
				configuration.EventHandlers.Remove(handler);
			}
			return deleted;
		}

		public List<BuildTagDTO> GetTagsForConfiguration(Guid projectId, string name)
		{
			var configuration = _data.ConfigurationByName(projectId, name);
			lock (_data)
			{
				return _data.Builds.Where(b => b.Configuration == configuration).SelectMany(b => b.Tags.ToList())
					.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(t => t, StringComparer.OrdinalIgnoreCase).Select(t => new BuildTagDTO { Name = t }).ToList();
			}
		}

		/// <summary>
		/// Adds the condition to the configuration, or changes the one with its id. A condition compares expressions or
		/// locks shared resources; each lock names a shared resource of this server.
		/// </summary>
		public ConfigurationConditionDTO SaveConfigurationCondition(Guid projectId, Guid configurationId, ConfigurationConditionDTO condition)
		{
			var configuration = ConfigurationOf(projectId, configurationId);
			condition.Expressions = condition.Expressions ?? new List<ExpressionDTO>();
			condition.SharedResourceLocks = condition.SharedResourceLocks ?? new List<SharedResourceLockDTO>();
			if (condition.Expressions.Count == 0 && condition.SharedResourceLocks.Count == 0)
			{
				throw ServiceHelpers.Invalid("A condition needs an expression or a shared resource lock.");
			}
			if (condition.Expressions.Any(e => string.IsNullOrWhiteSpace(e.Left)))
			{
				throw ServiceHelpers.Invalid("Each expression of a condition needs a left side.");
			}
			foreach (var resourceLock in condition.SharedResourceLocks)
			{
				resourceLock.Name = ServiceHelpers.Require(_sharedResources.Get(resourceLock.SharedResourceId), "shared resource", resourceLock.SharedResourceId).Name;
				if (resourceLock.Quota < 1)
				{
					throw ServiceHelpers.Invalid($"The lock on the shared resource '{resourceLock.Name}' needs a quota of at least 1.");
				}
			}
			lock (configuration.Conditions)
			{
				var index = configuration.Conditions.FindIndex(c => c.Id == condition.Id);
				if (condition.Id == Guid.Empty)
				{
					condition.Id = Guid.NewGuid();
					configuration.Conditions.Add(condition);
				}
				else if (index < 0)
				{
					throw ServiceHelpers.Missing("condition", condition.Id);
				}
				else
				{
					configuration.Conditions[index] = condition;
				}
			}
			return condition;
		}

		public ConfigurationConditionDTO DeleteConfigurationCondition(Guid projectId, Guid configurationId, Guid id)
		{
			var configuration = ConfigurationOf(projectId, configurationId);
			lock (configuration.Conditions)
			{
				var condition = ServiceHelpers.Require(configuration.Conditions.FirstOrDefault(c => c.Id == id), "condition", id);
				configuration.Conditions.Remove(condition);
				return condition;
			}
		}

		/// <summary>
		/// Adds the report to the end of the configuration's reports, or changes the one with its id; the run order is
		/// the report's place among them.
		/// </summary>
		public BuildReportDefinitionDTO SaveReportDefinition(BuildReportDefinitionDTO report, ConfigurationDTO configuration)
		{
			var saved = _data.Configuration(configuration.Id);
			ServiceHelpers.RequireText(report.Name, "The report name");
			ServiceHelpers.RequireText(report.Filename, "The report file");
			report.Name = report.Name.Trim();
			lock (saved.Reports)
			{
				if (saved.Reports.Any(r => r.Id != report.Id && string.Equals(r.Name, report.Name, StringComparison.OrdinalIgnoreCase)))
				{
					throw ServiceHelpers.Invalid($"The configuration already has a report named '{report.Name}'.");
				}
				var index = saved.Reports.FindIndex(r => r.Id == report.Id);
				if (report.Id == Guid.Empty)
				{
					report.Id = Guid.NewGuid();
					index = saved.Reports.Count;
					saved.Reports.Add(report);
				}
				else if (index < 0)
				{
					throw ServiceHelpers.Missing("report", report.Id);
				}
				else
				{
					saved.Reports[index] = report;
				}
				report.RunOrder = index;
			}
			return report;
		}

		/// <summary>
		/// Deletes the report of whichever configuration has it; false when none has.
		/// </summary>
		public bool DeleteReportDefinition(Guid id)
		{
			foreach (var configuration in Configurations())
			{
				lock (configuration.Reports)
				{
					if (configuration.Reports.RemoveAll(r => r.Id == id) > 0)
					{
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// The tag manager of this server creates, moves and deletes tags on any tag-aware repository, so a configuration
		/// with one may do each; one without may do none.
		/// </summary>
		public List<TaggingActionType> GetSupportedTaggingActionTypes(Guid configurationId)
		{
			return HasTagAwareRepository(configurationId) ? Enum.GetValues(typeof(TaggingActionType)).Cast<TaggingActionType>().ToList() : new List<TaggingActionType>();
		}

		/// <summary>
		/// The tag manager tags a changeset that has tags already when asked to, on any tag-aware repository.
		/// </summary>
		public bool CanTagExistingTagChanges(Guid configurationId)
		{
			return HasTagAwareRepository(configurationId);
		}

		#endregion

		#region Repositories and changesets

		/// <summary>
		/// The repositories the configurations use, with those kept for the project when one is given.
		/// </summary>
		public IList<RepositoryScopeDTO> GetRelatedRepositories(Guid? projectId, IList<Guid> configurationIds)
		{
			var repositories = Related(configurationIds).SelectMany(c => c.Repositories.ToList()).ToList();
			if (projectId.HasValue && projectId != Guid.Empty)
			{
				lock (_data)
				{
					repositories.AddRange(_data.Repositories.Where(r => r.ProjectId == projectId && r.ConfigurationId == null));
				}
			}
			return repositories.Distinct().Select(r => new RepositoryScopeDTO
			{
				Id = r.Id,
				Name = r.Name,
				Scope = r.ConfigurationId.HasValue ? "Configuration" : r.ProjectId.HasValue ? "Project" : "Global"
			}).ToList();
		}

		/// <summary>
		/// The shared resources that name any of the configurations.
		/// </summary>
		public IList<SharedResourceDescriptionDTO> GetRelatedSharedResources(Guid? projectId, IList<Guid> configurationIds)
		{
			var ids = new HashSet<Guid>(Related(configurationIds).Select(c => c.Id));
			return _sharedResources.Where(r => r.Configurations.Any(c => ids.Contains(c.Id)))
				.Select(r => new SharedResourceDescriptionDTO { Id = r.Id, Name = r.Name }).ToList();
		}

		/// <summary>
		/// The project's variables, when a project is given: the configurations' own go with them.
		/// </summary>
		public IList<VariableDescriptionDTO> GetRelatedVariables(Guid? projectId, IList<Guid> configurationIds)
		{
			Related(configurationIds);
			if (!projectId.HasValue || projectId == Guid.Empty)
			{
				return new List<VariableDescriptionDTO>();
			}
			return _variables.GetProjectVariables(_data.Project(projectId.Value).Id).Select(v => new VariableDescriptionDTO { Id = v.Id, Name = v.Name }).ToList();
		}

		/// <summary>
		/// A suggestion carries nothing a caller could show, so none is offered; the entities named must exist.
		/// </summary>
		public IEnumerable<Suggestion> GetQuerySuggestions(Guid? projectId, Guid? configurationId, QuerySuggestionFor suggestionsFor, string current)
		{
			if (projectId.HasValue && projectId != Guid.Empty)
			{
				_data.Project(projectId.Value);
			}
			if (configurationId.HasValue)
			{
				_data.Configuration(configurationId.Value);
			}
			return new List<Suggestion>();
		}

		/// <summary>
		/// The branches of the repository that are mapped, and for each other repository of the configuration its
		/// default branch (that of its first changeset) and its branches.
		/// </summary>
		public ConfigurationRepositoryBranchMappingsDTO GetRepositoryBranchDefaultsAndMappings(Guid configurationId, Guid repositoryId)
		{
			var configuration = _data.Configuration(configurationId);
			var repository = RepositoryOf(configuration, repositoryId);
			return new ConfigurationRepositoryBranchMappingsDTO
			{
				ConfigurationId = configuration.Id,
				RepositoryId = repository.Id,
				BranchAwareRepositoryDetails = configuration.Repositories.ToList().Where(r => r != repository).Select(r =>
				{
					var branches = BranchesOf(r);
					return new BranchAwareRepositoryDetailsDTO { RepositoryId = r.Id, RepositoryName = r.Name, DefaultBranch = branches.FirstOrDefault(), Branches = branches };
				}).ToList(),
				Mappings = MappingsOf(configuration, repository.Id).Select(m => m.Branch).Distinct()
					.Select(b => new RepositoryBranchDTO { Path = b, DisplayName = b, LastCommitDate = LastCommitDate(repository, b) }).ToList()
			};
		}

		/// <summary>
		/// Maps each of the repository's branches in Mappings to the branch in DefaultBranch of each other repository in
		/// BranchAwareRepositoryDetails, in place of the branches they were mapped to; one with no branch there keeps none.
		/// </summary>
		public ConfigurationRepositoryBranchMappingsDTO SaveRepositoryBranchMappings(ConfigurationRepositoryBranchMappingsDTO mappings)
		{
			var configuration = _data.Configuration(mappings.ConfigurationId);
			var repository = RepositoryOf(configuration, mappings.RepositoryId);
			var targets = (mappings.BranchAwareRepositoryDetails ?? new List<BranchAwareRepositoryDetailsDTO>())
				.Where(d => d.RepositoryId != repository.Id && !string.IsNullOrWhiteSpace(d.DefaultBranch))
				.Select(d => Tuple.Create(RepositoryOf(configuration, d.RepositoryId), d.DefaultBranch.Trim())).ToList();
			var branches = (mappings.Mappings ?? new List<RepositoryBranchDTO>()).Select(b => b.Path?.Trim()).ToList();
			if (branches.Any(string.IsNullOrEmpty))
			{
				throw ServiceHelpers.Invalid("A mapped branch needs its path.");
			}
			lock (configuration.BranchMappings)
			{
				foreach (var branch in branches)
				{
					configuration.BranchMappings.RemoveAll(m => m.RepositoryId == repository.Id && m.Branch == branch);
					configuration.BranchMappings.AddRange(targets.Select(t => new BranchMapping(repository.Id, branch, t.Item1.Id, t.Item2)));
				}
			}
			return GetRepositoryBranchDefaultsAndMappings(configuration.Id, repository.Id);
		}

		/// <summary>
		/// The branches of the other repositories that the branch is mapped to, in the order of the configuration's
		/// repositories, each shown with its repository's name.
		/// </summary>
		public List<RepositoryBranchDTO> GetRepositoryBranchMappingsForBranch(Guid configurationId, Guid repositoryId, string branch)
		{
			var configuration = _data.Configuration(configurationId);
			var repository = RepositoryOf(configuration, repositoryId);
			var mappings = MappingsOf(configuration, repository.Id).Where(m => m.Branch == branch).ToList();
			return configuration.Repositories.ToList().SelectMany(r => mappings.Where(m => m.MappedRepositoryId == r.Id)
				.Select(m => new RepositoryBranchDTO { Path = m.MappedBranch, DisplayName = r.Name + ": " + m.MappedBranch, LastCommitDate = LastCommitDate(r, m.MappedBranch) })).ToList();
		}

		/// <summary>
		/// Those of the repository's branches that are mapped.
		/// </summary>
		public List<string> GetMappedRepositoryBranches(Guid configurationId, Guid repositoryId, List<string> branches)
		{
			var configuration = _data.Configuration(configurationId);
			var mapped = new HashSet<string>(MappingsOf(configuration, RepositoryOf(configuration, repositoryId).Id).Select(m => m.Branch));
			return (branches ?? new List<string>()).Where(mapped.Contains).ToList();
		}

		/// <summary>
		/// The builds made of the changeset, newest first.
		/// </summary>
		public IEnumerable<BuildDTO> GetAllBuildsForChangeset(Guid changesetId, Paging paging)
		{
			return BuildsOfChangeset(changesetId, b => true, paging);
		}

		/// <summary>
		/// The configuration's builds made of the changeset, newest first; those not finished only when asked for.
		/// </summary>
		public IEnumerable<BuildDTO> GetConfigurationBuildsForChangeset(Guid configurationId, Guid changesetId, Paging paging, bool includeRunning)
		{
			var configuration = _data.Configuration(configurationId);
			return BuildsOfChangeset(changesetId, b => b.Configuration == configuration && (includeRunning || b.State.IsFinished()), paging);
		}

		#endregion

		#region Workflow

		/// <summary>
		/// The stages become the given ones in their order; a stage keeps its id across saves.
		/// </summary>
		public string UpdateStagesForConfig(Guid configurationId, StageDefinitionDTO[] stages)
		{
			var configuration = _data.Configuration(configurationId);
			var definitions = new List<StageDefinition>();
			foreach (var stage in (stages ?? new StageDefinitionDTO[0]).OrderBy(s => s.Order))
			{
				BuildsData.RequireName(stage.Name, "stage");
				if (definitions.Any(d => string.Equals(d.Name, stage.Name, StringComparison.OrdinalIgnoreCase)))
				{
					throw ServiceHelpers.Invalid($"There are two stages named '{stage.Name}'.");
				}
				var definition = configuration.Stages.FirstOrDefault(s => s.EditId == stage.Id) ?? new StageDefinition(stage.Id == Guid.Empty ? Guid.NewGuid() : stage.Id, stage.Name);
				definition.Name = stage.Name;
				definition.Enabled = stage.Enabled;
				definition.Actions = stage.Actions;
				definitions.Add(definition);
			}
			lock (configuration.Stages)
			{
				configuration.Stages.Clear();
				configuration.Stages.AddRange(definitions);
			}
			return configuration.Name;
		}

		/// <summary>
		/// No build action plug-in is loaded by this server (its stages run no actions): it describes none.
		/// </summary>
		public PlugInDescription GetActionByName(Guid configurationId, string name)
		{
			_data.Configuration(configurationId);
			throw ServiceHelpers.Missing("action", name);
		}

		public IList<PlugInDescriptionSlim> GetActionDescriptionsSlim(Guid configurationId)
		{
			_data.Configuration(configurationId);
			return new List<PlugInDescriptionSlim>();
		}

		/// <summary>
		/// An action needs a name, and its plug-in, which validates its settings: this server has none.
		/// </summary>
		public void ValidateAction(PlugInDTO action, Guid configurationId)
		{
			ServiceHelpers.RequireText(action?.Name, "The action name");
			GetActionByName(configurationId, action.Name);
		}

		/// <summary>
		/// Checks each line of the rules on its own. A workspace rule copies files one way between the build's
		/// workspace, on its left, and the path on its right: "Source &lt; $Source.widgets$/src/**" brings files in,
		/// "Output/**/*.zip &gt; Installers" sends them back to the server.
		/// </summary>
		public IEnumerable<WorkspaceRuleDTO> ValidateWorkspaceRules(Guid configurationId, string rules)
		{
			var configuration = _data.Configuration(configurationId);
			return Lines(rules).Select(r => ToWorkspaceRule(r, CheckWorkspaceRule(configuration, r, false))).ToList();
		}

		/// <summary>
		/// A repository rule is a workspace rule that brings in files of one of the configuration's repositories.
		/// </summary>
		public IEnumerable<WorkspaceRuleDTO> ValidateWorkspaceRepositoryRules(Guid configurationId, string rules)
		{
			var configuration = _data.Configuration(configurationId);
			return Lines(rules).Select(r => ToWorkspaceRule(r, CheckWorkspaceRule(configuration, r, true))).ToList();
		}

		/// <summary>
		/// An artifact rule is a pattern of workspace files, with the viewer they are shown in after a '|' when it is not
		/// the raw one: "Reports/**/*.xml|nunit".
		/// </summary>
		public IEnumerable<ArtifactRuleDTO> ValidateArtifactRules(Guid configurationId, string rules)
		{
			var configuration = _data.Configuration(configurationId);
			return Lines(rules).Select(r =>
			{
				var parts = r.Split('|');
				var message = parts.Length > 2 ? "An artifact rule has a pattern and at most one viewer, after a '|'." : CheckPath(configuration, parts[0], true);
				if (message == null && parts.Length == 2 && !ArtifactRuleMessage.ViewerTypes.Values.Contains(parts[1].Trim().ToLowerInvariant()))
				{
					message = $"'{parts[1].Trim()}' is not a viewer: it is one of {string.Join(", ", ArtifactRuleMessage.ViewerTypes.Values)}.";
				}
				return new ArtifactRuleDTO { Rule = r, IsValid = message == null, Message = message };
			}).ToList();
		}

		#endregion

		private List<Configuration> Configurations()
		{
			lock (_data)
			{
				return _data.Projects.SelectMany(p => p.Configurations).ToList();
			}
		}

		private List<Configuration> Related(IList<Guid> configurationIds)
		{
			return (configurationIds ?? new List<Guid>()).Select(id => _data.Configuration(id)).ToList();
		}

		private ConfigurationDTO WithBuildCount(ConfigurationDTO configuration)
		{
			lock (_data)
			{
				configuration.BuildCount = _data.Builds.Count(b => b.Configuration.Id == configuration.Id);
			}
			return configuration;
		}

		private Configuration ConfigurationOf(Guid projectId, Guid configurationId)
		{
			var configuration = _data.Configuration(configurationId);
			if (configuration.Project.Id != _data.Project(projectId).Id)
			{
				throw ServiceHelpers.Missing("configuration", configurationId);
			}
			return configuration;
		}

		private bool HasTagAwareRepository(Guid configurationId)
		{
			var configuration = _data.Configuration(configurationId);
			lock (configuration.Repositories)
			{
				return configuration.Repositories.Any(r => r.TagAware);
			}
		}

		private Repository RepositoryOf(Configuration configuration, Guid repositoryId)
		{
			var repository = _data.Repository(repositoryId);
			lock (configuration.Repositories)
			{
				if (!configuration.Repositories.Contains(repository))
				{
					throw ServiceHelpers.Invalid($"The repository '{repository.Name}' is not one of the repositories of the configuration '{configuration.Name}'.");
				}
			}
			return repository;
		}

		private static List<BranchMapping> MappingsOf(Configuration configuration, Guid repositoryId)
		{
			lock (configuration.BranchMappings)
			{
				return configuration.BranchMappings.Where(m => m.RepositoryId == repositoryId).ToList();
			}
		}

		/// <summary>
		/// The mappings of a repository the configuration no longer uses, or to one, go (the caller holds the lock on its repositories).
		/// </summary>
		private static void ForgetBranchMappings(Configuration configuration)
		{
			lock (configuration.BranchMappings)
			{
				configuration.BranchMappings.RemoveAll(m => !configuration.Repositories.Any(r => r.Id == m.RepositoryId) || !configuration.Repositories.Any(r => r.Id == m.MappedRepositoryId));
			}
		}

		/// <summary>
		/// The branches of the repository's changesets, in the order they first came.
		/// </summary>
		private static List<string> BranchesOf(Repository repository)
		{
			lock (repository.Changesets)
			{
				return repository.Changesets.Select(c => c.Branch.Path).Distinct().ToList();
			}
		}

		private static DateTime? LastCommitDate(Repository repository, string branch)
		{
			lock (repository.Changesets)
			{
				return repository.Changesets.Where(c => c.Branch.Path == branch).Select(c => (DateTime?)c.Created).Max();
			}
		}

		/// <summary>
		/// The builds made of the changeset that are included, newest first, as the paging cuts them; a changeset of
		/// no build must be one of a repository.
		/// </summary>
		private List<BuildDTO> BuildsOfChangeset(Guid changesetId, Func<Build, bool> include, Paging paging)
		{
			List<Build> builds;
			List<Repository> repositories;
			lock (_data)
			{
				builds = _data.Builds.Where(b => b.Changesets.Any(c => BuildsData.ChangesetId(c.RepositoryId, c.RepositoryChangeId) == changesetId)).ToList();
				repositories = _data.Repositories.ToList();
			}
			if (builds.Count == 0 && !repositories.Any(r => ChangesetIdsOf(r).Contains(changesetId)))
			{
				throw ServiceHelpers.Missing("changeset", changesetId);
			}
			paging = paging ?? Paging.Default;
			var included = builds.Where(include).OrderByDescending(b => b.Id);
			return (paging.IsPaged ? included.Skip(paging.SkipCount).Take(paging.PageSize) : included).Select(b => b.ToDTO()).ToList();
		}

		private static List<Guid> ChangesetIdsOf(Repository repository)
		{
			lock (repository.Changesets)
			{
				return repository.Changesets.Select(c => BuildsData.ChangesetId(repository.Id, c.Id)).ToList();
			}
		}

		private static IEnumerable<string> Lines(string rules)
		{
			return (rules ?? string.Empty).Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0);
		}

		private static WorkspaceRuleDTO ToWorkspaceRule(string rule, string message)
		{
			return new WorkspaceRuleDTO { Rule = rule, IsValid = message == null, Message = message };
		}

		/// <summary>
		/// Why the workspace rule is not valid, or null.
		/// </summary>
		private static string CheckWorkspaceRule(Configuration configuration, string rule, bool repositoryRule)
		{
			var at = rule.IndexOfAny(RuleOperators);
			if (at < 0 || rule.IndexOfAny(RuleOperators, at + 1) >= 0)
			{
				return "A workspace rule copies files one way: it has one '<' or '>'.";
			}
			var workspacePath = rule.Substring(0, at).Trim();
			var path = rule.Substring(at + 1).Trim();
			if (workspacePath.Length == 0 || path.Length == 0)
			{
				return $"A workspace rule has a workspace path on the left of its '{rule[at]}' and a path on its right.";
			}
			if (repositoryRule && (rule[at] != '<' || !path.StartsWith("$Source.", StringComparison.OrdinalIgnoreCase)))
			{
				return "A repository rule brings in files of a repository: 'path < $Source.repository$/pattern'.";
			}
			return CheckPath(configuration, workspacePath, true) ?? CheckPath(configuration, path, false);
		}

		private static readonly char[] RuleOperators = { '<', '>' };

		/// <summary>
		/// Why the path of a rule is not valid, or null: its expressions are closed by a '$', a $Source.name$ one names
		/// a repository of the configuration, and a path in the workspace stays in it.
		/// </summary>
		private static string CheckPath(Configuration configuration, string path, bool inWorkspace)
		{
			path = path.Trim();
			if (path.Length == 0)
			{
				return "A rule needs a path.";
			}
			if (path.Any(c => c == '"' || char.IsControl(c)))
			{
				return $"The path '{path}' has a character no path may have.";
			}
			if (path.Count(c => c == '$') % 2 != 0)
			{
				return $"An expression in '{path}' is not closed by a '$'.";
			}
			foreach (Match expression in Regex.Matches(path, @"\$Source\.([^$]*)\$", RegexOptions.IgnoreCase))
			{
				var name = expression.Groups[1].Value;
				lock (configuration.Repositories)
				{
					if (!configuration.Repositories.Any(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase)))
					{
						return $"'{name}' in '{path}' is not one of the configuration's repositories.";
					}
				}
			}
			if (inWorkspace && (Regex.IsMatch(path, @"^([A-Za-z]:|\\\\)") || path.Split('/', '\\').Contains("..")))
			{
				return $"The path '{path}' leaves the workspace.";
			}
			return null;
		}

		private static SecurableEntityWithProjectDTO ToSecurable(Configuration configuration)
		{
			return new SecurableEntityWithProjectDTO { Id = configuration.Id, Name = configuration.Name, Slug = configuration.Slug, Project = configuration.Project.ToEntity() };
		}

		private static void Validate(Project project, Guid id, string name)
		{
			BuildsData.RequireName(name, "configuration");
			lock (project.Configurations)
			{
				if (project.Configurations.Any(c => c.Id != id && string.Equals(c.Name, name.Trim(), StringComparison.OrdinalIgnoreCase)))
				{
					throw ServiceHelpers.Invalid($"The project '{project.Name}' already has a configuration named '{name}'.");
				}
			}
		}

		private static ServerVariable Variable(Configuration configuration, Guid id)
		{
			lock (configuration.Variables)
			{
				return ServiceHelpers.Require(configuration.Variables.FirstOrDefault(v => v.Id == id), "variable", id);
			}
		}

		private static void ValidateVariable(Configuration configuration, ConfigurationVariableDTO variable, ServerVariable existing)
		{
			ServiceHelpers.RequireText(variable.Name, "The variable name");
			if (!variable.Name.Trim().All(c => char.IsLetterOrDigit(c) || c == '_' || c == '.' || c == '-'))
			{
				throw ServiceHelpers.Invalid($"The variable name '{variable.Name}' may only have letters, digits, '_', '-' and '.'.");
			}
			lock (configuration.Variables)
			{
				if (configuration.Variables.Any(v => v != existing && string.Equals(v.Name, variable.Name.Trim(), StringComparison.OrdinalIgnoreCase)))
				{
					throw ServiceHelpers.Invalid($"The configuration already has a variable named '{variable.Name}'.");
				}
			}
		}

		private Tuple<Configuration, TriggerDTO> FindTrigger(Guid id)
		{
			foreach (var configuration in Configurations())
			{
				lock (configuration.Triggers)
				{
					var trigger = configuration.Triggers.FirstOrDefault(t => t.Id == id);
					if (trigger != null)
					{
						return Tuple.Create(configuration, trigger);
					}
				}
			}
			return null;
		}

		private static ConfiguredEventHandler EventHandler(Configuration configuration, Guid id)
		{
			lock (configuration.EventHandlers)
			{
				return ServiceHelpers.Require(configuration.EventHandlers.FirstOrDefault(h => h.Id == id), "build event handler", id);
			}
		}

		internal static string PlugInName(Type plugInType)
		{
			return ((PlugInAttribute)Attribute.GetCustomAttribute(plugInType, typeof(PlugInAttribute)))?.Name;
		}
	}
}
