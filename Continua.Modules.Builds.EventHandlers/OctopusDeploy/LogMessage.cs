/*
 * Holds one log entry as plain settable properties. The constructor fills them all at once, and
 * they can still be changed afterwards.
 */
using System;

namespace Continua.Modules.Builds.EventHandlers.OctopusDeploy
{
    public class LogMessage
    {
        /// <summary>
        /// Copies each argument into its matching property as given, with no null or range checks.
        /// </summary>
        public LogMessage(string category, string messageText, string detail, DateTime occurredAt, string taskName, int depth, bool showAtSummaryLevel)
        {
            Category = category;
            MessageText = messageText;
            Detail = detail;
            OccurredAt = occurredAt;
            TaskName = taskName;
            Depth = depth;
            ShowAtSummaryLevel = showAtSummaryLevel;
        }

        public string Category { get; set; }
        public string MessageText { get; set; }
        public string Detail { get; set; }
        public DateTime OccurredAt { get; set; }
        public string TaskName { get; set; }
        public int Depth { get; set; }
        public bool ShowAtSummaryLevel { get; set; }
    }
}
