/*
 * Contract for a view model editing a build cleanup policy that applies at global, project or
 * configuration level, exposing the policy, its owning project or configuration, and which level
 * it is.
 */
using Continua.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;

namespace Continua.Web.Builds.Models
{
    public interface ICleanupModel
    {
        BuildCleanupPolicyDTO CleanupPolicy { get; set; }
        bool IsConfigurationPolicy { get; }
        bool IsGlobalPolicy { get; }
        bool IsProjectPolicy { get; }
        Continua.Modules.Builds.Common.Services.DataTransferObjects.ConfigurationDTO Configuration { get; set; }
        Continua.Common.Services.DataTransferObjects.ProjectDTO Project { get; set; }
    }
}
