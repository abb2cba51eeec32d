/*
 * Passed to CreateBuildInformation to choose fail, overwrite or ignore.
 */
namespace Continua.Modules.Builds.EventHandlers.PlugIns;

public enum OctopusDeployOverwriteMode
{
    FailIfExists,
    OverwriteExisting,
    IgnoreIfExists
}
