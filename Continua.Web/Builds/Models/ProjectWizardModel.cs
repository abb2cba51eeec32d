using Continua.Common.Services.DataTransferObjects;

namespace Continua.Web.Builds.Models
{
	/// <summary>
	/// The model for the project wizard.
	/// </summary>
	public class ProjectWizardModel
    {
        /// <summary>
        /// The model for the first step in the wizard which describes the project.
        /// </summary>
        public ProjectDTO Project { get; set; }        
    }
}
