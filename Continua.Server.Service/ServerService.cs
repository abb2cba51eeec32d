namespace Continua.Server.Service
{
    using System;
    using System.Collections.Generic;
    using Application;
    using Autofac;
    using Modules.Builds;
    using Server.Utils;
    using Services;
    using Shared.Application;
    using Shared.Application.Services;
    using Shared.Configuration;
    using Shared.Constants;
    using Shared.Data;
    using Shared.Data.Hibernate;
    using Shared.Exceptions;
    using Shared.Logging;
    using Shared.Messaging;
    using Status;
    using Common.Status;
    using Continua.Service.Common;
    using Mono.Options;

    public class ServerService : ApplicationServiceBase
    {
        private readonly IDatabaseMigrator _migrator;

        public ServerService()
        {
            this._migrator = new Migrator();
        }

        protected override void OnStart(string[] args)
        {
            ServerStatusDetails.Record(ServerStatus.Starting, $"Starting service Continua version {AppConstants.ProductVersion}.");

            ServerStatusService.InitialiseService();

            base.OnStart(args);
        }

        protected override void Migrate()
        {
            _migrator.Begin();
        }

        protected override bool ValidateRunMode(RunMode mode)
        {
            // The -output switch only applies to -migrate, so any other mode given with it is
            // rejected.
            if ((mode != RunMode.Migrate) && !string.IsNullOrEmpty(_migrator.WriteTo))
            {
                Console.WriteLine("You can only output a migration script when using the -migrate switch.");

                return false;
            }

            return true;
        }

        protected override void LogErrored(string message)
        {
            ServerStatusDetails.Record(ServerStatus.Error, message);
        }

        protected override void LogStarting(string message)
        {
            ServerStatusDetails.Record(ServerStatus.Starting, message);
        }

        protected override void LogConfiguring(string message)
        {
            ServerStatusDetails.Record(ServerStatus.Configuring, message);
        }

        protected override void LogStopping(string message)
        {
            ServerStatusDetails.Record(ServerStatus.Stopping, message);
        }

        protected override bool OnInitialise(IContainer container)
        {
            ServerStatusDetails.Record(ServerStatus.Starting, "Initialising service");

            var log = container.Resolve<ILogger>();
            log.Information("Initialising", "Initialising service {0} version {1}.", "Continua", AppConstants.ProductVersion);

            // Migrate database
            if (AppConfig.Current.Database.AutoMigrate)
            {
                // Only migrate required databases on demand
                ServerStatusDetails.Record(ServerStatus.Starting, "Migrating database");
                try
                {
                    // A false result or an exception from the migrator stops initialisation before
                    // any components are registered.
                    if (!_migrator.Begin())
                    {
                        return false;
                    }
                }
                catch (Exception e)
                {
                    ServerStatusDetails.Record(ServerStatus.Error, "Database migration failed: " + e.ToDetailedString() + ".");
                    return false;
                }
                ServerStatusDetails.Record(ServerStatus.Starting, "Database migration done.");
            }

            // Register this instance to be available in all scopes. Note that the Lifetime Scope will not be initialized properly (it will be the same as
            // for this instance instead of an instance specific for a scope) when this instance is requested, but this is essential for initialization.
            // The consequences of this is that this instance and every component it depends on will be initialized in the root Lifetime Scope instead of
            // a scope specific for the requesting component (that is, the module initialized after this instance). The modules and the instance will
            // still only be initialized once, but it can be very important when it comes to disposal because the modules will not be disposed until the
            // root lifetime scope is, e.g. when the host SignalR application is shutdown. The rest of the modules will work as expected. which is quite
            // essential to keep the overhead low when creating modules in scopes.
            //
            // Note that we register the Lifetime scope to be available in all scopes, which should be /\\\/\// Dangerous to do\///\\/\/. The reasoning for
            // this is that we need to make the server application able to resolve instances of modules at a later state, and we do not have any particular
            // scope available. Furthermore this scope should be the top most scope since we want everything created and associated with it to be disposed
            // when Continua CI Server shuts down. Everything is initialized and disposed correctly. The only problem is that it is possible to resolve
            // the Lifetime scope and this might cause issues when it is released into the wild. To solve this the Lifetime Scope could be shared per module,
            // but that would require us to hook into the ILifeTimeScope's ChildScopeBeganEvent and register a closure for every child scope and do the
            // registration at that point and the registered instance would then be disposed when the the child lifetime scope becomes unavailable.

            var builder = new ContainerBuilder();

            builder.RegisterType<BuildsModule>().AsImplementedInterfaces();
            builder.Register((ctx, p) => new ServerApplication(ctx.Resolve<ILogger>(), ctx.Resolve<IDatabaseFactoryInit>(), ctx.Resolve<IEnumerable<Modules.ICoreModule>>(),
                ctx.Resolve<IApplicationScheduler>(), ctx.Resolve<IMessageBroker>())).AsImplementedInterfaces().SingleInstance();
            // The lambda captures the root container, so ServiceDirectory resolves from the root
            // scope whichever scope requests it.
            builder.Register<IServiceDirectory>((ctx, p) => new ServiceDirectory(container, AppConfig.Current.Endpoints.Port, log)).As<IServiceDirectory>().SingleInstance();
            // Lets code resolve the root container itself, so anything it later creates is
            // disposed along with the root.
            builder.RegisterInstance<ILifetimeScope>(container);

            // Update JIT Container with types from Core
            builder.Update(container);

            // Ensure we have an encryption key available
            EncryptionKeys.Initialise();

            // The encryption key is set up after the registrations. Returning true only means
            // initialisation reached this point.
            return true;
        }

        /// <summary>
        /// These are registered as single instances because the ServerApplication registration
        /// resolves them from the container.
        /// </summary>
        protected override void RegisterStartupTypes(ContainerBuilder builder)
        {
            builder.RegisterType<NHibernateDatabaseFactory>().AsImplementedInterfaces().SingleInstance();
            builder.RegisterType<ApplicationScheduler>().As<IApplicationScheduler>().SingleInstance();
            builder.RegisterType<MessageBroker>().As<IMessageBroker>().SingleInstance();
        }

        protected override IEnumerable<string> ParseArgs(ref RunMode runmode, string[] args, out OptionSet p)
        {
            // The option callbacks write to this local, and runmode gets the final value after
            // parsing. When several mode switches are given, the last one wins.
            var mode = runmode;

            var options = new OptionSet
            {
                { "i|install", "Install as service.", o => mode = RunMode.Install },
                { "u|uninstall", "Uninstall service.", o => mode = RunMode.Uninstall },
                { "m|migrate", "Migrate database.", o => mode = RunMode.Migrate },
                { "o|output=", "File to save the migration script.", o => _migrator.WriteTo = o },
                { "c|console", "Run in a console window.", o => mode = RunMode.Console },
                { "h|help", "Show this message and exit.", o => mode = RunMode.Help },
                { "user=", "User to install service under.", o => InstallUser = o },
                { "password=", "Password for the user specified using th -user option.", o => InstallPassword = o } ,
            };

            // Options is kept in the out parameter, and what Parse returns is handed back to the
            // caller.
            var result = options.Parse(args);
            runmode = mode;
            p = options;
            return result;
        }
    }
}
