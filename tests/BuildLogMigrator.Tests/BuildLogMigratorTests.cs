/*
 * Runs the migrator end to end on folders made fresh for each test: LegacyLog writes one or more
 * legacy "log" databases, and Program.Run is called with command-line arguments and gives back an
 * exit code and its console output. The tests then check that output, the log file named by -lf,
 * the migrated databases and whether the legacy files remain. Row dumps of the legacy logs are
 * taken before the run, since a successful migration deletes those files.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace BuildLogMigrator.Tests
{
    public class BuildLogMigratorTests
    {
        /// <summary>
        /// Each call gives a new empty folder under the temp folder, named by a fresh GUID, so
        /// tests do not share files.
        /// </summary>
        private static string NewFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Where a migrated database is expected: a __ci_build_log folder beside the legacy log,
        /// holding buildLog.sqlite3.
        /// </summary>
        private static string Migrated(string folder)
        {
            return Path.Combine(folder, "__ci_build_log", "buildLog.sqlite3");
        }

        [Fact]
        public void MigratesEveryLegacyLogUnderTheFolderAndDeletesIt()
        {
            // A brace in the folder's name is logged as it is, not read as a format item.
            var root = Path.Combine(NewFolder(), "logs {ci}");
            // The second log sits two folders down, so the run has to find logs in subfolders and
            // not just in root itself.
            var first = Path.Combine(root, "1");
            var second = Path.Combine(root, "project", "2");
            // Rows are dumped before the run, because migration deletes the legacy files. The
            // index plus one gives seeds 1 and 2, so the two logs hold different values and a
            // mixed-up copy would not match.
            var legacyRows = new[] { first, second }.Select((folder, seed) =>
            {
                var log = LegacyLog.Make(folder, seed + 1);
                return LegacyLog.Tables.Select(table => LegacyLog.Rows(log, table)).ToList();
            }).ToList();

            var exitCode = Program.Run(root, out var output, root, "-r", "-lf", "migrate.log");

            Assert.Equal(0, exitCode);
            Assert.Contains("Time taken to migrate 2 files", output);
            foreach (var (folder, rows) in new[] { first, second }.Zip(legacyRows, (folder, rows) => (folder, rows)))
            {
                Assert.False(File.Exists(Path.Combine(folder, "log")));
                for (var i = 0; i < LegacyLog.Tables.Length; i++)
                {
                    // Guards the comparison below, since two empty lists would be equal even if
                    // nothing had been migrated.
                    Assert.NotEmpty(rows[i]);
                    Assert.Equal(rows[i], LegacyLog.Rows(Migrated(folder), LegacyLog.Tables[i]));
                }
            }
            var logFile = File.ReadAllText(Path.Combine(root, "migrate.log"));
            Assert.Contains("Wrote 2 metrics", logFile);
            // Each log holds three messages, so the average over the two logs is (3 + 3) / 2 = 3.
            Assert.Contains("Average message count was 3.", logFile);
        }

        [Fact]
        public void AFolderWithNoLegacyLogMigratesNothing()
        {
            var root = NewFolder();
            // LegacyLog only ever makes a file named exactly "log". This text file must be left in
            // place and must not lead to a migrated folder.
            File.WriteAllText(Path.Combine(root, "log.txt"), "a text log, not a database");

            var exitCode = Program.Run(root, out var output, root, "-r");

            Assert.Equal(0, exitCode);
            Assert.Contains("Time taken to migrate 0 files was", output);
            Assert.True(File.Exists(Path.Combine(root, "log.txt")));
            Assert.False(Directory.Exists(Path.Combine(root, "__ci_build_log")));
        }

        [Fact]
        public void ABrokenLogEndsWithExitCode1AndLeavesNoHalfWrittenDatabase()
        {
            var root = NewFolder();
            // The stages, actions, executions and messages are written before the missing
            // Metric table is met.
            var log = LegacyLog.Make(root, 1, withoutMetrics: true);

            var exitCode = Program.Run(root, out var output, root, "-lf", "migrate.log");

            Assert.Equal(1, exitCode);
            // The three messages were written before the error, so the failure came partway
            // through one log.
            Assert.Contains("Wrote 3 messages", output);
            Assert.Contains("An error occurred while running migration", output);
            Assert.Contains("no such table: Metric", output);
            Assert.Contains("An error occurred while getting list of metrics", File.ReadAllText(Path.Combine(root, "migrate.log")));
            // Directory.GetFiles throws when the folder is missing, so this also requires the
            // folder to remain while the partly written database inside it is gone.
            Assert.Empty(Directory.GetFiles(Path.Combine(root, "__ci_build_log")));
            // The legacy log is kept when its migration fails.
            Assert.True(File.Exists(log));
        }
    }
}
