using Continua.Modules.Builds.API.Common;
using JetBrains.Annotations;
using System.Collections.Generic;

namespace Continua.Modules.Builds.API.Repositories
{
    /// <summary>
    /// For repositories whose revisions carry no natural order, so the plug-in supplies ordering
    /// numbers.
    /// </summary>
    [PublicAPI]
    public interface IOrderedChangesetRepositoryPlugIn
    {
        /// <summary>
        /// A collection of updates to the changeset ordering.  Can be used to update revisions stored against changesets.
        /// </summary>
        [PublicAPI]
        Dictionary<string, int> ChangesetOrderingUpdates { get; }

        /// <summary>
        /// Updates the changeset ordering based on the changesets discovered.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="changesets">The changesets.</param>
        /// <param name="workingFolder">The working folder.</param>
        void UpdateChangesetOrdering(IRepositoryExecutionContext context, List<IChangeset> changesets, string workingFolder);

        /// <summary>
        /// The permitted length of a changeset revision.  Changesets with revisions beyond that length might not be identifiable.
        /// </summary>
        int OrderingRevisionLength { get; }
    }
}
