// Stand-in for the server core: the project service, answering from the builds module's projects kept in memory.
using System;
using System.Collections.Generic;
using System.Linq;
using Continua.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.ServerCore.EventHandlers;
using Continua.Shared;
using Continua.Shared.Data;

namespace Continua.Server.Services
{
	public partial class ProjectService : IProjectService
	{
		private readonly BuildServerData _data;
		private readonly VariablesService _variables;

		public ProjectService(IDatabaseFactory databaseFactory, VariablesService variables)
		{
			_data = databaseFactory.Store.Builds;
			_variables = variables;
		}

		public SecurableEntityDTO ResolveProjectEntity(string slug)
		{
			return _data.ProjectBySlug(slug).ToEntity();
		}

		public ProjectDTO ResolveProject(string slug)
		{
			return _data.ProjectBySlug(slug).ToDTO();
		}

		/// <summary>
		/// This server keeps no permissions on projects: every user may do everything with any project there is.
		/// </summary>
		public bool DoesAnyProjectHaveAnyPermission(string[] permissions)
		{
			return GetProjectCount() > 0;
		}

		public bool DoesAnyConfigurationHaveAnyPermission(string[] permissions)
		{
			lock (_data)
			{
				return _data.Projects.Any(p => p.Configurations.Any());
			}
		}

		public bool DoesProjectHavePermissions(Guid projectId, string permission)
		{
			_data.Project(projectId);
			return true;
		}

		public ProjectDTO GetProjectById(Guid id)
		{
			return _data.Project(id).ToDTO();
		}

		public ProjectDTO GetProjectBySlug(string slug, bool includeVariables = false, NamedEntityDTO variableNamespace = null)
		{
			var project = _data.ProjectBySlug(slug).ToDTO();
			if (includeVariables)
			{
				project.Variables = _variables.GetProjectVariables(project.Id);
			}
			return project;
		}

		public int GetProjectCount()
		{
			lock (_data)
			{
				return _data.Projects.Count;
			}
		}

		public PageableEnumeration<ProjectDTO> GetProjectsPaged(Paging paging, string permission = null)
		{
			return ServiceHelpers.Page(Projects().Select(p => p.ToDTO()), paging, p => p.Name);
		}

		public PageableEnumeration<EntityDTO> GetProjectsAsEntities(Paging paging, int maxConfigurations)
		{
			return ServiceHelpers.Page(Projects().Select(p => (EntityDTO)p.ToEntity()), paging, p => p.Name);
		}

		public IEnumerable<SecurableEntityDTO> GetAllNotArchivedProjectsAsSecurableEntities()
		{
			return Projects().Select(p => p.ToEntity()).ToList();
		}

		public IList<ProjectDTO> GetListOfProjectsWhereConfigurationsHavePermissions(string projectPermission, string configurationPermission)
		{
			return Projects().Where(p => p.Configurations.Any()).Select(p => p.ToDTO()).ToList();
		}

		public ProjectDTO AddProject(ProjectDTO project)
		{
			Validate(project);
			var added = _data.AddProject(project.Name.Trim());
			Update(added, project);
			return added.ToDTO();
		}

		public ProjectDTO UpdateProject(ProjectDTO project)
		{
			var existing = _data.Project(project.Id);
			Validate(project);
			existing.Name = project.Name.Trim();
			Update(existing, project);
			return existing.ToDTO();
		}

		/// <summary>
		/// The project's versioning is what its configurations inherit, so saving it is saving the project.
		/// </summary>
		public ProjectDTO UpdateProjectAndConfigurations(ProjectDTO project)
		{
			return UpdateProject(project);
		}

		public ProjectDTO CloneProject(Guid projectId, string newProjectName, IEnumerable<RepositoryCloneActionDTO> repositoryCloneActions, bool clonePermissions)
		{
			var source = _data.Project(projectId);
			Validate(new ProjectDTO(newProjectName, null));
			var clone = _data.AddProject(newProjectName.Trim());
			Update(clone, source.ToDTO());
			lock (source.Variables)
			{
				clone.Variables.AddRange(source.Variables.Select(v => v.Copy()));
			}
			lock (source.Configurations)
			{
				foreach (var configuration in source.Configurations.ToList())
				{
					configuration.CloneInto(clone, configuration.Name);
				}
			}
			return clone.ToDTO();
		}

		public void DeleteProject(Guid id)
		{
			var project = _data.Project(id);
			lock (_data)
			{
				if (_data.Builds.Any(b => b.Configuration.Project == project && !b.State.IsFinished()))
				{
					throw ServiceHelpers.Invalid($"The project '{project.Name}' has builds that have not finished.");
				}
				_data.Builds.RemoveAll(b => b.Configuration.Project == project);
				_data.Projects.Remove(project);
			}
		}

		private List<Project> Projects()
		{
			lock (_data)
			{
				return _data.Projects.ToList();
			}
		}

		private void Validate(ProjectDTO project)
		{
			BuildsData.RequireName(project.Name, "project");
			if (Projects().Any(p => p.Id != project.Id && string.Equals(p.Name, project.Name.Trim(), StringComparison.OrdinalIgnoreCase)))
			{
				throw ServiceHelpers.Invalid($"A project named '{project.Name}' already exists.");
			}
		}

		private static void Update(Project project, ProjectDTO dto)
		{
			project.Description = dto.Description;
			project.VersionFormat = dto.VersionFormat;
			if (dto.Version > 0)
			{
				project.NextBuildNumber = dto.Version;
			}
			project.DecrementBuildNumberOnDiscard = dto.DecrementBuildNumberOnDiscard;
			project.DailyBuildNumberResetNumber = dto.DailyBuildNumberResetNumber;
		}
	}
}
