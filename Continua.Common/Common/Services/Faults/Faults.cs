using System.Runtime.Serialization;

namespace Continua.Common.Services.Faults
{
	/// <summary>
	/// The server has not been configured yet (no authentication method, no administrator).
	/// </summary>
	[DataContract]
	public class NotConfiguredFault
	{
	}

	/// <summary>
	/// The server is running but in an error state; the fault reason carries the error.
	/// </summary>
	[DataContract]
	public class ServerErrorFault
	{
	}

	/// <summary>
	/// The entity asked for does not exist (any more).
	/// </summary>
	[DataContract]
	public class ResourceMissingFault
	{
	}

	/// <summary>
	/// The operation does not fit the state the entity is in.
	/// </summary>
	[DataContract]
	public class InvalidContextFault
	{
	}

	/// <summary>
	/// A tool the operation needs is not installed on the server.
	/// </summary>
	[DataContract]
	public class ToolMissingFault
	{
	}

	/// <summary>
	/// An unexpected exception on the server; the fault reason carries its message.
	/// </summary>
	[DataContract]
	public class UnexpectedExceptionFault
	{
	}

	/// <summary>
	/// The directory could not be reached or refused the request.
	/// </summary>
	[DataContract]
	public class LdapFault
	{
	}

	/// <summary>
	/// The caller's session on the server has ended.
	/// </summary>
	[DataContract]
	public class SessionTimeoutFault
	{
	}

	/// <summary>
	/// A queue condition or expression was not met or could not be evaluated.
	/// </summary>
	[DataContract]
	public class ExpressionFault
	{
	}

	/// <summary>
	/// The caller lacks the permissions named.
	/// </summary>
	[DataContract]
	public class SecurityFault
	{
		public SecurityFault()
		{
		}

		public SecurityFault(string[] permissions)
		{
			Permissions = permissions;
		}

		[DataMember]
		public string[] Permissions { get; set; }
	}

	/// <summary>
	/// The data sent failed validation; the fault reason carries the message.
	/// </summary>
	[DataContract]
	public class ValidationFault
	{
		/// <summary>
		/// Whether the user may choose to save anyway (a warning rather than an error).
		/// </summary>
		[DataMember]
		public bool AllowBypass { get; set; }
	}
}
