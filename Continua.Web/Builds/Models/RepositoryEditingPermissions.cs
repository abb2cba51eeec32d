/*
 * Holds six read-only flags for repository actions, one for each pairing of action (edit, or check
 * for changes) and scope (global, project, configuration). The values are fixed at construction
 * and cannot change afterwards.
 */
namespace Continua.Web.Builds.Models
{
    /// <summary>
    /// What the user may do with repositories at each scope: edit them, and check them for changes.
    /// </summary>
    public class RepositoryEditingPermissions
    {
        /// <summary>
        /// Arguments go by position: the three edit flags in global, project, configuration order,
        /// then the three check flags in the same order; swapping two of them still compiles.
        /// </summary>
        public RepositoryEditingPermissions(bool hasGlobalEditPerms, bool hasProjectEditPerms, bool hasConfigEditPerms,
            bool hasGlobalCheckRepositoryPerms, bool hasProjectCheckRepositoryPerms, bool hasConfigCheckRepositoryPerms)
        {
            HasGlobalEditPerms = hasGlobalEditPerms;
            HasProjectEditPerms = hasProjectEditPerms;
            HasConfigEditPerms = hasConfigEditPerms;
            HasGlobalCheckRepositoryPerms = hasGlobalCheckRepositoryPerms;
            HasProjectCheckRepositoryPerms = hasProjectCheckRepositoryPerms;
            HasConfigCheckRepositoryPerms = hasConfigCheckRepositoryPerms;
        }

        public bool HasGlobalEditPerms { get; }
        public bool HasProjectEditPerms { get; }
        public bool HasConfigEditPerms { get; }
        public bool HasGlobalCheckRepositoryPerms { get; }
        public bool HasProjectCheckRepositoryPerms { get; }
        public bool HasConfigCheckRepositoryPerms { get; }
    }
}
