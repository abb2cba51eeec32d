/*
 * Defines the data contracts that the service interfaces send and receive: users, groups, roles,
 * permissions and ACL entries, projects, events, licences, notifications, private messages, server
 * status and shared resources. Only properties marked [DataMember] are serialised, so computed
 * members such as UserDTO.FullName and the quota helpers on SharedResourceDTO are worked out again
 * on each side from the serialised fields. Constructors give collection properties empty lists,
 * but DataContractSerializer does not run constructors when it deserialises, so a received
 * object's lists are whatever the message carried. Many DTOs refer to users, groups, projects and
 * other entities through the lightweight EntityDTO rather than through their full DTOs.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Linq;
using Continua.Common.Enums;
using Continua.Common.PrivateMessages;
using Continua.Common.Status;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Plugins.DTO;
using Continua.Variables.Common.DataTransferObjects;

namespace Continua.Common.Services.DataTransferObjects
{
	/// <summary>
	/// An entity reduced to its id, name and kind (TypeId: 1001 user, 1002 group, 1003 role; the EntityTypes values for builds).
	/// </summary>
	[DataContract]
	public class EntityDTO : IComparable
	{
		public EntityDTO()
		{
		}

		/// <summary>
		/// TypeId defaults to 0 when it is not given, and 0 is also what SecurableEntityDTO passes
		/// through its base call.
		/// </summary>
		public EntityDTO(Guid id, string name, int typeId = 0)
		{
			Id = id;
			Name = name;
			TypeId = typeId;
		}

		/// <summary>
		/// Stores the EntityTypes value as its int, so TypeId compares directly with values passed
		/// through the int constructor.
		/// </summary>
		public EntityDTO(Guid id, string name, EntityTypes type)
			: this(id, name, (int)type)
		{
		}

		[DataMember]
		public Guid Id { get; set; }

		[DataMember]
		public string Name { get; set; }

		[DataMember]
		public int TypeId { get; set; }

		// Entities are equal when they are the same entity, so that lists of them group and sort by entity.
		public override bool Equals(object obj)
		{
			var other = obj as EntityDTO;
			// Id and TypeId must both agree: the same Guid under another TypeId is a different
			// entity, and a null or non-EntityDTO argument is never equal.
			return other != null && other.Id == Id && other.TypeId == TypeId;
		}

		public override int GetHashCode()
		{
			// Hashes on Id alone, which stays consistent with Equals because equal entities share
			// an Id; entities with one Id but different TypeIds only collide in a hash set.
			return Id.GetHashCode();
		}

		public int CompareTo(object obj)
		{
			// Orders by Name ignoring case, so "alpha" sorts before "Beta"; a null or
			// non-EntityDTO argument compares as a null name, which string.Compare places before
			// any non-null name, so this instance then sorts after it.
			return string.Compare(Name, (obj as EntityDTO)?.Name, StringComparison.OrdinalIgnoreCase);
		}
	}

	[DataContract]
	public class NamedEntityDTO
	{
		public NamedEntityDTO()
		{
		}

		public NamedEntityDTO(Guid id, string name)
		{
			Id = id;
			Name = name;
		}

		[DataMember]
		public Guid Id { get; set; }

		[DataMember]
		public string Name { get; set; }
	}

	/// <summary>
	/// A permission held on a securable; a name ending in ".*" stands for every permission of its category.
	/// </summary>
	[DataContract]
	public class PermissionDTO
	{
		public PermissionDTO()
		{
		}

		public PermissionDTO(string name, string category, bool isAdmin = false)
		{
			Name = name;
			Category = category;
			IsAdmin = isAdmin;
		}

		[DataMember]
		public string Name { get; set; }

		[DataMember]
		public string Category { get; set; }

		[DataMember]
		public string Description { get; set; }

		[DataMember]
		public bool IsAdmin { get; set; }

		/// <summary>
		/// Admin permissions match anything, even null; otherwise an exact name match that ignores
		/// case wins, and this also holds when both names are null. A name ending in ".*" then
		/// matches by prefix: "Projects.*" loses only the star, leaving "Projects.", so
		/// "projects.view" matches but "ProjectsView" does not.
		/// </summary>
		public bool Matches(string permission)
		{
			if (IsAdmin || string.Equals(Name, permission, StringComparison.OrdinalIgnoreCase))
			{
				return true;
			}

			return Name != null && permission != null && Name.EndsWith(".*") && permission.StartsWith(Name.Substring(0, Name.Length - 1), StringComparison.OrdinalIgnoreCase);
		}

		public bool MatchesAny(string[] permissions)
		{
			// True when at least one of the given names matches; an empty array gives false, and a
			// null array throws from Any.
			return permissions.Any(Matches);
		}
	}

	[DataContract]
	public class SecurableEntityDTO : EntityDTO, ISecurableDTO
	{
		public SecurableEntityDTO()
		{
			Permissions = new List<PermissionDTO>();
		}

		/// <summary>
		/// The base call passes no type, so TypeId is 0; the permissions sequence is copied into a
		/// new list, so later changes to the caller's collection do not show here.
		/// </summary>
		public SecurableEntityDTO(Guid id, string name, string slug = null, IEnumerable<PermissionDTO> permissions = null)
			: base(id, name)
		{
			Slug = slug;
			Permissions = permissions == null ? new List<PermissionDTO>() : permissions.ToList();
		}

		[DataMember]
		public string Slug { get; set; }

		/// <summary>
		/// Declared as IEnumerable to satisfy ISecurableDTO, although both constructors store a
		/// List.
		/// </summary>
		[DataMember]
		public IEnumerable<PermissionDTO> Permissions { get; set; }
	}

	/// <summary>
	/// Has no constructor, so Permissions stays null on an instance made with new until it is set.
	/// </summary>
	[DataContract]
	public class SecurableDTO : ISecurableDTO
	{
		[DataMember]
		public Guid Id { get; set; }

		[DataMember]
		public IEnumerable<PermissionDTO> Permissions { get; set; }
	}

	[DataContract]
	public class ProjectDTO : ISecurableDTO
	{
		public ProjectDTO()
		{
			Permissions = new List<PermissionDTO>();
			Variables = new List<VariableDTO>();
			OverridingConfigurationNames = new List<string>();
		}

		/// <summary>
		/// Chains to the parameterless constructor first, so the three collections are set before
		/// Name and Description.
		/// </summary>
		public ProjectDTO(string name, string description)
			: this()
		{
			Name = name;
			Description = description;
		}

		[DataMember]
		public Guid Id { get; set; }

		[DataMember]
		public string Name { get; set; }

		[DataMember]
		public string Slug { get; set; }

		[DataMember]
		public string Description { get; set; }

		[DataMember]
		public IEnumerable<PermissionDTO> Permissions { get; set; }

		[DataMember]
		public int Version { get; set; }

		[DataMember]
		public string VersionFormat { get; set; }

		[DataMember]
		public bool DecrementBuildNumberOnDiscard { get; set; }

		[DataMember]
		public int DailyBuildNumberResetNumber { get; set; }

		[DataMember]
		public Guid VariableNamespaceId { get; set; }

		[DataMember]
		public IEnumerable<VariableDTO> Variables { get; set; }

		[DataMember]
		public List<string> OverridingConfigurationNames { get; set; }
	}

	[DataContract]
	public class UserDTO
	{
		[DataMember]
		public Guid Id { get; set; }

		[DataMember]
		public string UserName { get; set; }

		[DataMember]
		public string FirstName { get; set; }

		[DataMember]
		public string LastName { get; set; }

		/// <summary>
		/// Computed and not a DataMember, so it is never sent; it joins the non-empty parts with
		/// one space, so "Ann" with a null last name gives "Ann", and two missing parts give an
		/// empty string.
		/// </summary>
		public string FullName
		{
			get { return string.Join(" ", new[] { FirstName, LastName }.Where(x => !string.IsNullOrEmpty(x))); }
		}

		[DataMember]
		public string Email { get; set; }

		[DataMember]
		public bool HtmlEmail { get; set; }

		[DataMember]
		public string Password { get; set; }

		[DataMember]
		public bool Enabled { get; set; }

		[DataMember]
		public bool IsLdapUser { get; set; }

		[DataMember]
		public string Sid { get; set; }

		[DataMember]
		public bool IsMemberOfLinkedGroup { get; set; }

		[DataMember]
		public bool IsMemberOfLdapAdministatorsGroup { get; set; }

		[DataMember]
		public bool SyncEmailWithLdap { get; set; }

		[DataMember]
		public bool SyncNameWithLdap { get; set; }
	}

	[DataContract]
	public class PrincipalUserDTO
	{
		public PrincipalUserDTO()
		{
			UserProperties = new List<UserPropertyDTO>();
		}

		[DataMember]
		public Guid Id { get; set; }

		[DataMember]
		public string UserName { get; set; }

		/// <summary>
		/// Unlike UserDTO.FullName, this FullName is a stored, serialised value and is not derived
		/// from first and last names.
		/// </summary>
		[DataMember]
		public string FullName { get; set; }

		[DataMember]
		public string Email { get; set; }

		[DataMember]
		public bool Enabled { get; set; }

		[DataMember]
		public bool IsGuest { get; set; }

		[DataMember]
		public bool IsLdapUser { get; set; }

		[DataMember]
		public IList<UserPropertyDTO> UserProperties { get; set; }
	}

	[DataContract]
	public class UserPropertyDTO
	{
		public UserPropertyDTO()
		{
		}

		public UserPropertyDTO(string propertyName, string propertyValue)
		{
			PropertyName = propertyName;
			PropertyValue = propertyValue;
		}

		[DataMember]
		public string PropertyName { get; set; }

		[DataMember]
		public string PropertyValue { get; set; }
	}

	/// <summary>
	/// A signed-in user with the permissions they hold on the application.
	/// </summary>
	[DataContract]
	public class UserPrincipalDTO
	{
		/// <summary>
		/// A single instance shared by every reader of Empty: its User is null and its Permissions
		/// list is mutable, so anything added to that list is seen wherever Empty is used.
		/// </summary>
		public static readonly UserPrincipalDTO Empty = new UserPrincipalDTO();

		public UserPrincipalDTO()
		{
			Permissions = new List<PermissionDTO>();
		}

		[DataMember]
		public PrincipalUserDTO User { get; set; }

		[DataMember]
		public List<PermissionDTO> Permissions { get; set; }
	}

	[DataContract]
	public class GroupDTO
	{
		public GroupDTO()
		{
			Members = new List<EntityDTO>();
			Roles = new List<RoleDTO>();
		}

		[DataMember]
		public Guid Id { get; set; }

		[DataMember]
		public string Name { get; set; }

		[DataMember]
		public string Description { get; set; }

		[DataMember]
		public string LdapGroupSid { get; set; }

		/// <summary>
		/// Members are EntityDTOs, so one list can hold different kinds of entity, told apart by
		/// TypeId.
		/// </summary>
		[DataMember]
		public List<EntityDTO> Members { get; set; }

		[DataMember]
		public List<RoleDTO> Roles { get; set; }
	}

	[DataContract]
	public class GroupMembersDTO
	{
		public GroupMembersDTO()
		{
			Members = new List<EntityDTO>();
		}

		[DataMember]
		public Guid GroupId { get; set; }

		[DataMember]
		public List<EntityDTO> Members { get; set; }
	}

	[DataContract]
	public class RoleDTO
	{
		public RoleDTO()
		{
			Permissions = new List<string>();
		}

		[DataMember]
		public Guid Id { get; set; }

		[DataMember]
		public string Name { get; set; }

		[DataMember]
		public string Description { get; set; }

		[DataMember]
		public bool IsBuiltIn { get; set; }

		/// <summary>
		/// Permissions are plain names here, while a UserPrincipalDTO carries full PermissionDTOs
		/// with category and admin flag.
		/// </summary>
		[DataMember]
		public List<string> Permissions { get; set; }
	}

	/// <summary>
	/// Roles granted to a user or group on one securable.
	/// </summary>
	[DataContract]
	public class AccessControlListEntryDTO
	{
		public AccessControlListEntryDTO()
		{
			Roles = new List<EntityDTO>();
		}

		[DataMember]
		public Guid Id { get; set; }

		[DataMember]
		public Guid SecurableId { get; set; }

		[DataMember]
		public EntityDTO SecurityEntity { get; set; }

		/// <summary>
		/// Roles are EntityDTO references, unlike GroupDTO.Roles, which holds full RoleDTOs.
		/// </summary>
		[DataMember]
		public List<EntityDTO> Roles { get; set; }
	}

	[DataContract]
	public class ActivityDTO
	{
		[DataMember]
		public Guid Id { get; set; }

		[DataMember]
		public DateTime Date { get; set; }

		[DataMember]
		public EntityDTO Entity { get; set; }

		[DataMember]
		public EntityDTO User { get; set; }

		[DataMember]
		public string Message { get; set; }
	}

	[DataContract]
	public class ExtensionInfoDTO
	{
		[DataMember]
		public string Name { get; set; }

		[DataMember]
		public string Description { get; set; }

		[DataMember]
		public string Version { get; set; }

		[DataMember]
		public string AssemblyName { get; set; }
	}

	[DataContract]
	public class EventDTO
	{
		[DataMember]
		public Guid Id { get; set; }

		[DataMember]
		public DateTime Date { get; set; }

		[DataMember]
		public EntityDTO Entity { get; set; }

		[DataMember]
		public string Message { get; set; }

		[DataMember]
		public string MessageType { get; set; }

		[DataMember]
		public bool Resolved { get; set; }
	}

	[DataContract]
	public class LicenseDTO
	{
		[DataMember]
		public Guid Id { get; set; }

		[DataMember]
		public string Licensee { get; set; }

		[DataMember]
		public string LicenseName { get; set; }

		[DataMember]
		public int Quantity { get; set; }

		[DataMember]
		public DateTime? Expiry { get; set; }

		[DataMember]
		public DateTime? SubscriptionExpiry { get; set; }

		[DataMember]
		public bool IsValid { get; set; }

		[DataMember]
		public string ValidationMessage { get; set; }

		[DataMember]
		public string RawData { get; set; }
	}

	[DataContract]
	public class GlobalBannerDTO
	{
		[DataMember]
		public string Hash { get; set; }

		[DataMember]
		public bool IsEnabled { get; set; }

		[DataMember]
		public string Content { get; set; }

		[DataMember]
		public Continua.Common.BannerMessageType MessageType { get; set; }

		[DataMember]
		public bool IsDismissible { get; set; }

		[DataMember]
		public bool ShowIcon { get; set; }

		[DataMember]
		public bool HasChanged { get; set; }
	}

	[DataContract]
	public class ServerStatusDetailsDTO
	{
		public ServerStatusDetailsDTO()
		{
			Records = new List<ServerStatusRecordDTO>();
		}

		public ServerStatusDetailsDTO(ServerStatus status, string errorMessage, AuthenticationMode authenticationMode, List<ServerStatusRecordDTO> records)
		{
			Status = status;
			ErrorMessage = errorMessage;
			AuthenticationMode = authenticationMode;
			// A null records list is replaced with an empty one, so Records is non-null on objects
			// built through either constructor.
			Records = records ?? new List<ServerStatusRecordDTO>();
		}

		[DataMember]
		public ServerStatus Status { get; set; }

		[DataMember]
		public string ErrorMessage { get; set; }

		[DataMember]
		public AuthenticationMode AuthenticationMode { get; set; }

		[DataMember]
		public List<ServerStatusRecordDTO> Records { get; set; }
	}

	/// <summary>
	/// One step of the server's start-up, as shown on the installation page.
	/// </summary>
	[DataContract]
	public class ServerStatusRecordDTO
	{
		[DataMember]
		public DateTime StartTime { get; set; }

		[DataMember]
		public TimeSpan Duration { get; set; }

		[DataMember]
		public ServerStatus Status { get; set; }

		[DataMember]
		public string Message { get; set; }
	}

	[DataContract]
	public class SubscriptionDTO
	{
		public SubscriptionDTO()
		{
			NotificationTypes = new List<string>();
		}

		[DataMember]
		public Guid Id { get; set; }

		[DataMember]
		public string Name { get; set; }

		[DataMember]
		public bool Disabled { get; set; }

		[DataMember]
		public string ChannelOrRoom { get; set; }

		[DataMember]
		public IList<string> NotificationTypes { get; set; }

		/// <summary>
		/// Source, Group and User are EntityDTO references, so a subscription carries only the id,
		/// name and type of each.
		/// </summary>
		[DataMember]
		public EntityDTO Source { get; set; }

		[DataMember]
		public EntityDTO Group { get; set; }

		[DataMember]
		public EntityDTO User { get; set; }

		[DataMember]
		public string PublisherName { get; set; }

		[DataMember]
		public Guid PublisherId { get; set; }

		[DataMember]
		public PublisherStatus PublisherStatus { get; set; }

		[DataMember]
		public string ChannelFieldName { get; set; }

		[DataMember]
		public SubscriptionUserRestriction RestrictToUsers { get; set; }

		[DataMember]
		public SubscriptionBuildStartType BuildStartTypeRestriction { get; set; }
	}

	[DataContract]
	public class PublisherDTO
	{
		[DataMember]
		public Guid Id { get; set; }

		[DataMember]
		public string Name { get; set; }

		[DataMember]
		public bool Enabled { get; set; }

		[DataMember]
		public bool IsEditable { get; set; }

		[DataMember]
		public PlugInDTO PlugIn { get; set; }

		[DataMember]
		public EntityDTO Project { get; set; }
	}

	[DataContract]
	public class PublisherLiteDTO
	{
		[DataMember]
		public Guid Id { get; set; }

		[DataMember]
		public string Name { get; set; }

		[DataMember]
		public string DeprecatedText { get; set; }
	}

	[DataContract]
	public class NotificationSourceDTO
	{
		public NotificationSourceDTO()
		{
			SourceTypes = new List<EntityDTO>();
		}

		[DataMember]
		public string Name { get; set; }

		[DataMember]
		public IList<EntityDTO> SourceTypes { get; set; }
	}

	[DataContract]
	public class NotificationTypeDTO
	{
		[DataMember]
		public string Name { get; set; }

		[DataMember]
		public string Category { get; set; }

		[DataMember]
		public string Description { get; set; }
	}

	[DataContract]
	public class NotificationModelPropertyDTO
	{
		[DataMember]
		public string Name { get; set; }

		[DataMember]
		public string Type { get; set; }

		[DataMember]
		public string Description { get; set; }
	}

	[DataContract]
	public class NotificationTemplateDTO
	{
		[DataMember]
		public Guid Id { get; set; }

		[DataMember]
		public string NotificationType { get; set; }

		[DataMember]
		public string PlugInName { get; set; }

		[DataMember]
		public string TemplateFormat { get; set; }

		[DataMember]
		public string TemplateContent { get; set; }

		[DataMember]
		public bool IsDefault { get; set; }
	}

	[DataContract]
	public class PrivateMessageDTO
	{
		[DataMember]
		public Guid Id { get; set; }

		[DataMember]
		public string Subject { get; set; }

		[DataMember]
		public string Message { get; set; }

		[DataMember]
		public PrincipalUserDTO Sender { get; set; }

		[DataMember]
		public DateTime Sent { get; set; }

		[DataMember]
		public PrivateMessageType Type { get; set; }

		[DataMember]
		public bool Viewed { get; set; }
	}

	/// <summary>
	/// A label or quota that builds lock, on the server or on agents.
	/// </summary>
	[DataContract]
	public class SharedResourceDTO
	{
		public SharedResourceDTO()
		{
			Configurations = new List<EntityWithProjectDTO>();
			Items = new List<SharedResourceItemDTO>();
		}

		[DataMember]
		public Guid Id { get; set; }

		[DataMember]
		public string Name { get; set; }

		[DataMember]
		public string Key { get; set; }

		[DataMember]
		public string Namespace { get; set; }

		[DataMember]
		public Continua.Common.SharedResources.SharedResourceType Type { get; set; }

		[DataMember]
		public Guid? ForAgent { get; set; }

		[DataMember]
		public bool AllowAutomaticLabelCreation { get; set; }

		[DataMember]
		public bool AllowBuildCompletedTriggersToExceededQuota { get; set; }

		/// <summary>
		/// Configurations are EntityWithProjectDTO entries; each item in Items carries its own
		/// quota list, which LockUsage and TotalQuotaAsText flatten.
		/// </summary>
		[DataMember]
		public IList<EntityWithProjectDTO> Configurations { get; set; }

		[DataMember]
		public IList<SharedResourceItemDTO> Items { get; set; }

		/// <summary>
		/// The locks held now, on the agent given or (with null) everywhere.
		/// </summary>
		public int LockUsage(Guid? agentId)
		{
			// Flattens the quotas of every item and sums LocksHeld over those on the given agent;
			// with null it takes all quotas, server quotas included. For example, quotas holding 1
			// lock on agent A, 2 on agent B and 3 on the server give 6 for null and 1 for A. A
			// specific agent never counts server quotas, because their AgentId is null.
			return Items.SelectMany(i => i.Quotas).Where(q => agentId == null || q.AgentId == agentId).Sum(q => q.LocksHeld);
		}

		public string TotalQuotaAsText(Guid? agentId)
		{
			var quotas = Items.SelectMany(i => i.Quotas).Where(q => agentId == null || q.AgentId == agentId).ToList();
			// Returns "None" only when no quota passes the filter; otherwise it returns the sum as
			// text, so quotas of 2 and 3 give "5", and quotas all set to 0 give "0".
			return quotas.Count == 0 ? "None" : quotas.Sum(q => q.Quota).ToString();
		}
	}

	[DataContract]
	public class SharedResourceItemDTO
	{
		public SharedResourceItemDTO()
		{
			Quotas = new List<SharedResourceQuotaDTO>();
		}

		[DataMember]
		public string Name { get; set; }

		[DataMember]
		public IList<SharedResourceQuotaDTO> Quotas { get; set; }
	}

	/// <summary>
	/// The quota of a shared resource on one agent (or on the server when AgentId is null), and the locks held on it.
	/// </summary>
	[DataContract]
	public class SharedResourceQuotaDTO
	{
		[DataMember]
		public Guid? AgentId { get; set; }

		/// <summary>
		/// Quota and LocksHeld are summed separately, by TotalQuotaAsText and LockUsage, on the
		/// owning SharedResourceDTO.
		/// </summary>
		[DataMember]
		public int Quota { get; set; }

		[DataMember]
		public int LocksHeld { get; set; }
	}
}
