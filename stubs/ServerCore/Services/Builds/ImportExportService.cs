// Stand-in for the server core: exports a project with the configurations, repositories, variables and shared
// resources a user selected to the export format (JSON), and imports such a file back into a new or an existing
// project. Each user's selections, export and parsed import are kept in memory between the steps of the wizard.
using System;
using System.Collections.Generic;
using System.Linq;
using Continua.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.ServerCore.EventHandlers;
using Continua.Shared.Data;
using Continua.Variables.Common.DataTransferObjects;
using Newtonsoft.Json;

namespace Continua.Server.Services
{
	public partial class ImportExportService : IImportExportService
	{
		private readonly BuildServerData _data;
		private readonly Table<UserImportExport> _users;
		private readonly ProjectService _projects;
		private readonly ConfigurationService _configurations;
		private readonly RepositoryService _repositories;
		private readonly VariablesService _variables;
		private readonly SharedResourceService _sharedResources;
		private readonly IssueService _issueConnectors;

		public ImportExportService(IDatabaseFactory databaseFactory, ProjectService projects, ConfigurationService configurations, RepositoryService repositories,
			VariablesService variables, SharedResourceService sharedResources, IssueService issueConnectors)
		{
			_data = databaseFactory.Store.Builds;
			_users = databaseFactory.Store.Table<UserImportExport>();
			_projects = projects;
			_configurations = configurations;
			_repositories = repositories;
			_variables = variables;
			_sharedResources = sharedResources;
			_issueConnectors = issueConnectors;
		}

		#region Export

		public ExportSelectionDTO GetUserExportSelections(Guid userId)
		{
			return User(userId).ExportSelections ?? new ExportSelectionDTO();
		}

		public void StoreUserExportSelections(Guid userId, ExportSelectionDTO selections)
		{
			User(userId).ExportSelections = selections;
		}

		/// <summary>
		/// Writes the project (its details when asked for) with the selected configurations, repositories, project
		/// variables and shared resources; sensitive variable values only when asked for.
		/// </summary>
		public void StartExport(ExportSelectionDTO selections, Guid userId)
		{
			var user = User(userId);
			user.ExportSelections = selections;
			if ((selections.ExportFormat ?? ExportFormat.JSON) != ExportFormat.JSON)
			{
				throw ServiceHelpers.Invalid($"This server exports to {ExportFormat.JSON} only.");
			}
			var project = _data.Project(selections.ProjectId);
			var document = new ExportDocument
			{
				Project = selections.IncludeProjectDetails ? project.ToDTO() : new ProjectDTO(project.Name, null),
				Configurations = selections.ConfigurationIds.Select(id => _data.Configuration(id)).Where(c => c.Project == project).Select(c => c.ToDTO(true, true)).ToList(),
				Repositories = selections.RepositoryIds.Select(id => _data.Repository(id).ToDTO(_data)).ToList(),
				Variables = _variables.GetProjectVariables(project.Id).Where(v => selections.VariableIds.Contains(v.Id)).ToList(),
				SharedResources = selections.SharedResourceIds.Select(id => _sharedResources.GetSharedResource(id, null)).ToList()
			};
			if (!selections.IncludeEncryptedSensitiveVariables)
			{
				foreach (var variable in document.Variables.Concat(document.Configurations.SelectMany(c => c.Variables)).Where(v => v.MaskValue))
				{
					variable.Value = null;
				}
			}
			foreach (var repository in document.Repositories)
			{
				repository.Configurations = new List<ConfigurationDTO>();
			}
			user.ExportContent = JsonConvert.SerializeObject(document, Formatting.Indented, new JsonSerializerSettings { NullValueHandling = selections.OmitDefaults ? NullValueHandling.Ignore : NullValueHandling.Include });
			user.ExportMessages.Add(new ExportStatusMessage { Time = DateTime.UtcNow, Message = $"Exported project '{project.Name}' with {document.Configurations.Count} configuration(s)." });
		}

		public string GetExportContent(Guid userId)
		{
			return ServiceHelpers.Require(User(userId).ExportContent, "export of user", userId);
		}

		public Guid GetExportProjectId(Guid userId)
		{
			return User(userId).ExportSelections?.ProjectId ?? Guid.Empty;
		}

