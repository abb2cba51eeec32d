/*
 * Pairs export and import details, and both stay null until assigned.
 */
namespace Continua.Web.Builds.Models
{
	public class ImportExportModel
    {
        public ExportDetailsModel ExportDetails { get; set; }

        public ImportDetailsModel ImportDetails { get; set; }

        public ImportExportModel()
        {
        }
    }
}
