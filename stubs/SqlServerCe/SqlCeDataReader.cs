// Stand-in for SQL Server Compact (System.Data.SqlServerCe), which is Windows-only and not served.
// It hands each call on to System.Data.SQLite: a legacy "log" file here is a SQLite database file
// holding the SQL CE tables. Only the members that the build log migrator calls are here.
using System.Data.SQLite;

namespace System.Data.SqlServerCe
{
    /// <summary>
    /// Reads a row's columns by ordinal. The typed getters throw on NULL, as SQL CE's do.
    /// </summary>
    public sealed class SqlCeDataReader : IDisposable
    {
        private readonly SQLiteDataReader _reader;

        internal SqlCeDataReader(SQLiteDataReader reader)
        {
            _reader = reader;
        }

        public bool Read()
        {
            try
            {
                return _reader.Read();
            }
            catch (SQLiteException ex)
            {
                throw new SqlCeException(ex.Message, ex);
            }
        }

        public bool IsDBNull(int ordinal)
        {
            return _reader.IsDBNull(ordinal);
        }

        public Guid GetGuid(int ordinal)
        {
            return _reader.GetGuid(ordinal);
        }

        public string GetString(int ordinal)
        {
            return _reader.GetString(ordinal);
        }

        public int GetInt32(int ordinal)
        {
            return _reader.GetInt32(ordinal);
        }

        public bool GetBoolean(int ordinal)
        {
            return _reader.GetBoolean(ordinal);
        }

        public DateTime GetDateTime(int ordinal)
        {
            return _reader.GetDateTime(ordinal);
        }

        public decimal GetDecimal(int ordinal)
        {
            return _reader.GetDecimal(ordinal);
        }

        public void Dispose()
        {
            _reader.Dispose();
        }
    }
}
