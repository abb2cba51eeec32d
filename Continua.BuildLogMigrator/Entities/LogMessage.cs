/*
 * Holds one Message table row; ParentId, TimeStamp and Depth stay null where the column is null,
 * and ExecutionId links the row to an execution.
 */
using System;

namespace Continua.BuildLogMigrator.Entities
{
	public class LogMessage
	{
		public LogMessage()
		{
		}

		public int? Depth { get; set; }

		public Guid ExecutionId { get; set; }

		public int Id { get; set; }

		public int MessageType { get; set; }

		public int? ParentId { get; set; }

		public DateTime? TimeStamp { get; set; }

		public int Type { get; set; }

		public string Value { get; set; }
	}
}
