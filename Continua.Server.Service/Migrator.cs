/*
 * Checks and corrects the SQL Server collation of the database named in a connection string, maps
 * NHibernate dialect names to migration database types, and turns migration messages into server
 * status records. EnsureDatabaseCollation reads the catalog name, counts its columns, and switches
 * the database to SQL_Latin1_General_CP1_CI_AS under single-user mode. Then, depending on a
 * versioninfo lookup, it lists nvarchar columns with another collation, drops the indexes and
 * primary keys that depend on them, and alters each column. SQL runs through RunSql, which
 * retries, or CheckSqlValue, which compares one scalar as text. Identifiers and literals are
 * escaped with QuoteName or QuoteLiteral before they are spliced into SQL.
 */
namespace Continua.Server.Service
{
	using System;
	using System.Collections.Generic;
	using System.Data.SqlClient;
	using Continua.Common.Status;
	using Continua.Migrations;
	using Continua.Shared.Data;
	using Continua.Shared.Logging;
	using Continua.Status;

	public partial class Migrator : IDatabaseMigrator
	{
		#region Migrator Members

		/// <summary>
		/// Path for the migration script; ServerService sets it from the -output option and rejects
		/// every run mode except Migrate while it is non-empty.
		/// </summary>
		public string WriteTo { get; set; }

		#endregion

		#region Private Members

