/*
 * Adds eight build event handler plug-in types to one registry by a single static Register call,
 * and keeps no state of its own.
 */
using Continua.Modules.Builds.API.Common;
using Continua.Modules.Builds.API.EventHandlers;
using Continua.Modules.Builds.EventHandlers.PlugIns;
using Continua.Shared.Extensibility;

namespace Continua.Modules.Builds.EventHandlers
{
    public static class BuildEventHandlerPlugInRegistration
    {
        /// <summary>
        /// Each line registers one handler type. A new handler type has to get its own line here.
        /// </summary>
        public static void Register()
        {
            // All eight calls go through the same closed generic
            // TypeRegistry<BuildEventHandlerPlugIn>, so every type is registered under the
            // BuildEventHandlerPlugIn base.
            TypeRegistry<BuildEventHandlerPlugIn>.Register<GitHubStatusBuildEventHandlerPlugIn>();
            TypeRegistry<BuildEventHandlerPlugIn>.Register<TagRepositoryBuildEventHandlerPlugIn>();
            TypeRegistry<BuildEventHandlerPlugIn>.Register<OctopusDeployBuildEventHandlerPlugIn>();
            TypeRegistry<BuildEventHandlerPlugIn>.Register<StashBuildEventHandlerPlugin>();
            TypeRegistry<BuildEventHandlerPlugIn>.Register<PersistVariableBuildEventHandlerPlugIn>();
            TypeRegistry<BuildEventHandlerPlugIn>.Register<GitHubReleaseBuildEventHandlerPlugIn>();
            TypeRegistry<BuildEventHandlerPlugIn>.Register<HttpRequestBuildEventHandlerPlugIn>();
            TypeRegistry<BuildEventHandlerPlugIn>.Register<LoadVariableBuildEventHandlerPlugIn>();
        }
    }
}
