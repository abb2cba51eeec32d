/*
 * Classifies the cleanup policy shown in a configuration wizard step as belonging to the current
 * configuration, to the current project, or as global. It does this by comparing the policy's ids
 * with the model's Configuration and Project. The three conditions exclude each other, and a
 * policy tied to a different configuration or project makes all of them false.
 */
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Enums;
using Continua.Shared.Extensions;

namespace Continua.Web.Builds.Models
{
    public class ConfigurationCleanupModel : ConfigurationWizardModel, ICleanupModel
    {
        public BuildCleanupPolicyDTO CleanupPolicy { get; set; }

        public bool IsConfigurationPolicy
        {
            get
            {
                return CleanupPolicy != null && !CleanupPolicy.ConfigurationId.IsNullOrEmpty() && CleanupPolicy.ConfigurationId == Configuration?.Id;
            }
        }


        public bool IsProjectPolicy
        {
            get
            {
                // The project id falls back to the configuration's own project when Project is
                // unset; if both are null, projectId is null and no project policy matches.
                var projectId = Project?.Id ?? Configuration?.Project?.Id;
                return CleanupPolicy != null && !CleanupPolicy.ProjectId.IsNullOrEmpty() 
                    && CleanupPolicy.ConfigurationId.IsNullOrEmpty() && CleanupPolicy.ProjectId == projectId;
            }
        }


        public bool IsGlobalPolicy
        {
            // A missing policy counts as global, as does one with neither a project id nor a
            // configuration id.
            get { return CleanupPolicy == null || ( CleanupPolicy.ProjectId.IsNullOrEmpty() && CleanupPolicy.ConfigurationId.IsNullOrEmpty() ); }
        }

    }
}