		/// <summary>
		/// Reports through ServerStatusDetails and Log. Only a malformed connection string or a
		/// failed column count escapes as an exception; failures in the later steps are caught by
		/// the outer handler and recorded as Starting warnings.
		/// </summary>
		private void EnsureDatabaseCollation(string connectionString)
		{
			// Get database name from connection string
			string databaseName = null;
			try
			{
				// The builder throws on malformed syntax; the catch records and logs it, then
				// rethrows so the caller stops instead of working against an unknown catalog.
				SqlConnectionStringBuilder connectionStringBuilder = new SqlConnectionStringBuilder(connectionString);
				databaseName = connectionStringBuilder.InitialCatalog;
			}
			catch (Exception e)
			{
				string warnMessage = $"Could not read the database name in the connection string while ensuring that the database has the correct collation ('{SqlCollation.SQL_Latin1_General_CP1_CI_AS}'): {e.Message}.";
				ServerStatusDetails.Record(ServerStatus.Starting, $"Warning: {warnMessage}");
				Log.Write.Error("Database", warnMessage);
				throw;
			}

			// An empty or whitespace Initial Catalog leaves nothing to query, so the method
			// records a warning and returns without throwing.
			if (string.IsNullOrWhiteSpace(databaseName))
			{
				string warnMsg = $"Database name is missing from the connection string while ensuring that the database has the correct collation ('{SqlCollation.SQL_Latin1_General_CP1_CI_AS}').";
				ServerStatusDetails.Record(ServerStatus.Starting, $"Warning: {warnMsg}");
				Log.Write.Error("Database", warnMsg);
				return;
			}

			// The count is of rows in INFORMATION_SCHEMA.COLUMNS for this catalog, and the steps
			// below run only when CheckSqlValue reads back exactly "0".
			try
			{
				// Check that we have any tables
				if (!CheckSqlValue(connectionString, $"SELECT count(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_CATALOG = '{QuoteLiteral(databaseName)}'", "0"))
				{
					// There is at least one table, so this is not a first install, just an upgrade. Let the rest of the code figure this out
					// and decide whether to migrate or not
					return;
				}
			}
			catch (Exception e)
			{
				// It doesn't look like a first install, because we can't even get the number of tables in the database
				Log.Write.Error("Database", $"An error occurred while checking if the database has any tables: {e.Message}.");
				// This rethrow is not caught by the handler at the end of the method, because this
				// try block sits outside it.
				throw;
			}

			try
			{
				// Starts false, so a failed collation query falls through to the ALTER sequence as
				// if the collation were wrong.
				bool correctCollation = false;

				// Check if database collation is correct
				try
				{
					correctCollation = CheckSqlValue(connectionString, $"SELECT collation_name FROM sys.databases WHERE name = '{QuoteLiteral(databaseName)}'", SqlCollation.SQL_Latin1_General_CP1_CI_AS);
				}
				catch (Exception e)
				{
					Log.Write.Warning("Database", $"An error occurred while checking if the correct database collation has been set: {e.Message}. Assuming that collation is incorrect.");
				}

				if (!correctCollation)
				{
					// ALTER DATABASE ... COLLATE needs exclusive access, so other sessions are
					// rolled back and disconnected first. If the collation change fails, the database
					// is still returned to multi-user mode before the outer catch records a warning.
					RunSql(connectionString, $"ALTER DATABASE {QuoteName(databaseName)} SET SINGLE_USER WITH ROLLBACK IMMEDIATE");
					// Holding the exception instead of letting it propagate makes sure the
					// MULTI_USER statement below is attempted even when COLLATE fails on all its
					// attempts.
					Exception collationFailure = null;
					try
					{
						RunSql(connectionString, $"ALTER DATABASE {QuoteName(databaseName)} COLLATE {SqlCollation.SQL_Latin1_General_CP1_CI_AS}");
					}
					catch (Exception e)
					{
						collationFailure = e;
					}
					try
					{
						// Allows up to ten attempts with nine 500 ms pauses, instead of the
						// default three.
						RunSql(connectionString, $"ALTER DATABASE {QuoteName(databaseName)} SET MULTI_USER WITH ROLLBACK IMMEDIATE", 10);
					}
					catch (Exception e)
					{
						// The SINGLE_USER statement above succeeded, so the database is left
						// single-user. The status is raised to Error and the method returns,
						// discarding any held collation failure.
						string warnMsg = $"An error occurred while returning the database to multi-user mode after ensuring that it has the correct collation ('{SqlCollation.SQL_Latin1_General_CP1_CI_AS}'): {e.Message}. You will need to stop the Continua CI Server service, set the database to multi-user mode manually and then restart the service.";
						ServerStatusDetails.Record(ServerStatus.Error, $"Error: {warnMsg}");
						Log.Write.Error("Database", warnMsg);
						return;
					}

					// Rethrown only once multi-user mode is restored, so the outer catch records
					// it as a warning and the column steps are skipped.
					if (collationFailure != null)
						throw collationFailure;
				}

				// Check if version table has upgrade version
				try
				{
					// Check that the migration to recreate indexes has already been run
					if (CheckSqlValue(connectionString, "SELECT count(version) FROM versioninfo WHERE version = 278", "1"))
					{
						// The upgrade has already been run, so table indexes are correct
						return;
					}
				}
				catch (Exception e)
				{
					Log.Write.Debug("Database", $"An error occurred while checking versioninfo whether migration to recreate indexes has already been run: {e.Message}. If missing and this is first install then all is OK. Continuing without needing collation changes.");

					// This is the first install because the versioninfo table has no results, so just skip over the column collation changes
					return;
				}

				// Get list of tables with string columns that have the incorrect collation
				List<(string tableName, string columnName, string dataType, bool isNullable)> columnsToUpdate;
				try
				{
					columnsToUpdate = GetNVarCharColumnsWithDifferentCollation(connectionString, SqlCollation.SQL_Latin1_General_CP1_CI_AS);
				}
				catch (Exception e)
				{
					Log.Write.Warning("Database", $"An error occurred while getting a list of database columns with the incorrect database collation: {e.Message}. Assuming that all database columns have the correct collation.");

					// Unable to list incorrect columns, so assume there aren't any to be corrected
					return;
				}

				// With no mismatched columns there is nothing to drop or alter.
				if (columnsToUpdate.Count <= 0)
				{
					return;
				}

				// Tuples compare by value, so an index that covers two mismatched columns of one
				// table is collected and dropped once.
				HashSet<(string tableName, string indexName, bool isConstraint)> indexNamesToDrop = new HashSet<(string tableName, string indexName, bool isConstraint)>();
				foreach ((string tableName, string columnName, string dataType, bool isNullable) in columnsToUpdate)
				{
					try
					{
						// When the lookup fails for one column, indexes already gathered for other
						// columns are kept, and this column is still altered below.
						foreach ((string indexName, bool isConstraint) in GetDependantIndexes(connectionString, tableName, columnName))
						{
							(string tableName, string indexName, bool isConstraint) tuple = (tableName, indexName, isConstraint);
							if (!indexNamesToDrop.Contains(tuple))
							{
								indexNamesToDrop.Add(tuple);
							}
						}
					}
					catch (Exception e)
					{
						string message = $"An error occurred while getting the indexes which column \"{columnName}\" of table \"{tableName}\" are dependant on: {e.Message}.";
						Log.Write.Warning("Database", message);
					}
				}

				if (indexNamesToDrop.Count > 0)
				{
					// Dependent indexes and keys are dropped before any ALTER COLUMN, because SQL
					// Server rejects a collation change on a column that an index depends on.
					DropIndexes(connectionString, indexNamesToDrop);
				}

				foreach ((string tableName, string columnName, string dataType, bool isNullable) in columnsToUpdate)
				{
					try
					{
						string nullMarker = isNullable ? "NULL" : "NOT NULL";
						// Example: a nullable column with max_length 100 gives ALTER TABLE [t]
						// ALTER COLUMN [c] nvarchar (50) COLLATE SQL_Latin1_General_CP1_CI_AS
						// NULL. Restating NULL or NOT NULL keeps the column's current nullability.
						RunSql(connectionString, $"ALTER TABLE {QuoteName(tableName)} ALTER COLUMN {QuoteName(columnName)} {dataType} COLLATE {SqlCollation.SQL_Latin1_General_CP1_CI_AS} {nullMarker}");
					}
					catch (Exception e)
					{
						string message = $"An error occurred while changing the collation of column \"{columnName}\" of table \"{tableName}\" to {SqlCollation.SQL_Latin1_General_CP1_CI_AS}: {e.Message}.";
						Log.Write.Warning("Database", message);
					}
				}
			}
			catch (Exception e)
			{
				// Any failure from the collation or column steps that was not handled earlier ends
				// here as a Starting warning, so startup continues.
				string warnMessage = $"An error occurred while ensuring that the database has the correct collation ('{SqlCollation.SQL_Latin1_General_CP1_CI_AS}'): {e.Message}.";
				ServerStatusDetails.Record(ServerStatus.Starting, $"Warning: {warnMessage}");
				Log.Write.Warning("Database", warnMessage);
			}
		}

