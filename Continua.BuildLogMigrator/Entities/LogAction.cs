/*
 * Holds one row of the Action table; ParentId stays null for an action without a parent, and
 * TimeStamp stays null when its column is null.
 */
using System;

namespace Continua.BuildLogMigrator.Entities
{
	public class LogAction
	{
		public LogAction()
		{
		}

		public DateTime Finished { get; set; }

		public Guid Id { get; set; }

		public Guid StageId { get; set; }

		public Guid? ParentId { get; set; }

		public string Type { get; set; }

		public string Name { get; set; }

		public string NameEx { get; set; }

		public bool HasChildren { get; set; }

		public int Order { get; set; }

		public DateTime Started { get; set; }

		public int State { get; set; }

		public DateTime? TimeStamp { get; set; }
	}
}
