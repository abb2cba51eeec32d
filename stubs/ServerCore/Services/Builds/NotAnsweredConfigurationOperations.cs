// Stand-in for the server core: the configuration service operations that this server does not answer yet. Each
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
	public partial class ConfigurationService
	{
		public ConfigurationConditionDTO SaveConfigurationCondition(Guid projectId, Guid configurationId, ConfigurationConditionDTO condition)
		{
			throw ServiceHelpers.NotAnswered("IConfigurationService.SaveConfigurationCondition");
		}

		public ConfigurationConditionDTO DeleteConfigurationCondition(Guid projectId, Guid configurationId, Guid id)
		{
			throw ServiceHelpers.NotAnswered("IConfigurationService.DeleteConfigurationCondition");
		}

		public BuildReportDefinitionDTO SaveReportDefinition(BuildReportDefinitionDTO report, ConfigurationDTO configuration)
		{
			throw ServiceHelpers.NotAnswered("IConfigurationService.SaveReportDefinition");
		}

		public bool DeleteReportDefinition(Guid id)
		{
			throw ServiceHelpers.NotAnswered("IConfigurationService.DeleteReportDefinition");
		}

		public List<TaggingActionType> GetSupportedTaggingActionTypes(Guid configurationId)
		{
			throw ServiceHelpers.NotAnswered("IConfigurationService.GetSupportedTaggingActionTypes");
		}

		public bool CanTagExistingTagChanges(Guid configurationId)
		{
			throw ServiceHelpers.NotAnswered("IConfigurationService.CanTagExistingTagChanges");
		}

		public IEnumerable<Suggestion> GetQuerySuggestions(Guid? projectId, Guid? configurationId, QuerySuggestionFor suggestionsFor, string current)
		{
			throw ServiceHelpers.NotAnswered("IConfigurationService.GetQuerySuggestions");
		}

		public ConfigurationRepositoryBranchMappingsDTO GetRepositoryBranchDefaultsAndMappings(Guid configurationId, Guid repositoryId)
		{
			throw ServiceHelpers.NotAnswered("IConfigurationService.GetRepositoryBranchDefaultsAndMappings");
		}

		public ConfigurationRepositoryBranchMappingsDTO SaveRepositoryBranchMappings(ConfigurationRepositoryBranchMappingsDTO mappings)
		{
			throw ServiceHelpers.NotAnswered("IConfigurationService.SaveRepositoryBranchMappings");
		}

		public List<RepositoryBranchDTO> GetRepositoryBranchMappingsForBranch(Guid configurationId, Guid repositoryId, string branch)
		{
			throw ServiceHelpers.NotAnswered("IConfigurationService.GetRepositoryBranchMappingsForBranch");
		}

		public List<string> GetMappedRepositoryBranches(Guid configurationId, Guid repositoryId, List<string> branches)
		{
			throw ServiceHelpers.NotAnswered("IConfigurationService.GetMappedRepositoryBranches");
		}

		public IEnumerable<BuildDTO> GetAllBuildsForChangeset(Guid changesetId, Paging paging)
		{
			throw ServiceHelpers.NotAnswered("IConfigurationService.GetAllBuildsForChangeset");
		}

		public IEnumerable<BuildDTO> GetConfigurationBuildsForChangeset(Guid configurationId, Guid changesetId, Paging paging, bool includeRunning)
		{
			throw ServiceHelpers.NotAnswered("IConfigurationService.GetConfigurationBuildsForChangeset");
		}

		public PlugInDescription GetActionByName(Guid configurationId, string name)
		{
			throw ServiceHelpers.NotAnswered("IConfigurationService.GetActionByName");
		}

		public IList<PlugInDescriptionSlim> GetActionDescriptionsSlim(Guid configurationId)
		{
			throw ServiceHelpers.NotAnswered("IConfigurationService.GetActionDescriptionsSlim");
		}

		public void ValidateAction(PlugInDTO action, Guid configurationId)
		{
			throw ServiceHelpers.NotAnswered("IConfigurationService.ValidateAction");
		}

		public IEnumerable<WorkspaceRuleDTO> ValidateWorkspaceRules(Guid configurationId, string rules)
		{
			throw ServiceHelpers.NotAnswered("IConfigurationService.ValidateWorkspaceRules");
		}

		public IEnumerable<WorkspaceRuleDTO> ValidateWorkspaceRepositoryRules(Guid configurationId, string rules)
		{
			throw ServiceHelpers.NotAnswered("IConfigurationService.ValidateWorkspaceRepositoryRules");
		}

		public IEnumerable<ArtifactRuleDTO> ValidateArtifactRules(Guid configurationId, string rules)
		{
			throw ServiceHelpers.NotAnswered("IConfigurationService.ValidateArtifactRules");
		}
	}
}
