// Stand-in for the server core: the migration runner. The core's own migrations are not part of this code base, so
// the runner brings a database to the state it can vouch for: the version table that records applied migrations.
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlClient;
using System.IO;
using Npgsql;

namespace Continua.Migrations
{
	public enum MessageType
	{
		Verbose,
		Info,
		Warn,
		Error
	}

	public class MigrationRunner
	{
		public enum DatabaseType
		{
			Unsupported,
			SqlServer2005,
			SqlServer2008,
			SqlServer2012,
			PostgreSQL
		}

		private readonly string _connectionString;
		private readonly DatabaseType _databaseType;
		private readonly Action<MessageType, string> _update;

		public MigrationRunner(string connectionString, DatabaseType databaseType, Action<MessageType, string> update)
		{
			if (databaseType == DatabaseType.Unsupported)
			{
				throw new ArgumentException("The database type is not supported.", nameof(databaseType));
			}
			_connectionString = connectionString;
			_databaseType = databaseType;
			_update = update;
		}

		/// <summary>
		/// Runs the statements the database still needs; returns false when one fails.
		/// </summary>
		public bool MigrateUp()
		{
			try
			{
				using (var connection = OpenConnection())
				{
					var statements = GetPendingStatements(connection);
					foreach (var statement in statements)
					{
						_update(MessageType.Verbose, statement);
						using (var command = connection.CreateCommand())
						{
							command.CommandText = statement;
							command.ExecuteNonQuery();
						}
					}
					_update(MessageType.Info, statements.Count == 0 ? "The database is up to date." : "The database has been migrated.");
					return true;
				}
			}
			catch (Exception e)
			{
				_update(MessageType.Error, $"Database migration failed: {e.Message}");
				return false;
			}
		}

		/// <summary>
		/// Writes the statements the database still needs to the file instead of running them.
		/// </summary>
		public bool WriteScript(string path)
		{
			try
			{
				List<string> statements;
				using (var connection = OpenConnection())
				{
					statements = GetPendingStatements(connection);
				}
				var separator = _databaseType == DatabaseType.PostgreSQL ? ";" : Environment.NewLine + "GO";
				File.WriteAllText(path, string.Join(Environment.NewLine, statements.ConvertAll(s => s + separator)) + Environment.NewLine);
				_update(MessageType.Info, $"The migration script ({statements.Count} statement(s)) has been written to {path}.");
				return true;
			}
			catch (Exception e)
			{
				_update(MessageType.Error, $"Writing the migration script failed: {e.Message}");
				return false;
			}
		}

		private DbConnection OpenConnection()
		{
			DbConnection connection = _databaseType == DatabaseType.PostgreSQL ? (DbConnection)new NpgsqlConnection(_connectionString) : new SqlConnection(_connectionString);
			connection.Open();
			return connection;
		}

		private List<string> GetPendingStatements(DbConnection connection)
		{
			var statements = new List<string>();
			using (var command = connection.CreateCommand())
			{
				command.CommandText = _databaseType == DatabaseType.PostgreSQL
					? "SELECT count(*) FROM information_schema.tables WHERE table_schema = current_schema() AND table_name = 'versioninfo'"
					: "SELECT count(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = 'versioninfo'";
				if (Convert.ToInt32(command.ExecuteScalar()) == 0)
				{
					statements.Add(_databaseType == DatabaseType.PostgreSQL
						? "CREATE TABLE versioninfo (version bigint NOT NULL, appliedon timestamp NULL, description varchar(1024) NULL)"
						: "CREATE TABLE versioninfo (version bigint NOT NULL, appliedon datetime NULL, description nvarchar(1024) NULL)");
					statements.Add("CREATE UNIQUE INDEX uc_version ON versioninfo (version)");
				}
			}
			return statements;
		}
	}
}
