/*
 * Copies one legacy build log into a new SQLite log database in the same folder. Migrate reads
 * each table from the SqlCe reader and hands it straight to the SQLite writer in a fixed order:
 * stages, actions, executions, messages, then metrics. That order writes every row after the rows
 * it refers to in the new schema. Any existing output file is deleted first, and a failure part
 * way through deletes the partial output and rethrows.
 */
using System;
using System.Diagnostics;
using System.IO;
using Continua.BuildLogMigrator.Logging;
using Continua.BuildLogMigrator.SQLite;
using Continua.BuildLogMigrator.SqlCe;
using Continua.BuildLogMigrator.Extensions;

namespace Continua.BuildLogMigrator
{
    public class BuildLogMigrator
    {
        private readonly string _logFile;
        private readonly ILogger _logger;

        public BuildLogMigrator(string logFile, ILogger logger)
        {
            _logFile = logFile;
            _logger = logger;
        }

        /// <summary>
        /// Sends timing notes to both the logger and the console, but only when a logger was
        /// supplied; with none it stays silent.
        /// </summary>
        private void DebugLog(string message)
        {
            if (_logger == null)
            {
                return;
            }

            _logger.Debug("Migration", message);
            Console.WriteLine(message);
        }

        /// <summary>
        /// Returns the number of messages migrated, or -1 when no log file was given or it does not
        /// exist. Both the reader and the writer are opened on the log file's folder, not on the
        /// file itself.
        /// </summary>
        public int Migrate()
        {
            int migratedMessages = -1;

            if (_logFile == null || !File.Exists(_logFile))
            {
                return migratedMessages;
            }

            var folder = Path.GetDirectoryName(_logFile);

            using (var reader = new SqlCeMigrateReader(folder, _logger))
            {
                // The output goes to <folder>/__ci_build_log/buildLog.sqlite3; removing any
                // earlier copy makes each run start with no database file at that path.
                var outputPath = SQLiteLogSession.GetFilePath(folder);
                if (File.Exists(outputPath))
                {
                    File.Delete(outputPath);
                }

                // step names the phase in progress so the catch block can report where the
                // migration stopped; it is reassigned before each read and each write.
                var step = "initialising migration writer";
                try
                {
                    using (var writer = new SQLiteMigrateWriter(folder, _logger))
                    {
                        var sw = Stopwatch.StartNew();

                        step = "getting list of stages";
                        var stages = reader.GetAllStages();
                        DebugLog($"Read {stages.Count} stages: {sw.ElapsedMilliseconds}ms");
                        sw.Restart();

                        step = "writing list of stages";
                        writer.WriteAllStages(stages);
                        DebugLog($"Wrote {stages.Count} stages: {sw.ElapsedMilliseconds}ms");
                        sw.Restart();

                        step = "getting list of actions";
                        var actions = reader.GetAllActions();
                        DebugLog($"Read {actions.Count} actions: {sw.ElapsedMilliseconds}ms");
                        sw.Restart();

                        step = "writing list of actions";
                        writer.WriteAllActions(actions);
                        DebugLog($"Wrote {actions.Count} actions: {sw.ElapsedMilliseconds}ms");
                        sw.Restart();

                        step = "getting list of executions";
                        var executions = reader.GetAllExecutions();
                        DebugLog($"Read {executions.Count} executions: {sw.ElapsedMilliseconds}ms");
                        sw.Restart();

                        step = "writing list of executions";
                        writer.WriteAllExecutions(executions);
                        DebugLog($"Wrote {executions.Count} executions: {sw.ElapsedMilliseconds}ms");
                        sw.Restart();

                        step = "getting list of messages";
                        var messages = reader.GetAllMessages();
                        DebugLog($"Read {messages.Count} messages: {sw.ElapsedMilliseconds}ms");
                        sw.Restart();

                        step = "writing list of messages";
                        writer.WriteAllMessages(messages);
                        DebugLog($"Wrote {messages.Count} messages: {sw.ElapsedMilliseconds}ms");
                        sw.Restart();

                        step = "getting list of metrics";
                        var metrics = reader.GetAllMetrics();
                        DebugLog($"Read {metrics.Count} metrics: {sw.ElapsedMilliseconds}ms");
                        sw.Restart();

                        step = "writing list of metrics";
                        writer.WriteAllMetrics(metrics);
                        DebugLog($"Wrote {metrics.Count} metrics: {sw.ElapsedMilliseconds}ms");

                        // Only the message count is reported back; for example, 3 stages and 120
                        // messages return 120.
                        migratedMessages = messages.Count;
                    }
                }
                catch (Exception ex)
                {
                    // The writer's using block has already disposed the writer when this runs,
                    // before the partial database is deleted and the exception is passed on.
                    _logger.Error("Migration", "An error occurred while {0}: {1}. Deleting output database file.", step, ex.ToDetailedString());
                    File.Delete(outputPath);
                    throw;
                }
            }

            return migratedMessages;
        }
    }
}
