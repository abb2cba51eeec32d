// Stand-in for the server core: the membership service, answering from users, groups, roles and access control
// lists kept in memory. Only the server's own accounts exist: there is no directory (LDAP) behind it; a directory
// user is a user with the SID of their Windows account, which the web front end finds in the directory.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.ServiceModel;
using Continua.API.Notifications;
using Continua.Common.Enums;
using Continua.Common.Membership;
using Continua.Common.Status;
using Continua.Common.Services.Contracts;
using Continua.Common.Services.DataTransferObjects;
using Continua.Common.Services.Faults;
using Continua.Core.Entities;
using Continua.Plugins.DTO;
using Continua.Shared;
using Continua.Shared.Constants;
using Continua.Shared.Data;
using Continua.Shared.Messaging;

namespace Continua.Server.Services
{
	public class MembershipService : IMembershipService
	{
		public const string AdministratorPermission = "Administration.Administrator";

		/// <summary>
		/// The setting of the server's config file that names the authentication mode: Continua, Windows or Mixed.
		/// </summary>
		public const string AuthenticationModeSettingKey = "Continua.Authentication.Mode";

		private static readonly PermissionDTO[] _permissions =
		{
			new PermissionDTO(AdministratorPermission, "Administration", true),
			new PermissionDTO("Administration.ManageCIServer", "Administration"),
			new PermissionDTO("Administration.ManageCIAgents", "Administration"),
			new PermissionDTO("Administration.ViewLicenses", "Administration"),
			new PermissionDTO("Projects.View", "Projects"),
			new PermissionDTO("Projects.Create", "Projects"),
			new PermissionDTO("Projects.Edit", "Projects"),
			new PermissionDTO("Projects.Delete", "Projects"),
			new PermissionDTO("Configurations.View", "Configurations"),
			new PermissionDTO("Configurations.Create", "Configurations"),
			new PermissionDTO("Configurations.Edit", "Configurations"),
			new PermissionDTO("Configurations.Delete", "Configurations"),
			new PermissionDTO("Builds.CheckRepositories", "Builds"),
			new PermissionDTO("Builds.SkipConditions", "Builds")
		};

		private readonly UserStore _users;
		private readonly Table<GroupDTO> _groups;
		private readonly Table<RoleDTO> _roles;
		private readonly Table<AccessControlListEntryDTO> _acl;
		private readonly Table<NotificationPreferences> _preferences;
		private readonly ActivityLog _activity;
		private readonly IMessageBroker _broker;
		private readonly AuthenticationMode _authenticationMode;

		public MembershipService(IDatabaseFactory databaseFactory, IMessageBroker broker)
		{
			Enum.TryParse(ConfigurationManager.AppSettings[AuthenticationModeSettingKey], true, out _authenticationMode);
			var store = databaseFactory.Store;
			_users = new UserStore(store, _authenticationMode);
			_groups = store.Table<GroupDTO>();
			_roles = store.Table<RoleDTO>();
			_acl = store.Table<AccessControlListEntryDTO>();
			_preferences = store.Table<NotificationPreferences>();
			_activity = new ActivityLog(store);
			_broker = broker;

			AddBuiltInRole(WellKnownID.Role.SystemAdministrator, "System Administrator", AdministratorPermission);
			AddBuiltInRole(WellKnownID.Role.User, "User", "Projects.View", "Configurations.View");
			AddBuiltInRole(WellKnownID.Role.Guest, "Guest", "Projects.View");
			AddBuiltInGroup(WellKnownID.Group.SystemAdministrators, "Administrators", WellKnownID.Role.SystemAdministrator);
			AddBuiltInGroup(WellKnownID.Group.RegisteredUsers, "Registered Users", WellKnownID.Role.User);
			BuildsData.PermissionsOf = (projectId, configurationId) => (IEnumerable<PermissionDTO>)GetCallerPermissions(projectId, configurationId ?? projectId) ?? BuildsData.AllPermissions;
			BuildsData.UserOf = userName => UserStore.ToDTO(_users.FindByName(userName) ?? new User { UserName = userName });
		}

		#region Configuration and authentication

