/*
 * Scope choices for a key, from one per build to a custom key, each with Description text for
 * display.
 */
using System.ComponentModel;

namespace Continua.Modules.Builds.EventHandlers.PlugIns;

public enum BitbucketServerKeyTypes
{
    [Description("Unique to this build")]
    PerBuild,
    [Description("Unique to the configuration")]
    PerConfiguration,
    [Description("Unique to the project")]
    PerProject,
    [Description("Custom key")]
    Custom
}