		public ExportFormat GetDefaultExportFormat()
		{
			return ExportFormat.JSON;
		}

		public IList<ExportStatusMessage> GetExportStatusMessages(Guid userId, DateTime? since)
		{
			return User(userId).ExportMessages.Where(m => since == null || m.Time > since).ToList();
		}

		#endregion

		#region Import

		public ImportSelectionDTO GetUserImportSelections(Guid userId)
		{
			return User(userId).ImportSelections ?? new ImportSelectionDTO();
		}

		public void StoreUserImportSelections(Guid userId, ImportSelectionDTO selections)
		{
			User(userId).ImportSelections = selections;
		}

		/// <summary>
		/// Reads an exported file; the project is imported over the project of the same name when there is one.
		/// </summary>
		public ImportProjectDetailsDTO ParseImportedFile(string content, Guid userId)
		{
			ExportDocument document;
			try
			{
				document = JsonConvert.DeserializeObject<ExportDocument>(content ?? string.Empty);
			}
			catch (JsonException e)
			{
				throw ServiceHelpers.Invalid($"The file is not an export of this server: {e.Message}");
			}
			if (document?.Project == null || string.IsNullOrWhiteSpace(document.Project.Name))
			{
				throw ServiceHelpers.Invalid("The file is not an export of this server: it has no project.");
			}
			User(userId).Imported = document;
			var existing = FindProject(document.Project.Name);
			return new ImportProjectDetailsDTO
			{
				ImportSuccess = true,
				ExistingProjectSlug = existing?.Slug,
				NewProjectName = document.Project.Name,
				ProjectImportSelection = existing == null ? ProjectImportOption.CreateNew : ProjectImportOption.Overwrite
			};
		}

		public IList<ImportEntitySelectionDTO> GetImportedConfigurationDetails(ImportSelectionDTO selections, Guid userId)
		{
			var project = TargetProject(selections.ProjectDetails);
			return Imported(userId).Configurations.Select(c => Selection(c.Id, c.Name, project != null && project.Configurations.Any(e => SameName(e.Name, c.Name)))).ToList();
		}

		public IList<ImportEntitySelectionDTO> GetImportedRepositoryDetails(ImportSelectionDTO selections, Guid userId)
		{
			return Imported(userId).Repositories.Select(r => Selection(r.Id, r.Name, FindRepository(r.Name) != null)).ToList();
		}

		public IList<ImportEntitySelectionDTO> GetImportedVariableDetails(ImportSelectionDTO selections, Guid userId)
		{
			var project = TargetProject(selections.ProjectDetails);
			var existing = project == null ? new List<VariableDTO>() : _variables.GetProjectVariables(project.Id).ToList();
			return Imported(userId).Variables.Select(v => Selection(v.Id, v.Name, existing.Any(e => SameName(e.Name, v.Name)))).ToList();
		}

		public IList<ImportEntitySelectionDTO> GetImportedSharedResourceDetails(ImportSelectionDTO selections, Guid userId)
		{
			var existing = _sharedResources.GetServerSharedResources().ToList();
			return Imported(userId).SharedResources.Select(r => Selection(r.Id, r.Name, existing.Any(e => SameName(e.Name, r.Name)))).ToList();
		}

		public IList<ImportEntitySelectionDTO> GetImportedIssueConnectorDetails(ImportSelectionDTO selections, Guid userId)
		{
			var existing = _issueConnectors.GetIssueConnectors().ToList();
			return Imported(userId).IssueConnectors.Select(c => Selection(c.Id, c.Name, existing.Any(e => SameName(e.Name, c.Name)))).ToList();
		}

		/// <summary>
		/// This server's exports leave out sensitive values unless asked for, and never encrypt them.
		/// </summary>
		public EncryptionDetailsDTO GetImportedEncryptionDetails(Guid userId)
		{
			Imported(userId);
			return new EncryptionDetailsDTO { HasEncryptedValues = false, KeyMatches = true };
		}

