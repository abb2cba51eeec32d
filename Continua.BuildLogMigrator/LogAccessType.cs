/*
 * Chooses whether a log session opens its database for reading or writing.
 */
namespace Continua.BuildLogMigrator
{
	public enum LogAccessType
	{
		ForReading,
		ForWriting
	}
}
