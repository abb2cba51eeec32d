/*
 * Declares the calls used to work with an Octopus Deploy server: looking up spaces, projects,
 * channels, environments and machines, creating build information and releases, deploying
 * releases, and reading deployment task status. SetUpClient takes the API URL and key. The string
 * ids returned by the lookups match the id parameters of calls such as CreateRelease and
 * DeployRelease. Messages is a settable list of strings on the manager.
 */
using Continua.Modules.Builds.API.Common;
using Continua.Modules.Builds.EventHandlers.PlugIns;
using Continua.Modules.Builds.EventHandlers.PlugIns.OctopusDeploy;
using System.Collections.Generic;

namespace Continua.Modules.Builds.EventHandlers.OctopusDeploy;

public interface IOctopusDeployManager
{
    void SetSpace(string spaceId);
        
    string GetSpaceId(string spaceName);

    string CreateBuildInformation(string projectId, string packageId, string releaseVersionNumber, IBuildInformation buildInformation, OctopusDeployOverwriteMode overwriteMode);
    
    List<string> Messages { get; set; }

    void SetUpClient(string octopusApiUrl, string apiKey);

    ProjectDetails GetProjectDetails(string projectName);

    /// <summary>
    /// Takes a default package version plus a dictionary of supplied versions keyed by string.
    /// </summary>
    List<PackageVersion> GetDeploymentPackageVersions(string deploymentProcessId, string defaultPackageVersion, Dictionary<string, string> suppliedPackageVersions);

    string GetReleaseVersion(string projectId, string versionNumber);

    string GetLatestReleaseVersion(string projectId, string channelId);

    List<string> GetEnvironmentIds(List<string> environmentNames, string releaseId);

    List<string> GetMachineIds(List<string> specificMachines);

    /// <summary>
    /// Returns a list and also reports, through the out parameter, the names of variables that
    /// could not be edited.
    /// </summary>
    List<string> UpdateProjectVariableSet(string projectVariableSetId, Dictionary<string, string> projectVariablesDict, out List<string> nonEditableVariableNames);

    DeploymentTaskStatusDetails GetDeploymentTaskStatusDetails(string deploymentTaskId);

    string CreateRelease(string projectId, string channelId, string releaseVersionNumber, List<PackageVersion> deploymentPackageVersions, string releaseNotes);

    string DeployRelease(string projectId, string releaseId, string deployToEnvironmentId, List<string> specificMachineIds, bool forcePackageDownload, bool forceRedeployment, string deploymentActionType);

    string GetCurrentEnvironmentRelease(string projectId, string environmentId);

    string GetEnvironmentId(string environmentName);

    string GetChannelId(string projectId, string channelName);
}
