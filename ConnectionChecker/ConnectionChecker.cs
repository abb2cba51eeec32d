/*
 * Tests a SQL Server connection string by opening a connection with it, and returns a readable
 * error message or null when the connection opens. A five-second timeout is appended when the
 * string names none. Required parts are checked before opening, and each exception kind maps to
 * its own message built with FullMessage.
 */
using System;
using System.Data.SqlClient;
using System.Data.SqlTypes;

namespace ConnectionChecker
{
    public static class ConnectionChecker
    {
        public static string CheckConnectionString(string connectionString)
        {
            if (string.IsNullOrWhiteSpace(connectionString))
                return "The connection string is empty.";
            // Appends a timeout only when none is present, e.g. "Server=a;Database=b" becomes
            // "Server=a;Database=b;Connection Timeout=5;".
            if (connectionString.IndexOf("Connection Timeout", StringComparison.OrdinalIgnoreCase) < 0)
            {
                connectionString = connectionString.Trim();
                if (!connectionString.EndsWith(";"))
                    connectionString += ";";
                connectionString += "Connection Timeout=5;";
            }
            try
            {
                // Exceptions raised while the constructor parses the string reach the outer catch.
                using (var sqlConnection = new SqlConnection(connectionString))
                {
                    try
                    {
                        if (string.IsNullOrWhiteSpace(sqlConnection.Database))
                            return "The connection string Database is missing or empty.";
                        if (string.IsNullOrWhiteSpace(sqlConnection.DataSource))
                            return "The connection string Server or DataSource is missing or empty.";
                        sqlConnection.Open();
                    }
                    catch (SqlException exception)
                    {
                        // Error numbers 18487 and 18488 get the password message, and every other
                        // number gets the generic one.
                        return exception.Number == 18487 || exception.Number == 18488
                            ? $"The password in the connection string has expired or must be reset. Details: {exception.FullMessage()}"
                            : $"Failed to open a connection to the database using the connection string. Details: {exception.FullMessage()}";
                    }
                    catch (InvalidOperationException exception)
                    {
                        return $"The data source or server in the connection string is missing or invalid. Details: {exception.FullMessage()}";
                    }
                }
            }
            catch (Exception exception)
            {
                return $"The connection string is invalid. Details: {exception.FullMessage()}";
            }

            // Null signals success, and the using block has already closed the connection.
            return null;
        }
    }
}
