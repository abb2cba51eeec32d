/*
 * Holds one Stage table row; Started, Finished and TimeStamp stay null when their columns are
 * null.
 */
using System;

namespace Continua.BuildLogMigrator.Entities
{
	public class LogStage
	{
		public Guid Id { get; set; }

		public string Name { get; set; }

		public DateTime? Started { get; set; }

		public DateTime? Finished { get; set; }

		public int Order { get; set; }

		public int State { get; set; }

		public DateTime? TimeStamp { get; set; }
	}
}