		/// <summary>
		/// In Windows mode only directory users log in, so the server needs an administrator among them.
		/// </summary>
		public AuthConfigurationState GetAuthenticationConfigurationState()
		{
			if (!HasAdminUsers())
			{
				return _authenticationMode == AuthenticationMode.Windows ? AuthConfigurationState.NoLdapAdmins : AuthConfigurationState.MethodValid;
			}
			return _authenticationMode == AuthenticationMode.Windows && !GetAdministrators().Any(u => u.Enabled && u.IsLdapUser)
				? AuthConfigurationState.NoAdministratorsFoundWhenLIDAP
				: AuthConfigurationState.AdministratorsFound;
		}

		public AuthenticationMode GetAuthMode()
		{
			return _authenticationMode;
		}

		public void ThrowIfNotConfigured()
		{
			if (!IsConfigured())
			{
				throw new FaultException<NotConfiguredFault>(new NotConfiguredFault(), "The server has no administrator yet.");
			}
		}

		public bool IsConfigured()
		{
			return HasAdminUsers();
		}

		public bool AnyLdapUserExists()
		{
			return _users.All().Any(u => u.IsLdapUser);
		}

		public bool HasAdminUsers()
		{
			return GetAdministrators().Any(u => u.Enabled);
		}

		public bool IsEmailConfigured()
		{
			return false;
		}

		public AuthenticationResponse Authenticate(string userName, string password)
		{
			var user = _users.FindByName(userName);
			if (user == null || !_users.Authenticate(user, password))
			{
				return new AuthenticationResponse(AuthenticationResult.Failed, userName);
			}
			if (!user.Enabled)
			{
				return new AuthenticationResponse(AuthenticationResult.Disabled, userName);
			}
			return new AuthenticationResponse(AuthenticationResult.Successful, userName, user.UserName);
		}

		public bool AuthenticateWithLDAP(string userName, string password)
		{
			throw NoDirectory();
		}

		public AuthenticationResponse AuthenticateAsGuest()
		{
			var guest = _users.Get(WellKnownID.User.Guest);
			return guest.Enabled && _users.Authenticate(guest, string.Empty)
				? new AuthenticationResponse(AuthenticationResult.Successful, guest.UserName)
				: new AuthenticationResponse(guest.Enabled ? AuthenticationResult.Failed : AuthenticationResult.Disabled, guest.UserName);
		}

		#endregion

		#region Users

		/// <summary>
		/// Before the server has an administrator no one is signed in (the web front end then shows the installation);
		/// an unknown name is a missing user (the web front end then logs its cookie's user off); an unknown SID is no
		/// principal, for the web front end to look the user up in the directory.
		/// </summary>
		public UserPrincipalDTO GetUserPrincipalByUserName(string userName)
		{
			ThrowIfNotConfigured();
			return ToPrincipal(ServiceHelpers.Require(_users.FindByName(userName), "user", userName));
		}

		public UserPrincipalDTO GetUserPrincipalBySid(string sid)
		{
			ThrowIfNotConfigured();
			var user = _users.FindBySid(sid);
			return user == null ? null : ToPrincipal(user);
		}

		public UserPrincipalDTO GetGuestUserPrincipal()
		{
			return ToPrincipal(_users.Get(WellKnownID.User.Guest));
		}

		public bool IsUserEnabled(Guid userId)
		{
			return GetUser(userId).Enabled;
		}

		public IEnumerable<UserDTO> GetUsers()
		{
			return _users.All().Select(UserStore.ToDTO).OrderBy(u => u.UserName, StringComparer.OrdinalIgnoreCase).ToList();
		}

		public UserDTO GetUserByUserName(string userName)
		{
			return UserStore.ToDTO(ServiceHelpers.Require(_users.FindByName(userName), "user", userName));
		}

		public UserDTO GetUserById(Guid id)
		{
			return UserStore.ToDTO(GetUser(id));
		}

		public string GetUserFullName(Guid id)
		{
			return GetUserById(id).FullName;
		}

		public PageableEnumeration<UserDTO> GetUsersPaged(Paging paging)
		{
			return ServiceHelpers.Page(_users.All().Select(UserStore.ToDTO), paging, u => u.UserName);
		}

