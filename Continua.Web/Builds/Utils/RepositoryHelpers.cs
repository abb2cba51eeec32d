/*
 * Rewrites repository and changeset DTOs in place before they are shown or stored. The
 * disabled-time helpers pass each window's start and end through the web Helpers time conversions
 * with the given offset info. The comment helpers replace each changeset comment with the HTML
 * returned by IssueRegex. Since every method overwrites fields on the objects passed in, callers
 * see the changed values and the original values are not kept.
 */
using System.Collections.Generic;
using Continua.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;

namespace Continua.Web.Builds.Utils
{
    public static class RepositoryHelpers
    {
        public static void DisabledTimesToClientTime ( RepositoryDTO repository, TimeZoneOffsetInfo offsetInfo )
        {
            // A null DisabledTimes list is left alone; otherwise both ends of every window are
            // overwritten with client-time values.
            if ( repository.DisabledTimes == null )
                return;
            foreach ( var disabledTime in repository.DisabledTimes )
            {
                disabledTime.FromTime = Continua.Web.Helpers.ToClientTime( disabledTime.FromTime, offsetInfo );
                disabledTime.ToTime = Continua.Web.Helpers.ToClientTime( disabledTime.ToTime, offsetInfo );
            }
        }


        public static void DisabledTimesToUTCTime ( RepositoryDTO repository, TimeZoneOffsetInfo offsetInfo )
        {
            // A null DisabledTimes list is left alone; otherwise both ends of every window are
            // overwritten with UTC values computed from the same offset info.
            if ( repository.DisabledTimes == null )
                return;
            foreach ( var disabledTime in repository.DisabledTimes )
            {
                disabledTime.FromTime = Continua.Web.Helpers.ToUTCTime( disabledTime.FromTime, offsetInfo );
                disabledTime.ToTime = Continua.Web.Helpers.ToUTCTime( disabledTime.ToTime, offsetInfo );
            }
        }

        /// <summary>
        /// Adds links to messages in changeset comments.
        /// </summary>
        /// <param name="changeset">The changeset.</param>
        public static void ChangesetCommentLinks( ChangesetDTO changeset )
        {
            // IssueRegex receives the whole changeset rather than only its comment, and its result
            // replaces Comment.
            changeset.Comment = IssueRegex.ReplaceIssueLinksInChangesetCommentHtml( changeset );
        }

        /// <summary>
        /// Adds links to messages in changeset comments.
        /// </summary>
        /// <param name="changesets">The changesets.</param>
        public static void ChangesetCommentLinks( IList<ChangesetDTO> changesets )
        {
            // A null list is ignored, and each entry is handed to the single-changeset overload,
            // which updates it in place.
            if ( changesets == null )
                return;

            foreach ( var changeset in changesets )
            {
                ChangesetCommentLinks( changeset );
            }
        }

    }
}
