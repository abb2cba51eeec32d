using System.Runtime.Serialization;

namespace Continua.Common.Enums
{
	/// <summary>
	/// How users sign in: with Continua accounts, with Windows (LDAP) accounts, or with either.
	/// </summary>
	[DataContract]
	public enum AuthenticationMode
	{
		[EnumMember] Continua = 0,
		[EnumMember] Windows = 1,
		[EnumMember] Mixed = 2
	}

	[DataContract]
	public enum MessageExpiryUnitType
	{
		[EnumMember] Days = 0,
		[EnumMember] Weeks = 1,
		[EnumMember] Months = 2
	}

	/// <summary>
	/// Why a subscription's publisher cannot deliver it.
	/// </summary>
	[DataContract]
	public enum PublisherStatus
	{
		[EnumMember] Ok = 0,
		[EnumMember] Disabled = 1,
		[EnumMember] Missing = 2,
		[EnumMember] NoChannels = 3,
		[EnumMember] UserAndGroupsOnly = 4
	}

	[DataContract]
	public enum SubscriptionUserRestriction
	{
		[EnumMember] None = 0,
		[EnumMember] CurrentUser = 1,
		[EnumMember] ChangesetUsers = 2
	}

	[DataContract]
	public enum SharedResourceLocation
	{
		[EnumMember] Server = 0,
		[EnumMember] Agent = 1,
		[EnumMember] Both = 2
	}

	[DataContract]
	public enum SubscriptionBuildStartType
	{
		[EnumMember] Any = 0,
		[EnumMember] Manual = 1,
		[EnumMember] Triggered = 2
	}
}

namespace Continua.Common.Status
{
	[DataContract]
	public enum ServerStatus
	{
		[EnumMember] Unknown = 0,
		[EnumMember] Starting = 1,
		[EnumMember] Configuring = 2,
		[EnumMember] ConfigurationPending = 3,
		[EnumMember] MethodConfigurationError = 4,
		[EnumMember] Online = 5,
		[EnumMember] Running = 6,
		[EnumMember] Stopping = 7,
		[EnumMember] Offline = 8,
		[EnumMember] Unavailable = 9,
		[EnumMember] Error = 10
	}

	/// <summary>
	/// What the server found when it checked the authentication set-up at start-up.
	/// </summary>
	[DataContract]
	public enum AuthConfigurationState
	{
		[EnumMember] Unknown = 0,
		[EnumMember] MethodValid = 1,
		[EnumMember] NoLdapAdmins = 2,
		[EnumMember] AdministratorsFound = 3,
		[EnumMember] NoAdministratorsFoundWhenLIDAP = 4
	}
}

namespace Continua.Common.Membership
{
	[DataContract]
	public enum AuthenticationResult
	{
		[EnumMember] Failed = 0,
		[EnumMember] Successful = 1,
		[EnumMember] Disabled = 2,
		[EnumMember] SyncRequired = 3
	}

	[DataContract]
	public class AuthenticationResponse
	{
		public AuthenticationResponse()
		{
		}

		public AuthenticationResponse(AuthenticationResult result, string authenticatedUserName, string matchedUserName = null)
		{
			Result = result;
			AuthenticatedUserName = authenticatedUserName;
			MatchedUserName = matchedUserName ?? authenticatedUserName;
		}

		[DataMember]
		public AuthenticationResult Result { get; set; }

		/// <summary>
		/// The name the user signed in with.
		/// </summary>
		[DataMember]
		public string AuthenticatedUserName { get; set; }

		/// <summary>
		/// The name of the Continua account it matched (for an LDAP user, the linked account).
		/// </summary>
		[DataMember]
		public string MatchedUserName { get; set; }
	}
}

namespace Continua.Common.PrivateMessages
{
	[DataContract]
	public enum PrivateMessageType
	{
		[EnumMember] Info = 0,
		[EnumMember] Warning = 1,
		[EnumMember] Error = 2
	}
}

namespace Continua.Common
{
	[DataContract]
	public enum BannerMessageType
	{
		[EnumMember] Info = 0,
		[EnumMember] Success = 1,
		[EnumMember] Warning = 2,
		[EnumMember] Danger = 3
	}
}

namespace Continua.Common.Expressions
{
	/// <summary>
	/// The kind of value a variable or expression element holds.
	/// </summary>
	[DataContract]
	public enum ElementType
	{
		[EnumMember] String = 0,
		[EnumMember] SVALUE = 1,
		[EnumMember] LVALUE = 2,
		[EnumMember] Number = 3,
		[EnumMember] Boolean = 4,
		[EnumMember] Date = 5,
		[EnumMember] DateTime = 6,
		[EnumMember] Time = 7,
		[EnumMember] Password = 8,
		[EnumMember] GenericText = 9,
		[EnumMember] TreeSelect = 10,
		[EnumMember] DbDataTreeSelect = 11
	}
}

namespace Continua.Common.SharedResources
{
	[DataContract]
	public enum SharedResourceType
	{
		[EnumMember] Label = 0,
		[EnumMember] Quota = 1
	}
}
