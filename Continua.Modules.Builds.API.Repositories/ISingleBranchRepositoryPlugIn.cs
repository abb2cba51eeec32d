using JetBrains.Annotations;

namespace Continua.Modules.Builds.API.Repositories
{
    /// <summary>
    /// Implemented by plug-ins that watch exactly one named branch.
    /// </summary>
    [PublicAPI]
    public interface ISingleBranchRepositoryPlugIn
    {
        /// <summary>
        /// The repository branch to monitor for changes.
        /// </summary>
        [PublicAPI]
        string Branch { get; set; }
    }
}
