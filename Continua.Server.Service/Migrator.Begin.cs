namespace Continua.Server.Service
{
	using System;
	using Continua.Common.Status;
	using Continua.Migrations;
	using Continua.Shared.Configuration;
	using Continua.Status;

	public partial class Migrator
	{
		/// <summary>
		/// Migrates the database named in the settings, or writes the migration script to WriteTo when
		/// that is set. SQL Server databases get the expected collation first.
		/// </summary>
		public bool Begin()
		{
			var database = AppConfig.Current.Database;
			if (string.IsNullOrWhiteSpace(database.ConnectionString))
			{
				Update(MessageType.Error, $"The connection string '{AppConfig.ConnectionStringName}' is missing from the configuration file.");
				return false;
			}

			var databaseType = MapNHibernateDialectToDatabaseType(database.Dialect);
			if (databaseType == MigrationRunner.DatabaseType.Unsupported)
			{
				Update(MessageType.Error, $"The database dialect '{database.Dialect}' set in '{AppConfig.DialectSettingKey}' is not supported.");
				return false;
			}

			if (databaseType != MigrationRunner.DatabaseType.PostgreSQL && string.IsNullOrEmpty(WriteTo))
			{
				EnsureDatabaseCollation(database.ConnectionString);
			}

			ServerStatusDetails.Record(ServerStatus.Starting, $"Migrating the {databaseType} database.");
			var runner = new MigrationRunner(database.ConnectionString, databaseType, Update);
			return string.IsNullOrEmpty(WriteTo) ? runner.MigrateUp() : runner.WriteScript(WriteTo);
		}
	}
}
