// Stand-in for the server core: how the builds services read the builds module's data (stubs/ServerCore.EventHandlers'
// projects, configurations, repositories and builds, held by the data store) and hand it out as the contracts' DTOs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.ServiceModel;
using System.Text;
using Continua.Common.Services.DataTransferObjects;
using Continua.Common.Services.Faults;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Plugins.DTO;
using Continua.ServerCore.EventHandlers;
using Continua.Shared.Data;
using Continua.Stepping.Common;
using Continua.Variables.Common.DataTransferObjects;

namespace Continua.Server.Services
{
	internal static class BuildsData
	{
		/// <summary>
		/// Letters, digits, spaces, '-', '_' and '.': a name that goes into the web front end's addresses as it is.
		/// </summary>
		public static void RequireName(string name, string kind)
		{
			ServiceHelpers.RequireText(name, $"The {kind} name");
			if (name.Length > 128 || !name.All(c => char.IsLetterOrDigit(c) || c == ' ' || c == '-' || c == '_' || c == '.'))
			{
				throw ServiceHelpers.Invalid($"The {kind} name '{name}' may only have letters, digits, spaces, '-', '_' and '.' (at most 128).");
			}
		}

		public static Project Project(this BuildServerData data, Guid id)
		{
			return ServiceHelpers.Require(data.GetProject(id), "project", id);
		}

		public static Project ProjectBySlug(this BuildServerData data, string slug)
		{
			lock (data)
			{
				return ServiceHelpers.Require(data.Projects.FirstOrDefault(p => string.Equals(p.Slug, slug, StringComparison.OrdinalIgnoreCase)), "project", slug);
			}
		}

		public static Configuration Configuration(this BuildServerData data, Guid id)
		{
			return ServiceHelpers.Require(data.GetConfiguration(id), "configuration", id);
		}

