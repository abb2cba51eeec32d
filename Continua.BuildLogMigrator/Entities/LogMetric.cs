/*
 * Holds one Metric table row, tied to a stage and an execution by Guid; Value stays null when its
 * column is null.
 */
using System;

namespace Continua.BuildLogMigrator.Entities
{
	public class LogMetric
	{
		public LogMetric()
		{
		}

		public string Category { get; set; }

		public Guid ExecutionId { get; set; }

		public int Id { get; set; }

		public string Name { get; set; }

		public Guid StageId { get; set; }

		public int Type { get; set; }

		public decimal? Value { get; set; }
	}
}
