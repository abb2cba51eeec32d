// Part of the server stand-in (stubs/ServerCore): what a configuration keeps besides its workflow: its queue and stage
// conditions, its report definitions and how the branches of its repositories are mapped to one another.
using System;
using System.Collections.Generic;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;

namespace Continua.ServerCore.EventHandlers
{
	public partial class Configuration
	{
		/// <summary>
		/// The conditions a build must meet to be queued or to run a stage, as they were saved.
		/// </summary>
		public List<ConfigurationConditionDTO> Conditions { get; } = new List<ConfigurationConditionDTO>();

		/// <summary>
		/// The reports its builds make, in their run order.
		/// </summary>
		public List<BuildReportDefinitionDTO> Reports { get; } = new List<BuildReportDefinitionDTO>();

		public List<BranchMapping> BranchMappings { get; } = new List<BranchMapping>();
	}

	/// <summary>
	/// A branch of one of a configuration's repositories that a build on a branch of another of them uses.
	/// </summary>
	public class BranchMapping
	{
		public BranchMapping(Guid repositoryId, string branch, Guid mappedRepositoryId, string mappedBranch)
		{
			RepositoryId = repositoryId;
			Branch = branch;
			MappedRepositoryId = mappedRepositoryId;
			MappedBranch = mappedBranch;
		}

		public Guid RepositoryId { get; }

		public string Branch { get; }

		public Guid MappedRepositoryId { get; }

		public string MappedBranch { get; }
	}
}
