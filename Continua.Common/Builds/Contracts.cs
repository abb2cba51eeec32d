/*
 * Declares the WCF service contracts through which clients reach the build server: projects,
 * variables, builds and their dashboard views, logs, artifacts, unit tests, configurations,
 * metrics, repositories, agents, shared resources, cleanup policies, issue connectors, import and
 * export, triggers and build event handlers. The interfaces declare operations only, each marked
 * [OperationContract], and hold no state. Builds are addressed by int id, while projects,
 * configurations, repositories, agents and stages use Guids, with slugs and names as alternative
 * keys for projects and configurations. Many reads take a Paging argument and return
 * PageableEnumeration, and several operations return named value tuples instead of DTOs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceModel;
using Continua.API.PlugIns;
using Continua.Common.Expressions.DataTransferObjects;
using Continua.Common.Services.DataTransferObjects;
using Continua.Common.Enums;
using Continua.Modules.Builds.Common.Agents;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Enums;
using Continua.Plugins.DTO;
using Continua.Shared;
using Continua.Shared.PropertyCollectors.DTO;
using Continua.Stepping.Common;
using Continua.Variables.Common.DataTransferObjects;

namespace Continua.Modules.Builds.Common.Services.Contracts
{
	/// <summary>
	/// Projects are reached by Guid id or by slug; ResolveProjectEntity and ResolveProject both
	/// take a slug but return the securable entity and the full ProjectDTO respectively.
	/// </summary>
	[ServiceContract]
	public interface IProjectService
	{
		[OperationContract]
		SecurableEntityDTO ResolveProjectEntity(string slug);

		[OperationContract]
		ProjectDTO ResolveProject(string slug);

		/// <summary>
		/// These two permission checks take an array of permission names, whereas
		/// DoesProjectHavePermissions takes a single name and a project id.
		/// </summary>
		[OperationContract]
		bool DoesAnyProjectHaveAnyPermission(string[] permissions);

		[OperationContract]
		bool DoesAnyConfigurationHaveAnyPermission(string[] permissions);

		[OperationContract]
		bool DoesProjectHavePermissions(Guid projectId, string permission);

		[OperationContract]
		ProjectDTO GetProjectById(Guid id);

		/// <summary>
		/// includeVariables defaults to false and variableNamespace to null, so a call with only a
		/// slug does not ask for variables.
		/// </summary>
		[OperationContract]
		ProjectDTO GetProjectBySlug(string slug, bool includeVariables = false, NamedEntityDTO variableNamespace = null);

		[OperationContract]
		int GetProjectCount();

		[OperationContract]
		PageableEnumeration<ProjectDTO> GetProjectsPaged(Paging paging, string permission = null);

		/// <summary>
		/// maxConfigurations is required here, unlike the view-data operations of IBuildUIService,
		/// where it defaults to 0.
		/// </summary>
		[OperationContract]
		PageableEnumeration<EntityDTO> GetProjectsAsEntities(Paging paging, int maxConfigurations);

		[OperationContract]
		IEnumerable<SecurableEntityDTO> GetAllNotArchivedProjectsAsSecurableEntities();

		[OperationContract]
		IList<ProjectDTO> GetListOfProjectsWhereConfigurationsHavePermissions(string projectPermission, string configurationPermission);

		[OperationContract]
		ProjectDTO AddProject(ProjectDTO project);

		[OperationContract]
		ProjectDTO UpdateProject(ProjectDTO project);

		[OperationContract]
		ProjectDTO UpdateProjectAndConfigurations(ProjectDTO project);

		/// <summary>
		/// Returns a ProjectDTO; the RepositoryCloneActionDTO sequence travels with the request,
		/// and clonePermissions is a plain flag with no default.
		/// </summary>
		[OperationContract]
		ProjectDTO CloneProject(Guid projectId, string newProjectName, IEnumerable<RepositoryCloneActionDTO> repositoryCloneActions, bool clonePermissions);

		[OperationContract]
		void DeleteProject(Guid id);
	}

	[ServiceContract]
	public interface IVariablesService
	{
		/// <summary>
		/// Application and environment variables take an optional namespace, null by default, and
		/// project variables take a required project id; the write operations below instead share
		/// an optional projectId.
		/// </summary>
		[OperationContract]
		IEnumerable<VariableDTO> GetApplicationVariables(NamedEntityDTO variableNamespace = null);

		[OperationContract]
		IEnumerable<VariableDTO> GetEnvironmentVariables(NamedEntityDTO variableNamespace = null);

		[OperationContract]
		IEnumerable<VariableDTO> GetProjectVariables(Guid projectId);

		[OperationContract]
		VariableDTO GetApplicationVariable(Guid id);

		[OperationContract]
		VariableDTO AddVariable(VariableDTO variable, Guid? projectId = null);

		[OperationContract]
		VariableDTO UpdateVariable(VariableDTO variable, Guid? projectId = null);

		[OperationContract]
		void DeleteVariable(Guid id, Guid? projectId = null);

		/// <summary>
		/// Returns a named tuple rather than a DTO; both ids are nullable but have no default, so
		/// callers pass each one, null included.
		/// </summary>
		[OperationContract]
		(VariableReferenceReplacementStatus status, string message) GetVariableReferenceReplacementStatus(Guid? projectId, Guid? configurationId);
	}

	[ServiceContract]
	public interface IBuildUIService
	{
		/// <summary>
		/// fetchOptions.FetchType is a BuildSummaryFetchType bit set, e.g. Details | ChangeSet = 2
		/// + 16 = 18, and UnitTestViewType picks one UnitTestType; changesetPaging is optional and
		/// null when omitted.
		/// </summary>
		[OperationContract]
		BuildDTO GetBuildSummaryById(int id, BuildSummaryFetchOptions fetchOptions, Paging changesetPaging = null);

		[OperationContract]
		bool BuildHasNewFailedUnitTests(int id);

		/// <summary>
		/// The configuration with the name (or id) in the project with the slug; with SummaryFetchType.History also a page of its builds, newest first.
		/// </summary>
		[OperationContract]
		GlobalSummaryDTO GetConfigurationSummary(string projectSlug, string configuration, SummaryFetchType fetchType, Paging paging = null);

		[OperationContract]
		string GetExpandedReportFilePath(int buildId, string reportName);

		[OperationContract]
		StageRequeueDetailsDTO GetStageRequeueDetails(Guid stageId);

		/// <summary>
		/// Both unit-test reads take the same UnitTestSearchCriteria and Paging, one returning
		/// single tests and the other summaries.
		/// </summary>
		[OperationContract]
		PageableEnumeration<UnitTestDTO> GetUnitTestsForBuild(int buildId, UnitTestSearchCriteria criteria, Paging paging);

		[OperationContract]
		PageableEnumeration<UnitTestSummaryDTO> GetUnitTestsSummaryForBuildPaged(int buildId, UnitTestSearchCriteria criteria, Paging paging);

		[OperationContract]
		IEnumerable<MetricTotalDTO> GetUnitTestMetrics(int buildId);

		/// <summary>
		/// The four view operations share slug, paging, maxConfigurations = 0, updatedSince = null
		/// and configurationIdsHash = -1. C# compiles optional-parameter defaults into each calling
		/// assembly, so changing one of these values affects only callers that are rebuilt
		/// afterwards.
		/// </summary>
		[OperationContract]
		PageableEnumeration<ProjectTileViewDTO> GetTileViewData(string slug, Paging paging, int maxConfigurations = 0, DateTime? updatedSince = null, int configurationIdsHash = -1);

		[OperationContract]
		PageableEnumeration<ProjectDetailViewDTO> GetDetailViewData(string slug, Paging paging, int maxConfigurations = 0, DateTime? updatedSince = null, int configurationIdsHash = -1);

		[OperationContract]
		PageableEnumeration<ProjectListViewDTO> GetListViewData(string slug, Paging paging, int maxConfigurations = 0, DateTime? updatedSince = null, int configurationIdsHash = -1);

		/// <summary>
		/// Adds a CompletedBuildsFilter, None (0) by default, which the other three views lack.
		/// </summary>
		[OperationContract]
		PageableEnumeration<ProjectBuildsViewDTO> GetBuildsViewData(string slug, Paging paging, int maxConfigurations = 0, DateTime? updatedSince = null, int configurationIdsHash = -1, CompletedBuildsFilter completedBuildsFilter = CompletedBuildsFilter.None);

		[OperationContract]
		int GetPageSizeFromServerProperty(string propertyName);

		[OperationContract]
		BuildStatisticsDTO GetBuildStatisticsData(bool showDisabledConfigs);

		[OperationContract]
		IEnumerable<CCTrayProjectDTO> GetCCTrayData(string slug);

		[OperationContract]
		ConfigurationStatisticsDTO GetConfigStatistics(string projectSlug, string configurationName);
	}

	[ServiceContract]
	public interface IBuildService
	{
		/// <summary>
		/// Builds are keyed by int id here and configurations by Guid; Stop, ReQueue, Start and
		/// PromoteStage each return a BuildDTO.
		/// </summary>
		[OperationContract]
		BuildDTO GetBuildById(int id);

		[OperationContract]
		ConfigurationDTO GetConfigurationByBuildId(int buildId);

		[OperationContract]
		IEnumerable<IssueDTO> GetIssuesForBuild(int buildId);

		[OperationContract]
		CommentDTO AddBuildComment(int buildId, string comment);

		[OperationContract]
		CommentDTO UpdateBuildComment(int buildId, string commentHash, string comment);

		[OperationContract]
		bool DeleteBuildComment(int buildId, string commentHash);

		[OperationContract]
		BuildDTO Stop(int buildId);

		/// <summary>
		/// Returns a named tuple holding the build's configuration as an EntityWithProjectDTO and a
		/// flag named isOnlyBuildInVersion; decrementVersionCounter has no default and must be
		/// passed.
		/// </summary>
		[OperationContract]
		(EntityWithProjectDTO configuration, bool isOnlyBuildInVersion) DeleteBuild(int buildId, bool decrementVersionCounter);

		/// <summary>
		/// keep is passed with every StopAllBuildsActions value, StopAll, StopQueued and
		/// StopAllButLatest alike; the result is an int.
		/// </summary>
		[OperationContract]
		int StopAllBuildsForConfiguration(Guid configurationId, StopAllBuildsActions action, int keep);

		/// <summary>
		/// Only buildId and clientIpAddress are required; the rest default to false,
		/// BuildPriority.Normal (2), a null comment and null variables, so a bare call sends
		/// withOptions = false.
		/// </summary>
		[OperationContract]
		BuildDTO ReQueue(int buildId, string clientIpAddress, bool withOptions = false, bool skipQueueConditions = false, bool ignoreMissingRepositories = false, BuildPriority priority = BuildPriority.Normal, string comment = null, Dictionary<string, string> variables = null);

		/// <summary>
		/// Unlike ReQueue, Start has no defaults. changesets maps a Guid to a ChangesetIdentifier
		/// naming a branch, tag or revision, e.g. new
		/// ChangesetIdentifier(ChangesetIdentifierType.Revision, value), and variables is a
		/// string-to-string map.
		/// </summary>
		[OperationContract]
		BuildDTO Start(Guid configurationId, BuildPriority priority, BuildChangesetAssociationOptions changesetAssociation, bool forceRepositoryCheck, bool accumulateChanges, bool skipQueueConditions, string comment, Dictionary<string, string> variables, Dictionary<Guid, ChangesetIdentifier> changesets, string clientIpAddress);

		[OperationContract]
		IEnumerable<VariableDTO> ExpandVariablesForBuildStart(Guid configurationId, bool includePrompts);

		/// <summary>
		/// Takes a whole ConfigurationDTO rather than an id and returns ConfigurationVariableDTO,
		/// whose prompt fields (PromptType, option lists, validation expressions) the plain
		/// VariableDTO from ExpandVariablesForBuildStart lacks.
		/// </summary>
		[OperationContract]
		IEnumerable<ConfigurationVariableDTO> GetVariablesForBuild(ConfigurationDTO configuration, int buildId);

		/// <summary>
		/// The result maps each string key to a sequence of string key-value pairs.
		/// </summary>
		[OperationContract]
		IDictionary<string, IEnumerable<KeyValuePair<string, string>>> GetExpandedVariablePrompts(Guid configurationId);

		[OperationContract]
		string GetQueueOptionsTabSequence(Guid configurationId);

		[OperationContract]
		QueueConfigurationDetailsDTO GetQueueConfigurationDetailsByName(Guid projectId, string configurationName, Guid? repositoryId, string revision);

		[OperationContract]
		BuildDTO PromoteStage(Guid stageId, Dictionary<string, string> variables);

		/// <summary>
		/// Returns a named (success, status) tuple; configurationVersion is required.
		/// </summary>
		[OperationContract]
		(bool success, string status) RequeueStage(Guid stageId, int configurationVersion);

		[OperationContract]
		void EndQuietPeriod(int buildId);

		[OperationContract]
		void SkipQueueConditions(int buildId);

		[OperationContract]
		string[] TagBuild(int buildId, string[] tags, bool replace);

		[OperationContract]
		List<BuildTagDTO> GetTagsForBuild(int buildId);

		[OperationContract]
		void PinBuild(int buildId, string comment);

		[OperationContract]
		void UnpinBuild(int buildId);
	}

	/// <summary>
	/// Log state comes in two parts: CheckLogFile returns a LogFileStatus and a size in bytes as a
	/// tuple, and CheckLogDataBase returns a LogDatabaseStatus. The two enums number Exists
	/// differently.
	/// </summary>
	[ServiceContract]
	public interface IBuildLogService
	{
		[OperationContract]
		(LogFileStatus status, long sizeInBytes) CheckLogFile(int buildId);

		[OperationContract]
		LogDatabaseStatus CheckLogDataBase(int buildId);

		[OperationContract]
		string GenerateLogFile(int buildId, bool regenerateIfErrored);

		/// <summary>
		/// Returns (path, length, name) as a named tuple; IFileStreamingService.GetLogFileStream
		/// takes a build id and a path string.
		/// </summary>
		[OperationContract]
		(string path, long length, string name) GetLogFileDetails(int buildId);

		[OperationContract]
		IEnumerable<StageDTO> GetStagesFromLogFile(int buildId);

		[OperationContract]
		IEnumerable<ActionDTO> GetActionsFromLogFile(int buildId, Guid stageId, Guid? parentActionId, Guid? parentExecutionId);

		/// <summary>
		/// GetMessages reads by startRow and batchSize within one execution, optionally under a
		/// parentId; GetTailMessages takes the same ids without a position.
		/// </summary>
		[OperationContract]
		IList<Message> GetMessages(int buildId, Guid executionId, int? parentId, int startRow, int batchSize);

		[OperationContract]
		IList<Message> GetTailMessages(int buildId, Guid executionId, int? parentId);

		/// <summary>
		/// The three polling reads for stages, executions and actions take a nullable DateTime and
		/// an array of Guids; GetUpdatedOrNewMessagesForBuild instead takes a long and a maximum
		/// count.
		/// </summary>
		[OperationContract]
		IEnumerable<StageDTO> GetUpdatedOrNewStagesForBuild(int buildId, DateTime? lastStage, Guid[] stagesInProgress);

		[OperationContract]
		IEnumerable<NewExecutionDTO> GetUpdatedOrNewExecutionsForBuild(int buildId, DateTime? lastExecution, Guid[] executionsInProgress);

		[OperationContract]
		IEnumerable<NewActionDTO> GetUpdatedOrNewActionsForBuild(int buildId, DateTime? lastAction, Guid[] actionsInProgress);

		[OperationContract]
		IList<Message> GetUpdatedOrNewMessagesForBuild(int buildId, long lastMessage, int maximumCount);

		/// <summary>
		/// Its signature matches IBuildService.GetBuildById apart from the parameter name, so one
		/// public GetBuildById(int) on a class that implements both interfaces satisfies both,
		/// unless one of them is implemented explicitly.
		/// </summary>
		[OperationContract]
		BuildDTO GetBuildById(int buildId);
	}

	[ServiceContract]
	public interface IFileStreamingService
	{
		/// <summary>
		/// Returns a Stream; the caller owns it and should dispose it when done.
		/// </summary>
		[OperationContract]
		Stream GetLogFileStream(int buildId, string path);
	}

	[ServiceContract]
	public interface IArtifactService
	{
		[OperationContract]
		ArtifactDTO GetArtifact(int buildId, Guid artifactId);

		[OperationContract]
		PageableEnumeration<ArtifactDTO> GetArtifactsForBuild(int buildId, Paging paging);
	}

	[ServiceContract]
	public interface IUnitTestService
	{
		/// <summary>
		/// The three lookups below identify a test by a nullable configurationId, assembly,
		/// testNamespace, fixture and buildId; ShelveUnitTest instead takes a ShelveUnitTestDTO,
		/// and UnitTestShelvedFor answers with a ShelveFor value: Configuration, Project or Global.
		/// </summary>
		[OperationContract]
		void ShelveUnitTest(ShelveUnitTestDTO shelveDetails);

		[OperationContract]
		bool UnShelveUnitTest(Guid? configurationId, string assembly, string testNamespace, string fixture, int buildId);

		[OperationContract]
		ShelveFor UnitTestShelvedFor(Guid? configurationId, string assembly, string testNamespace, string fixture, int buildId);

		[OperationContract]
		UnitTestShelveDTO GetShelveInfo(Guid? configurationId, string assembly, string testNamespace, string fixture, int buildId);

		[OperationContract]
		UnitTestMessageDTO GetErrorMessageForUnitTest(Guid unitTestId);
	}

	[ServiceContract]
	public interface IConfigurationService
	{
		#region Configurations

		/// <summary>
		/// All three include flags default to false, so a call with only the id requests none of
		/// the extras.
		/// </summary>
		[OperationContract]
		ConfigurationDTO GetConfigurationById(Guid id, bool includeStages = false, bool includeConfigDetails = false, bool includeBuildEventHandlers = false);

		/// <summary>
		/// All five bool flags are false by default. Named arguments keep calls readable, since
		/// positional ones are easy to shift.
		/// </summary>
		[OperationContract]
		ConfigurationDTO GetConfigurationByName(Guid projectId, string name, bool includeStages = false, bool includeBuildEventHandlers = false, bool markOverriddenVariables = false, bool includeBuildCount = false, bool includeConfigDetails = false);

		[OperationContract]
		IEnumerable<ConfigurationDTO> GetConfigurations();

		[OperationContract]
		SecurableEntityWithProjectDTO GetConfigurationSecurableWithProject(Guid id);

		[OperationContract]
		SecurableEntityWithProjectDTO GetConfigurationSecurableWithProjectByName(Guid projectId, string name);

		[OperationContract]
		IList<ConfigurationDTO> GetConfigurationsForProject(Guid projectId, bool includeDisabled);

		[OperationContract]
		IEnumerable<ViewableConfigDTO> GetConfigurationsLite(Guid? projectId);

		[OperationContract]
		string AddConfigurationDetails(ConfigurationDetailsDTO details);

		[OperationContract]
		string SaveConfigurationDetails(ConfigurationDetailsDTO details);

		[OperationContract]
		void EnableConfiguration(Guid id);

		[OperationContract]
		void DeleteConfigurationByName(Guid projectId, string name);

		/// <summary>
		/// projectSlug and name locate the configuration; both flags are required, and the result
		/// is an int.
		/// </summary>
		[OperationContract]
		int ResetConfigurationByName(string projectSlug, string name, bool includePinnedBuilds, bool resetVersionCounter);

		/// <summary>
		/// Takes both a projectSlug and a projectId, plus the same RepositoryCloneActionDTO and
		/// clonePermissions pair as IProjectService.CloneProject.
		/// </summary>
		[OperationContract]
		ConfigurationDTO CloneConfiguration(string projectSlug, string name, string newConfigurationName, Guid projectId, IEnumerable<RepositoryCloneActionDTO> repositoryCloneActions, bool clonePermissions);

		[OperationContract]
		ConfigurationDTO AssignRepositoriesToConfig(Guid configurationId, IList<EntityDTO> repositories);

		[OperationContract]
		void UpdateRepositoryConfigurationAssignment(Guid configurationId, Guid repositoryId, bool updateIsAddition);

		[OperationContract]
		IEnumerable<PermissionDTO> GetPermissionsForConfigurations(bool includeProject);

		[OperationContract]
		IEnumerable<SecurableEntityDTO> GetSecurableConfigurationEntitiesForProject(Guid projectId, bool includeDisabled);

		[OperationContract]
		IEnumerable<EntityDTO> ClearVersioningOverridesForProject(Guid projectId);

		[OperationContract]
		IEnumerable<EntityDTO> GetOverridingConfigurationsForProject(Guid projectId);

		#endregion

		#region Variables

		/// <summary>
		/// Add and update take both configurationId and configurationName; delete takes only the
		/// two ids.
		/// </summary>
		[OperationContract]
		ConfigurationVariableDTO AddConfigurationVariable(ConfigurationVariableDTO variable, Guid configurationId, string configurationName);

		[OperationContract]
		ConfigurationVariableDTO UpdateConfigurationVariable(ConfigurationVariableDTO variable, Guid configurationId, string configurationName);

		[OperationContract]
		void DeleteConfigurationVariable(Guid variableId, Guid configurationId);

		#endregion

		#region Triggers, event handlers, conditions and reports

		[OperationContract]
		TriggerDTO GetTrigger(Guid id);

		/// <summary>
		/// SaveTrigger and SaveBuildEventHandler locate the configuration by projectId and name,
		/// while SaveConfigurationCondition uses projectId and configurationId.
		/// </summary>
		[OperationContract]
		TriggerDTO SaveTrigger(Guid projectId, string configurationName, TriggerDTO trigger);

		[OperationContract]
		TriggerDTO DeleteTrigger(Guid id);

		[OperationContract]
		BuildEventHandlerDTO GetBuildEventHandlerByCloneId(Guid cloneId, Guid configurationId);

		[OperationContract]
		BuildEventHandlerDTO SaveBuildEventHandler(Guid projectId, string configurationName, BuildEventHandlerDTO handler);

		[OperationContract]
		BuildEventHandlerDTO DeleteBuildEventHandler(Guid id, Guid configurationId);

		[OperationContract]
		ConfigurationConditionDTO SaveConfigurationCondition(Guid projectId, Guid configurationId, ConfigurationConditionDTO condition);

		[OperationContract]
		ConfigurationConditionDTO DeleteConfigurationCondition(Guid projectId, Guid configurationId, Guid id);

		/// <summary>
		/// Takes a whole ConfigurationDTO, while DeleteReportDefinition takes only the report id
		/// and returns a bool.
		/// </summary>
		[OperationContract]
		BuildReportDefinitionDTO SaveReportDefinition(BuildReportDefinitionDTO report, ConfigurationDTO configuration);

		[OperationContract]
		bool DeleteReportDefinition(Guid id);

		[OperationContract]
		List<TaggingActionType> GetSupportedTaggingActionTypes(Guid configurationId);

		[OperationContract]
		bool CanTagExistingTagChanges(Guid configurationId);

		[OperationContract]
		List<BuildTagDTO> GetTagsForConfiguration(Guid projectId, string name);

		#endregion

		#region Repositories and changesets

		/// <summary>
		/// Shares its name with the GetQuerySuggestions operations of IRepositoryService and
		/// IAgentRegistrationService but not their parameters; QuerySuggestionFor picks Variables,
		/// Conditions, Repositories or Agents.
		/// </summary>
		[OperationContract]
		IEnumerable<Suggestion> GetQuerySuggestions(Guid? projectId, Guid? configurationId, QuerySuggestionFor suggestionsFor, string current);

		[OperationContract]
		IEnumerable<string> GetRepoFileList(Guid repositoryId, string path);

		[OperationContract]
		ConfigurationRepositoryBranchMappingsDTO GetRepositoryBranchDefaultsAndMappings(Guid configurationId, Guid repositoryId);

		[OperationContract]
		ConfigurationRepositoryBranchMappingsDTO SaveRepositoryBranchMappings(ConfigurationRepositoryBranchMappingsDTO mappings);

		[OperationContract]
		List<RepositoryBranchDTO> GetRepositoryBranchMappingsForBranch(Guid configurationId, Guid repositoryId, string branch);

		[OperationContract]
		List<string> GetMappedRepositoryBranches(Guid configurationId, Guid repositoryId, List<string> branches);

		[OperationContract]
		IEnumerable<BuildDTO> GetAllBuildsForChangeset(Guid changesetId, Paging paging);

		[OperationContract]
		IEnumerable<BuildDTO> GetConfigurationBuildsForChangeset(Guid configurationId, Guid changesetId, Paging paging, bool includeRunning);

		[OperationContract]
		IList<RepositoryScopeDTO> GetRelatedRepositories(Guid? projectId, IList<Guid> configurationIds);

		[OperationContract]
		IList<SharedResourceDescriptionDTO> GetRelatedSharedResources(Guid? projectId, IList<Guid> configurationIds);

		[OperationContract]
		IList<VariableDescriptionDTO> GetRelatedVariables(Guid? projectId, IList<Guid> configurationIds);

		#endregion

		#region Workflow

		[OperationContract]
		PlugInDescription GetActionByName(Guid configurationId, string name);

		[OperationContract]
		IList<PlugInDescriptionSlim> GetActionDescriptionsSlim(Guid configurationId);

		[OperationContract]
		string UpdateStagesForConfig(Guid configurationId, StageDefinitionDTO[] stages);

		[OperationContract]
		void ValidateAction(PlugInDTO action, Guid configurationId);

		/// <summary>
		/// Rules arrive as one string and come back as DTO sequences: WorkspaceRuleDTO for both
		/// workspace validations and ArtifactRuleDTO for artifacts.
		/// </summary>
		[OperationContract]
		IEnumerable<WorkspaceRuleDTO> ValidateWorkspaceRules(Guid configurationId, string rules);

		[OperationContract]
		IEnumerable<WorkspaceRuleDTO> ValidateWorkspaceRepositoryRules(Guid configurationId, string rules);

		[OperationContract]
		IEnumerable<ArtifactRuleDTO> ValidateArtifactRules(Guid configurationId, string rules);

		#endregion
	}

	/// <summary>
	/// All three charts take a configuration id and the same MetricsChartOptionsDTO.
	/// </summary>
	[ServiceContract]
	public interface IConfigurationMetricsService
	{
		[OperationContract]
		IEnumerable<BuildHistoryItemDTO> GetBuildHistory(Guid configurationId, MetricsChartOptionsDTO options);

		[OperationContract]
		IEnumerable<BuildDurationItemDTO> GetBuildDuration(Guid configurationId, MetricsChartOptionsDTO options);

		[OperationContract]
		IEnumerable<BuildUnitTestItemDTO> GetBuildUnitTests(Guid configurationId, MetricsChartOptionsDTO options);
	}

	[ServiceContract]
	public interface IRepositoryService
	{
		#region Repositories

		/// <summary>
		/// RepositoryFetchOptions.Type selects None, All, Project or ConfigAndProjectAndGlobal;
		/// includeStatus defaults to false here but is required in GetRepositoriesPaged.
		/// </summary>
		[OperationContract]
		IEnumerable<RepositoryDTO> GetRepositories(RepositoryFetchOptions fetchOptions, bool includeStatus = false);

		[OperationContract]
		PageableEnumeration<RepositoryDTO> GetRepositoriesPaged(RepositoryFetchOptions fetchOptions, Paging paging, bool includeStatus);

		[OperationContract]
		RepositoryDTO GetRepositoryById(Guid id, bool includeLabels = false);

		[OperationContract]
		RepositoryDTO AddRepository(RepositoryDTO repository);

		[OperationContract]
		RepositoryDTO UpdateRepository(RepositoryDTO repository);

		[OperationContract]
		bool Validate(RepositoryDTO repository);

		[OperationContract]
		void DeleteRepository(Guid id);

		[OperationContract]
		void ResetRepository(Guid id, bool deleteChangesets);

		[OperationContract]
		string PollRepository(Guid id);

		[OperationContract]
		RepositoryDTO UpdateRepositoryScope(Guid id, Guid? projectId, Guid? configurationId);

		[OperationContract]
		IEnumerable<PlugInDescription> GetPlugIns();

		[OperationContract]
		PlugInDescription GetPlugInByName(string name);

		[OperationContract]
		IEnumerable<Suggestion> GetQuerySuggestions(Guid? repositoryId, Guid? configurationId, Guid? projectId, string current);

		[OperationContract]
		ConfigurationRepositoriesDTO GetConfigurationRepositories(Guid configurationId);

		[OperationContract]
		IEnumerable<RepositoryDTO> GetAssociatedRepositoriesByConfigurationName(string projectSlug, string configurationName);

		[OperationContract]
		IEnumerable<RepositoryStatusDTO> GetRepositoryStatusDetailsFromRepositoryIds(List<Guid> repositoryIds, bool includeStats);

		#endregion

		#region Branches, tags and changesets

		/// <summary>
		/// query defaults to null and includeDisplayNames to false; GetTagsForRepository and
		/// GetCommitsForRepository take their query without a default.
		/// </summary>
		[OperationContract]
		IEnumerable<RepositoryBranchDTO> GetBranchesForRepository(Guid repositoryId, string query = null, bool includeDisplayNames = false);

		[OperationContract]
		IEnumerable<string> GetTagsForRepository(Guid repositoryId, bool sortByModifiedDate, string query);

		[OperationContract]
		IEnumerable<ChangesetQueryInfoDTO> GetCommitsForRepository(Guid repositoryId, string query);

		[OperationContract]
		string GetRepositoryBranchDisplayName(Guid repositoryId, string branch);

		[OperationContract]
		IEnumerable<RepositoryDTO> GetBranchAwareReposForConfig(Guid configurationId);

		[OperationContract]
		IList<BranchAwareRepositoryDetailsDTO> GetListOfBranchAwareRepositoryDetails(IList<Guid> repositoryIds);

		/// <summary>
		/// includeFiles defaults to true, the opposite of most include flags in these contracts.
		/// </summary>
		[OperationContract]
		ChangesetDTO GetChangesetById(Guid id, bool includeFiles = true);

		/// <summary>
		/// Looks up by a revision string alone, with no repository id.
		/// </summary>
		[OperationContract]
		ChangesetDTO GetChangesetByVcsRevision(string revision);

		[OperationContract]
		PageableEnumeration<ChangesetDTO> GetChangesetsForConfiguration(Guid configurationId, Paging paging);

		[OperationContract]
		PageableEnumeration<ChangesetDTO> GetChangesetsForUserPaged(Guid userId, Paging paging, Guid? repositoryId = null);

		[OperationContract]
		PageableEnumeration<SourceFileDTO> GetFilesForChangeset(Guid changesetId, Paging paging);

		[OperationContract]
		IEnumerable<ChangesetTagDTO> GetTagsForChangeset(Guid changesetId);

		[OperationContract]
		string ResolveChangesetError(Guid changesetId);

		#endregion

		#region User mappings

		[OperationContract]
		IEnumerable<RepositoryUserMapDTO> GetRepositoryUserMaps();

		[OperationContract]
		RepositoryUserMapDTO GetRepositoryUserMapById(Guid id);

		[OperationContract]
		RepositoryUserMapDTO AddRepositoryUserMap(RepositoryUserMapDTO map);

		[OperationContract]
		RepositoryUserMapDTO UpdateRepositoryUserMap(RepositoryUserMapDTO map);

		[OperationContract]
		RepositoryUserMapDTO DeleteRepositoryUserMap(Guid id);

		#endregion
	}

	[ServiceContract]
	public interface IAgentRegistrationService
	{
		/// <summary>
		/// GetRegisteredAgents filters by two flags and a string, while
		/// GetRegisteredAgentsWithStatus, AuthorizeAll and DeauthorizeAll take arrays of
		/// AgentStatus, each element itself a bit set such as Online | Authorised = 9.
		/// </summary>
		[OperationContract]
		IEnumerable<RegisteredAgentSlimDTO> GetRegisteredAgents(bool includeOffline, bool includeUnauthorised, string filter);

		[OperationContract]
		IEnumerable<RegisteredAgentSlimDTO> GetRegisteredAgentsWithStatus(AgentStatus[] statuses);

		[OperationContract]
		RegisteredAgentDTO GetRegisteredAgentById(Guid id);

		[OperationContract]
		RegisteredAgentSlimDTO Authorize(Guid id);

		[OperationContract]
		RegisteredAgentSlimDTO Deauthorize(Guid id);

		[OperationContract]
		void AuthorizeAll(AgentStatus[] statuses);

		[OperationContract]
		void DeauthorizeAll(AgentStatus[] statuses);

		[OperationContract]
		void Delete(Guid id);

		/// <summary>
		/// Returns the slim agent DTO; GetAgentConcurrentStages reads the number back as an int.
		/// </summary>
		[OperationContract]
		RegisteredAgentSlimDTO SetConcurrentStages(Guid id, int maximumConcurrentStages);

		[OperationContract]
		int GetAgentConcurrentStages(Guid id);

		/// <summary>
		/// Agent properties travel as PropertyDTO; UnsetAgentProperty also returns one.
		/// </summary>
		[OperationContract]
		PropertyDTO GetAgentProperty(Guid agentId, Guid propertyId);

		[OperationContract]
		PropertyDTO SetAgentProperty(Guid agentId, PropertyDTO property);

		[OperationContract]
		PropertyDTO UnsetAgentProperty(Guid agentId, Guid propertyId);

		[OperationContract]
		void RefreshAgentProperties(Guid agentId);

		[OperationContract]
		bool SetConditionsAvailability(Guid agentId, bool enabled);

		/// <summary>
		/// The ExpressionDTO list is sent with an enabled flag, and a list of the same type comes
		/// back.
		/// </summary>
		[OperationContract]
		List<ExpressionDTO> UpdateAgentConditions(Guid agentId, List<ExpressionDTO> conditions, bool enabled);

		[OperationContract]
		IEnumerable<Suggestion> GetQuerySuggestions(string query);

		[OperationContract]
		PageableEnumeration<AgentCompatibilityDTO> GetAgentCompatibilityList(Paging paging);

		[OperationContract]
		IEnumerable<AgentCompatibilityDTO> GetAgentCompatibilityListForAgent(Guid agentId);

		[OperationContract]
		IEnumerable<AgentCompatibilityDTO> GetAgentCompatibilityListForConfiguration(string projectSlug, string configurationName);

		[OperationContract]
		IEnumerable<AgentCompatibilityDTO> GetAgentCompatibilityListForProject(string projectSlug);
	}

	[ServiceContract]
	public interface ISharedResourceService
	{
		[OperationContract]
		IEnumerable<SharedResourceDTO> GetServerSharedResources();

		[OperationContract]
		IEnumerable<SharedResourceDTO> GetAgentSharedResources(Guid agentId);

		/// <summary>
		/// Single-resource operations pair the resource id with a nullable agentId, while the list
		/// reads are split into separate server and agent operations.
		/// </summary>
		[OperationContract]
		SharedResourceDTO GetSharedResource(Guid id, Guid? agentId);

		[OperationContract]
		SharedResourceDTO SaveSharedResource(SharedResourceDTO sharedResource, Guid? agentId);

		[OperationContract]
		SharedResourceDTO DeleteSharedResource(Guid id, Guid? agentId);

		/// <summary>
		/// Returns Guid-string pairs for the query within a SharedResourceLocation.
		/// </summary>
		[OperationContract]
		IEnumerable<KeyValuePair<Guid, string>> GetSharedResourceNameMatches(string query, SharedResourceLocation location);

		[OperationContract]
		int GetSharedResourceQuota(Guid id);

		[OperationContract]
		Dictionary<string, int> GetSharedResourceQuotaList(Guid id);
	}

	[ServiceContract]
	public interface IBuildExpirationPolicyService
	{
		[OperationContract]
		BuildCleanupPolicyDTO GetGlobalPolicy();

		[OperationContract]
		BuildCleanupPolicyDTO GetEffectivePolicyForProject(Guid projectId);

		[OperationContract]
		BuildCleanupPolicyDTO GetEffectivePolicyForConfiguration(Guid configurationId);

		/// <summary>
		/// Create and update both take runNow; the two ids of RunPolicy are optional and default to
		/// null.
		/// </summary>
		[OperationContract]
		BuildCleanupPolicyDTO CreatePolicy(BuildCleanupPolicyDTO policy, bool runNow);

		[OperationContract]
		BuildCleanupPolicyDTO UpdatePolicy(BuildCleanupPolicyDTO policy, bool runNow);

		[OperationContract]
		void RemovePolicyForProject(Guid projectId, bool runNow);

		[OperationContract]
		void RemovePolicyForConfiguration(Guid configurationId, bool runNow);

		[OperationContract]
		void RunPolicy(Guid? configurationId = null, Guid? projectId = null);

		[OperationContract]
		BuildCleanupPolicyRuleDTO GetPolicyRuleById(Guid id);

		[OperationContract]
		BuildCleanupPolicyRuleDTO RemoveRuleOverrideById(Guid id);

		/// <summary>
		/// Returns a named tuple of the rule's id and an overridesProjectPolicyRule flag.
		/// </summary>
		[OperationContract]
		(Guid id, bool overridesProjectPolicyRule) CreateOrUpdatePolicyRule(BuildCleanupPolicyRuleDTO rule);

		[OperationContract]
		bool DeletePolicyRuleById(Guid id);
	}

	[ServiceContract]
	public interface IIssueService
	{
		[OperationContract]
		IEnumerable<IssueConnectorDTO> GetIssueConnectors();

		[OperationContract]
		PageableEnumeration<IssueConnectorDTO> GetIssueConnectorsPaged(Paging paging);

		[OperationContract]
		IssueConnectorDTO GetIssueConnector(Guid id);

		[OperationContract]
		IssueConnectorDTO CreateIssueConnector(IssueConnectorDTO issueConnector);

		[OperationContract]
		IssueConnectorDTO UpdateIssueConnector(IssueConnectorDTO issueConnector);

		[OperationContract]
		void DeleteIssueConnector(Guid id);
	}

	/// <summary>
	/// Every operation here except GetDefaultExportFormat is keyed by a userId: selections are
	/// stored and read per user, and status messages are read with an optional since time.
	/// </summary>
	[ServiceContract]
	public interface IImportExportService
	{
		[OperationContract]
		ExportSelectionDTO GetUserExportSelections(Guid userId);

		[OperationContract]
		ImportSelectionDTO GetUserImportSelections(Guid userId);

		[OperationContract]
		void StoreUserExportSelections(Guid userId, ExportSelectionDTO selections);

		[OperationContract]
		void StoreUserImportSelections(Guid userId, ImportSelectionDTO selections);

		[OperationContract]
		void StartExport(ExportSelectionDTO selections, Guid userId);

		[OperationContract]
		void StartImport(ImportSelectionDTO selections, Guid userId);

		[OperationContract]
		string GetExportContent(Guid userId);

		[OperationContract]
		Guid GetExportProjectId(Guid userId);

		[OperationContract]
		ExportFormat GetDefaultExportFormat();

		[OperationContract]
		ImportProjectDetailsDTO ParseImportedFile(string content, Guid userId);

		[OperationContract]
		IList<ImportEntitySelectionDTO> GetImportedConfigurationDetails(ImportSelectionDTO selections, Guid userId);

		[OperationContract]
		IList<ImportEntitySelectionDTO> GetImportedRepositoryDetails(ImportSelectionDTO selections, Guid userId);

		[OperationContract]
		IList<ImportEntitySelectionDTO> GetImportedVariableDetails(ImportSelectionDTO selections, Guid userId);

		[OperationContract]
		IList<ImportEntitySelectionDTO> GetImportedSharedResourceDetails(ImportSelectionDTO selections, Guid userId);

		[OperationContract]
		IList<ImportEntitySelectionDTO> GetImportedIssueConnectorDetails(ImportSelectionDTO selections, Guid userId);

		[OperationContract]
		EncryptionDetailsDTO GetImportedEncryptionDetails(Guid userId);

		/// <summary>
		/// Each validation returns a named (valid, message) tuple; the lists it takes are of the
		/// same ImportEntitySelectionDTO type that the GetImported...Details operations return.
		/// </summary>
		[OperationContract]
		(bool valid, string message) ValidateProjectImportSelections(Guid userId, ImportProjectDetailsDTO projectDetails);

		[OperationContract]
		(bool valid, string message) ValidateConfigurationImportSelections(Guid userId, ImportProjectDetailsDTO projectDetails, IList<ImportEntitySelectionDTO> configurations);

		[OperationContract]
		(bool valid, string message) ValidateRepositoryImportSelections(Guid userId, IList<ImportEntitySelectionDTO> repositories, IList<ImportEntitySelectionDTO> configurations);

		[OperationContract]
		(bool valid, string message) ValidateVariableImportSelections(Guid userId, ImportProjectDetailsDTO projectDetails, IList<ImportEntitySelectionDTO> configurations, IList<ImportEntitySelectionDTO> variables);

		[OperationContract]
		(bool valid, string message) ValidateSharedResourceSelections(Guid userId, IList<ImportEntitySelectionDTO> sharedResources);

		[OperationContract]
		(bool valid, string message) ValidateIssueConnectorSelections(Guid userId, IList<ImportEntitySelectionDTO> issueConnectors);

		[OperationContract]
		IList<ImportStatusMessage> GetImportStatusMessages(Guid userId, DateTime? since);

		[OperationContract]
		IList<ExportStatusMessage> GetExportStatusMessages(Guid userId, DateTime? since);
	}

	/// <summary>
	/// ITriggerService and IBuildEventHandlerService declare the same two operations, both scoped
	/// by configurationId, whereas GetPlugIns and GetPlugInByName on IRepositoryService take no
	/// configuration.
	/// </summary>
	[ServiceContract]
	public interface ITriggerService
	{
		[OperationContract]
		IEnumerable<PlugInDescription> GetPlugIns(Guid configurationId);

		[OperationContract]
		PlugInDescription GetPlugInByName(Guid configurationId, string name);
	}

	[ServiceContract]
	public interface IBuildEventHandlerService
	{
		[OperationContract]
		IEnumerable<PlugInDescription> GetPlugIns(Guid configurationId);

		[OperationContract]
		PlugInDescription GetPlugInByName(Guid configurationId, string name);
	}
}
