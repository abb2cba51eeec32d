/*
 * Holds the import wizard's selections, current step and a validation message.
 */
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Web.Builds.Enums;

namespace Continua.Web.Builds.Models
{
	public class ImportDetailsModel
	{
		public ImportDetailsModel() { }

		public ImportSelectionDTO Selections { get; set; }

		public ImportWizardStep CurrentStep { get; set; }

		public string ValidationMessage { get; set; }
	}
}
