/*
 * Names of the files and folders used for build logs before and after migration;
 * SQLiteLogSession.GetFilePath joins LogFolder and LogDatabaseFileName under a build folder to
 * place the migrated database.
 */
namespace Continua.BuildLogMigrator
{
    public class Constants
    {
        public static class BuildLog
        {
            // legacy locations to be migrated
            public const string LegacyLogFolder = "";

            public const string LegacyDatabaseFileName = "log";

            // locations for builds after migration
            public const string LogFolder = "__ci_build_log";

            public const string LogDatabaseFileName = "buildLog.sqlite3";

            public const string TextLogFileName = "buildlog.txt";

            public const string LegacyTextLogFileName = "log.txt";
        }
    }
}
