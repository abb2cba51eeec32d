/*
 * Provides the entry point of the server process. Run parses the command line through the
 * subclass's ParseArgs. It then shows help, installs or uninstalls the Windows service, runs a
 * database migration, runs in the console, or hands control to the service control manager.
 * Service and console modes share OnStart and OnStop. These build an Autofac container from the
 * subclass's registrations, start the resolved application and service directory, and tear them
 * down in reverse order. Subclasses hook in through virtual methods for logging, validation,
 * migration and initialisation; the base versions do nothing or report success.
 */
namespace Continua.Shared.Application
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Configuration.Install;
	using System.Diagnostics;
	using System.Linq;
	using System.Reflection;
	using System.ServiceProcess;
	using System.Threading;
	using Autofac;
	using Continua.Service.Common;
	using Continua.Status;
	using Continua.Common.Status;
	using Exceptions;
	using Logging;
	using Mono.Options;

	/// <summary>
	/// Runs the application as a Windows service, in a console window, or carries out one of the
	/// maintenance modes chosen by the command-line switches.
	/// </summary>
	public abstract class ApplicationServiceBase : ServiceBase
	{
		public const string DefaultServiceName = "ContinuaServer";

		private IContainer _container;
		private IApplication _application;
		private IServiceDirectory _serviceDirectory;

		protected ApplicationServiceBase()
		{
			ServiceName = DefaultServiceName;
		}

		/// <summary>
		/// An empty InstallUser installs the service under LocalSystem; otherwise these credentials
		/// are used.
		/// </summary>
		protected string InstallUser { get; set; }

		protected string InstallPassword { get; set; }

		public void Run(string[] args)
		{
			// The mode stays Service when ParseArgs changes nothing, which is the case when no
			// switch is given.
			var mode = RunMode.Service;
			OptionSet options;
			List<string> extra;
			try
			{
				extra = ParseArgs(ref mode, args, out options).ToList();
			}
			catch (OptionException e)
			{
				Console.WriteLine(e.Message);
				Console.WriteLine("Use --help to list the options.");
				Environment.ExitCode = 1;
				return;
			}

			// Arguments that ParseArgs did not consume stop the run with exit code 1; they are not
			// ignored.
			if (extra.Count > 0)
			{
				Console.WriteLine("Unknown argument(s): {0}", string.Join(" ", extra));
				Console.WriteLine("Use --help to list the options.");
				Environment.ExitCode = 1;
				return;
			}

			if (!ValidateRunMode(mode))
			{
				Environment.ExitCode = 1;
				return;
			}

			// Interactive modes other than help echo trace output to the console, which a service
			// does not have.
			if (mode != RunMode.Service && mode != RunMode.Help)
			{
				Trace.Listeners.Add(new ConsoleTraceListener());
			}

			switch (mode)
			{
				case RunMode.Help:
					Console.WriteLine("Usage: {0} [OPTIONS]", Assembly.GetEntryAssembly().GetName().Name);
					Console.WriteLine("With no option the program runs as a Windows service.");
					Console.WriteLine();
					options.WriteOptionDescriptions(Console.Out);
					break;
				case RunMode.Install:
					Install(true);
					break;
				case RunMode.Uninstall:
					Install(false);
					break;
				case RunMode.Migrate:
					try
					{
						Migrate();
					}
					catch (Exception e)
					{
						LogErrored("Database migration failed: " + e.ToDetailedString());
					}
					// Success is judged by the recorded server status, so a migration that records
					// an error without throwing also exits with code 1.
					if (ServerStatusDetails.Status == ServerStatus.Error)
					{
						Environment.ExitCode = 1;
					}
					break;
				case RunMode.Console:
					RunConsole(args);
					break;
				default:
					// Blocks until the service control manager stops the service; the manager
					// calls OnStart and OnStop.
					ServiceBase.Run(this);
					break;
			}
		}

		protected virtual void Migrate()
		{
		}

		protected virtual bool ValidateRunMode(RunMode mode)
		{
			return true;
		}

		protected virtual void LogErrored(string message)
		{
		}

		protected virtual void LogStarting(string message)
		{
		}

		protected virtual void LogConfiguring(string message)
		{
		}

		protected virtual void LogStopping(string message)
		{
		}

		protected virtual void RegisterStartupTypes(ContainerBuilder builder)
		{
		}

		protected virtual bool OnInitialise(IContainer container)
		{
			return true;
		}

		protected abstract IEnumerable<string> ParseArgs(ref RunMode runmode, string[] args, out OptionSet p);

		protected override void OnStart(string[] args)
		{
			LogStarting("Building the container.");
			try
			{
				var builder = new ContainerBuilder();
				// Registers Log.Write as ILogger before the subclass's registrations. Because
				// Autofac uses the last registration, a subclass that registers ILogger replaces
				// this one.
				builder.RegisterInstance(Log.Write).As<ILogger>();
				RegisterStartupTypes(builder);
				_container = builder.Build();

				LogConfiguring("Configuring the application.");
				// A false return stops start-up with ExitCode 1 before anything is resolved or
				// started.
				if (!OnInitialise(_container))
				{
					LogErrored("The service could not be initialised.");
					ExitCode = 1;
					return;
				}

				// The application starts before the service directory opens; OnStop closes them in
				// the opposite order.
				_application = _container.Resolve<IApplication>();
				_application.Start();
				_serviceDirectory = _container.Resolve<IServiceDirectory>();
				_serviceDirectory.Open();
				ServerStatusDetails.Record(ServerStatus.Online, "The service has started.");
			}
			catch (Exception e)
			{
				LogErrored("The service failed to start: " + e.ToDetailedString());
				// Nothing is rethrown; RunConsole reads ExitCode to stop early.
				ExitCode = 1;
			}
		}

		protected override void OnStop()
		{
			LogStopping("Stopping the service.");
			try
			{
				_serviceDirectory?.Close();
				_application?.Stop();
			}
			finally
			{
				// Disposing and clearing in finally lets OnStop run again, or after a failed
				// start, without reaching disposed objects.
				_container?.Dispose();
				_serviceDirectory = null;
				_application = null;
				_container = null;
			}
			ServerStatusDetails.Record(ServerStatus.Offline, "The service has stopped.");
		}

		private void RunConsole(string[] args)
		{
			// Console mode reuses the service start path. A non-zero ExitCode means start-up
			// failed, and whatever did start is torn down.
			OnStart(args);
			if (ExitCode != 0)
			{
				OnStop();
				Environment.ExitCode = ExitCode;
				return;
			}

			var stop = new ManualResetEvent(false);
			Console.CancelKeyPress += (sender, e) =>
			{
				// Cancelling the event keeps the process alive after Ctrl+C, so OnStop still runs.
				e.Cancel = true;
				stop.Set();
			};
			Console.WriteLine("{0} is running. Press Enter or Ctrl+C to stop.", ServiceName);

			// Enter stops the server; without a console to read from, only Ctrl+C does.
			new Thread(() =>
			{
				if (Console.ReadLine() != null)
				{
					stop.Set();
				}
			}) { IsBackground = true }.Start();
			stop.WaitOne();

			OnStop();
		}

		/// <summary>
		/// Installs or uninstalls the program as a Windows service through the service installers.
		/// </summary>
		private void Install(bool install)
		{
			var action = install ? "install" : "uninstall";
			try
			{
				// Mono's installers report success without touching anything: only Windows has a service control manager.
				if (Environment.OSVersion.Platform != PlatformID.Win32NT)
				{
					throw new PlatformNotSupportedException("Windows services exist only on Windows.");
				}

				using (var installer = new TransactedInstaller())
				{
					var processInstaller = new ServiceProcessInstaller();
					if (string.IsNullOrEmpty(InstallUser))
					{
						processInstaller.Account = ServiceAccount.LocalSystem;
					}
					else
					{
						processInstaller.Account = ServiceAccount.User;
						processInstaller.Username = InstallUser;
						processInstaller.Password = InstallPassword;
					}
					installer.Installers.Add(processInstaller);
					installer.Installers.Add(new ServiceInstaller { ServiceName = ServiceName, DisplayName = ServiceName, StartType = ServiceStartMode.Automatic });
					// The service installers read the executable path from the assemblypath
					// parameter of this context.
					installer.Context = new InstallContext(null, new[] { "/assemblypath=" + Assembly.GetEntryAssembly().Location });

					if (install)
					{
						// TransactedInstaller rolls back every installer if any of them fails
						// during Install.
						installer.Install(new Hashtable());
					}
					else
					{
						installer.Uninstall(null);
					}
				}
				Console.WriteLine("The service '{0}' has been {1}ed.", ServiceName, action);
			}
			catch (Exception e)
			{
				Console.WriteLine("The service '{0}' could not be {1}ed: {2}", ServiceName, action, e.Message);
				Environment.ExitCode = 1;
			}
		}
	}
}
