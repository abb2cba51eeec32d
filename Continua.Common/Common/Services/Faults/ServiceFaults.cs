using System;
using System.Linq;
using System.ServiceModel.Description;

namespace Continua.Common.Services.Faults
{
	/// <summary>
	/// Every service operation may end in any of the faults above. Rather than list them on each
	/// operation, both ends declare them on the endpoint's contract before it opens: the client
	/// factory does it for its channels, and a host does it for each endpoint it adds. Each fault
	/// then arrives at the caller as FaultException&lt;TFault&gt;.
	/// </summary>
	public static class ServiceFaults
	{
		public static readonly Type[] Types =
		{
			typeof(NotConfiguredFault),
			typeof(ServerErrorFault),
			typeof(ResourceMissingFault),
			typeof(InvalidContextFault),
			typeof(ToolMissingFault),
			typeof(UnexpectedExceptionFault),
			typeof(LdapFault),
			typeof(SessionTimeoutFault),
			typeof(ExpressionFault),
			typeof(SecurityFault),
			typeof(ValidationFault)
		};

		public static void Declare(ServiceEndpoint endpoint)
		{
			foreach (var operation in endpoint.Contract.Operations)
			{
				foreach (var faultType in Types)
				{
					if (operation.Faults.Any(f => f.DetailType == faultType))
					{
						continue;
					}

					var action = endpoint.Contract.Namespace + endpoint.Contract.Name + "/" + operation.Name + faultType.Name;
					operation.Faults.Add(new FaultDescription(action) { DetailType = faultType, Name = faultType.Name, Namespace = "http://schemas.datacontract.org/2004/07/" + faultType.Namespace });
				}
			}
		}
	}
}