		/// <summary>
		/// The first user created while the server has no administrator becomes its administrator.
		/// </summary>
		public UserDTO CreateUser(UserDTO user)
		{
			var firstAdministrator = !HasAdminUsers();
			var record = _users.Save(user, true);
			if (firstAdministrator)
			{
				var administrators = _groups.Get(WellKnownID.Group.SystemAdministrators);
				administrators.Members.Add(ToEntity(record));
			}
			_activity.Add(ToEntity(record), $"User {record.UserName} was created.");
			Notify(record, Notifications.ChangeType.Created);
			return UserStore.ToDTO(record);
		}

		public UserDTO UpdateUser(UserDTO user, string modifiedBy = null)
		{
			var record = _users.Save(user, false);
			foreach (var group in _groups.All())
			{
				foreach (var member in group.Members.Where(m => m.Id == record.Id))
				{
					member.Name = record.UserName;
				}
			}
			_activity.Add(ToEntity(record), $"User {record.UserName} was changed by {modifiedBy ?? ServiceHelpers.CallerName ?? "the server"}.");
			Notify(record, Notifications.ChangeType.Updated);
			return UserStore.ToDTO(record);
		}

		public void UpdateUserProperty(string name, string value)
		{
			var user = ServiceHelpers.Require(_users.FindByName(ServiceHelpers.CallerName), "user", ServiceHelpers.CallerName);
			UserStore.SetProperty(user, name, value);
		}

		public UserDTO DeleteUser(Guid id)
		{
			var user = GetUser(id);
			if (user.IsSystemDefined)
			{
				throw new FaultException<InvalidContextFault>(new InvalidContextFault(), $"The user '{user.UserName}' is built in and can't be deleted.");
			}
			if (user.Enabled && GetAdministrators().Count(u => u.Enabled) == 1 && GetAdministrators().Any(u => u.Id == id))
			{
				throw new FaultException<InvalidContextFault>(new InvalidContextFault(), "The last administrator can't be deleted.");
			}
			_users.Remove(id);
			foreach (var group in _groups.All())
			{
				RemoveMember(group.Members, id);
			}
			foreach (var entry in _acl.Where(e => e.SecurityEntity != null && e.SecurityEntity.Id == id))
			{
				_acl.Remove(entry.Id);
			}
			_activity.Add(ToEntity(user), $"User {user.UserName} was deleted.");
			Notify(user, Notifications.ChangeType.Deleted);
			return UserStore.ToDTO(user);
		}

		public void ValidateCurrentPassword(UserDTO user, string currentPassword)
		{
			if (!_users.Authenticate(GetUser(user.Id), currentPassword))
			{
				throw ServiceHelpers.Invalid("The current password is not correct.");
			}
		}

		#endregion

		#region LDAP

		public UserDTO GetLdapUser(string sidOrUserName, bool isSid)
		{
			var user = isSid ? _users.FindBySid(sidOrUserName) : _users.FindByName(sidOrUserName);
			return user == null || !user.IsLdapUser ? null : UserStore.ToDTO(user);
		}

		public string GetListOfLinkedLdapGroups()
		{
			return string.Join(", ", _groups.Where(g => !string.IsNullOrEmpty(g.LdapGroupSid)).Select(g => g.Name));
		}

		public void RefreshLdap()
		{
			throw NoDirectory();
		}

		public UserDTO RegisterLdapUser(string sid, UserDTO user, bool isAdministrator)
		{
			throw NoDirectory();
		}

		public IEnumerable<KeyValuePair<string, string>> GetLdapUserNameMatches(string query)
		{
			throw NoDirectory();
		}

		public string GetLdapUserDisplayNameAndUserName(string sid)
		{
			throw NoDirectory();
		}

		public List<string> GetUserGroupMembership(string userNameOrSid, bool isSid)
		{
			var user = ServiceHelpers.Require(isSid ? _users.FindBySid(userNameOrSid) : _users.FindByName(userNameOrSid), "user", userNameOrSid);
			return GetGroupsOf(user).Select(g => g.Name).ToList();
		}

		public IEnumerable<KeyValuePair<string, string>> GetLdapGroupNameMatches(string query)
		{
			throw NoDirectory();
		}

		public string GetLdapGroupName(string sid)
		{
			throw NoDirectory();
		}

		#endregion

		#region Password reset

		public void SendTemporaryPassword(string userName, string hostUrl)
		{
			throw new FaultException<InvalidContextFault>(new InvalidContextFault(), "No email server is configured, so no temporary password can be sent.");
		}

