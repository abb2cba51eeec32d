/*
 * Opens a SQL CE connection to the legacy log database of a build folder and releases it. A
 * subclass calls Open with its access type: the file must already exist, and reading opens it
 * read-only while any other access opens it read-write. Dispose releases the connection and clears
 * the field, so a second call does nothing.
 */
using System;
using System.Data.SqlServerCe;
using System.IO;
using Continua.BuildLogMigrator.Exceptions;
using Continua.BuildLogMigrator.Extensions;
using Continua.BuildLogMigrator.Logging;

namespace Continua.BuildLogMigrator.SqlCe
{
    /// <summary>
    /// Base for sessions on the legacy SQL CE log database in a build folder; subclasses choose
    /// read or write access.
    /// </summary>
    public abstract class SqlCeLogSession : IDisposable
    {
        /// <summary>
        /// Null until Open runs and again after Dispose.
        /// </summary>
        protected SqlCeConnection Connection;
        protected readonly ILogger _log;

        public SqlCeLogSession(string folder, ILogger log)
        {
            Folder = folder;
            _log = log;
        }

        /// <summary>
        /// Lets the catch below see an AccessViolationException, which the .NET Framework otherwise
        /// does not hand to managed catch blocks.
        /// </summary>
        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        protected void Open(LogAccessType logAccessType)
        {
            var databaseFilePath = GetFilePath(Folder);

            // The legacy database is never created here, so a missing file is a not-found error
            // for either access type.
            if (!File.Exists(databaseFilePath))
            {
                throw new ResourceNotFoundException("Log", "Path", $"{databaseFilePath} (access type= {logAccessType})");
            }

            // Only LogAccessType.ForReading gives "Mode=Read Only"; every other access type opens
            // in "Read Write" mode.
            var connectionString = CreateConnectionString(databaseFilePath, logAccessType == LogAccessType.ForReading);

            Connection = new SqlCeConnection(connectionString);

            try
            {
                Connection.Open();
            }
            catch (AccessViolationException ex)
            {
                // The access violation becomes a plain Exception whose message carries the
                // detailed text of the original; the original is not attached as the inner
                // exception.
                throw new Exception("Access violation raised when opening a SqlCe connection to the log database: " + ex.ToDetailedString());
            }
        }

        public abstract void ReOpenClosedConnection();

        public string Folder { get; }

        private static string GetFilePath(string folder)
        {
            // For folder C:\b this gives C:\b\log.
            return Path.Combine(folder, Constants.BuildLog.LegacyLogFolder, Constants.BuildLog.LegacyDatabaseFileName);
        }

        private static string CreateConnectionString(string filename, bool readOnly)
        {
            return "Data Source='" + filename + "';Mode=" + (readOnly ? "Read Only" : "Read Write");
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Only the Dispose() above calls this, always with true, so the connection is released
            // on that path.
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
    }
}