		/// <summary>
		/// Each entry is dropped on its own; a failure is logged and the loop moves on, so one
		/// index that cannot be dropped does not block the rest.
		/// </summary>
		private void DropIndexes(string connectionString, HashSet<(string tableName, string indexName, bool isConstraint)> indexNames)
		{
			foreach ((string tableName, string indexName, bool isConstraint) in indexNames)
			{
				// Primary keys, flagged by GetDependantIndexes, must be removed with ALTER TABLE
				// ... DROP CONSTRAINT; plain indexes use DROP INDEX.
				if (isConstraint)
				{
					try
					{
						RunSql(connectionString, $"ALTER TABLE {QuoteName(tableName)} DROP CONSTRAINT {QuoteName(indexName)}");
					}
					catch (Exception e)
					{
						string message = $"An error occurred while dropping the constraint \"{indexName}\" from table \"{tableName}\": {e.Message}.";
						Log.Write.Warning("Database", message);
					}
				}
				else
				{
					try
					{
						RunSql(connectionString, $"DROP INDEX {QuoteName(indexName)} ON {QuoteName(tableName)}");
					}
					catch (Exception e)
					{
						string message = $"An error occurred while dropping the index \"{indexName}\" from table \"{tableName}\": {e.Message}.";
						Log.Write.Warning("Database", message);
					}
				}
			}
		}

