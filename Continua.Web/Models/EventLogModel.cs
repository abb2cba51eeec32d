using System;
using Continua.Common;

namespace Continua.Web.Models
{
    /// <summary>
    /// Row for one event log entry; Date is for display and DateString is kept alongside it for
    /// sorting.
    /// </summary>
    public class EventLogModel
    {
        public Guid Id { get; set; }
        public string Date { get; set; }
        public string MessageType { get; set; }
        public string Message { get; set; }
        public int RepeatCount { get; set; }
        public bool Resolved { get; set; }
        public string ExportUrl { get; set; }

        //Useful for sorting
        public string DateString { get; set; }

        //If the event log message marks an entity, we can use these properties to create a link
        public bool HasEntity { get; set; }
        public string EntityUrl { get; set; }
        public string EntityName { get; set; }

        public string ResolveUrl { get; set; }
        public string MessageTypeIcon { get; set; }
    }

    /// <summary>
    /// Per-user settings for the event log view.
    /// </summary>
    public class EventLogUserDataModel
    {
        public bool ShowWarnings { get; set; }
    }
}
