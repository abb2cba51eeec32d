/*
 * Holds one event log entry as text columns for export, with date and time kept separate.
 */
namespace Continua.Web.Models
{
    public class ExportEventModel
    {
        public string Importance { get; set; }
        public string Message { get; set; }
        public string Date { get; set; }
        public string Time { get; set; }
    }
}
