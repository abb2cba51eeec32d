using Continua.Modules.Builds.Common.Services.DataTransferObjects;

namespace Continua.Web.Builds.Models
{
	/// <summary>
	/// Extends the project wizard with the configuration that the final step describes.
	/// </summary>
	public class ConfigurationWizardModel : ProjectWizardModel
    {
        /// <summary>
        /// The model for the last step in the wizard which describes the project
        /// and configuration.
        /// </summary>
        public ConfigurationDTO Configuration { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public ConfigurationWizardModel()
            : base()
        { 
        }
    }
}
