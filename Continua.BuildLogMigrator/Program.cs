/*
 * Runs a console migration of legacy build logs. It reads the arguments, finds the log files under
 * a path, migrates each file with BuildLogMigrator, deletes the source file, and writes timing,
 * size and message-count figures to both the console and the log. Running totals are kept in local
 * counters that the loop updates for each file. The figures are summarised once the loop ends.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.IO;
using Continua.BuildLogMigrator.Extensions;
using Continua.BuildLogMigrator.Logging;

namespace Continua.BuildLogMigrator
{
    internal class Program
    {
        /// <summary>
        /// Migrates every log file found and sets the exit code to 1 if any migration throws, which
        /// stops the remaining files.
        /// </summary>
        private static void Main(string[] args)
        {
            // The using block disposes the logger on every way out of Main: the early return,
            // normal completion, and after the catch block has logged its error through it.
            using (var logger = new Logger())
            {
                try
                {
                    logger.SetUp("Build Log Migrator");
                    // The level is set before the first message so that the startup line with the
                    // arguments is recorded. For example, arguments "-p" and "C:\logs" are logged
                    // as "-p|C:\logs".
                    logger.Level = Level.Debug;
                    logger.Debug("Startup", "Start. Arguments='{0}'", string.Join("|", args));

                    Console.OutputEncoding = Encoding.UTF8;

                    var arguments = new CommandLineArguments(args);

                    // The run ends here without changing the exit code when Parse returns false or
                    // the parsed arguments are not valid.
                    var result = arguments.Parse(logger);
                    // The log file is opened before validation so that parse failures are also
                    // recorded in it.
                    if (!string.IsNullOrWhiteSpace(arguments.LogFile))
                    {
                        logger.Debug("Startup", "Opening log file at \"{0}\"", arguments.LogFile);
                        logger.Open(arguments.LogFile, "Migrating Log File");
                    }

                    if (!result || !arguments.Valid)
                    {
                        return;
                    }

                    logger.Information("Migration", "Getting log file of list of log files at \"{0}\"{1}.", arguments.Path, arguments.Recursive ? " recursively" : string.Empty);

                    var totalWatch = Stopwatch.StartNew();
                    // The task watch is started before the search and restarted at the end of each
                    // loop pass. Each file's time therefore includes finding that file as well as
                    // migrating, deleting and reporting it.
                    var taskWatch = Stopwatch.StartNew();

                    var files = BuildLogFinder.GetLogFiles(arguments.Path, arguments.Recursive);

                    var fileCount = 0;

                    long totalFileSize = 0;
                    long maxFileSize = 0;

                    long totalMessageCount = 0;
                    long maxMessageCount = 0;

                    // Files are enumerated lazily, so the search happens during migration, one
                    // file at a time.
                    foreach (var file in files)
                    {
                        // The size is read before migration because the file is deleted
                        // afterwards. FileInfo.Length throws for a file that no longer exists, and
                        // that exception reaches the catch block below.
                        var fileSize = new FileInfo(file).Length;
                        totalFileSize += fileSize;
                        if (fileSize > maxFileSize)
                        {
                            maxFileSize = fileSize;
                        }

                        var migrator = new BuildLogMigrator(file, logger);
                        // Migrate returns -1 for a missing file, which would lower the message
                        // total and average.
                        var messageCount = migrator.Migrate();

                        // delete file when done
                        var retryCount = 0;

                        // Up to three delete attempts, with a short pause between them, for when
                        // the file is still briefly locked after migration; a final failure is
                        // only logged.
                        while (File.Exists(file) && retryCount < 3)
                        {
                            try
                            {
                                // File.Delete does not throw when the file is already gone. The
                                // loop condition checks File.Exists again after each try.
                                File.Delete(file);
                            }
                            catch (Exception ex)
                            {
                                retryCount++;
                                // Trace: the first failure sets the count to 1 and sleeps, and the
                                // second sets it to 2 and sleeps. The third sets it to 3, logs the
                                // message, and ends the loop because 3 is not less than 3.
                                if (retryCount > 2)
                                {
                                    var deleteMessage = "Could not delete legacy log file '" + file + "': " + ex.Message;
                                    Console.WriteLine(deleteMessage);
                                    logger.Information("Migration", "{0}", deleteMessage);
                                }
                                else
                                {
                                    System.Threading.Thread.Sleep(1);
                                }
                            }
                        }

                        // The message count is added even when the file could not be deleted.
                        totalMessageCount += messageCount;
                        if (messageCount > maxMessageCount)
                        {
                            maxMessageCount = messageCount;
                        }

                        // Sizes use integer division, so a 1,500,000 byte file shows as 1464KB and
                        // 1MB.
                        var elapsedMessage = $"Time taken to migrate {file} ({fileSize / 1024}KB|{fileSize / 1024 / 1024}MB) with {messageCount} messages was {taskWatch.ElapsedMilliseconds}ms";
                        Console.WriteLine(elapsedMessage);
                        // The text goes in as the argument to "{0}" rather than as the format, so
                        // braces in a file path are not read as placeholders.
                        logger.Information("Migration", "{0}", elapsedMessage);

                        // restart stopwatch so that we can profile each build log migration individually
                        taskWatch.Restart();

                        fileCount++;
                    }

                    // The total also covers the time spent on the search, deletions and reporting,
                    // not just migration.
                    var totalElapsedMilliseconds = totalWatch.ElapsedMilliseconds;
                    // Averages are zero when no files were found, which avoids dividing by zero.
                    var averageElapsedMilliseconds = fileCount == 0 ? 0 : totalElapsedMilliseconds / fileCount;

                    var averageFileSize = fileCount == 0 ? 0 : totalFileSize / fileCount;
                    var averageFileSizeKb = averageFileSize / 1024;
                    var maxFileSizeKb = maxFileSize / 1024;
                    // The figure is taken from the already truncated KB value. This gives the same
                    // result as dividing bytes by 1024 twice: an average of 3,000,000 bytes
                    // becomes 2929KB and then 2MB.
                    var averageFileSizeMb = averageFileSizeKb / 1024;
                    var maxFileSizeMb = maxFileSize / 1024 / 1024;

                    // The result is truncated, so 250 messages over 3 files average 83.
                    var averageMessageCount = fileCount == 0 ? 0 : totalMessageCount / fileCount;

                    string totalElapsedMessage = $"Time taken to migrate {fileCount} files was {totalElapsedMilliseconds}ms. Average of {averageElapsedMilliseconds}ms per file.";
                    Console.WriteLine(totalElapsedMessage);
                    logger.Information("Migration", totalElapsedMessage);

                    string averageFileSizeMessage = $"Average file size was {averageFileSize} bytes ({averageFileSizeKb}KB|{averageFileSizeMb}MB).";
                    Console.WriteLine(averageFileSizeMessage);
                    logger.Information("Migration", averageFileSizeMessage);

                    string maxFileSizeMessage = $"Max file size was {maxFileSize} bytes ({maxFileSizeKb}KB|{maxFileSizeMb}MB).";
                    Console.WriteLine(maxFileSizeMessage);
                    logger.Information("Migration", maxFileSizeMessage);

                    string averageMessageCountMessage = $"Average message count was {averageMessageCount}.";
                    Console.WriteLine(averageMessageCountMessage);
                    logger.Information("Migration", averageMessageCountMessage);

                    string maxMessageCountMessage = $"Max message count was {maxMessageCount}.";
                    Console.WriteLine(maxMessageCountMessage);
                    logger.Information("Migration", maxMessageCountMessage);
                }
                catch (Exception ex)
                {
                    // ToDetailedString adds each inner exception's type, message and stack trace,
                    // so the root cause appears in both the log and the console.
                    var message = "An error occurred while running migration: " + ex.ToDetailedString();

                    logger.Error("Migration", "{0}", message);

                    Console.WriteLine(message);

                    // Main returns void, so failure is reported through Environment.ExitCode.
                    Environment.ExitCode = 1;
                }
            }
        }
    }
}
