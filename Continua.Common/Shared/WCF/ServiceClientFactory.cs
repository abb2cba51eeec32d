using System;
using System.Configuration;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using Continua.Common.Services.Contracts;
using Continua.Common.Services.Faults;
using Continua.Modules.Builds.Common.Services.Contracts;

namespace Continua.Shared.WCF.Client
{
	public interface IServiceClient<T> : IDisposable
	{
		T Proxy { get; }
	}

	/// <summary>
	/// Opens channels to the server's services (see ServiceEndpoints for where they are). The
	/// caller's identity travels with every message as a header (see IdentityHeader).
	/// </summary>
	public static class ServiceClientFactory<T> where T : class
	{
		private static readonly TimeSpan OpenTry = TimeSpan.FromSeconds(5);

		public static IServiceClient<T> CreateClient(IIdentity identity = null, string host = "localhost", TimeSpan? operationTimeout = null, TransferMode transferMode = TransferMode.Buffered)
		{
			var binding = ServiceEndpoints.CreateBinding(transferMode);
			if (operationTimeout.HasValue)
			{
				binding.SendTimeout = operationTimeout.Value;
				binding.ReceiveTimeout = operationTimeout.Value;
			}

			// Opened at once: on Mono a channel made and not yet used holds its connection, and the
			// service takes no other session until it is used. Mono's NetTcp listener now and then leaves an
			// accepted connection unread until the next one reaches its port, while Open reads the answer to
			// its preamble with no timeout: so each try waits a few seconds, and a connection left unread is
			// aborted (with its factory, which Mono's abort disposes) for a new one, which also wakes the listener.
			var deadline = DateTime.UtcNow + binding.OpenTimeout;
			while (true)
			{
				var factory = new ChannelFactory<T>(binding, new EndpointAddress(ServiceEndpoints.GetAddress(typeof(T), host)));
				ServiceFaults.Declare(factory.Endpoint);
				if (identity != null && identity.IsAuthenticated)
				{
					factory.Endpoint.Behaviors.Add(new IdentityHeader(identity.Name));
				}

				var channel = factory.CreateChannel();
				var opening = ((ICommunicationObject)channel).BeginOpen(null, null);
				if (opening.AsyncWaitHandle.WaitOne(OpenTry))
				{
					((ICommunicationObject)channel).EndOpen(opening);
					return new ServiceClient<T>(factory, channel);
				}

				((ICommunicationObject)channel).Abort();
				factory.Abort();
				if (DateTime.UtcNow > deadline)
				{
					throw new TimeoutException(string.Format("The server did not open a session of {0} within {1}.", typeof(T).Name, binding.OpenTimeout));
				}
			}
		}
	}

	/// <summary>
	/// Where the services are and how they are bound; the server hosts them with the same settings.
	/// Each contract has a port of its own, the base port from the appSettings key
	/// "Continua.Endpoints.Port" (default 9000) plus the contract's place in Contracts, and the path
	/// of its name: IServerStatusService at net.tcp://127.0.0.1:9000/IServerStatusService,
	/// IMembershipService at net.tcp://127.0.0.1:9001/IMembershipService, and so on. (Mono's NetTcp
	/// gives each service host a listener of its own, so two hosts cannot share a port.)
	/// "localhost", the callers' default host, stands for the appSettings key "Continua.Endpoints.Host"
	/// (default 127.0.0.1). NetTcp, no transport security.
	/// </summary>
	public static class ServiceEndpoints
	{
		public const string PortSettingKey = "Continua.Endpoints.Port";
		public const string HostSettingKey = "Continua.Endpoints.Host";
		public const int DefaultPort = 9000;
		public const string DefaultHost = "127.0.0.1";

