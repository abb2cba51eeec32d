// Stand-in for the server core: the application that the server service starts, and its modules.
using System.Collections.Generic;
using System.Linq;
using Continua.Modules;
using Continua.Server.Extensions;
using Continua.Shared.Application;
using Continua.Shared.Application.Services;
using Continua.Shared.Data;
using Continua.Shared.Logging;
using Continua.Shared.Messaging;

namespace Continua.Shared.Application
{
	/// <summary>
	/// What the service host starts once its container is set up, and stops when it is told to stop.
	/// </summary>
	public interface IApplication
	{
		void Start();

		void Stop();
	}
}

namespace Continua.Modules
{
	public interface ICoreModule
	{
		string Name { get; }

		void Start();

		void Stop();
	}
}

namespace Continua.Modules.Builds
{
	/// <summary>
	/// The builds module: its services are hosted by the service directory; it has nothing of its own to start yet.
	/// </summary>
	public class BuildsModule : ICoreModule
	{
		private readonly ILogger _log;

		public BuildsModule(ILogger log)
		{
			_log = log;
		}

		public string Name
		{
			get { return "Builds"; }
		}

		public void Start()
		{
			_log.Information("Modules", "Module {0} started.", Name);
		}

		public void Stop()
		{
			_log.Information("Modules", "Module {0} stopped.", Name);
		}
	}
}

namespace Continua.Server.Application
{
	/// <summary>
	/// Opens the data layer, then starts the modules, the scheduler and the message broker; stops them in reverse order.
	/// </summary>
	public class ServerApplication : IApplication
	{
		private readonly ILogger _log;
		private readonly IDatabaseFactoryInit _databaseFactory;
		private readonly IList<ICoreModule> _modules;
		private readonly IApplicationScheduler _scheduler;
		private readonly IMessageBroker _messageBroker;

		public ServerApplication(ILogger log, IDatabaseFactoryInit databaseFactory, IEnumerable<ICoreModule> modules, IApplicationScheduler scheduler, IMessageBroker messageBroker)
		{
			_log = log;
			_databaseFactory = databaseFactory;
			_modules = modules.ToList();
			_scheduler = scheduler;
			_messageBroker = messageBroker;
		}

		public void Start()
		{
			_databaseFactory.Initialise();
			ExtensionRegistry.Current.Load(_log);
			foreach (var module in _modules)
			{
				module.Start();
			}
			_messageBroker.Start();
			_scheduler.Start();
			_log.Information("Application", "Server application started with {0} module(s).", _modules.Count);
		}

		public void Stop()
		{
			_scheduler.Stop();
			_messageBroker.Stop();
			foreach (var module in _modules.Reverse())
			{
				module.Stop();
			}
			_log.Information("Application", "Server application stopped.");
		}
	}
}
