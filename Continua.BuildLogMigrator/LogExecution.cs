/*
 * Holds one execution record, with a property for each column of the SQLite Execution table; the
 * nullable properties match columns that allow NULL, so a missing start or finish time stays null
 * rather than becoming a default date.
 */
using System;

namespace Continua.BuildLogMigrator
{
    public class LogExecution
    {
        public LogExecution()
        {
        }
        
        public Guid ActionId { get; set; }
        
        public int? Depth { get; set; }
        
        public DateTime? Finished { get; set; }
        
        public bool HasMessages { get; set; }

        public Guid Id { get; set; }

        public int Iteration { get; set; }

        public int Result { get; set; }

        public DateTime? Started { get; set; }

        public int State { get; set; }
        
        public DateTime? TimeStamp { get; set; }

        public Guid? ParentExecutionId { get; set; }

        public string IterationText { get; set; }
    }
}