		/// <summary>
		/// The contracts the server hosts, in the order of their ports. New ones go at the end.
		/// </summary>
		public static readonly Type[] Contracts =
		{
			typeof(IServerStatusService),
			typeof(IMembershipService),
			typeof(ICoreService),
			typeof(INotificationService),
			typeof(IPrivateMessageService),
			typeof(IServerExtensionService),
			typeof(IUpdatesService),
			typeof(IProjectService),
			typeof(IVariablesService),
			typeof(IConfigurationService),
			typeof(IConfigurationMetricsService),
			typeof(IBuildService),
			typeof(IBuildUIService),
			typeof(IBuildLogService),
			typeof(IFileStreamingService),
			typeof(IArtifactService),
			typeof(IUnitTestService),
			typeof(IRepositoryService),
			typeof(IAgentRegistrationService),
			typeof(ISharedResourceService),
			typeof(IBuildExpirationPolicyService),
			typeof(IIssueService),
			typeof(IImportExportService),
			typeof(ITriggerService),
			typeof(IBuildEventHandlerService)
		};

		/// <summary>
		/// The base port.
		/// </summary>
		public static int Port
		{
			get
			{
				int port;
				return int.TryParse(ConfigurationManager.AppSettings[PortSettingKey], out port) ? port : DefaultPort;
			}
		}

		public static Uri GetAddress(Type contract, string host = null)
		{
			if (string.IsNullOrEmpty(host) || host.Equals("localhost", StringComparison.OrdinalIgnoreCase))
			{
				host = ConfigurationManager.AppSettings[HostSettingKey];
				if (string.IsNullOrEmpty(host))
				{
					host = DefaultHost;
				}
			}

			var index = Array.IndexOf(Contracts, contract);
			if (index < 0)
			{
				throw new ArgumentException(string.Format("{0} is not a service contract of the server.", contract.Name), "contract");
			}

			return new Uri(string.Format("net.tcp://{0}:{1}/{2}", host, Port + index, contract.Name));
		}

		public static NetTcpBinding CreateBinding(TransferMode transferMode = TransferMode.Buffered)
		{
			var binding = new NetTcpBinding(SecurityMode.None)
			{
				TransferMode = transferMode,
				MaxReceivedMessageSize = int.MaxValue,
				MaxBufferSize = int.MaxValue
			};
			binding.ReaderQuotas.MaxArrayLength = int.MaxValue;
			binding.ReaderQuotas.MaxStringContentLength = int.MaxValue;
			binding.ReaderQuotas.MaxDepth = 128;
			return binding;
		}
	}

	/// <summary>
	/// The message header that carries the caller's user name ("ContinuaUserName" in namespace
	/// "urn:continua:identity"; a string) with every request. It is left out for an anonymous caller.
	/// </summary>
	public class IdentityHeader : IEndpointBehavior, IClientMessageInspector
	{
		public const string Name = "ContinuaUserName";
		public const string Namespace = "urn:continua:identity";

		private readonly string _userName;

		public IdentityHeader(string userName)
		{
			_userName = userName;
		}

		/// <summary>
		/// The user name sent with an incoming message, or null when none was sent.
		/// </summary>
		public static string GetUserName(MessageHeaders headers)
		{
			var index = headers.FindHeader(Name, Namespace);
			return index < 0 ? null : headers.GetHeader<string>(index);
		}

		public object BeforeSendRequest(ref Message request, IClientChannel channel)
		{
			request.Headers.Add(MessageHeader.CreateHeader(Name, Namespace, _userName));
			return null;
		}

		public void AfterReceiveReply(ref Message reply, object correlationState)
		{
		}

		public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
		{
			clientRuntime.MessageInspectors.Add(this);
		}

		public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
		{
		}

		public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
		{
		}

		public void Validate(ServiceEndpoint endpoint)
		{
		}
	}

	internal class ServiceClient<T> : IServiceClient<T> where T : class
	{
		private readonly ChannelFactory<T> _factory;

		public ServiceClient(ChannelFactory<T> factory, T proxy)
		{
			_factory = factory;
			Proxy = proxy;
		}

		public T Proxy { get; private set; }

		public void Dispose()
		{
			var channel = (ICommunicationObject)Proxy;
			try
			{
				if (channel.State == CommunicationState.Faulted)
				{
					channel.Abort();
				}
				else
				{
					channel.Close();
				}

				_factory.Close();
			}
			catch (Exception)
			{
				channel.Abort();
				_factory.Abort();
			}
		}
	}
}
