using System.IO;
using Npgsql;
using Xunit;

namespace Server.Tests
{
    /// <summary>
    /// -m against the PostgreSQL database on 127.0.0.1 (database and role "continua", password "continua").
    /// </summary>
    public class MigrationTests
    {
        [Fact]
        public void MigrateLeavesTheVersionTable()
        {
            // Starts from an unmigrated database, so the tests don't depend on each other's order.
            DropVersionTable();
            string output;
            int exitCode;
            using (var program = new ServerProgram())
                exitCode = program.Run(out output, "-m");

            Assert.True(exitCode == 0, output);
            Assert.Contains("The database has been migrated.", output);
            Assert.True(VersionTableExists());
        }

        [Fact]
        public void MigrateWithOutputWritesTheScriptInstead()
        {
            DropVersionTable();
            using (var program = new ServerProgram())
            {
                var script = Path.Combine(program.Folder, "migrate.sql");
                string output;
                var exitCode = program.Run(out output, "-m", "-o=" + script);

                Assert.True(exitCode == 0, output);
                Assert.Contains("CREATE TABLE versioninfo", File.ReadAllText(script));
                // With -o the script is written and nothing is applied.
                Assert.False(VersionTableExists());
            }
        }

        [Fact]
        public void MigrateFailsWhenTheDatabaseRefusesTheLogin()
        {
            string output;
            int exitCode;
            // Only the password differs from the working connection string.
            using (var program = new ServerProgram(connectionString: ServerProgram.PostgreSqlConnectionString.Replace("Password=continua", "Password=wrong")))
                exitCode = program.Run(out output, "-m");

            // A refused login gives exit code 1 and a message instead of an exception.
            Assert.Equal(1, exitCode);
            Assert.Contains("Database migration failed:", output);
        }

        private static void DropVersionTable()
        {
            Execute("DROP TABLE IF EXISTS versioninfo");
        }

        private static bool VersionTableExists()
        {
            // count(*) is a PostgreSQL bigint, which Npgsql returns as long. The table name is
            // matched in any schema.
            return (long)Execute("SELECT count(*) FROM information_schema.tables WHERE table_name = 'versioninfo'") == 1;
        }

        private static object Execute(string sql)
        {
            using (var connection = new NpgsqlConnection(ServerProgram.PostgreSqlConnectionString))
            using (var command = new NpgsqlCommand(sql, connection))
            {
                connection.Open();
                return command.ExecuteScalar();
            }
        }
    }
}