		public static Configuration ConfigurationByName(this BuildServerData data, Guid projectId, string name)
		{
			var project = data.Project(projectId);
			lock (project.Configurations)
			{
				return ServiceHelpers.Require(project.Configurations.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)), "configuration", name);
			}
		}

		public static Repository Repository(this BuildServerData data, Guid id)
		{
			return ServiceHelpers.Require(data.GetRepository(id), "repository", id);
		}

		public static Build Build(this BuildServerData data, int id)
		{
			return ServiceHelpers.Require(data.GetBuild(id), "build", id);
		}

		/// <summary>
		/// Copies the configuration into the project under the new name: its stages (keeping their ids, which the handlers
		/// select them by), variables, triggers, event handlers, conditions and reports; the copy uses the same
		/// repositories, mapped to one another as they are, and starts its build numbers where the source is.
		/// </summary>
		public static Configuration CloneInto(this Configuration source, Project project, string name)
		{
			var clone = new Configuration(project, name)
			{
				Description = source.Description,
				Enabled = source.Enabled,
				VersionFormat = source.VersionFormat,
				NextBuildNumber = source.NextBuildNumber
			};
			clone.Stages.AddRange(source.Stages.Select(s => new StageDefinition(s.EditId, s.Name) { Enabled = s.Enabled, Actions = s.Actions, Outcome = s.Outcome }));
			clone.Repositories.AddRange(source.Repositories);
			clone.Variables.AddRange(source.Variables.Select(Copy));
			clone.Triggers.AddRange(source.Triggers.Select(t => new TriggerDTO
			{
				Id = Guid.NewGuid(),
				Name = t.Name,
				Description = t.Description,
				Enabled = t.Enabled,
				Priority = t.Priority,
				ForceRepositoryCheck = t.ForceRepositoryCheck,
				PlugIn = t.PlugIn,
				OverriddenVariables = new Dictionary<string, string>(t.OverriddenVariables)
			}));
			clone.EventHandlers.AddRange(source.EventHandlers.Select(h => new ConfiguredEventHandler(h.PlugIn, h.Name) { Description = h.Description, Enabled = h.Enabled, Settings = h.Settings }));
			clone.Conditions.AddRange(source.Conditions.Select(c => new ConfigurationConditionDTO
			{
				Id = Guid.NewGuid(),
				Enabled = c.Enabled,
				Type = c.Type,
				Behaviour = c.Behaviour,
				AppliedTo = c.AppliedTo,
				ExpressionLogic = c.ExpressionLogic,
				Expressions = c.Expressions.ToList(),
				SharedResourceLocks = c.SharedResourceLocks.ToList()
			}));
			clone.Reports.AddRange(source.Reports.Select(r => new BuildReportDefinitionDTO
			{
				Id = Guid.NewGuid(),
				Name = r.Name,
				Description = r.Description,
				Enabled = r.Enabled,
				Filename = r.Filename,
				IncludeFiles = r.IncludeFiles,
				RunOrder = r.RunOrder
			}));
			clone.BranchMappings.AddRange(source.BranchMappings);
			lock (project.Configurations)
			{
				project.Configurations.Add(clone);
			}
			return clone;
		}

		public static ServerVariable Copy(this ServerVariable variable)
		{
			return new ServerVariable(variable.Name, variable.Value, variable.IsSecure) { Details = variable.Details };
		}

		/// <summary>
		/// What the server's own calls (those that name no user) may do: everything.
		/// </summary>
		internal static readonly PermissionDTO[] AllPermissions = { new PermissionDTO("Administrator", "Administration", true) };

		/// <summary>
		/// The caller's permissions on a project and, when given, one of its configurations; the membership service
		/// answers them from the roles and access control entries.
		/// </summary>
		internal static Func<Guid, Guid?, IEnumerable<PermissionDTO>> PermissionsOf = (projectId, configurationId) => AllPermissions;

		/// <summary>
		/// The user of the name with their names, as the membership service keeps them.
		/// </summary>
		internal static Func<string, UserDTO> UserOf = userName => new UserDTO { UserName = userName };

		/// <summary>
		/// Refuses the call when the caller lacks the permission on the project (or the application's securable) and,
		/// when given, the configuration.
		/// </summary>
		internal static void RequirePermission(Guid projectId, Guid? configurationId, string permission)
		{
			if (!PermissionsOf(projectId, configurationId).Any(p => p.MatchesAny(new[] { permission })))
			{
				throw new FaultException<SecurityFault>(new SecurityFault(new[] { permission }), $"You do not have the permission {permission}.");
			}
		}

		/// <summary>
		/// The address of the project's CI page, or of the page under it, in the web front end; null until the web has
		/// registered its address.
		/// </summary>
		public static string Link(this BuildServerData data, Project project, string page = "")
		{
			return data.WebUrl == null ? null : data.WebUrl + "/" + project.Slug + "/ci" + page;
		}

		public static SecurableEntityDTO ToEntity(this Project project)
		{
			return new SecurableEntityDTO(project.Id, project.Name, project.Slug) { Permissions = PermissionsOf(project.Id, null) };
		}

		public static ProjectDTO ToDTO(this Project project)
		{
			return new ProjectDTO(project.Name, project.Description)
			{
				Id = project.Id,
				Slug = project.Slug,
				VersionFormat = project.VersionFormat,
				Version = project.NextBuildNumber,
				DecrementBuildNumberOnDiscard = project.DecrementBuildNumberOnDiscard,
				DailyBuildNumberResetNumber = project.DailyBuildNumberResetNumber,
				Permissions = PermissionsOf(project.Id, null)
			};
		}

		/// <summary>
		/// The configuration as it crosses to the caller; its stages, when included, with their actions unless left out.
		/// </summary>
		public static ConfigurationDTO ToDTO(this Configuration configuration, bool includeStages, bool includeBuildEventHandlers, bool includeStageActions = true)
		{
			var dto = new ConfigurationDTO(configuration.Name, configuration.Description)
			{
				Id = configuration.Id,
				Enabled = configuration.Enabled,
				Permissions = PermissionsOf(configuration.Project.Id, configuration.Id),
				Project = configuration.Project.ToEntity(),
				VersionFormat = configuration.VersionFormat,
				Version = string.IsNullOrEmpty(configuration.VersionFormat) ? configuration.Project.NextBuildNumber : configuration.NextBuildNumber,
				ProjectVersion = configuration.Project.NextBuildNumber,
				ProjectVersionFormat = configuration.Project.VersionFormat,
				Variables = configuration.Variables.Select(ToDTO).ToList(),
				Repositories = configuration.Repositories.Select(r => new EntityDTO(r.Id, r.Name, EntityTypes.Repository)).ToList(),
				Triggers = configuration.Triggers.ToList(),
				Conditions = configuration.Conditions.ToList(),
				Reports = configuration.Reports.ToList()
			};
			if (includeStages)
			{
				dto.Stages = configuration.Stages.Select((s, i) => new StageDefinitionDTO { Id = s.EditId, Name = s.Name, Order = i, Enabled = s.Enabled, Actions = includeStageActions ? s.Actions : null }).ToList();
			}
			if (includeBuildEventHandlers)
			{
				dto.BuildEventHandlers = configuration.EventHandlers.ToList().Select(h => h.ToDTO(configuration)).ToList();
			}
			return dto;
		}

		public static BuildEventHandlerDTO ToDTO(this ConfiguredEventHandler handler, Configuration configuration)
		{
			var context = new BuildEventHandlerDescriptionContext(configuration);
			return new BuildEventHandlerDTO
			{
				Id = handler.Id,
				CloneId = handler.Id,
				Name = handler.Name,
				Description = handler.Description,
				Enabled = handler.Enabled,
				RunOrder = configuration.EventHandlers.IndexOf(handler),
				BuildEventDescription = handler.PlugIn.GetBuildEventDescription(context),
				BuildStatusDescription = handler.PlugIn.GetBuildStatusDescription(context),
				PlugIn = handler.Settings
			};
		}

		public static ConfigurationVariableDTO ToDTO(this ServerVariable variable)
		{
			return variable.ToDTO<ConfigurationVariableDTO>();
		}

		public static T ToDTO<T>(this ServerVariable variable) where T : VariableDTO, new()
		{
			var details = variable.Details as T ?? new T();
			details.Id = variable.Id;
			details.Name = variable.Name;
			details.Value = variable.Value;
			details.MaskValue = variable.IsSecure;
			details.Persisted = true;
			return details;
		}

		public static RepositoryDTO ToDTO(this Repository repository, BuildServerData data, bool includeStatus = true)
		{
			var project = repository.ProjectId.HasValue ? data.GetProject(repository.ProjectId.Value) : null;
			var configuration = repository.ConfigurationId.HasValue ? data.GetConfiguration(repository.ConfigurationId.Value) : null;
			return new RepositoryDTO
			{
				Id = repository.Id,
				Name = repository.Name,
				Description = repository.Description,
				PlugIn = repository.Settings ?? new PlugInDTO { Name = repository.RepositoryType },
				Enabled = repository.Enabled,
				Interval = repository.Interval,
				ChangesetExcludePatterns = repository.ChangesetExcludePatterns,
				IsInitialized = true,
				Status = !includeStatus ? null : repository.Enabled ? "Idle" : "Disabled",
				LastChecked = includeStatus ? repository.LastChecked : null,
				Project = project?.ToEntity(),
				Configuration = configuration == null ? null : new EntityDTO(configuration.Id, configuration.Name, EntityTypes.Configuration),
				Configurations = ConfigurationsUsing(data, repository).Select(c => new ConfigurationDTO(c.Name, c.Description) { Id = c.Id, Project = c.Project.ToEntity() }).ToList()
			};
		}

		public static IEnumerable<Configuration> ConfigurationsUsing(BuildServerData data, Repository repository)
		{
			lock (data)
			{
				return data.Projects.SelectMany(p => p.Configurations).Where(c => c.Repositories.Contains(repository)).ToList();
			}
		}

		public static BuildDTO ToDTO(this Build build)
		{
			var dto = new BuildDTO
			{
				Id = build.Id,
				BuildNumber = build.BuildNumber,
				Version = build.Version,
				State = build.State,
				SummaryState = SummaryOf(build.State),
				Priority = build.Priority,
				Created = build.Created,
				Started = build.Started,
				Finished = build.Finished,
				StartComment = build.StartComment,
				StartedBy = build.StartedBy == null ? null : UserOf(build.StartedBy),
				StartedFromIPAddress = build.StartedFromIPAddress,
				StatusMessage = build.StatusLines.LastOrDefault(),
				Pinned = build.Pinned,
				PinComment = build.PinComment,
				Configuration = new ConfigurationSummaryDTO { Id = build.Configuration.Id, Name = build.Configuration.Name, Project = build.Configuration.Project.ToEntity(), Permissions = PermissionsOf(build.Configuration.Project.Id, build.Configuration.Id) }
			};
			lock (build.Stages)
			{
				dto.Stages = build.Stages.ToList();
				dto.StatusHistory = build.StatusHistory.ToList();
				dto.Comments = build.Comments.ToList();
			}
			dto.Tags = build.Tags.Select(t => new BuildTagDTO { Name = t }).ToList();
			lock (build.Configuration.Reports)
			{
				dto.Reports = build.Configuration.Reports.Where(r => r.Enabled).OrderBy(r => r.RunOrder).ToList();
			}
			dto.Changesets = build.Changesets.Select(c =>
			{
				var changeset = c.Changeset.ToDTO(c.Repository);
				changeset.OrderNumber = c.OrderNumber;
				return changeset;
			}).ToList();
			dto.Variables = build.Variables.Values.Select(v => new VariableDTO { Name = v.Name, Value = v.IsSecure ? null : v.Value, MaskValue = v.IsSecure }).ToList();
			dto.ChangesetCount = dto.Changesets.Count;
			dto.CommentCount = dto.Comments.Count;
			dto.TagCount = dto.Tags.Count;
			dto.VariableCount = dto.Variables.Count;
			return dto;
		}

		/// <summary>
		/// The repositories keep their changesets by revision only, so a changeset's id is made from its repository's id
		/// and its revision: the same changeset has the same id on every call.
		/// </summary>
		public static Guid ChangesetId(Guid repositoryId, string revision)
		{
			using (var md5 = MD5.Create())
			{
				return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(repositoryId + "/" + revision)));
			}
		}

		public static ChangesetDTO ToDTO(this Changeset changeset, Repository repository)
		{
			List<ChangesetTagDTO> tags;
			lock (repository.Changesets)
			{
				tags = changeset.Tags.Select(t => new ChangesetTagDTO { Name = t }).ToList();
			}
			return new ChangesetDTO
			{
				Id = ChangesetId(repository.Id, changeset.Id),
				RepositoryId = repository.Id,
				RepositoryName = repository.Name,
				RepositoryChangeId = changeset.Id,
				Branch = changeset.Branch.Path,
				BranchDisplayName = changeset.Branch.Path,
				Comment = changeset.Comment,
				Created = changeset.Created,
				RepositoryUserName = changeset.RepositoryUserName,
				Parents = changeset.Parents ?? string.Empty,
				Tags = tags
			};
		}

		public static BuildSummaryState SummaryOf(BuildState state)
		{
			if (state.IsFinished())
			{
				return BuildSummaryState.Finished;
			}
			switch (state)
			{
				case BuildState.Pending:
				case BuildState.Queued:
					return BuildSummaryState.Pending;
				case BuildState.Initialising:
					return BuildSummaryState.Initialising;
				default:
					return BuildSummaryState.Active;
			}
		}

		/// <summary>
		/// A log message as it crosses to the caller: its type and text.
		/// </summary>
		public static Message ToDTO(this Message message)
		{
			return new Message(message.MessageType, message.Text ?? string.Empty);
		}
	}
}
