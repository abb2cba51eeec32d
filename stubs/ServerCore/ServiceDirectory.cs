// Stand-in for the server core: the service directory that hosts the server's service contracts over NetTcp.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Threading;
using Autofac;
using Continua.Common.Services.Faults;
using Continua.Shared.Logging;
using Continua.Shared.WCF.Client;

namespace Continua.Service.Common
{
	public interface IServiceDirectory
	{
		void Open();

		void Close();
	}

	/// <summary>
	/// Hosts every class of the loaded assemblies that implements a [ServiceContract] interface, one instance each made
	/// by the container, where the clients look for it (ServiceEndpoints) on 127.0.0.1 with the binding they use.
	/// </summary>
	public class ServiceDirectory : IServiceDirectory
	{
		private readonly ILifetimeScope _scope;
		private readonly int _port;
		private readonly ILogger _log;
		private readonly List<ServiceHost> _hosts = new List<ServiceHost>();
		private ILifetimeScope _servicesScope;

		public ServiceDirectory(ILifetimeScope scope, int port, ILogger log)
		{
			_scope = scope;
			_port = port;
			_log = log;
		}

		public void Open()
		{
			var serviceTypes = AppDomain.CurrentDomain.GetAssemblies()
				.Where(a => !a.IsDynamic && a.GetName().Name.StartsWith("Continua", StringComparison.Ordinal))
				.SelectMany(GetLoadableTypes)
				.Where(t => t.IsClass && !t.IsAbstract && GetContracts(t).Any())
				.ToList();

			_servicesScope = _scope.BeginLifetimeScope(builder =>
			{
				foreach (var serviceType in serviceTypes)
				{
					builder.RegisterType(serviceType).AsSelf().AsImplementedInterfaces().SingleInstance();
				}
			});

			// Each host's listener holds a pool thread while it waits for a connection; Mono's pool, slow to add threads
			// beyond its minimum, then left accepted calls and started builds waiting for one.
			ThreadPool.GetMinThreads(out var workers, out var completionPorts);
			ThreadPool.SetMinThreads(Math.Max(workers, ServiceEndpoints.Contracts.Length * 4), completionPorts);
			foreach (var serviceType in serviceTypes)
			{
				var host = new ServiceHost(_servicesScope.Resolve(serviceType));
				var behaviour = host.Description.Behaviors.Find<ServiceBehaviorAttribute>();
				behaviour.InstanceContextMode = InstanceContextMode.Single;
				behaviour.ConcurrencyMode = ConcurrencyMode.Multiple;
				behaviour.IncludeExceptionDetailInFaults = true;
				foreach (var contract in GetContracts(serviceType))
				{
					// Each contract has a port of its own: the base port plus its place in the clients' list.
					var index = Array.IndexOf(ServiceEndpoints.Contracts, contract);
					if (index < 0)
					{
						_log.Warning("Services", "{0} has no port among the clients' contracts and is not hosted.", contract.Name);
						continue;
					}
					var endpoint = host.AddServiceEndpoint(contract, ServiceEndpoints.CreateBinding(), new Uri(string.Format("net.tcp://127.0.0.1:{0}/{1}", _port + index, contract.Name)));
					ServiceFaults.Declare(endpoint);
					_log.Information("Services", "Hosting {0} at {1}.", contract.Name, endpoint.Address.Uri);
				}
				host.Open();
				_hosts.Add(host);
			}
		}

		public void Close()
		{
			foreach (var host in _hosts)
			{
				try
				{
					host.Close();
				}
				catch (Exception)
				{
					host.Abort();
				}
			}
			_hosts.Clear();
			_servicesScope?.Dispose();
			_servicesScope = null;
		}

		private static IEnumerable<Type> GetContracts(Type serviceType)
		{
			return serviceType.GetInterfaces().Where(i => i.GetCustomAttribute<ServiceContractAttribute>() != null);
		}

		private static IEnumerable<Type> GetLoadableTypes(Assembly assembly)
		{
			try
			{
				return assembly.GetTypes();
			}
			catch (ReflectionTypeLoadException e)
			{
				return e.Types.Where(t => t != null);
			}
		}
	}
}