		/// <summary>
		/// Opens its own connection and returns an empty list when no row matches. Exceptions reach
		/// the caller, which then assumes there is nothing to fix.
		/// </summary>
		private static List<(string tableName, string columnName, string dataType, bool isNullable)> GetNVarCharColumnsWithDifferentCollation(string connectionString, string correctCollation)
		{
			List<(string tableName, string columnName, string dataType, bool isNullable)> columnsToBeFixed = new List<(string tableName, string columnName, string dataType, bool isNullable)>();

			// Skips columns with a null collation and matches only types whose sys.types name is
			// nvarchar, so nchar, ntext and varchar columns are left alone.
			string listIncorrectColumnsSql =
				@"SELECT t.name as table_name, c.name as column_name, c.max_length, c.is_nullable
							FROM sys.tables t
							INNER JOIN sys.columns c ON c.object_id = t.object_id
							INNER JOIN sys.types tp ON tp.user_type_id=c.user_type_id
							WHERE tp.name = 'nvarchar' AND c.collation_name is not null AND c.collation_name != @collation";
			using (SqlConnection connection = new SqlConnection(connectionString))
			{
				using (SqlCommand command = new SqlCommand(listIncorrectColumnsSql, connection))
				{
					// A null collation becomes DBNull, and a comparison with NULL is never true,
					// so no rows would match.
					command.Parameters.AddWithValue("@collation", (object)correctCollation ?? DBNull.Value);
					command.Connection.Open();
					SqlDataReader reader = command.ExecuteReader();
					if (reader.HasRows)
					{
						while (reader.Read())
						{
							string tableName = reader.GetString(0);
							string columnName = reader.GetString(1);
							short maxLength = reader.GetInt16(2);
							bool isNullable = reader.GetBoolean(3);

							// -1 is how sys.columns reports max; for example, 200 bytes gives
							// nvarchar (100).
							string dataType = maxLength < 0 ? "nvarchar (max)" : $"nvarchar ({maxLength / 2})"; // Max length is in bytes so need to divide by 2 to get number of chars

							// Add to list that will need to be fixed
							columnsToBeFixed.Add((tableName: tableName, columnName: columnName, dataType: dataType, isNullable: isNullable));
						}
					}

					reader.Close();
					command.Connection.Close();

					return columnsToBeFixed;
				}
			}
		}

		/// <summary>
		/// Lists each index on the table that includes the column, using is_primary_key as the
		/// constraint flag. A table name that OBJECT_ID cannot resolve gives NULL and so an empty
		/// list.
		/// </summary>
		private static List<(string indexName, bool isConstraint)> GetDependantIndexes(string connectionString, string tableName, string columnName)
		{
			List<(string indexName, bool isConstraint)> indexes = new List<(string indexName, bool isConstraint)>();

			string sql =
				@"SELECT i.Name, i.is_primary_key
									FROM sys.index_columns ic
									INNER JOIN sys.columns c  ON ic.object_id = c.object_id AND ic.column_id = c.column_id          
									INNER JOIN sys.indexes i ON i.object_id = ic.object_id AND i.index_id = ic.index_id
									WHERE ic.object_id = OBJECT_ID(@tableName)
									AND c.Name = @columnName";
			using (SqlConnection connection = new SqlConnection(connectionString))
			{
				using (SqlCommand command = new SqlCommand(sql, connection))
				{
					command.Parameters.AddWithValue("@tableName", (object)tableName ?? DBNull.Value);
					command.Parameters.AddWithValue("@columnName", (object)columnName ?? DBNull.Value);
					command.Connection.Open();
					using (SqlDataReader reader = command.ExecuteReader())
					{
						if (reader.HasRows)
						{
							while (reader.Read())
							{
								string indexName = reader.GetString(0);
								bool isConstraint = reader.GetBoolean(1);
								indexes.Add((indexName: indexName, isConstraint: isConstraint));
							}
						}

						reader.Close();
						command.Connection.Close();

						return indexes;
					}
				}
			}
		}

		/// <summary>
		/// Each attempt opens a fresh connection. After a failure it sleeps 500 ms and retries,
		/// then rethrows the last exception once maxAttempts failures have occurred. The default of
		/// 3 means up to three executions with two pauses; a maxAttempts of zero or less runs
		/// nothing and returns normally.
		/// </summary>
		private static void RunSql(string connectionString, string sql, int maxAttempts = 3)
		{
			bool success = false;
			int attempt = 0;

			while (!success && attempt < maxAttempts)
			{
				try
				{
					using (SqlConnection connection = new SqlConnection(connectionString))
					{
						using (SqlCommand command = connection.CreateCommand())
						{
							command.CommandText = sql;
							connection.Open();
							command.ExecuteNonQuery();
							connection.Close();
							success = true;
						}
					}
				}
				catch
				{
					++attempt;
					if (attempt >= maxAttempts)
					{
						throw;
					}

					// Failed, but allow try again up to max attempts
					System.Threading.Thread.Sleep(500);
				}
			}
		}