		public (bool valid, string message) ValidateProjectImportSelections(Guid userId, ImportProjectDetailsDTO projectDetails)
		{
			Imported(userId);
			switch (projectDetails.ProjectImportSelection)
			{
				case ProjectImportOption.CreateNew:
					return FindProject(projectDetails.NewProjectName) == null ? (true, null) : (false, $"A project named '{projectDetails.NewProjectName}' already exists.");
				case ProjectImportOption.Overwrite:
					return TargetProject(projectDetails) != null ? (true, null) : (false, $"There is no project '{projectDetails.ExistingProjectSlug}' to import into.");
				default:
					return (false, "Choose whether to create a project or import into an existing one.");
			}
		}

		public (bool valid, string message) ValidateConfigurationImportSelections(Guid userId, ImportProjectDetailsDTO projectDetails, IList<ImportEntitySelectionDTO> configurations)
		{
			Imported(userId);
			return Unconfirmed(configurations, "configuration");
		}

		/// <summary>
		/// Each selected configuration's repositories must be selected too, or be on this server already.
		/// </summary>
		public (bool valid, string message) ValidateRepositoryImportSelections(Guid userId, IList<ImportEntitySelectionDTO> repositories, IList<ImportEntitySelectionDTO> configurations)
		{
			var document = Imported(userId);
			var selected = new HashSet<string>(repositories.Where(r => r.Selected).Select(r => r.Name), StringComparer.OrdinalIgnoreCase);
			var missing = document.Configurations.Where(c => configurations.Any(s => s.Selected && SameName(s.Name, c.Name)))
				.SelectMany(c => c.Repositories).Select(r => r.Name).Where(n => !selected.Contains(n) && FindRepository(n) == null).Distinct().ToList();
			if (missing.Any())
			{
				return (false, $"The selected configurations use repositories that are neither selected nor on this server: {string.Join(", ", missing)}.");
			}
			return Unconfirmed(repositories, "repository");
		}

		public (bool valid, string message) ValidateVariableImportSelections(Guid userId, ImportProjectDetailsDTO projectDetails, IList<ImportEntitySelectionDTO> configurations, IList<ImportEntitySelectionDTO> variables)
		{
			Imported(userId);
			return Unconfirmed(variables, "variable");
		}

		public (bool valid, string message) ValidateSharedResourceSelections(Guid userId, IList<ImportEntitySelectionDTO> sharedResources)
		{
			Imported(userId);
			return Unconfirmed(sharedResources, "shared resource");
		}

		public (bool valid, string message) ValidateIssueConnectorSelections(Guid userId, IList<ImportEntitySelectionDTO> issueConnectors)
		{
			Imported(userId);
			return Unconfirmed(issueConnectors, "issue connector");
		}

