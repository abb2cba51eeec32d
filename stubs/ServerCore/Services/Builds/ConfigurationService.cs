// Stand-in for the server core: the configuration service, answering from the builds module's configurations kept in
// memory with their stages, repositories, variables, triggers and build event handlers (the handlers are 028's
// plug-ins, set up through the event handler host of stubs/ServerCore.EventHandlers).
using System;
using System.Collections.Generic;
using System.Linq;
using Continua.API.PlugIns;
using Continua.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Plugins.DTO;
using Continua.Server.Notifications;
using Continua.ServerCore.EventHandlers;
using Continua.Shared;
using Continua.Shared.Data;
using Continua.Stepping.Common;
using Continua.Variables.Common.DataTransferObjects;

namespace Continua.Server.Services
{
	public partial class ConfigurationService : IConfigurationService
	{
		private readonly BuildServerData _data;
		private readonly BuildEventHandlerHost _eventHandlers;
		private readonly VariablesService _variables;
		private readonly Table<SharedResourceDTO> _sharedResources;

		public ConfigurationService(IDatabaseFactory databaseFactory, VariablesService variables)
		{
			_data = databaseFactory.Store.Builds;
			_eventHandlers = new BuildEventHandlerHost(_data);
			_variables = variables;
			_sharedResources = databaseFactory.Store.Table<SharedResourceDTO>();
		}

		#region Configurations

		public ConfigurationDTO GetConfigurationById(Guid id, bool includeStages = false, bool includeBuildEventHandlers = false, bool markOverriddenVariables = false)
		{
			return WithBuildCount(_data.Configuration(id).ToDTO(includeStages, includeBuildEventHandlers));
		}

		public ConfigurationDTO GetConfigurationByName(Guid projectId, string name, bool includeStages = false, bool includeBuildEventHandlers = false, bool markOverriddenVariables = false, bool includeBuildCount = false, bool includeConfigDetails = false)
		{
			return WithBuildCount(_data.ConfigurationByName(projectId, name).ToDTO(includeStages, includeBuildEventHandlers));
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
			Validate(project, details.Id, details.Name);
			Configuration configuration;
			lock (project.Configurations)
			{
				configuration = project.AddConfiguration(details.Name.Trim());
			}
			configuration.Description = details.Description;
			configuration.Enabled = details.Enabled;
			return configuration.Name;
		}

		public string SaveConfigurationDetails(ConfigurationDetailsDTO details)
		{
			var configuration = _data.Configuration(details.Id);
			Validate(configuration.Project, details.Id, details.Name);
			configuration.Name = details.Name.Trim();
			configuration.Description = details.Description;
			configuration.Enabled = details.Enabled;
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
			return source.CloneInto(project, newConfigurationName.Trim()).ToDTO(true, true);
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
			}
		}

		public IEnumerable<PermissionDTO> GetPermissionsForConfigurations(bool includeProject)
		{
			throw ServiceHelpers.NotAnswered("IConfigurationService.GetPermissionsForConfigurations");
		}

		public IEnumerable<SecurableEntityDTO> GetSecurableConfigurationEntitiesForProject(Guid projectId, bool includeDisabled)
		{
			return GetConfigurationsForProject(projectId, includeDisabled).Select(c => new SecurableEntityDTO(c.Id, c.Name, c.Name)).ToList();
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
			return handler.ToDTO(configuration.EventHandlers.IndexOf(handler));
		}

		/// <summary>
		/// Adds a handler of the named plug-in to the end of the configuration's handlers, or changes the one with the
		/// given id, setting the plug-in's properties as the form sent them.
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
			}
			catch (Exception e) when (e is FormatException || e is ArgumentException || e is InvalidOperationException)
			{
				if (handler.Id == Guid.Empty)
				{
					lock (configuration.EventHandlers)
					{
						configuration.EventHandlers.Remove(saved);
					}
				}
				throw ServiceHelpers.Invalid(e.Message);
			}
			saved.Description = handler.Description;
			saved.Enabled = handler.Enabled;
			saved.Settings = handler.PlugIn;
			return saved.ToDTO(configuration.EventHandlers.IndexOf(saved));
		}

		public BuildEventHandlerDTO DeleteBuildEventHandler(Guid id, Guid configurationId)
		{
			var configuration = _data.Configuration(configurationId);
			var handler = EventHandler(configuration, id);
			var deleted = handler.ToDTO(configuration.EventHandlers.IndexOf(handler));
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
