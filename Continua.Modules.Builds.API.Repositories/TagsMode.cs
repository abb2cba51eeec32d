namespace Continua.Modules.Builds.API.Repositories
{
    /// <summary>
    /// The order of values matters if the mode is stored as a number.
    /// </summary>
    public enum TagsMode
    {
        /// <summary>
        /// Repository tags will be ignored during a change check.
        /// </summary>
        Ignore,

        /// <summary>
        /// Tags will be queried during a change check, but not treated as changesets.
        /// Instead, tags will be used for information purposes and triggers about a changeset when detected.
        /// </summary>
        Detect,

        /// <summary>
        /// Tags will be queried during a change check, and will list as a changeset.
        /// A build will be triggered for each detected tag.
        /// </summary>
        DetectAndListAsNewChangeset
    }
}
