/*
 * Extends SectionModel with a configuration summary and a list of repository models.
 */
using Continua.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using System.Collections.Generic;

namespace Continua.Web.Builds.Models
{
	public class ConfigurationsSectionModel : SectionModel
	{
		public ConfigurationSummaryDTO Configuration { get; set; }

		/// <summary>
		/// Configuration stays null here, and Repositories starts empty.
		/// </summary>
		public ConfigurationsSectionModel(TimeZoneOffsetInfo timeZoneOffsetInfo) : base(timeZoneOffsetInfo)
		{
			this.Repositories = new List<RepositoryModel>();
		}

		/// <summary>
		/// Repositories is not set by this constructor and stays null. Configuration comes from the
		/// summary.
		/// </summary>
		public ConfigurationsSectionModel(TimeZoneOffsetInfo timeZoneOffsetInfo, GlobalSummaryDTO summary, IEnumerable<ActivityDTO> activities = null) : base(timeZoneOffsetInfo, summary, activities)
		{
			this.Configuration = summary.Configuration;
		}

		public List<RepositoryModel> Repositories { get; set; }
	}
}
