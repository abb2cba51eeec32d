using JetBrains.Annotations;

namespace Continua.Modules.Builds.API.Repositories
{
    /// <summary>
    /// Specific values relating to repository entities.
    /// </summary>
    [PublicAPI]
    public static class RepositoryConstants
    {
        /// <summary>
        /// The comment attached to the base changeset in the UI
        /// </summary>
        public const string InitialChangesetComment = "Continua CI initial changeset detection";

        /// <summary>
        /// The 2xxx number space is for repo plugins
        /// </summary>
        public static class EntityTypeId
        {
            /// <summary>
            /// Repository entity type ids lie in the 2000 range; the offsets below must not collide
            /// with other ids there.
            /// </summary>
            private const int Start = 2000;

            /// <summary>
            /// Evaluates to 2002.
            /// </summary>
            public const int Repository = Start + 2;
            /// <summary>
            /// Evaluates to 2005.
            /// </summary>
            public const int TagAwareRepository = Start + 5;
        }
    }
}
