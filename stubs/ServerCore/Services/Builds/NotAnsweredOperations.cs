// Stand-in for the server core: the operations of the builds contracts that this server does not answer yet. Each
// ends in a fault that names it, so that a caller fails at once rather than waiting.
using System;
using System.Collections.Generic;
using System.IO;
using Continua.API.PlugIns;
using Continua.Common.Enums;
using Continua.Common.Expressions.DataTransferObjects;
using Continua.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Agents;
using Continua.Modules.Builds.Common.Services;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Enums;
using Continua.Plugins.DTO;
using Continua.Shared;
using Continua.Shared.PropertyCollectors.DTO;
using Continua.Stepping.Common;
using Continua.Variables.Common.DataTransferObjects;

namespace Continua.Server.Services
{
	public partial class BuildExpirationPolicyService
	{
		public BuildCleanupPolicyRuleDTO RemoveRuleOverrideById(Guid id)
		{
			throw ServiceHelpers.NotAnswered("IBuildExpirationPolicyService.RemoveRuleOverrideById");
		}
	}

	public partial class BuildService
	{
		public string GetQueueOptionsTabSequence(Guid configurationId)
		{
			throw ServiceHelpers.NotAnswered("IBuildService.GetQueueOptionsTabSequence");
		}

		public BuildDTO PromoteStage(Guid stageId, Dictionary<string, string> variables)
		{
			throw ServiceHelpers.NotAnswered("IBuildService.PromoteStage");
		}

		public (bool success, string status) RequeueStage(Guid stageId, int configurationVersion)
		{
			throw ServiceHelpers.NotAnswered("IBuildService.RequeueStage");
		}

		public void EndQuietPeriod(int buildId)
		{
			throw ServiceHelpers.NotAnswered("IBuildService.EndQuietPeriod");
		}

		public void SkipQueueConditions(int buildId)
		{
			throw ServiceHelpers.NotAnswered("IBuildService.SkipQueueConditions");
		}
	}

	public partial class BuildUIService
	{
		public string GetExpandedReportFilePath(int buildId, string reportName)
		{
			throw ServiceHelpers.NotAnswered("IBuildUIService.GetExpandedReportFilePath");
		}

		public StageRequeueDetailsDTO GetStageRequeueDetails(Guid stageId)
		{
			throw ServiceHelpers.NotAnswered("IBuildUIService.GetStageRequeueDetails");
		}

		public int GetPageSizeFromServerProperty(string propertyName)
		{
			throw ServiceHelpers.NotAnswered("IBuildUIService.GetPageSizeFromServerProperty");
		}
	}

	public partial class ConfigurationService
	{
		public IEnumerable<string> GetRepoFileList(Guid repositoryId, string path)
		{
			throw ServiceHelpers.NotAnswered("IConfigurationService.GetRepoFileList");
		}
	}

	public partial class RepositoryService
	{
		public IEnumerable<Suggestion> GetQuerySuggestions(Guid? repositoryId, Guid? configurationId, Guid? projectId, string current)
		{
			throw ServiceHelpers.NotAnswered("IRepositoryService.GetQuerySuggestions");
		}

		public IEnumerable<RepositoryDTO> GetBranchAwareReposForConfig(Guid configurationId)
		{
			throw ServiceHelpers.NotAnswered("IRepositoryService.GetBranchAwareReposForConfig");
		}

		public IList<BranchAwareRepositoryDetailsDTO> GetListOfBranchAwareRepositoryDetails(IList<Guid> repositoryIds)
		{
			throw ServiceHelpers.NotAnswered("IRepositoryService.GetListOfBranchAwareRepositoryDetails");
		}

		public PageableEnumeration<ChangesetDTO> GetChangesetsForUserPaged(Guid userId, Paging paging, Guid? repositoryId = null)
		{
			throw ServiceHelpers.NotAnswered("IRepositoryService.GetChangesetsForUserPaged");
		}

		public string ResolveChangesetError(Guid changesetId)
		{
			throw ServiceHelpers.NotAnswered("IRepositoryService.ResolveChangesetError");
		}
	}

	public partial class FileStreamingService : IFileStreamingService
	{
		public Stream GetLogFileStream(int buildId, string path)
		{
			throw ServiceHelpers.NotAnswered("IFileStreamingService.GetLogFileStream");
		}
	}
}
