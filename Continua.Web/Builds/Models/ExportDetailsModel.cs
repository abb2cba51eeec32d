/*
 * Holds the export wizard's state: candidate projects, configurations, repositories, variables and
 * shared resources, plus the current selections and step.
 */
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Web.Builds.Enums;
using System.Collections.Generic;

namespace Continua.Web.Builds.Models
{
	public class ExportDetailsModel
	{
		/// <summary>
		/// No list is initialised, so each stays null until assigned.
		/// </summary>
		public ExportDetailsModel() { }

		public IList<EntityModelForImport> Projects { get; set; }

		public IList<EntityModelForImport> Configurations { get; set; }

		public IList<RepositoryScopeDTO> Repositories { get; set; }

		public ExportSelectionDTO Selections { get; set; }

		public IList<VariableDescriptionDTO> Variables { get; set; }

		public IList<SharedResourceDescriptionDTO> SharedResources { get; set; }

		public ExportWizardStep CurrentStep { get; set; }

		public bool CanExportProjectItems { get; set; }
	}
}