		public bool CheckPasswordResetLinkToken(Guid token)
		{
			return false;
		}

		public bool ResetPassword(string userName, string temporaryPassword, string newPassword, Guid token)
		{
			return false;
		}

		#endregion

		#region Notification preferences

		public List<PlugInDTO> GetUserNotificationPreferences(string userName)
		{
			var user = ServiceHelpers.Require(_users.FindByName(userName), "user", userName);
			var preferences = _preferences.Get(user.Id);
			var plugIns = preferences == null ? new List<PlugInDTO>() : preferences.PlugIns.Select(p => new PlugInDTO(p.Key, p.Value.ToArray())).ToList();
			// Until the user saves their Email preferences, these hold the user's own address.
			if (!plugIns.Any(p => p.Name == "Email"))
			{
				plugIns.Add(new PlugInDTO("Email", new[] { new PlugInPropertyDTO("EmailAddress", user.Email) }));
			}
			return plugIns;
		}

		public void UpdateUserNotificationPreferences(Guid userId, Dictionary<string, List<PlugInPropertyDTO>> preferences)
		{
			GetUser(userId);
			_preferences.Save(userId, new NotificationPreferences { PlugIns = preferences ?? new Dictionary<string, List<PlugInPropertyDTO>>() });
		}

		public PlugInDTO GetUserNotificationPlugInPreferences(Guid userId, string plugInName)
		{
			GetUser(userId);
			var preferences = _preferences.Get(userId);
			List<PlugInPropertyDTO> properties = null;
			return preferences != null && preferences.PlugIns.TryGetValue(plugInName, out properties) ? new PlugInDTO(plugInName, properties.ToArray()) : new PlugInDTO(plugInName, new PlugInPropertyDTO[0]);
		}

		#endregion

		#region Groups

		public PageableEnumeration<GroupDTO> GetGroupsPaged(Paging paging)
		{
			return ServiceHelpers.Page(_groups.All(), paging, g => g.Name);
		}

		public IEnumerable<GroupDTO> GetGroups()
		{
			return _groups.All().OrderBy(g => g.Name, StringComparer.OrdinalIgnoreCase).ToList();
		}

		public GroupDTO CreateGroup(GroupDTO group)
		{
			ValidateGroup(group);
			group.Id = Guid.NewGuid();
			_groups.Save(group.Id, group);
			_activity.Add(new EntityDTO(group.Id, group.Name, WellKnownID.EntityKind.Group), $"Group {group.Name} was created.");
			Notify(group, Notifications.ChangeType.Created);
			return group;
		}

		public GroupDTO GetGroupById(Guid id)
		{
			return ServiceHelpers.Require(_groups.Get(id), "group", id);
		}

		/// <summary>
		/// The group form posts no roles and no directory group: the group keeps those it has when none are given.
		/// </summary>
		public GroupDTO UpdateGroup(GroupDTO group)
		{
			var existing = GetGroupById(group.Id);
			group.Roles = group.Roles == null || group.Roles.Count == 0 ? existing.Roles : group.Roles;
			group.LdapGroupSid = group.LdapGroupSid ?? existing.LdapGroupSid;
			ValidateGroup(group);
			_groups.Save(group.Id, group);
			Notify(group, Notifications.ChangeType.Updated);
			return group;
		}

		public GroupDTO DeleteGroup(Guid id, bool deleteSubscriptions)
		{
			var group = GetGroupById(id);
			if (id == WellKnownID.Group.SystemAdministrators || id == WellKnownID.Group.RegisteredUsers)
			{
				throw new FaultException<InvalidContextFault>(new InvalidContextFault(), $"The group '{group.Name}' is built in and can't be deleted.");
			}
			_groups.Remove(id);
			foreach (var entry in _acl.Where(e => e.SecurityEntity != null && e.SecurityEntity.Id == id))
			{
				_acl.Remove(entry.Id);
			}
			Notify(group, Notifications.ChangeType.Deleted);
			return group;
		}

		public GroupMembersDTO GetGroupMembers(string groupId, string ldapGroupSid)
		{
			Guid id;
			if (!Guid.TryParse(groupId, out id))
			{
				throw ServiceHelpers.Missing("group", groupId);
			}
			var group = GetGroupById(id);
			return new GroupMembersDTO { GroupId = id, Members = GetMembers(group).Select(ToEntity).ToList() };
		}

