/*
 * Brings a SQLite log database up to the newest schema version. A static sorted table maps version
 * numbers to migration steps and is filled once by the static constructor. Upgrade reads the
 * stored version, then runs each following step in turn inside one transaction, recording the new
 * version after each step. Only version 1 is registered, and it creates the whole schema from an
 * empty file. Opening the connection is retried up to three times, while any failure after the
 * connection opens rolls back and is rethrown at once.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using Continua.BuildLogMigrator.Extensions;
using Continua.BuildLogMigrator.Logging;

namespace Continua.BuildLogMigrator.SQLite
{
    internal class SQLiteLogMigrations
    {
        private readonly ILogger _log;

        /// <summary>
        /// Shared by every instance; keys must be consecutive, because Upgrade stops at the first
        /// missing version number.
        /// </summary>
        private static readonly SortedList<int, Action<SQLiteConnection>> _migrations = new SortedList<int, Action<SQLiteConnection>>();

        static SQLiteLogMigrations()
        {
            Register();
        }

        public SQLiteLogMigrations(ILogger log)
        {
            _log = log;
        }

        /// <summary>
        /// The highest registered version; with only version 1 registered, this is 1.
        /// </summary>
        public int CurrentVersion
        {
            get { return _migrations.Keys.Max(); }
        }

        private static void Register()
        {
            // Version 1 builds the full schema: the Version row (1, 1), the Stage, Action,
            // Execution, Message and Metric tables, and three indexes. It runs inside Upgrade's
            // transaction, so a failing statement leaves no half-built schema behind.
            _migrations.Add(1, connection => {
                using (var command = connection.CreateCommand())
                {
                    command.CommandText =
                        @"CREATE TABLE [Version] (SchemaVersion int NOT NULL, VersionOnCreate  int NULL)";
                    command.ExecuteNonQuery();

                    command.CommandText = @"INSERT INTO [Version] VALUES (1, 1)";
                    command.ExecuteNonQuery();

                    command.CommandText = @"CREATE TABLE [Stage] 
														(
															Id uniqueidentifier NOT NULL PRIMARY KEY, 
															Name nvarchar(255) NOT NULL, 
															[Order] int NOT NULL, 
															[State] int NOT NULL, 
															Started DateTime, 
															Finished DateTime,
															TimeStamp DateTime
														)";
                    command.ExecuteNonQuery();

                    command.CommandText = @"CREATE TABLE [Action] 
														(
															Id uniqueidentifier NOT NULL PRIMARY KEY, 
															StageId uniqueidentifier NOT NULL REFERENCES [Stage]([Id]) ON DELETE NO ACTION ON UPDATE NO ACTION, 
															ParentId uniqueidentifier, 
															Type nvarchar(255) NOT NULL, 
															Name nvarchar(255), 
															NameEx nvarchar(2048),
															HasChildren bit,
															TimeStamp DateTime
														)";

                    command.ExecuteNonQuery();

                    command.CommandText = @"CREATE TABLE [Execution] 
														(
															Id uniqueidentifier NOT NULL PRIMARY KEY, 
															ActionId uniqueidentifier NOT NULL REFERENCES [Action]([Id]) ON DELETE NO ACTION ON UPDATE NO ACTION, 
															Iteration int NOT NULL, 
															State int NOT NULL, 
															Result int NOT NULL, 
															Started DateTime, 
															Finished DateTime,
															HasMessages bit,
															TimeStamp DateTime,
															ParentExecutionId uniqueidentifier,
															IterationText ntext,
															Depth int NULL
														)";

                    command.ExecuteNonQuery();

                    // Id INTEGER PRIMARY KEY makes Id the SQLite rowid, so rows inserted without
                    // an Id get the next number automatically; Metric uses the same form.
                    command.CommandText = @"CREATE TABLE [Message] 
														(
															Id INTEGER PRIMARY KEY, 
															ExecutionId uniqueidentifier NOT NULL REFERENCES [Execution] ([Id]) ON DELETE NO ACTION ON UPDATE NO ACTION, 
															ParentId int, 
															Type int NOT NULL, 
															MessageType int NOT NULL, 
															Value ntext NOT NULL, 
															Timestamp datetime,
															Depth int NULL
														);";
                    command.ExecuteNonQuery();

                    command.CommandText = @"CREATE TABLE [Metric] 
														(
															Id INTEGER PRIMARY KEY, 
															StageId uniqueidentifier NOT NULL, 
															ExecutionId uniqueidentifier NOT NULL, 
															Category nvarchar(128) NOT NULL, 
															Name nvarchar(128) NOT NULL, 
															Value decimal(38, 2), 
															[Type] int NOT NULL)";
                    command.ExecuteNonQuery();

                    command.CommandText = @"CREATE INDEX Message_ExecutionId_Idx ON Message (ExecutionId)";
                    command.ExecuteNonQuery();

                    command.CommandText = @"CREATE INDEX Stage_Name_Idx ON Stage (Name)";
                    command.ExecuteNonQuery();

                    command.CommandText = @"CREATE INDEX Message_Type_Idx ON Message (Type, MessageType)";
                    command.ExecuteNonQuery();
                }
            });
        }

        /// <summary>
        /// Returns true once a connection has opened and the migrations have committed, and false
        /// when all three attempts got no connection or an access violation on opening. The
        /// attribute lets this method catch AccessViolationException on .NET Framework, where such
        /// corrupted-state exceptions otherwise pass through catch blocks.
        /// </summary>
        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        public bool Upgrade(string connectionString)
        {
            var retry = 0;
            var success = false;

            // retry is incremented in the test itself, so attempts run with retry 1, 2 and 3, and
            // the loop ends after the third even if none succeeded.
            while (!success && retry++ < 3)
            {
                using (var connection = GetConnection(connectionString))
                {
                    try
                    {
                        // The continue leaves the using block, which tolerates a null resource,
                        // and starts the next attempt after a 1 ms pause.
                        if (connection == null)
                        {
                            System.Threading.Thread.Sleep(1);
                            _log.Debug("Log Database", "Database connection is null.");
                            continue;
                        }

                        try
                        {
                            connection.Open();
                        }
                        catch (AccessViolationException ex)
                        {
                            _log.Debug("Log Database", "Access violation raised when opening a Sqlite connection to the log database:" + ex.ToDetailedString());
                            System.Threading.Thread.Sleep(1);
                            continue;
                        }

                        // From here on the connection counts as open, so the outer catch no longer
                        // retries: a failed migration is rethrown straight away instead of being
                        // run again.
                        success = true;

                        var transaction = connection.BeginTransaction();
                        try
                        {
                            try
                            {
                                // A missing Version table gives 0, so a fresh file runs every
                                // registered step.
                                var version = GetDatabaseVersion(connection);

                                Action<SQLiteConnection> migration;
                                // The pre-increment tries the version after the current one.
                                // Example: a stored 0 runs step 1, sets SchemaVersion to 1, then
                                // finds no step 2 and stops. A database already at 1 runs nothing
                                // and commits an empty transaction.
                                while (_migrations.TryGetValue(++version, out migration))
                                {
                                    _log.Debug("Log Database", "Upgrading log database to version {0} using connection {1}.", version, connectionString);
                                    migration(connection);

                                    using (var command = connection.CreateCommand())
                                    {
                                        // The UPDATE has no WHERE clause and relies on the single
                                        // row that step 1 inserts into Version.
                                        command.CommandText = "UPDATE Version SET SchemaVersion = " + version.ToString();
                                        command.ExecuteNonQuery();
                                    }
                                }

                                transaction.Commit();
                            }
                            catch (Exception ex)
                            {
                                transaction.Rollback();
                                _log.Error("Log Database", "Upgrade to log database failed, rolling back. " + ex);
                                throw;
                            }
                        }
                        finally
                        {
                            // Runs after either the commit or the rollback, so the transaction and
                            // the connection are released even when the exception is rethrown.
                            transaction.Dispose();
                            connection.Close();
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors while opening are retried after a 1 ms pause until the third
                        // attempt, which logs an error and rethrows; errors after opening skip
                        // straight to the rethrow.
                        if (!success)
                        {
                            if (retry < 3)
                            {
                                _log.Debug("Log Database", "An error occurred while opening a connection to the log database: {0}. Retrying...", ex.ToDetailedString());
                                System.Threading.Thread.Sleep(1);
                                continue;
                            }

                            _log.Error("Log Database", "An error occurred on third attempt to open a connection to the log database: {0}", ex.ToDetailedString());
                        }
                        throw;
                    }
                }
            }

            return success;
        }

        /// <summary>
        /// Returns null instead of throwing when creating the connection raises an access
        /// violation; Upgrade treats that as a failed attempt.
        /// </summary>
        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        private SQLiteConnection GetConnection(string connectionString)
        {
            try
            {
                return new SQLiteConnection(connectionString);
            }
            catch (AccessViolationException ex)
            {
                _log.Debug("Log Database", "Access violated raised when creating a SQlCE connection to the log database:" + ex.ToDetailedString());
                return null;
            }
        }

        /// <summary>
        /// Returns 0 when there is no Version table or the table has no row; otherwise returns the
        /// stored SchemaVersion.
        /// </summary>
        protected int GetDatabaseVersion(SQLiteConnection connection)
        {
            if (!VersionTableExists(connection))
            {
                return 0;
            }

            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT SchemaVersion FROM Version";
                var result = command.ExecuteScalar();

                if (result != null)
                {
                    return (int)result;
                }
            }

            return 0;
        }

        /// <summary>
        /// Looks the table up in sqlite_master; ExecuteScalar gives null when no row matches.
        /// </summary>
        private static bool VersionTableExists(SQLiteConnection connection)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT 1 FROM sqlite_master WHERE type='table' AND name='Version'";
                return command.ExecuteScalar() != null;
            }
        }
    }
}
