/*
 * Base for sessions on a build's SQLite log database, stored at
 * <folder>/__ci_build_log/buildLog.sqlite3. A subclass calls Open, which makes sure the file
 * exists (unless reading) and is migrated to the current schema. Open then opens the shared
 * Connection field for the subclass's commands. CloseConnection and Dispose both release that
 * connection and set it to null, which is what IsClosed reports.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.IO;
using Continua.BuildLogMigrator.Exceptions;
using Continua.BuildLogMigrator.Extensions;
using Continua.BuildLogMigrator.Logging;

namespace Continua.BuildLogMigrator.SQLite
{
    public abstract class SQLiteLogSession : IDisposable
    {
        /// <summary>
        /// This is an instance field, so the lock only serialises EnsureDatabase calls made on the
        /// same session object.
        /// </summary>
        private readonly object _dbLock = new object();

        protected SQLiteConnection Connection;
        protected readonly ILogger _log;

        public SQLiteLogSession(string folder, ILogger log)
        {
            Folder = folder;
            _log = log;
            KeepSessionAvailableAfterTimeout = false;
            // Five minutes: 5 * 60 = 300 seconds; the property is get-only, so a subclass changes
            // it only by overriding.
            TimeOutInSeconds = 5 * 60;
        }

        public bool KeepSessionAvailableAfterTimeout { get; }

        public void CloseConnection()
        {
            if (Connection != null)
            {
                Connection.Close();
                Connection = null;
            }
        }

        /// <summary>
        /// Throws ResourceNotFoundException when the database could not be prepared and no error
        /// text was recorded, such as a missing file opened for reading. Otherwise it throws a
        /// plain Exception carrying the recorded text. The attribute lets an access violation on
        /// opening be caught and rewrapped.
        /// </summary>
        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        protected void Open(LogAccessType logAccessType)
        {
            var databaseFilePath = GetFilePath(Folder);

            var connectionString = CreateConnectionString(databaseFilePath);

            // Reading never creates a file; writing creates it if absent.
            var readonlyFileAccess = logAccessType == LogAccessType.ForReading;

            if (!EnsureDatabase(databaseFilePath, connectionString, readonlyFileAccess))
            {
                if (string.IsNullOrEmpty(DatabaseOpenErrorMessage))
                {
                    throw new ResourceNotFoundException("Log", "Path", $"{databaseFilePath} (access type= {logAccessType})");
                }
                throw new Exception("Error opening log database: " + DatabaseOpenErrorMessage);
            }

            Connection = new SQLiteConnection(connectionString);

            try
            {
                Connection.Open();
            }
            catch (AccessViolationException ex)
            {
                throw new Exception("Access violation raised when opening a Sqlite connection to the log database: " + ex.ToDetailedString());
            }
        }

        public abstract void ReOpenClosedConnection();

        public virtual int TimeOutInSeconds { get; }
        public string Folder { get; }
        public string DatabaseOpenErrorMessage { get; private set; }

        public static string GetFilePath(string folder)
        {
            return Path.Combine(folder, Constants.BuildLog.LogFolder, Constants.BuildLog.LogDatabaseFileName);
        }

        private static string CreateConnectionString(string filename)
        {
            // WAL journaling with synchronous=OFF lets SQLite skip waiting for writes to reach
            // disk, trading durability after a crash for speed.
            return "Data Source='" + filename + "';Version=3;journal mode=WAL;synchronous=OFF";
        }

        /// <summary>
        /// Tries up to three times and returns true once the file exists and Upgrade has succeeded.
        /// Upgrade returning false counts as a failed try; Upgrade throwing records the error and
        /// returns false at once, without retrying.
        /// </summary>
        private bool EnsureDatabase(string filename, string connectionString, bool readOnly)
        {
            var tryNumber = 0;
            while (tryNumber++ < 3)
            {
                try
                {
                    lock (_dbLock)
                    {
                        if (!File.Exists(filename))
                        {
                            // A reader must not create the database, so a missing file fails with
                            // no error message recorded.
                            if (readOnly)
                            {
                                return false;
                            }

                            Directory.CreateDirectory(Path.GetDirectoryName(filename));

                            SQLiteConnection.CreateFile(filename);
                        }

                        try
                        {
                            var migrations = new SQLiteLogMigrations(_log);

                            // Runs on every open, not only on creation, so an older file is
                            // brought to the current version before use.
                            if (!migrations.Upgrade(connectionString))
                            {
                                _log.Debug("Log Database", "SQLite database update failed");
                                continue;
                            }
                        }
                        catch (Exception ex)
                        {
                            DatabaseOpenErrorMessage = ex.ToString();
                            _log.Error("Log Database", "Error while upgrading log database: {0}", DatabaseOpenErrorMessage);
                            return false;
                        }
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    DatabaseOpenErrorMessage = ex.ToString();

                    // only retry when the exception is this specific one
                    if (ex is SQLiteException && ex.Message.Contains("Microsoft CRT") && tryNumber < 3)
                    {
                        _log.Debug("Log Database", "Error accessing log database: {0}. Retrying... ", DatabaseOpenErrorMessage);
                        System.Threading.Thread.Sleep(10);
                        continue;
                    }

                    _log.Error("Log Database", "Error accessing log database: {0}", DatabaseOpenErrorMessage);
                    return false;
                }
            }

            // Reached after three tries in which Upgrade returned false; tryNumber is 4 here,
            // because the final loop test increments it before failing.
            _log.Debug("Log Database", $"Failed to get SQLite database after {tryNumber} attempts");
            return false;
        }

        /// <summary>
        /// Adds a named, typed parameter to the command and returns it, so the caller can set its
        /// Value before each execution.
        /// </summary>
        protected static SQLiteParameter CreateCommandParameter(SQLiteCommand command, string name, DbType type)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = name;
            parameter.DbType = type;

            command.Parameters.Add(parameter);
            return parameter;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// With false there is nothing to release; Connection is disposed only on an explicit
        /// Dispose.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposing)
            {
                return;
            }

            if (Connection != null)
            {
                Connection.Dispose();
                Connection = null;
            }
        }

        public bool IsClosed
        {
            get { return Connection == null; }
        }
    }
}
