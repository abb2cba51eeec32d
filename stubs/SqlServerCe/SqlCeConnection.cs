// Stand-in for SQL Server Compact (System.Data.SqlServerCe), which is Windows-only and not served.
// It hands each call on to System.Data.SQLite: a legacy "log" file here is a SQLite database file
// holding the SQL CE tables. Only the members that the build log migrator calls are here.
using System.Data.Common;
using System.Data.SQLite;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeConnection : IDisposable
    {
        private readonly SQLiteConnection _connection;

        /// <summary>
        /// Takes "Data Source" and "Mode" ("Read Only" opens the file read-only); the file must
        /// already exist.
        /// </summary>
        public SqlCeConnection(string connectionString)
        {
            var settings = new DbConnectionStringBuilder { ConnectionString = connectionString };
            var builder = new SQLiteConnectionStringBuilder
            {
                DataSource = (string)settings["Data Source"],
                FailIfMissing = true,
                ReadOnly = settings.ContainsKey("Mode") && string.Equals((string)settings["Mode"], "Read Only", StringComparison.OrdinalIgnoreCase)
            };
            _connection = new SQLiteConnection(builder.ConnectionString);
        }

        public void Open()
        {
            try
            {
                _connection.Open();
            }
            catch (SQLiteException ex)
            {
                throw new SqlCeException(ex.Message, ex);
            }
        }

        public SqlCeCommand CreateCommand()
        {
            return new SqlCeCommand(_connection.CreateCommand());
        }

        public void Dispose()
        {
            _connection.Dispose();
        }
    }
}
