/*
 * Holds a table of default protection flags for the well-known users, roles and groups, keyed by
 * their Ids, with two lookups over it. Fields left out of an entry keep the SystemEntityPermission
 * initializer values: not system defined, editable, deletable and not repopulated on start. The
 * lookups supply the SystemEntityPermission taken by the User, Role and Group constructors, and
 * report which entries are flagged for repopulation on start.
 */
using Continua.Shared.Constants;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Continua.Core.Entities
{
	public static class SystemDefinedEntities
	{
		/// <summary>
		/// Example: the Role.ProjectEditor entry sets only IsSystemDefined, so it stays editable
		/// and deletable and is not repopulated; Group.ProjectAdministrators cannot be deleted but
		/// is still editable and not repopulated. Lookups scan this list in order, so if an Id
		/// appeared twice GetDefaultPermissionsForEntity would return the first match.
		/// </summary>
		public static readonly List<SystemEntityPermission> SystemEntityPermissions = new List<SystemEntityPermission>
		{
			new SystemEntityPermission {Id=WellKnownID.User.System,IsSystemDefined=true, IsDeletable=false,IsEditable=false, RepopulateOnStart=true},
			new SystemEntityPermission {Id=WellKnownID.User.Anonymous,IsSystemDefined=true, IsDeletable=false,IsEditable=false, RepopulateOnStart=true},
			new SystemEntityPermission {Id=WellKnownID.User.Guest,IsSystemDefined=true, IsDeletable=false, RepopulateOnStart=true},

			new SystemEntityPermission {Id=WellKnownID.Role.User,IsSystemDefined=true, IsDeletable=false, RepopulateOnStart=true},
			new SystemEntityPermission {Id=WellKnownID.Role.SystemAdministrator,IsSystemDefined=true, IsDeletable=false, IsEditable=false, RepopulateOnStart=true},
			new SystemEntityPermission {Id=WellKnownID.Role.ProjectAdministrator,IsSystemDefined=true, IsDeletable=false, RepopulateOnStart=true},
			new SystemEntityPermission {Id=WellKnownID.Role.ProjectEditor,IsSystemDefined=true},
			new SystemEntityPermission {Id=WellKnownID.Role.Guest,IsSystemDefined=true, IsDeletable=false, RepopulateOnStart=true},
			new SystemEntityPermission {Id=WellKnownID.Role.CIAdministrator,IsSystemDefined=true},
			new SystemEntityPermission {Id=WellKnownID.Role.ConfigurationAdministrator,IsSystemDefined=true, IsDeletable=false, RepopulateOnStart=true},
			new SystemEntityPermission {Id=WellKnownID.Role.ConfigurationEditor,IsSystemDefined=true},
			new SystemEntityPermission {Id=WellKnownID.Role.AgentAdministrator,IsSystemDefined=true},
			new SystemEntityPermission {Id=WellKnownID.Role.BuildContributor,IsSystemDefined=true},
			new SystemEntityPermission {Id=WellKnownID.Role.BuildViewer,IsSystemDefined=true},
			new SystemEntityPermission {Id=WellKnownID.Role.BuildPromoter,IsSystemDefined=true},

			new SystemEntityPermission {Id=WellKnownID.Group.RegisteredUsers,IsSystemDefined=true,IsDeletable=false,IsEditable=false, RepopulateOnStart=true},
			new SystemEntityPermission {Id=WellKnownID.Group.SystemAdministrators,IsSystemDefined=true,IsDeletable=false, RepopulateOnStart=true},
			new SystemEntityPermission {Id=WellKnownID.Group.Ldap_Administrators,IsSystemDefined=true,IsDeletable=false, IsEditable=false, RepopulateOnStart=true},
			new SystemEntityPermission {Id=WellKnownID.Group.ProjectAdministrators,IsDeletable=false,IsSystemDefined=true},
			new SystemEntityPermission {Id=WellKnownID.Group.ProjectEditors,IsSystemDefined=true},
			new SystemEntityPermission {Id=WellKnownID.Group.CIAdministrators,IsSystemDefined=true},
			new SystemEntityPermission {Id=WellKnownID.Group.ConfigurationAdministrators,IsSystemDefined=true},
			new SystemEntityPermission {Id=WellKnownID.Group.ConfigurationEditors,IsSystemDefined=true},
			new SystemEntityPermission {Id=WellKnownID.Group.AgentAdministrators,IsSystemDefined=true},
			new SystemEntityPermission {Id=WellKnownID.Group.BuildContributors,IsSystemDefined=true},
			new SystemEntityPermission {Id=WellKnownID.Group.BuildViewers,IsSystemDefined=true},
			new SystemEntityPermission {Id=WellKnownID.Group.BuildPromoters,IsSystemDefined=true},
		};

		public static bool ShouldRepopulateEntityOnStartup(Guid idInput)
		{
			// True only when an entry with this Id exists and has RepopulateOnStart set; an
			// unknown Id gives false.
			return SystemEntityPermissions.Any(x => x.Id == idInput && x.RepopulateOnStart);
		}

		public static SystemEntityPermission GetDefaultPermissionsForEntity(Guid idInput)
		{
			// An unknown Id gets a fresh default object (not system defined, editable, deletable).
			// A known Id returns the shared instance from the list, not a copy, so changing the
			// result changes the table for later callers.
			return SystemEntityPermissions.FirstOrDefault(x => x.Id == idInput) ?? new SystemEntityPermission();
		}
	}
	/// <summary>
	/// Plain public fields with initializers; an entry or new instance keeps these defaults for any
	/// field it does not set.
	/// </summary>
	public class SystemEntityPermission
	{
		public Guid Id = Guid.Empty;
		public bool IsSystemDefined;
		public bool IsEditable = true;
		public bool IsDeletable = true;
		public bool RepopulateOnStart;
	}
}