		public IEnumerable<EntityDTO> GetSecurityEntities(bool includeUsers, bool includeGroups, bool includeBuiltin)
		{
			var entities = new List<EntityDTO>();
			if (includeUsers)
			{
				entities.AddRange(_users.All().Where(u => includeBuiltin || !u.IsSystemDefined).Select(ToEntity));
			}
			if (includeGroups)
			{
				entities.AddRange(_groups.All().Where(g => includeBuiltin || !IsBuiltIn(g.Id)).Select(g => new EntityDTO(g.Id, g.Name, WellKnownID.EntityKind.Group)));
			}
			return entities.OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase).ToList();
		}

		#endregion

		#region Roles and permissions

		public PageableEnumeration<RoleDTO> GetRolesPaged(Paging paging)
		{
			return ServiceHelpers.Page(_roles.All(), paging, r => r.Name);
		}

		public IEnumerable<RoleDTO> GetRoles()
		{
			return _roles.All().OrderBy(r => r.Name, StringComparer.OrdinalIgnoreCase).ToList();
		}

		public IEnumerable<PermissionDTO> GetPermissions()
		{
			return _permissions;
		}

		public IEnumerable<PermissionDTO> GetPermissionsForProjects()
		{
			return _permissions.Where(p => p.Category == "Projects" || p.Category == "Configurations").ToList();
		}

		public RoleDTO CreateRole(RoleDTO role)
		{
			ValidateRole(role);
			role.Id = Guid.NewGuid();
			role.IsBuiltIn = false;
			_roles.Save(role.Id, role);
			Notify(role, Notifications.ChangeType.Created);
			return role;
		}

		public RoleDTO GetRoleById(Guid id)
		{
			return ServiceHelpers.Require(_roles.Get(id), "role", id);
		}

		public void UpdateRole(RoleDTO role)
		{
			var existing = GetRoleById(role.Id);
			ValidateRole(role);
			role.IsBuiltIn = existing.IsBuiltIn;
			_roles.Save(role.Id, role);
			Notify(role, Notifications.ChangeType.Updated);
		}

		public RoleDTO DeleteRole(Guid id)
		{
			var role = GetRoleById(id);
			if (role.IsBuiltIn)
			{
				throw new FaultException<InvalidContextFault>(new InvalidContextFault(), $"The role '{role.Name}' is built in and can't be deleted.");
			}
			_roles.Remove(id);
			foreach (var group in _groups.All())
			{
				group.Roles = group.Roles.Where(r => r.Id != id).ToList();
			}
			foreach (var entry in _acl.All())
			{
				RemoveMember(entry.Roles, id);
			}
			Notify(role, Notifications.ChangeType.Deleted);
			return role;
		}

		public IEnumerable<EntityDTO> GetRolesAsEntities()
		{
			return GetRoles().Select(r => new EntityDTO(r.Id, r.Name, WellKnownID.EntityKind.Role)).ToList();
		}

		#endregion

		#region Access control lists

		public IEnumerable<AccessControlListEntryDTO> GetAclEntriesForSecurable(Guid securableId)
		{
			return _acl.Where(e => e.SecurableId == securableId);
		}

		public AccessControlListEntryDTO CreateAclEntry(Guid securableId, AccessControlListEntryDTO entry)
		{
			ValidateAclEntry(entry);
			entry.Id = Guid.NewGuid();
			entry.SecurableId = securableId;
			_acl.Save(entry.Id, entry);
			return entry;
		}

		public AccessControlListEntryDTO GetAclEntryById(Guid id)
		{
			return ServiceHelpers.Require(_acl.Get(id), "access control entry", id);
		}

		public AccessControlListEntryDTO UpdateAclEntry(Guid securableId, AccessControlListEntryDTO entry)
		{
			GetAclEntryById(entry.Id);
			ValidateAclEntry(entry);
			entry.SecurableId = securableId;
			_acl.Save(entry.Id, entry);
			return entry;
		}

		public AccessControlListEntryDTO DeleteAclEntry(Guid securableId, Guid id)
		{
			var entry = GetAclEntryById(id);
			_acl.Remove(id);
			return entry;
		}