		/// <summary>
		/// Creates the project or imports into the existing one, then the selected repositories, shared resources, issue
		/// connectors, project variables and configurations; an existing one is changed only when it is to be overwritten.
		/// </summary>
		public void StartImport(ImportSelectionDTO selections, Guid userId)
		{
			var user = User(userId);
			var document = Imported(userId);
			user.ImportSelections = selections;
			var valid = ValidateProjectImportSelections(userId, selections.ProjectDetails);
			if (!valid.valid)
			{
				throw ServiceHelpers.Invalid(valid.message);
			}
			var project = TargetProject(selections.ProjectDetails);
			if (project == null)
			{
				project = _data.Project(_projects.AddProject(new ProjectDTO(selections.ProjectDetails.NewProjectName, document.Project.Description) { VersionFormat = document.Project.VersionFormat, Version = document.Project.Version }).Id);
			}
			else if (selections.ProjectDetails.OverwriteProjectDetails)
			{
				project.Description = document.Project.Description;
				project.VersionFormat = document.Project.VersionFormat;
			}

			foreach (var repository in Selected(document.Repositories, selections.Repositories, r => r.Name))
			{
				var existing = FindRepository(repository.Name);
				repository.Configurations = new List<ConfigurationDTO>();
				if (existing == null)
				{
					var added = _repositories.AddRepository(repository);
					if (repository.Project != null)
					{
						_repositories.UpdateRepositoryScope(added.Id, project.Id, null);
					}
				}
				else if (Overwrite(selections.Repositories, repository.Name))
				{
					repository.Id = existing.Id;
					_repositories.UpdateRepository(repository);
				}
			}
			foreach (var sharedResource in Selected(document.SharedResources, selections.SharedResources, r => r.Name))
			{
				var existing = _sharedResources.GetServerSharedResources().FirstOrDefault(r => SameName(r.Name, sharedResource.Name));
				if (existing == null || Overwrite(selections.SharedResources, sharedResource.Name))
				{
					sharedResource.Id = existing?.Id ?? Guid.Empty;
					_sharedResources.SaveSharedResource(sharedResource, null);
				}
			}
			foreach (var issueConnector in Selected(document.IssueConnectors, selections.IssueConnectors, c => c.Name))
			{
				var existing = _issueConnectors.GetIssueConnectors().FirstOrDefault(c => SameName(c.Name, issueConnector.Name));
				if (existing == null)
				{
					_issueConnectors.CreateIssueConnector(issueConnector);
				}
				else if (Overwrite(selections.IssueConnectors, issueConnector.Name))
				{
					issueConnector.Id = existing.Id;
					_issueConnectors.UpdateIssueConnector(issueConnector);
				}
			}
			foreach (var variable in Selected(document.Variables, selections.Variables, v => v.Name))
			{
				var existing = _variables.GetProjectVariables(project.Id).FirstOrDefault(v => SameName(v.Name, variable.Name));
				if (existing == null)
				{
					_variables.AddVariable(variable, project.Id);
				}
				else if (Overwrite(selections.Variables, variable.Name))
				{
					variable.Id = existing.Id;
					_variables.UpdateVariable(variable, project.Id);
				}
			}
			foreach (var configuration in Selected(document.Configurations, selections.Configurations, c => c.Name))
			{
				var existing = project.Configurations.ToList().FirstOrDefault(c => SameName(c.Name, configuration.Name));
				if (existing != null && !Overwrite(selections.Configurations, configuration.Name))
				{
					continue;
				}
				if (existing != null)
				{
					_configurations.DeleteConfigurationByName(project.Id, existing.Name);
				}
				Import(project, configuration);
			}
			user.ImportMessages.Add(new ImportStatusMessage { Time = DateTime.UtcNow, Message = $"Imported project '{project.Name}'." });
		}

		public IList<ImportStatusMessage> GetImportStatusMessages(Guid userId, DateTime? since)
		{
			return User(userId).ImportMessages.Where(m => since == null || m.Time > since).ToList();
		}

		#endregion

		private void Import(Project project, ConfigurationDTO configuration)
		{
			var name = _configurations.AddConfigurationDetails(new ConfigurationDetailsDTO { Name = configuration.Name, Description = configuration.Description, Enabled = configuration.Enabled, Project = project.ToEntity() });
			var imported = _data.ConfigurationByName(project.Id, name);
			imported.VersionFormat = configuration.VersionFormat;
			imported.NextBuildNumber = configuration.Version;
			_configurations.UpdateStagesForConfig(imported.Id, configuration.Stages.Select(s => new StageDefinitionDTO { Name = s.Name, Order = s.Order, Enabled = s.Enabled, Actions = s.Actions }).ToArray());
			_configurations.AssignRepositoriesToConfig(imported.Id, configuration.Repositories.Select(r => ServiceHelpers.Require(FindRepository(r.Name), "repository", r.Name)).Select(r => new EntityDTO(r.Id, r.Name)).ToList());
			foreach (var variable in configuration.Variables)
			{
				_configurations.AddConfigurationVariable(variable, imported.Id, name);
			}
			foreach (var trigger in configuration.Triggers)
			{
				trigger.Id = Guid.Empty;
				_configurations.SaveTrigger(project.Id, name, trigger);
			}
			foreach (var handler in configuration.BuildEventHandlers.OrderBy(h => h.RunOrder))
			{
				handler.Id = Guid.Empty;
				_configurations.SaveBuildEventHandler(project.Id, name, handler);
			}
			foreach (var condition in configuration.Conditions)
			{
				// a lock names its shared resource as this server has it
				foreach (var resourceLock in condition.SharedResourceLocks)
				{
					resourceLock.SharedResourceId = ServiceHelpers.Require(_sharedResources.GetServerSharedResources().FirstOrDefault(r => SameName(r.Name, resourceLock.Name)), "shared resource", resourceLock.Name).Id;
				}
				condition.Id = Guid.Empty;
				_configurations.SaveConfigurationCondition(project.Id, imported.Id, condition);
			}
			foreach (var report in configuration.Reports.OrderBy(r => r.RunOrder))
			{
				report.Id = Guid.Empty;
				_configurations.SaveReportDefinition(report, new ConfigurationDTO { Id = imported.Id });
			}
		}

