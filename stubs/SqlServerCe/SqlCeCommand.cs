// Stand-in for SQL Server Compact (System.Data.SqlServerCe), which is Windows-only and not served.
// It hands each call on to System.Data.SQLite: a legacy "log" file here is a SQLite database file
// holding the SQL CE tables. Only the members that the build log migrator calls are here.
using System.Data.SQLite;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeCommand : IDisposable
    {
        private readonly SQLiteCommand _command;

        internal SqlCeCommand(SQLiteCommand command)
        {
            _command = command;
        }

        public string CommandText
        {
            set { _command.CommandText = value; }
        }

        public SqlCeDataReader ExecuteReader()
        {
            try
            {
                return new SqlCeDataReader(_command.ExecuteReader());
            }
            catch (SQLiteException ex)
            {
                throw new SqlCeException(ex.Message, ex);
            }
        }

        public void Dispose()
        {
            _command.Dispose();
        }
    }
}
