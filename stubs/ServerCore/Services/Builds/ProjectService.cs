// Stand-in for the server core: the project service, answering from the builds module's projects kept in memory.
using System;
using System.Collections.Generic;
using System.Linq;
using Continua.API.Notifications;
using Continua.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Server.Notifications;
using Continua.ServerCore.EventHandlers;
using Continua.Shared;
using Continua.Shared.Constants;
using Continua.Shared.Data;
using Continua.Shared.Messaging;

namespace Continua.Server.Services
{
	public partial class ProjectService : IProjectService
	{
		private readonly BuildServerData _data;
		private readonly VariablesService _variables;
		private readonly MembershipService _membership;
		private readonly IMessageBroker _broker;

		public ProjectService(IDatabaseFactory databaseFactory, VariablesService variables, MembershipService membership, IMessageBroker broker)
		{
			_data = databaseFactory.Store.Builds;
			_variables = variables;
			_membership = membership;
			_broker = broker;
		}

		public SecurableEntityDTO ResolveProjectEntity(string slug)
		{
			return ToEntity(_data.ProjectBySlug(slug));
		}

		public ProjectDTO ResolveProject(string slug)
		{
			return ToDTO(_data.ProjectBySlug(slug), true);
		}

		/// <summary>
		/// Whether the caller has any of the permissions on some project, through their roles and access control entries.
		/// </summary>
		public bool DoesAnyProjectHaveAnyPermission(string[] permissions)
		{
			return Projects().Any(p => HasAny(p.Id, permissions));
		}

		public bool DoesAnyConfigurationHaveAnyPermission(string[] permissions)
		{
			return Projects().Any(p => p.Configurations.Any() && HasAny(p.Id, permissions));
		}

		public bool DoesProjectHavePermissions(Guid projectId, string permission)
		{
			return HasAny(_data.Project(projectId).Id, permission);
		}

		public ProjectDTO GetProjectById(Guid id)
		{
			return ToDTO(_data.Project(id), false);
		}

		public ProjectDTO GetProjectBySlug(string slug, bool includeVariables = false, NamedEntityDTO variableNamespace = null)
		{
			return ToDTO(_data.ProjectBySlug(slug), includeVariables);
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
			return ServiceHelpers.Page(Projects().Where(p => permission == null || HasAny(p.Id, permission)).Select(p => ToDTO(p, false)), paging, p => p.Name);
		}

		public PageableEnumeration<EntityDTO> GetProjectsAsEntities(Paging paging, int maxConfigurations)
		{
			return ServiceHelpers.Page(Projects().Select(p => (EntityDTO)p.ToEntity()), paging, p => p.Name);
		}

		public IEnumerable<SecurableEntityDTO> GetAllNotArchivedProjectsAsSecurableEntities()
		{
			return Projects().Select(ToEntity).ToList();
		}

		public IList<ProjectDTO> GetListOfProjectsWhereConfigurationsHavePermissions(string projectPermission, string configurationPermission)
		{
			return Projects().Where(p => p.Configurations.Any() && HasAny(p.Id, projectPermission, configurationPermission)).Select(p => ToDTO(p, false)).ToList();
		}

		public ProjectDTO AddProject(ProjectDTO project)
		{
			Require(WellKnownID.Application.Securable, "Projects.Create");
			Validate(project);
			var added = _data.AddProject(project.Name.Trim());
			added.Slug = string.IsNullOrWhiteSpace(project.Slug) ? added.Slug : project.Slug.Trim();
			Update(added, project);
			Notify(added, ChangeType.Created);
			return ToDTO(added, false);
		}

		public ProjectDTO UpdateProject(ProjectDTO project)
		{
			var existing = _data.Project(project.Id);
			Require(existing.Id, "Projects.Edit");
			Validate(project);
			existing.Name = project.Name.Trim();
			existing.Slug = string.IsNullOrWhiteSpace(project.Slug) ? existing.Slug : project.Slug.Trim();
			Update(existing, project);
			Notify(existing, ChangeType.Updated);
			return ToDTO(existing, false);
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
			Require(WellKnownID.Application.Securable, "Projects.Create");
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
			Notify(clone, ChangeType.Created);
			return ToDTO(clone, false);
		}

		public void DeleteProject(Guid id)
		{
			var project = _data.Project(id);
			Require(project.Id, "Projects.Delete");
			lock (_data)
			{
				if (_data.Builds.Any(b => b.Configuration.Project == project && !b.State.IsFinished()))
				{
					throw ServiceHelpers.Invalid($"The project '{project.Name}' has builds that have not finished.");
				}
				_data.Builds.RemoveAll(b => b.Configuration.Project == project);
				_data.Projects.Remove(project);
			}
			Notify(project, ChangeType.Deleted);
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
			var slug = project.Slug?.Trim();
			if (string.IsNullOrEmpty(slug))
			{
				return;
			}
			// The slug starts the project's addresses in the web front end, where one starting with "api" is not a project's.
			if (!slug.All(c => char.IsLetterOrDigit(c) || c == '-' || c == '_') || slug.StartsWith("api", StringComparison.OrdinalIgnoreCase))
			{
				throw ServiceHelpers.Invalid($"The slug '{slug}' may only have letters, digits, '-' and '_', and may not start with 'api'.");
			}
			if (Projects().Any(p => p.Id != project.Id && string.Equals(p.Slug, slug, StringComparison.OrdinalIgnoreCase)))
			{
				throw ServiceHelpers.Invalid($"A project with the slug '{slug}' already exists.");
			}
		}

		/// <summary>
		/// The caller's permissions on the project (on the application for its securable); all for the server's own calls.
		/// </summary>
		private IEnumerable<PermissionDTO> PermissionsOn(Guid securableId)
		{
			return _membership.GetCallerPermissions(securableId) ?? (IEnumerable<PermissionDTO>)BuildsData.AllPermissions;
		}

		private bool HasAny(Guid securableId, params string[] permissions)
		{
			return PermissionsOn(securableId).Any(p => p.MatchesAny(permissions));
		}

		private void Require(Guid securableId, string permission)
		{
			BuildsData.RequirePermission(securableId, null, permission);
		}

		private SecurableEntityDTO ToEntity(Project project)
		{
			var entity = project.ToEntity();
			entity.Permissions = PermissionsOn(project.Id);
			return entity;
		}

		private ProjectDTO ToDTO(Project project, bool includeVariables)
		{
			var dto = project.ToDTO();
			dto.Permissions = PermissionsOn(project.Id);
			if (includeVariables)
			{
				dto.Variables = _variables.GetProjectVariables(project.Id);
			}
			return dto;
		}

		/// <summary>
		/// Publishes the change the server made to the project (the event Project Updated).
		/// </summary>
		private void Notify(Project project, ChangeType change)
		{
			_broker.Publish(new EntityNotificationModel(NotificationEventType.ProjectUpdated, change) { DisplayName = project.Name, Description = project.Description, ProjectUrl = _data.Link(project) });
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
