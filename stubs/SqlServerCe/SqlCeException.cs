// Stand-in for SQL Server Compact (System.Data.SqlServerCe), which is Windows-only and not served.
// It hands each call on to System.Data.SQLite: a legacy "log" file here is a SQLite database file
// holding the SQL CE tables. Only the members that the build log migrator calls are here.
using System.Data.Common;

namespace System.Data.SqlServerCe
{
    /// <summary>
    /// Raised where SQLite refuses a file or a query, for example a file that is no database.
    /// </summary>
    public sealed class SqlCeException : DbException
    {
        public SqlCeException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
