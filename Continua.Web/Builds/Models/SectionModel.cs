/*
 * Gathers what a configuration page shows: paged builds, paged changesets and activities, with the
 * time zone for showing times. The first constructor starts every collection empty. The second
 * fills builds and activities from a summary and an activity list, keeping the empty ones where
 * those are null.
 */
using System.Collections.Generic;
using Continua.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Shared;

namespace Continua.Web.Builds.Models
{
    /// <summary>
    /// What the configuration pages show: its recent builds, changesets and activity.
    /// </summary>
    public class SectionModel
    {
        public SectionModel(TimeZoneOffsetInfo timeZoneOffsetInfo)
        {
            TimeZoneOffsetInfo = timeZoneOffsetInfo;
            HistoryBuilds = new PageableEnumeration<BuildDTO>();
            ChangeSets = new PageableEnumeration<ChangesetDTO>();
            Activities = new List<ActivityDTO>();
        }

        /// <summary>
        /// The summary must not be null. ChangeSets stays empty because only HistoryBuilds is taken
        /// from the summary.
        /// </summary>
        public SectionModel(TimeZoneOffsetInfo timeZoneOffsetInfo, GlobalSummaryDTO summary, IEnumerable<ActivityDTO> activities)
            : this(timeZoneOffsetInfo)
        {
            HistoryBuilds = summary.HistoryBuilds ?? HistoryBuilds;
            Activities = activities ?? Activities;
        }

        public TimeZoneOffsetInfo TimeZoneOffsetInfo { get; set; }

        public PageableEnumeration<BuildDTO> HistoryBuilds { get; set; }

        public PageableEnumeration<ChangesetDTO> ChangeSets { get; set; }

        public IEnumerable<ActivityDTO> Activities { get; set; }
    }
}
