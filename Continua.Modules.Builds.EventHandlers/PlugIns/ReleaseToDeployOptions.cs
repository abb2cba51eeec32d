/*
 * Five ways to choose which release to deploy, with implicit values 0 to 4.
 */
namespace Continua.Modules.Builds.EventHandlers.PlugIns;

public enum ReleaseToDeployOptions
{
    ReleaseCreatedByThisEventHandler,
    HighestReleaseVersionForProject,
    SpecificReleaseVersion,
    LatestReleaseCreatedByThisBuild,
    HighestReleaseVersionForProjectAndChannel
}
