/*
 * Extends the project wizard model with a cleanup policy and reports which scope that policy
 * belongs to.
 */
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Shared.Extensions;

namespace Continua.Web.Builds.Models
{
	public class ProjectCleanupModel : ProjectWizardModel, ICleanupModel
	{
		public BuildCleanupPolicyDTO CleanupPolicy { get; set; }

		public bool IsProjectPolicy
		{
			get
			{
				// Example: a policy whose ProjectId equals Project.Id is a project policy. If
				// Project is null, the comparison is against null and the result is false.
				return CleanupPolicy != null && !CleanupPolicy.ProjectId.IsNullOrEmpty() && CleanupPolicy.ProjectId == Project?.Id;
			}
		}

		public bool IsGlobalPolicy { get { return CleanupPolicy != null && CleanupPolicy.ProjectId.IsNullOrEmpty(); } }
		/// <summary>
		/// This is always false for a project-level model.
		/// </summary>
		public bool IsConfigurationPolicy => false;
		public ConfigurationDTO Configuration { get; set; }
	}
}
