/*
 * Declares the WCF service contracts that callers use to reach the server, grouped by area:
 * start-up status, membership and security, core settings with events, diagnostics and licences,
 * notifications, private messages, server extensions and update checks. Each interface carries
 * [ServiceContract] and each of its methods [OperationContract], so every call crosses a service
 * boundary and its arguments and results travel as serialised data contracts, mostly DTOs from the
 * DataTransferObjects namespace. Large lists come back as PageableEnumeration, driven by a Paging
 * argument, while smaller lookups return plain sequences. Out parameters, as in
 * GetServerAppConfigProperties and TryGetEventById, come back in the reply message alongside the
 * result.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using Continua.Common.Enums;
using Continua.Common.Membership;
using Continua.Common.Notification;
using Continua.Common.Services.DataTransferObjects;
using Continua.Common.Services.Faults;
using Continua.Common.Status;
using Continua.API.PlugIns;
using Continua.Plugins.DTO;
using Continua.Shared;
using Continua.Shared.DiagnosticsReport;
using Continua.Shared.PropertyCollectors.DTO;

namespace Continua.Common.Services.Contracts
{
	/// <summary>
	/// Reports and records the server's start-up state; GetServerStatusInfo returns the full
	/// ServerStatusDetailsDTO with its step records, while GetServerStatus returns only the current
	/// enum value.
	/// </summary>
	[ServiceContract]
	public interface IServerStatusService
	{
		[OperationContract]
		ServerStatusDetailsDTO GetServerStatusInfo();

		[OperationContract]
		ServerStatus GetServerStatus();

		[OperationContract]
		void Record(ServerStatus status, string message);

		[OperationContract]
		void RegisterWebHostAndPort(string hostAndPort);

		[OperationContract]
		void LogDebug(string message);
	}

	/// <summary>
	/// Covers sign-in, users, LDAP lookups, password resets, notification preferences, groups,
	/// roles and access control lists; most calls address users and groups by Guid, but some take a
	/// user name, a SID or a string id, so check each signature before calling.
	/// </summary>
	[ServiceContract]
	public interface IMembershipService
	{
		#region Configuration and authentication

		[OperationContract]
		AuthConfigurationState GetAuthenticationConfigurationState();

		[OperationContract]
		AuthenticationMode GetAuthMode();

		/// <summary>
		/// ThrowIfNotConfigured has no result, so a fault is the only outcome it can report;
		/// IsConfigured, below, reports the same state as a bool.
		/// </summary>
		[OperationContract]
		void ThrowIfNotConfigured();

		[OperationContract]
		bool IsConfigured();

		[OperationContract]
		bool AnyLdapUserExists();

		[OperationContract]
		bool HasAdminUsers();

		[OperationContract]
		bool IsEmailConfigured();

		/// <summary>
		/// Returns an AuthenticationResponse rather than a bool, so the caller learns whether the
		/// attempt failed, succeeded, hit a disabled account or needs a sync, and gets both the
		/// name signed in with and the matched account name; AuthenticateWithLDAP below returns
		/// only true or false.
		/// </summary>
		[OperationContract]
		AuthenticationResponse Authenticate(string userName, string password);

		[OperationContract]
		bool AuthenticateWithLDAP(string userName, string password);

		[OperationContract]
		AuthenticationResponse AuthenticateAsGuest();

		#endregion

		#region Users

		[OperationContract]
		UserPrincipalDTO GetUserPrincipalByUserName(string userName);

		/// <summary>
		/// Same result type as GetUserPrincipalByUserName, looked up by SID instead; UserDTO
		/// exposes the matching Sid field.
		/// </summary>
		[OperationContract]
		UserPrincipalDTO GetUserPrincipalBySid(string sid);

		[OperationContract]
		UserPrincipalDTO GetGuestUserPrincipal();

		[OperationContract]
		bool IsUserEnabled(Guid userId);

		[OperationContract]
		IEnumerable<UserDTO> GetUsers();

		[OperationContract]
		UserDTO GetUserByUserName(string userName);

		[OperationContract]
		UserDTO GetUserById(Guid id);

		[OperationContract]
		string GetUserFullName(Guid id);

		[OperationContract]
		PageableEnumeration<UserDTO> GetUsersPaged(Paging paging);

		[OperationContract]
		UserDTO CreateUser(UserDTO user);

		/// <summary>
		/// The null default for modifiedBy is a C# compile-time value, applied only where calling
		/// code is compiled against this interface; it is not carried in the WCF message or the
		/// contract metadata.
		/// </summary>
		[OperationContract]
		UserDTO UpdateUser(UserDTO user, string modifiedBy = null);

		[OperationContract]
		void UpdateUserProperty(string name, string value);

		[OperationContract]
		UserDTO DeleteUser(Guid id);

		[OperationContract]
		void ValidateCurrentPassword(UserDTO user, string currentPassword);

		#endregion

		#region LDAP

		/// <summary>
		/// The bool says which of the two forms the string holds; GetUserGroupMembership below
		/// takes the same pair.
		/// </summary>
		[OperationContract]
		UserDTO GetLdapUser(string sidOrUserName, bool isSid);

		[OperationContract]
		string GetListOfLinkedLdapGroups();

		[OperationContract]
		void RefreshLdap();

		[OperationContract]
		UserDTO RegisterLdapUser(string sid, UserDTO user, bool isAdministrator);

		/// <summary>
		/// Matches come back as key/value string pairs rather than DTOs; GetLdapGroupNameMatches
		/// below uses the same shape for groups.
		/// </summary>
		[OperationContract]
		IEnumerable<KeyValuePair<string, string>> GetLdapUserNameMatches(string query);

		[OperationContract]
		string GetLdapUserDisplayNameAndUserName(string sid);

		[OperationContract]
		List<string> GetUserGroupMembership(string userNameOrSid, bool isSid);

		[OperationContract]
		IEnumerable<KeyValuePair<string, string>> GetLdapGroupNameMatches(string query);

		[OperationContract]
		string GetLdapGroupName(string sid);

		#endregion

		#region Password reset

		[OperationContract]
		void SendTemporaryPassword(string userName, string hostUrl);

		/// <summary>
		/// Checks a reset token by itself; ResetPassword takes the same Guid token together with
		/// the user name, the temporary password and the new password, and reports its outcome as a
		/// bool.
		/// </summary>
		[OperationContract]
		bool CheckPasswordResetLinkToken(Guid token);

		[OperationContract]
		bool ResetPassword(string userName, string temporaryPassword, string newPassword, Guid token);

		#endregion

		#region Notification preferences

		[OperationContract]
		List<PlugInDTO> GetUserNotificationPreferences(string userName);

		/// <summary>
		/// Preferences arrive as a dictionary keyed by string, each key holding a list of plug-in
		/// property values; GetUserNotificationPlugInPreferences reads one plug-in's preferences
		/// back by name.
		/// </summary>
		[OperationContract]
		void UpdateUserNotificationPreferences(Guid userId, Dictionary<string, List<PlugInPropertyDTO>> preferences);

		[OperationContract]
		PlugInDTO GetUserNotificationPlugInPreferences(Guid userId, string plugInName);

		#endregion

		#region Groups

		[OperationContract]
		PageableEnumeration<GroupDTO> GetGroupsPaged(Paging paging);

		[OperationContract]
		IEnumerable<GroupDTO> GetGroups();

		[OperationContract]
		GroupDTO CreateGroup(GroupDTO group);

		[OperationContract]
		GroupDTO GetGroupById(Guid id);

		[OperationContract]
		GroupDTO UpdateGroup(GroupDTO group);

		/// <summary>
		/// The caller chooses through deleteSubscriptions whether subscriptions are removed as
		/// well; the deleted group comes back as the result.
		/// </summary>
		[OperationContract]
		GroupDTO DeleteGroup(Guid id, bool deleteSubscriptions);

		/// <summary>
		/// Unlike the other group calls, this one takes the group id as a string, and an LDAP group
		/// SID can be given beside it.
		/// </summary>
		[OperationContract]
		GroupMembersDTO GetGroupMembers(string groupId, string ldapGroupSid);

		/// <summary>
		/// Returns users, groups and built-in entities as plain EntityDTOs, selected by the three
		/// flags; the TypeId on each result tells them apart.
		/// </summary>
		[OperationContract]
		IEnumerable<EntityDTO> GetSecurityEntities(bool includeUsers, bool includeGroups, bool includeBuiltin);

		#endregion

		#region Roles and permissions

		[OperationContract]
		PageableEnumeration<RoleDTO> GetRolesPaged(Paging paging);

		[OperationContract]
		IEnumerable<RoleDTO> GetRoles();

		[OperationContract]
		IEnumerable<PermissionDTO> GetPermissions();

		[OperationContract]
		IEnumerable<PermissionDTO> GetPermissionsForProjects();

		[OperationContract]
		RoleDTO CreateRole(RoleDTO role);

		[OperationContract]
		RoleDTO GetRoleById(Guid id);

		[OperationContract]
		void UpdateRole(RoleDTO role);

		[OperationContract]
		RoleDTO DeleteRole(Guid id);

		[OperationContract]
		IEnumerable<EntityDTO> GetRolesAsEntities();

		#endregion

		#region Access control lists

		/// <summary>
		/// Create, update and delete take securableId next to the entry or its id, while
		/// GetAclEntryById needs the entry id alone.
		/// </summary>
		[OperationContract]
		IEnumerable<AccessControlListEntryDTO> GetAclEntriesForSecurable(Guid securableId);

		[OperationContract]
		AccessControlListEntryDTO CreateAclEntry(Guid securableId, AccessControlListEntryDTO entry);

		[OperationContract]
		AccessControlListEntryDTO GetAclEntryById(Guid id);

		[OperationContract]
		AccessControlListEntryDTO UpdateAclEntry(Guid securableId, AccessControlListEntryDTO entry);

		[OperationContract]
		AccessControlListEntryDTO DeleteAclEntry(Guid securableId, Guid id);

		#endregion
	}

	/// <summary>
	/// Groups server-wide properties, property collectors, the event log and activity stream, the
	/// global banner, diagnostics reports and licences.
	/// </summary>
	[ServiceContract]
	public interface ICoreService
	{
		#region Server properties

		[OperationContract]
		PropertyDTO GetServerPropertyByName(string propertyNamespace, string name);

		[OperationContract]
		PropertyDTO GetServerProperty(Guid id);

		[OperationContract]
		IEnumerable<PropertyDTO> GetServerProperties(bool collect);

		/// <summary>
		/// Returns the size of the application data through the out parameter alongside the
		/// property list; the size is a long, so it can exceed the int range.
		/// </summary>
		[OperationContract]
		IEnumerable<PropertyDTO> GetServerAppConfigProperties(out long appDataSize);

		/// <summary>
		/// The isUserCreated flag is sent with each save; UnsetServerProperty, below, works by Guid
		/// alone and returns a PropertyDTO.
		/// </summary>
		[OperationContract]
		PropertyDTO SetServerProperty(PropertyDTO property, bool isUserCreated);

		[OperationContract]
		PropertyDTO UnsetServerProperty(Guid id);

		#endregion

		#region Property collectors

		[OperationContract]
		PageableEnumeration<PropertyCollectorDTO> GetPropertyCollectorsPaged(Paging paging);

		[OperationContract]
		PropertyCollectorDTO GetPropertyCollectorById(Guid id);

		[OperationContract]
		PropertyCollectorDTO SavePropertyCollector(PropertyCollectorDTO collector);

		[OperationContract]
		PropertyCollectorDTO DeletePropertyCollector(Guid id);

		[OperationContract]
		PropertyCollectorDTO RevertPropertyCollector(Guid id);

		[OperationContract]
		IEnumerable<PlugInDescription> GetPropertyCollectorPlugIns();

		[OperationContract]
		PlugInDescription GetPropertyCollectorPlugInByName(string name);

		#endregion

		#region Event log and activity

		[OperationContract]
		void LogError(string source, string message);

		[OperationContract]
		IEnumerable<ActivityDTO> GetActivityStream(Guid? entityId);

		/// <summary>
		/// Sends the hash the caller last saw and a first-load flag; the returned GlobalBannerDTO
		/// carries its own Hash and a HasChanged flag, which can be compared against that earlier
		/// value.
		/// </summary>
		[OperationContract]
		GlobalBannerDTO GetGlobalBanner(string previousHash, bool firstLoad);

		/// <summary>
		/// Returns a bool and hands the event back through the out parameter, whereas GetEventById
		/// below returns the event as the result.
		/// </summary>
		[OperationContract]
		bool TryGetEventById(Guid id, out EventDTO eventDTO);

		[OperationContract]
		PageableEnumeration<EventDTO> GetEventsForSource(Guid sourceId, bool singleItem, Paging paging, bool includeWarnings);

		[OperationContract]
		PageableEnumeration<EventDTO> GetEvents(Paging paging, bool includeWarnings);

		[OperationContract]
		EventDTO GetEventById(Guid id);

		[OperationContract]
		void ResolveEvent(Guid id);

		[OperationContract]
		void ClearEventLog(int exceptLastCount);

		#endregion

		#region Diagnostics reports

		/// <summary>
		/// Diagnostics reports come back as ReportFileDetails; generating a report and listing the
		/// latest ones take the user's Guid, while downloading the latest takes no argument.
		/// </summary>
		[OperationContract]
		ReportFileDetails DownloadLatestDiagnosticsReport();

		[OperationContract]
		ReportFileDetails GenerateDiagnosticsReport(Guid userId);

		[OperationContract]
		IEnumerable<ReportFileDetails> GetDetailsOfLatestDiagnosticsReports(Guid userId);

		#endregion

		#region Licences

		[OperationContract]
		IEnumerable<LicenseDTO> GetLicenses();

		/// <summary>
		/// Takes the licence as raw text; the returned LicenseDTO holds IsValid and
		/// ValidationMessage alongside the licence fields and RawData.
		/// </summary>
		[OperationContract]
		LicenseDTO AddLicense(string rawLicense);

		[OperationContract]
		void DeleteLicense(Guid id);

		[OperationContract]
		bool RemoteLicensesInstalled();

		#endregion
	}

	/// <summary>
	/// Manages publishers, the subscriptions that route notifications to them, and the sources,
	/// types and templates that notifications are built from.
	/// </summary>
	[ServiceContract]
	public interface INotificationService
	{
		#region Publishers

		[OperationContract]
		PageableEnumeration<PublisherDTO> GetPublishers(Paging paging);

		[OperationContract]
		IEnumerable<PlugInDescription> GetPublisherPlugIns();

		[OperationContract]
		PlugInDescription GetPublisherPlugInByName(string name);

		[OperationContract]
		IList<string> GetDeprecatedPublisherPlugIns();

		[OperationContract]
		PublisherDTO SavePublisher(PublisherDTO publisher);

		[OperationContract]
		PublisherDTO GetPublisherById(Guid id);

		[OperationContract]
		void DeletePublisher(Guid id);

		[OperationContract]
		bool EnablePublisher(Guid id, bool enable);

		[OperationContract]
		bool Validate(PublisherDTO publisher);

		/// <summary>
		/// The caller sends an int for each publisher Guid and receives PublisherMetrics keyed by
		/// Guid.
		/// </summary>
		[OperationContract]
		IDictionary<Guid, PublisherMetrics> GetUpdatedPublisherMetrics(IDictionary<Guid, int> nonces);

		[OperationContract]
		IEnumerable<PublisherLiteDTO> GetLitePublishers(bool enabledOnly);

		[OperationContract]
		string GetChannelFieldNameByPublisherId(Guid publisherId);

		#endregion

		#region Subscriptions

		[OperationContract]
		PageableEnumeration<SubscriptionDTO> GetGroupAndChannelSubscriptions(Paging paging);

		[OperationContract]
		PageableEnumeration<SubscriptionDTO> GetSubscriptionsForUser(string userName, Paging paging);

		[OperationContract]
		PageableEnumeration<SubscriptionDTO> GetGroupSubscriptionsForUser(string userName, Paging paging);

		[OperationContract]
		SubscriptionDTO GetSubscriptionById(Guid id);

		[OperationContract]
		SubscriptionDTO CreateSubscription(SubscriptionDTO subscription);

		[OperationContract]
		SubscriptionDTO UpdateSubscription(SubscriptionDTO subscription);

		[OperationContract]
		bool DisableSubscription(Guid id, bool disable);

		[OperationContract]
		void DeleteSubscription(Guid id);

		#endregion

		#region Sources, types and templates

		[OperationContract]
		IList<NotificationSourceDTO> GetSources();

		[OperationContract]
		IEnumerable<NotificationTypeDTO> GetCategorisedNotificationTypes();

		[OperationContract]
		IEnumerable<string> GetNotificationTypes();

		[OperationContract]
		IList<PlugInDescription> GetNotificationPreferencePlugIns();

		[OperationContract]
		IList<string> GetNotificationTemplateFormats(string plugInName);

		[OperationContract]
		IDictionary<string, List<string>> GetNotificationTemplateFormatDictonary();

		[OperationContract]
		IEnumerable<NotificationTemplateDTO> GetNotificationTemplates(bool includeDefaults);

		[OperationContract]
		IEnumerable<NotificationTemplateDTO> GetNotificationTemplatesByType(string plugInName, string notificationType);

		[OperationContract]
		IEnumerable<NotificationModelPropertyDTO> GetNotificationModelProperties(string notificationType);

		[OperationContract]
		NotificationTemplateDTO UpdateTemplate(NotificationTemplateDTO template);

		[OperationContract]
		NotificationTemplateDTO RevertTemplate(Guid id);

		/// <summary>
		/// Every selector except id is a string, and id is nullable, so a template can be requested
		/// with or without its Guid.
		/// </summary>
		[OperationContract]
		NotificationTemplateDTO GetTemplate(Guid? id, string notificationType, string plugInName, string templateFormat);

		#endregion
	}

	[ServiceContract]
	public interface IPrivateMessageService
	{
		[OperationContract]
		PageableEnumeration<PrivateMessageDTO> GetUnreadPrivateMessagesForUser(Guid userId, Paging paging);

		[OperationContract]
		PageableEnumeration<PrivateMessageDTO> GetPrivateMessagesForUser(Guid userId, Paging paging);

		[OperationContract]
		PrivateMessageDTO GetPrivateMessageById(Guid id);

		[OperationContract]
		void MarkPrivateMessagesAsRead(Guid userId, IEnumerable<Guid> messageIds);

		[OperationContract]
		void DeletePrivateMessages(Guid userId, IEnumerable<Guid> messageIds);

		/// <summary>
		/// Expiry is a count paired with a unit, for example expiryCount 2 with Weeks, plus a
		/// separate maximumCount; ResetPrivateMessagePreferencesForUser takes only the user's Guid.
		/// </summary>
		[OperationContract]
		bool SavePrivateMessagePreferencesForUser(Guid userId, int expiryCount, MessageExpiryUnitType expiryUnitType, int maximumCount);

		[OperationContract]
		bool ResetPrivateMessagePreferencesForUser(Guid userId);
	}

	[ServiceContract]
	public interface IServerExtensionService
	{
		[OperationContract]
		IEnumerable<ExtensionInfoDTO> GetServerExtensions();
	}

	/// <summary>
	/// GetUpdates takes a URL, optional proxy details and a nullable timeout in seconds, and
	/// returns a string; ParseUpdates takes a JSON string and a beta flag, and also returns a
	/// string.
	/// </summary>
	[ServiceContract]
	public interface IUpdatesService
	{
		[OperationContract]
		string GetUpdates(string url, string proxyAddress, string proxyUserName, string proxyPassword, int? timeoutInSeconds);

		[OperationContract]
		string ParseUpdates(string updatesJson, bool showBetaVersions);
	}
}