		#endregion

		/// <summary>
		/// The user entity with the name, for the services that hand users to plug-ins.
		/// </summary>
		internal User GetUserEntity(string userName)
		{
			return ServiceHelpers.Require(_users.FindByName(userName), "user", userName);
		}

		private User GetUser(Guid id)
		{
			return ServiceHelpers.Require(_users.Get(id), "user", id);
		}

		private IEnumerable<User> GetAdministrators()
		{
			return GetMembers(_groups.Get(WellKnownID.Group.SystemAdministrators));
		}

		/// <summary>
		/// Every registered user is in Registered Users; other groups hold the members they list.
		/// </summary>
		private IEnumerable<User> GetMembers(GroupDTO group)
		{
			if (group.Id == WellKnownID.Group.RegisteredUsers)
			{
				return _users.All().Where(u => u.Id != WellKnownID.User.Guest).ToList();
			}
			return group.Members.Select(m => _users.Get(m.Id)).Where(u => u != null).ToList();
		}

		private IEnumerable<GroupDTO> GetGroupsOf(User user)
		{
			return _groups.All().Where(g => GetMembers(g).Any(u => u.Id == user.Id)).ToList();
		}

		/// <summary>
		/// The caller's permissions on the securables (a project and one of its configurations, or the application for the
		/// server-wide ones); null for a call that names no user, which is the server's own (its tools and tests on this
		/// machine). An unknown name is the guest.
		/// </summary>
		internal List<PermissionDTO> GetCallerPermissions(params Guid[] securableIds)
		{
			var caller = ServiceHelpers.CallerName;
			return caller == null ? null : GetPermissions(_users.FindByName(caller) ?? _users.Get(WellKnownID.User.Guest), securableIds);
		}

