namespace Continua.Modules.Builds.API.Repositories
{
    /// <summary>
    /// Defines the source of repository branches to monitor for changesets.
    /// </summary>
    public enum BranchMonitorType
    {
        /// <summary>
        /// Monitor one configured branch only.
        /// </summary>
        SingleBranch,
        AllBranches,
        /// <summary>
        /// Monitor branches whose names match a configured pattern.
        /// </summary>
        ByPattern
    }
}