		/// <summary>
		/// Returns true only when the first column of the first row, as text, equals value ignoring
		/// case. No row or a NULL result gives false. A count of zero reads back as "0".
		/// </summary>
		private static bool CheckSqlValue(string connectionString, string sql, string value)
		{
			using (SqlConnection connection = new SqlConnection(connectionString))
			{
				using (SqlCommand command = new SqlCommand(sql, connection))
				{
					command.Connection.Open();
					object result = command.ExecuteScalar();
					command.Connection.Close();
					if (result == null || result == DBNull.Value)
					{
						return false;
					}
					return result.ToString().Equals(value, StringComparison.OrdinalIgnoreCase);
				}
			}
		}

		/// <summary>
		/// Doubles any ] so it cannot close the bracket early: a]b becomes [a]]b].
		/// </summary>
		private static string QuoteName(string name)
		{
			return "[" + name.Replace("]", "]]") + "]";
		}

		/// <summary>
		/// Doubles single quotes but adds no enclosing quotes; callers place the result inside
		/// '...', so a'b becomes a''b.
		/// </summary>
		private static string QuoteLiteral(string value)
		{
			return value.Replace("'", "''");
		}

		/// <summary>
		/// Compares the full dialect type name ignoring case. The three MsSql names map to their
		/// own values, all four PostgreSQL names map to one value, and anything else, null
		/// included, gives Unsupported.
		/// </summary>
		private Continua.Migrations.MigrationRunner.DatabaseType MapNHibernateDialectToDatabaseType(string dialect)
		{
			Continua.Migrations.MigrationRunner.DatabaseType dbType = MigrationRunner.DatabaseType.Unsupported;
			if (string.Equals(dialect, "NHibernate.Dialect.MsSql2005Dialect", StringComparison.OrdinalIgnoreCase))
			{
				dbType = MigrationRunner.DatabaseType.SqlServer2005;
			}
			else if (string.Equals(dialect, "NHibernate.Dialect.MsSql2008Dialect", StringComparison.OrdinalIgnoreCase))
			{
				dbType = MigrationRunner.DatabaseType.SqlServer2008;
			}
			else if (string.Equals(dialect, "NHibernate.Dialect.MsSql2012Dialect", StringComparison.OrdinalIgnoreCase))
			{
				dbType = MigrationRunner.DatabaseType.SqlServer2012;
			}
			else if (string.Equals(dialect, "NHibernate.Dialect.PostgreSQLDialect", StringComparison.OrdinalIgnoreCase))
			{
				dbType = MigrationRunner.DatabaseType.PostgreSQL;
			}
			else if (string.Equals(dialect, "NHibernate.Dialect.PostgreSQL81Dialect", StringComparison.OrdinalIgnoreCase))
			{
				dbType = MigrationRunner.DatabaseType.PostgreSQL;
			}
			else if (string.Equals(dialect, "NHibernate.Dialect.PostgreSQL82Dialect", StringComparison.OrdinalIgnoreCase))
			{
				dbType = MigrationRunner.DatabaseType.PostgreSQL;
			}
			else if (string.Equals(dialect, "NHibernate.Dialect.PostgreSQL83Dialect", StringComparison.OrdinalIgnoreCase))
			{
				dbType = MigrationRunner.DatabaseType.PostgreSQL;
			}

			return dbType;
		}

		/// <summary>
		/// Verbose messages go only to the debug log. Error maps to ServerStatus.Error and every
		/// other type to Starting; Warn also gets a "Warning: " prefix before the status is
		/// recorded.
		/// </summary>
		internal static void Update(MessageType messageType, string message)
		{
			if (messageType == MessageType.Verbose)
			{
				Log.Write.Debug("Database Migration", message);
				return;
			}

			var statusType = messageType == MessageType.Error ? ServerStatus.Error : ServerStatus.Starting;

			if (messageType == MessageType.Warn)
				message = $"Warning: {message}";

			ServerStatusDetails.Record(statusType, message);
		}

		#endregion
	}
}
