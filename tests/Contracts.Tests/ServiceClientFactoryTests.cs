using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.ServiceModel;
using Continua.Common.Enums;
using Continua.Common.Services.Contracts;
using Continua.Common.Services.DataTransferObjects;
using Continua.Common.Services.Faults;
using Continua.Shared;
using Continua.Shared.WCF.Client;
using Xunit;

namespace Contracts.Tests
{
	// The server hosts the contracts as the client factory expects them: NetTcp on 127.0.0.1, each
	// contract on its port from the settings, the faults declared on each endpoint. Two small services,
	// each in a host of its own, stand in for it here.
	public class ServiceClientFactoryTests : IDisposable
	{
		/// <summary>
		/// xUnit builds a new instance for every test, so each test opens its own pair of hosts and
		/// Dispose closes them after it.
		/// </summary>
		private readonly ServiceHost[] _hosts;

		public ServiceClientFactoryTests()
		{
			// Both hosts must be open before a test runs. A port already in use makes Open throw
			// here, and the test fails before it starts.
			_hosts = new[] { Host(typeof(PrivateMessages), typeof(IPrivateMessageService)), Host(typeof(Updates), typeof(IUpdatesService)) };
		}

		private static ServiceHost Host(Type service, Type contract)
		{
			var host = new ServiceHost(service);
			// Typed faults are declared on the endpoint. Without that, WCF hands the client a
			// plain FaultException and the typed Assert.Throws below would fail.
			ServiceFaults.Declare(host.AddServiceEndpoint(contract, ServiceEndpoints.CreateBinding(), ServiceEndpoints.GetAddress(contract)));
			host.Open();
			return host;
		}

		public void Dispose()
		{
			foreach (var host in _hosts)
			{
				host.Close();
			}
		}

		[Fact]
		public void ACallReachesTheServiceWithTheCallersNameAndAPageComesBack()
		{
			var identity = new GenericIdentity("alice");

			PageableEnumeration<PrivateMessageDTO> page;
			using (var client = ServiceClientFactory<IPrivateMessageService>.CreateClient(identity, "localhost", TimeSpan.FromSeconds(20)))
			{
				// Paging(2, 1) asks for page 2 with one item per page. That skips "first" and
				// takes "second", while TotalCount still counts all three subjects.
				page = client.Proxy.GetPrivateMessagesForUser(Guid.NewGuid(), new Paging(2, 1));
			}

			Assert.Equal(3, page.TotalCount);
			Assert.Equal(2, page.PageNo);
			Assert.Equal("alice: second", page.Single().Subject);

			// Only the identity is given, so the other settings are left to CreateClient's
			// defaults. The client reaches the Updates host on that contract's own port.
			using (var client = ServiceClientFactory<IUpdatesService>.CreateClient(identity))
			{
				Assert.Equal("beta", client.Proxy.ParseUpdates("{}", true));
			}
		}

		[Fact]
		public void ATypedFaultComesBackTyped()
		{
			// No identity is given, so the service reads no name from the header.
			using (var client = ServiceClientFactory<IPrivateMessageService>.CreateClient())
			{
				var fault = Assert.Throws<FaultException<ResourceMissingFault>>(() => client.Proxy.GetPrivateMessageById(Guid.Empty));
				Assert.Equal("No such message.", fault.Reason.ToString());

				var refused = Assert.Throws<FaultException<SecurityFault>>(() => client.Proxy.DeletePrivateMessages(Guid.Empty, new[] { Guid.NewGuid() }));
				// The detail crosses the wire with the fault, so the permission list arrives
				// intact and not only the reason text.
				Assert.Equal(new[] { "Messages.Delete" }, refused.Detail.Permissions);
			}
		}

		private class Updates : IUpdatesService
		{
			public string GetUpdates(string url, string proxyAddress, string proxyUserName, string proxyPassword, int? timeoutInSeconds)
			{
				throw new NotSupportedException();
			}

			public string ParseUpdates(string updatesJson, bool showBetaVersions)
			{
				return showBetaVersions ? "beta" : "release";
			}
		}

		private class PrivateMessages : IPrivateMessageService
		{
			/// <summary>
			/// TotalCount is the length of this array, not the size of the page returned.
			/// </summary>
			private static readonly string[] Subjects = { "first", "second", "third" };

			public PageableEnumeration<PrivateMessageDTO> GetPrivateMessagesForUser(Guid userId, Paging paging)
			{
				// An anonymous caller sends no name.
				var userName = IdentityHeader.GetUserName(OperationContext.Current.IncomingMessageHeaders) ?? "anonymous";
				// The caller's name goes into each subject, so the test can see the identity
				// header crossed the channel.
				var messages = Subjects.Skip(paging.SkipCount).Take(paging.PageSize).Select(s => new PrivateMessageDTO { Id = Guid.NewGuid(), Subject = userName + ": " + s });
				return new PageableEnumeration<PrivateMessageDTO>(messages, Subjects.Length, paging);
			}

			public PrivateMessageDTO GetPrivateMessageById(Guid id)
			{
				throw new FaultException<ResourceMissingFault>(new ResourceMissingFault(), "No such message.");
			}

			public void DeletePrivateMessages(Guid userId, IEnumerable<Guid> messageIds)
			{
				throw new FaultException<SecurityFault>(new SecurityFault(new[] { "Messages.Delete" }), "Not allowed.");
			}

			public PageableEnumeration<PrivateMessageDTO> GetUnreadPrivateMessagesForUser(Guid userId, Paging paging)
			{
				throw new NotSupportedException();
			}

			public void MarkPrivateMessagesAsRead(Guid userId, IEnumerable<Guid> messageIds)
			{
				throw new NotSupportedException();
			}

			public bool SavePrivateMessagePreferencesForUser(Guid userId, int expiryCount, MessageExpiryUnitType expiryUnitType, int maximumCount)
			{
				throw new NotSupportedException();
			}

			public bool ResetPrivateMessagePreferencesForUser(Guid userId)
			{
				throw new NotSupportedException();
			}
		}
	}
}