		/// <summary>
		/// The permissions of the roles of the user's groups and of the access control entries of the user and of their
		/// groups on the application and on the securables.
		/// </summary>
		private List<PermissionDTO> GetPermissions(User user, params Guid[] securableIds)
		{
			var groups = GetGroupsOf(user);
			var entityIds = groups.Select(g => g.Id).Concat(new[] { user.Id }).ToList();
			var roleIds = groups.SelectMany(g => g.Roles.Select(r => r.Id))
				.Concat(_acl.Where(e => (e.SecurableId == WellKnownID.Application.Securable || securableIds.Contains(e.SecurableId)) && entityIds.Contains(e.SecurityEntity.Id)).SelectMany(e => e.Roles.Select(r => r.Id)))
				.ToList();
			if (user.Id == WellKnownID.User.Guest)
			{
				roleIds.Add(WellKnownID.Role.Guest);
			}
			var permissionNames = roleIds.Distinct().Select(id => _roles.Get(id)).Where(r => r != null).SelectMany(r => r.Permissions).Distinct(StringComparer.OrdinalIgnoreCase);
			return permissionNames.Select(name => _permissions.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)) ?? new PermissionDTO(name, name.Split('.')[0])).ToList();
		}

		private UserPrincipalDTO ToPrincipal(User user)
		{
			return new UserPrincipalDTO
			{
				User = new PrincipalUserDTO
				{
					Id = user.Id,
					UserName = user.UserName,
					FullName = user.FullName,
					Email = user.Email,
					Enabled = user.Enabled,
					IsGuest = user.Id == WellKnownID.User.Guest,
					IsLdapUser = user.IsLdapUser,
					UserProperties = user.UserProperties.Select(p => new UserPropertyDTO(p.PropertyName, p.PropertyValue)).ToList()
				},
				Permissions = GetPermissions(user, WellKnownID.Application.Securable)
			};
		}

		private static EntityDTO ToEntity(User user)
		{
			return new EntityDTO(user.Id, user.UserName, WellKnownID.EntityKind.User);
		}

		private static void RemoveMember(IList<EntityDTO> members, Guid id)
		{
			foreach (var member in members.Where(m => m.Id == id).ToList())
			{
				members.Remove(member);
			}
		}

		private static bool IsBuiltIn(Guid groupId)
		{
			return groupId == WellKnownID.Group.SystemAdministrators || groupId == WellKnownID.Group.RegisteredUsers;
		}

		private void ValidateGroup(GroupDTO group)
		{
			ServiceHelpers.RequireText(group.Name, "The group name");
			if (_groups.Find(g => g.Id != group.Id && string.Equals(g.Name, group.Name, StringComparison.OrdinalIgnoreCase)) != null)
			{
				throw ServiceHelpers.Invalid($"A group named '{group.Name}' already exists.");
			}
			group.Members = group.Members ?? new List<EntityDTO>();
			group.Roles = (group.Roles ?? new List<RoleDTO>()).Select(r => GetRoleById(r.Id)).ToList();
			foreach (var member in group.Members)
			{
				member.Name = GetUser(member.Id).UserName;
				member.TypeId = WellKnownID.EntityKind.User;
			}
		}

		private void ValidateRole(RoleDTO role)
		{
			ServiceHelpers.RequireText(role.Name, "The role name");
			if (_roles.Find(r => r.Id != role.Id && string.Equals(r.Name, role.Name, StringComparison.OrdinalIgnoreCase)) != null)
			{
				throw ServiceHelpers.Invalid($"A role named '{role.Name}' already exists.");
			}
			role.Permissions = role.Permissions ?? new List<string>();
			// A name ending in ".*" grants every permission of its category, as PermissionDTO.Matches reads it.
			var unknown = role.Permissions.FirstOrDefault(name => !_permissions.Any(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase) || new PermissionDTO(name, null).Matches(p.Name)));
			if (unknown != null)
			{
				throw ServiceHelpers.Invalid($"There is no permission named '{unknown}'.");
			}
		}

		private void ValidateAclEntry(AccessControlListEntryDTO entry)
		{
			if (entry.SecurityEntity == null)
			{
				throw ServiceHelpers.Invalid("A user or group is required.");
			}
			var user = _users.Get(entry.SecurityEntity.Id);
			var group = _groups.Get(entry.SecurityEntity.Id);
			if (user == null && group == null)
			{
				throw ServiceHelpers.Missing("user or group", entry.SecurityEntity.Id);
			}
			entry.SecurityEntity = user != null ? ToEntity(user) : new EntityDTO(group.Id, group.Name, WellKnownID.EntityKind.Group);
			entry.Roles = (entry.Roles ?? new List<EntityDTO>()).Select(r => new EntityDTO(r.Id, GetRoleById(r.Id).Name, WellKnownID.EntityKind.Role)).ToList();
		}

		private void AddBuiltInRole(Guid id, string name, params string[] permissions)
		{
			if (_roles.Get(id) == null)
			{
				_roles.Save(id, new RoleDTO { Id = id, Name = name, IsBuiltIn = true, Permissions = permissions.ToList() });
			}
		}

		private void AddBuiltInGroup(Guid id, string name, Guid roleId)
		{
			if (_groups.Get(id) == null)
			{
				_groups.Save(id, new GroupDTO { Id = id, Name = name, Roles = new List<RoleDTO> { _roles.Get(roleId) } });
			}
		}

		/// <summary>
		/// Publishes the change the server made to the user, group or role (the events User, Group and Role Updated).
		/// </summary>
		private void Notify(User user, Notifications.ChangeType change)
		{
			_broker.Publish(new Notifications.UserNotificationModel(change) { DisplayName = user.UserName, UserName = user.UserName, FirstName = user.FirstName, LastName = user.LastName, Email = user.Email });
		}

		private void Notify(GroupDTO group, Notifications.ChangeType change)
		{
			var members = GetMembers(group).Select(u => u.UserName).ToList();
			_broker.Publish(new Notifications.EntityNotificationModel(NotificationEventType.GroupUpdated, change) { DisplayName = group.Name, Description = group.Description, MemberCount = members.Count, MemberList = string.Join(", ", members) });
		}

		private void Notify(RoleDTO role, Notifications.ChangeType change)
		{
			_broker.Publish(new Notifications.EntityNotificationModel(NotificationEventType.RoleUpdated, change) { DisplayName = role.Name, Description = role.Description });
		}

		private static FaultException<LdapFault> NoDirectory()
		{
			return new FaultException<LdapFault>(new LdapFault(), "No directory (LDAP) is configured on this server.");
		}

		private class NotificationPreferences
		{
			public Dictionary<string, List<PlugInPropertyDTO>> PlugIns { get; set; }
		}
	}
}
