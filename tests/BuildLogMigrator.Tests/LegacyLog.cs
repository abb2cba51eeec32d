/*
 * Writes SQLite files named "log" in the legacy layout and reads tables back as text, so a test
 * can compare a legacy log with its migrated copy. Make creates the tables from Layout, leaving
 * out Metric when asked. It then inserts fixed rows through Execute, whose values bind by position
 * to @p0, @p1 and so on, and seed shifts the times and some names and numbers. Rows turns each row
 * into one string, so two dumps compare by plain list equality.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;

namespace BuildLogMigrator.Tests
{
    /// <summary>
    /// Makes a legacy build log as the SQL CE stand-in serves it (a SQLite file named "log" holding
    /// the SQL CE tables that SqlCeMigrateReader reads), and dumps a table of a log, row by row.
    /// </summary>
    internal static class LegacyLog
    {
        /// <summary>
        /// Kept in the same order as Layout. The tests index this array and the per-table dumps
        /// with the same i.
        /// </summary>
        public static readonly string[] Tables = { "Stage", "Action", "Execution", "Message", "Metric" };

        /// <summary>
        /// The INSERTs give no column list, so the values in Make must follow the column order
        /// declared here. SQLite accepts these SQL CE type names as they are written.
        /// </summary>
        private static readonly string[] Layout =
        {
            "CREATE TABLE [Stage] (Id uniqueidentifier NOT NULL PRIMARY KEY, Name nvarchar(255) NOT NULL, [Order] int NOT NULL, [State] int NOT NULL, Started datetime, Finished datetime, TimeStamp datetime)",
            "CREATE TABLE [Action] (Id uniqueidentifier NOT NULL PRIMARY KEY, StageId uniqueidentifier NOT NULL, ParentId uniqueidentifier, Type nvarchar(255) NOT NULL, Name nvarchar(255), NameEx nvarchar(2048), HasChildren bit, TimeStamp datetime)",
            "CREATE TABLE [Execution] (Id uniqueidentifier NOT NULL PRIMARY KEY, ActionId uniqueidentifier NOT NULL, Iteration int NOT NULL, State int NOT NULL, Result int NOT NULL, Started datetime, Finished datetime, HasMessages bit, TimeStamp datetime, ParentExecutionId uniqueidentifier, IterationText ntext, Depth int)",
            "CREATE TABLE [Message] (Id int NOT NULL PRIMARY KEY, ExecutionId uniqueidentifier NOT NULL, ParentId int, Type int NOT NULL, MessageType int NOT NULL, Value ntext NOT NULL, Timestamp datetime, Depth int)",
            "CREATE TABLE [Metric] (Id int NOT NULL PRIMARY KEY, StageId uniqueidentifier NOT NULL, ExecutionId uniqueidentifier NOT NULL, Category nvarchar(128) NOT NULL, Name nvarchar(128) NOT NULL, Value numeric(38, 2), [Type] int NOT NULL)"
        };

        /// <summary>
        /// Two stages, an action with a child action, two executions, three messages (one a child,
        /// one with braces in its text) and two metrics; seed makes the values differ between logs.
        /// A log made withoutMetrics lacks the Metric table.
        /// </summary>
        public static string Make(string folder, int seed, bool withoutMetrics = false)
        {
            // Creates nested folders such as root/project/2 that do not exist yet.
            Directory.CreateDirectory(folder);
            var file = Path.Combine(folder, "log");
            // Starts from an empty database file; the tables come from Layout below.
            SQLiteConnection.CreateFile(file);
            // The path is quoted so that spaces and braces in it, as in "logs {ci}", stay part of
            // the data source.
            using (var connection = new SQLiteConnection("Data Source='" + file + "'"))
            {
                connection.Open();
                foreach (var create in Layout)
                    if (!withoutMetrics || !create.Contains("[Metric]"))
                        Execute(connection, create);

                // Each seed moves the times on by that many minutes, so seed 2 starts one minute
                // after seed 1.
                var started = new DateTime(2026, 12, 13, 10, 0, 0).AddMinutes(seed);
                Guid build = Guid.NewGuid(), test = Guid.NewGuid(), compile = Guid.NewGuid(), step = Guid.NewGuid(), first = Guid.NewGuid(), second = Guid.NewGuid();
                // Stage names differ by seed ("Build 1", "Build 2"). The Test stage is unfinished,
                // so its Finished and TimeStamp are null.
                Execute(connection, "INSERT INTO Stage VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6)", build, "Build " + seed, 1, 3, started, started.AddMinutes(2), started.AddMinutes(2));
                Execute(connection, "INSERT INTO Stage VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6)", test, "Test", 2, 1, started.AddMinutes(2), null, null);
                Execute(connection, "INSERT INTO Action VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7)", compile, build, null, "MSBuild", "Compile", "Compile Main.sln", true, started);
                // ParentId is compile, which makes this a child action; its Name, NameEx and
                // TimeStamp are null.
                Execute(connection, "INSERT INTO Action VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7)", step, build, compile, "Command", null, null, false, null);
                Execute(connection, "INSERT INTO Execution VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10, @p11)", first, compile, 1, 3, 0, started, started.AddSeconds(90), true, started.AddSeconds(90), null, null, 0);
                // Result takes the seed, and ParentExecutionId points at the first execution,
                // which nests this execution under it.
                Execute(connection, "INSERT INTO Execution VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10, @p11)", second, step, 2, 2, seed, started.AddSeconds(30), null, false, null, first, "Iteration " + seed, null);
                // The braces in "Building {Main} 1" check that message text is copied as it is and
                // not read as a format item.
                Execute(connection, "INSERT INTO Message VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7)", 1, first, null, 1, 0, "Building {Main} " + seed, started.AddSeconds(1), 0);
                // ParentId 1 makes this message a child of message 1.
                Execute(connection, "INSERT INTO Message VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7)", 2, first, 1, 2, 3, "warning CS0168", started.AddSeconds(2), 1);
                Execute(connection, "INSERT INTO Message VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7)", 3, second, null, 1, 1, "done", null, null);
                if (!withoutMetrics)
                {
                    // Value is 40.25 plus the seed, so 41.25 for seed 1. The second metric leaves
                    // Value null.
                    Execute(connection, "INSERT INTO Metric VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6)", 1, build, first, "Tests", "Passed", 40.25m + seed, 1);
                    Execute(connection, "INSERT INTO Metric VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6)", 2, test, second, "Coverage", "Lines", null, 2);
                }
            }
            return file;
        }

        /// <summary>
        /// Each row of the table by Id, as its column values in invariant text.
        /// </summary>
        public static List<string> Rows(string file, string table)
        {
            var rows = new List<string>();
            // Read Only keeps a dump from changing the file it reads.
            using (var connection = new SQLiteConnection("Data Source='" + file + "';Read Only=True"))
            {
                connection.Open();
                // ORDER BY Id fixes the row order, so equal tables give equal lists. The table
                // name is put inside brackets as given.
                using (var command = new SQLiteCommand("SELECT * FROM [" + table + "] ORDER BY Id", connection))
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var values = new string[reader.FieldCount];
                        for (var i = 0; i < values.Length; i++)
                            values[i] = reader.IsDBNull(i) ? "NULL" : Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture);
                        rows.Add(string.Join("|", values));
                    }
                }
            }
            return rows;
        }

        private static void Execute(SQLiteConnection connection, string sql, params object[] values)
        {
            using (var command = new SQLiteCommand(sql, connection))
            {
                for (var i = 0; i < values.Length; i++)
                    command.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
                command.ExecuteNonQuery();
            }
        }
    }
}