		private UserImportExport User(Guid userId)
		{
			lock (_users)
			{
				var user = _users.Get(userId);
				if (user == null)
				{
					_users.Save(userId, user = new UserImportExport());
				}
				return user;
			}
		}

		private ExportDocument Imported(Guid userId)
		{
			return ServiceHelpers.Require(User(userId).Imported, "imported file of user", userId);
		}

		private Project FindProject(string name)
		{
			lock (_data)
			{
				return _data.Projects.FirstOrDefault(p => SameName(p.Name, name));
			}
		}

		private Project TargetProject(ImportProjectDetailsDTO projectDetails)
		{
			if (projectDetails == null || projectDetails.ProjectImportSelection != ProjectImportOption.Overwrite || string.IsNullOrEmpty(projectDetails.ExistingProjectSlug))
			{
				return null;
			}
			lock (_data)
			{
				return _data.Projects.FirstOrDefault(p => SameName(p.Slug, projectDetails.ExistingProjectSlug));
			}
		}

		private Repository FindRepository(string name)
		{
			lock (_data)
			{
				return _data.Repositories.FirstOrDefault(r => SameName(r.Name, name));
			}
		}

		private static bool SameName(string name, string other)
		{
			return string.Equals(name?.Trim(), other?.Trim(), StringComparison.OrdinalIgnoreCase);
		}

		private static ImportEntitySelectionDTO Selection(Guid id, string name, bool exists)
		{
			return new ImportEntitySelectionDTO { Id = id, Name = name, Selected = true, Exists = exists, Message = exists ? $"'{name}' already exists here." : null };
		}

		/// <summary>
		/// The items of the file whose selection (by name) is selected; all of them when no selections were made.
		/// </summary>
		private static IEnumerable<T> Selected<T>(IEnumerable<T> items, IList<ImportEntitySelectionDTO> selections, Func<T, string> name)
		{
			return (items ?? new List<T>()).Where(i => selections == null || !selections.Any() || selections.Any(s => s.Selected && SameName(s.Name, name(i)))).ToList();
		}

		private static bool Overwrite(IList<ImportEntitySelectionDTO> selections, string name)
		{
			return selections != null && selections.Any(s => s.Overwrite && SameName(s.Name, name));
		}

		/// <summary>
		/// A selected item that exists here must be marked to be overwritten.
		/// </summary>
		private static (bool valid, string message) Unconfirmed(IList<ImportEntitySelectionDTO> selections, string kind)
		{
			var unconfirmed = (selections ?? new List<ImportEntitySelectionDTO>()).Where(s => s.Selected && s.Exists && !s.Overwrite).Select(s => s.Name).ToList();
			return unconfirmed.Any() ? (false, $"Choose whether to overwrite the existing {kind} {string.Join(", ", unconfirmed)}.") : (true, null);
		}

		/// <summary>
		/// What an export file holds.
		/// </summary>
		private class ExportDocument
		{
			public ProjectDTO Project { get; set; }

			public List<ConfigurationDTO> Configurations { get; set; } = new List<ConfigurationDTO>();

			public List<RepositoryDTO> Repositories { get; set; } = new List<RepositoryDTO>();

			public List<VariableDTO> Variables { get; set; } = new List<VariableDTO>();

			public List<SharedResourceDTO> SharedResources { get; set; } = new List<SharedResourceDTO>();

			public List<IssueConnectorDTO> IssueConnectors { get; set; } = new List<IssueConnectorDTO>();
		}

		private class UserImportExport
		{
			public ExportSelectionDTO ExportSelections { get; set; }

			public ImportSelectionDTO ImportSelections { get; set; }

			public string ExportContent { get; set; }

			public ExportDocument Imported { get; set; }

			public List<ExportStatusMessage> ExportMessages { get; } = new List<ExportStatusMessage>();

			public List<ImportStatusMessage> ImportMessages { get; } = new List<ImportStatusMessage>();
		}
	}
}
