/*
 * Logging contract: Level sets verbosity from Quiet to Debug, and each method takes a category
 * plus a composite format string with its arguments.
 */
namespace Continua.BuildLogMigrator.Logging
{
	public enum Level
	{
		Quiet = 0,
		Normal = 1,
		Verbose = 2,
		Debug = 3
	}

	public interface ILogger
	{
		Level Level { get; set; }

		string Options { set; }

		void SetUp(string applicationName);

		void Debug(string category, string format, params object[] args);

		void Information(string category, string format, params object[] args);

		void Warning(string category, string format, params object[] args);

		void Error(string category, string format, params object[] args);

		void Fatal(string category, string format, params object[] args);
	}
}
