using Continua.Modules.Builds.API.Common;
using JetBrains.Annotations;

namespace Continua.Modules.Builds.API.Repositories
{
    /// <summary>
    /// Path must be unique per branch; displayName is optional and only for presentation.
    /// </summary>
    [PublicAPI]
    public interface IRepositoryBranchFactory
    {
        /// <summary>
        /// Creates a new repository branch.
        /// </summary>
        /// <param name="path">A unique path for the branch.</param>
        /// <param name="displayName">An optional display name for the branch.</param>
        IRepositoryBranch Create(string path, string displayName = null);
    }
}
