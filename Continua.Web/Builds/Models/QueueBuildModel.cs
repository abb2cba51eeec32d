/*
 * Carries the options for queueing a build: priority, changeset association, a comment and flags
 * to force a repository check, accumulate changes, skip queue conditions and ignore missing
 * repositories. All start at their defaults.
 */
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Enums;

namespace Continua.Web.Builds.Models
{
	public class QueueBuildModel
	{
		public BuildPriority Priority { get; set; }
		public BuildChangesetAssociationOptions ChangesetAssociation { get; set; }
		public bool ForceRepositoryCheck { get; set; }
		public bool DefaultAccumulateChanges { get; set; }
		public bool SkipQueueConditions { get; set; }
		public string Comment { get; set; }
		public bool IgnoreMissingRepos { get; set; }

		public QueueBuildModel() { }
	}
}
