/*
 * Defines the data contracts that builds code passes through serialization. They are property bags
 * marked with DataContract and DataMember, with no behaviour beyond constructors that pre-fill
 * collections or copy arguments, and the value equality on BuildStatisticsDTO. Types nest into
 * larger shapes: BuildDTO holds stage, changeset, comment and tag lists; ConfigurationDTO holds
 * condition, trigger, handler and report lists; and the dashboard views stack project and
 * configuration types by inheritance. Import and export selections carry the chosen entities and a
 * list of completed step numbers. No type here validates its values or keeps a count equal to the
 * length of a list, so whoever fills an instance must keep them consistent.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Linq;
using Continua.API.PlugIns;
using Continua.Common.Expressions;
using Continua.Common.Expressions.DataTransferObjects;
using Continua.Common.Services.DataTransferObjects;
using Continua.Common.SharedResources;
using Continua.Modules.Builds.Common.Agents;
using Continua.Modules.Builds.Common.Enums;
using Continua.Modules.Builds.Enums;
using Continua.Plugins.DTO;
using Continua.Shared;
using Continua.Stepping.Common;
using Continua.Variables.Common.DataTransferObjects;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
	/// <summary>
	/// Each member has an explicit number, so reordering or inserting members leaves every existing
	/// number unchanged. A data-contract serializer such as DataContractSerializer writes an
	/// EnumMember by its name, so renaming a member changes the wire form.
	/// </summary>
	[DataContract]
	public enum EntityTypes
	{
		[EnumMember] Configuration = 2001,
		[EnumMember] Build = 2002,
		[EnumMember] Repository = 2003,
		[EnumMember] GlobalRepository = 2004,
		[EnumMember] Agent = 2005
	}

	[DataContract]
	public enum ExportFormat
	{
		/// <summary>
		/// JSON is the zero value, but ExportSelectionDTO holds this enum as a nullable property,
		/// so an unset format there is null rather than JSON.
		/// </summary>
		[EnumMember] JSON = 0,
		[EnumMember] XML = 1
	}

	[DataContract]
	public enum ProjectImportOption
	{
		/// <summary>
		/// Because None is 0, a freshly made ImportProjectDetailsDTO has ProjectImportSelection
		/// equal to None until something assigns it.
		/// </summary>
		[EnumMember] None = 0,
		[EnumMember] CreateNew = 1,
		[EnumMember] Overwrite = 2
	}

	/// <summary>
	/// A build with the parts the fetch options asked for.
	/// </summary>
	[DataContract]
	public class BuildDTO : ISecurableDTO
	{
		/// <summary>
		/// Ten collections start empty so that code building a BuildDTO can add to them without
		/// null checks. UnitTests, Configuration, StartedBy and the other reference members stay
		/// null until set. A serializer that bypasses constructors, as DataContractSerializer does,
		/// leaves any list that is absent from the data null rather than empty.
		/// </summary>
		public BuildDTO()
		{
			Permissions = new List<PermissionDTO>();
			Stages = new List<StageDTO>();
			Changesets = new List<ChangesetDTO>();
			Comments = new List<CommentDTO>();
			Tags = new List<BuildTagDTO>();
			Branches = new List<BranchesForBuild>();
			StatusHistory = new List<BuildStatusDTO>();
			Metrics = new List<MetricTotalDTO>();
			Reports = new List<BuildReportDefinitionDTO>();
			Variables = new List<VariableDTO>();
		}

		[DataMember]
		public int Id { get; set; }

		[DataMember]
		public int BuildNumber { get; set; }

		[DataMember]
		public string Version { get; set; }

		[DataMember]
		public BuildState State { get; set; }

		[DataMember]
		public BuildSummaryState SummaryState { get; set; }

		[DataMember]
		public BuildPriority Priority { get; set; }

		[DataMember]
		public DateTime? Created { get; set; }

		[DataMember]
		public DateTime? Started { get; set; }

		[DataMember]
		public DateTime? Finished { get; set; }

		[DataMember]
		public long TimeOnQueue { get; set; }

		[DataMember]
		public DateTime? QuietPeriodExpiry { get; set; }

		/// <summary>
		/// Sent separately from QuietPeriodExpiry. Nothing here derives one from the other, so the
		/// sender must set both to agree.
		/// </summary>
		[DataMember]
		public bool IsInQuietPeriod { get; set; }

		[DataMember]
		public bool HasCompatibleAgent { get; set; }

		[DataMember]
		public string StatusMessage { get; set; }

		/// <summary>
		/// Nullable, so a build with no running action sends null here, and the three RunningAction
		/// strings that follow may then also be null.
		/// </summary>
		[DataMember]
		public Guid? RunningActionId { get; set; }

		[DataMember]
		public string RunningActionName { get; set; }

		[DataMember]
		public string RunningActionType { get; set; }

		[DataMember]
		public string RunningActionMessage { get; set; }

		[DataMember]
		public string StartComment { get; set; }

		[DataMember]
		public UserDTO StartedBy { get; set; }

		[DataMember]
		public string StartedByTrigger { get; set; }

		[DataMember]
		public string StartedFromIPAddress { get; set; }

		[DataMember]
		public DateTime? Pinned { get; set; }

		[DataMember]
		public NamedEntityDTO PinUser { get; set; }

		[DataMember]
		public string PinComment { get; set; }

		[DataMember]
		public ConfigurationSummaryDTO Configuration { get; set; }

		[DataMember]
		public IEnumerable<PermissionDTO> Permissions { get; set; }

		[DataMember]
		public IList<StageDTO> Stages { get; set; }

		[DataMember]
		public IList<ChangesetDTO> Changesets { get; set; }

		[DataMember]
		public IList<CommentDTO> Comments { get; set; }

		[DataMember]
		public IList<BuildTagDTO> Tags { get; set; }

		[DataMember]
		public IList<BranchesForBuild> Branches { get; set; }

		[DataMember]
		public IEnumerable<BuildStatusDTO> StatusHistory { get; set; }

		/// <summary>
		/// Unlike the other collections, this one is not created by the constructor, so it stays
		/// null until a page is assigned.
		/// </summary>
		[DataMember]
		public PageableEnumeration<UnitTestDTO> UnitTests { get; set; }

		[DataMember]
		public List<MetricTotalDTO> Metrics { get; set; }

		[DataMember]
		public IList<BuildReportDefinitionDTO> Reports { get; set; }

		[DataMember]
		public IList<VariableDTO> Variables { get; set; }

		/// <summary>
		/// The count members are independent of the lists above, so a count can be sent while its
		/// list stays empty. Nothing ties ChangesetCount to Changesets.Count, and ArtifactCount and
		/// IssueCount have no list in this class at all.
		/// </summary>
		[DataMember]
		public int ArtifactCount { get; set; }

		[DataMember]
		public int ChangesetCount { get; set; }

		[DataMember]
		public int CommentCount { get; set; }

		[DataMember]
		public int IssueCount { get; set; }

		[DataMember]
		public int ReportCount { get; set; }

		[DataMember]
		public int TagCount { get; set; }

		[DataMember]
		public int VariableCount { get; set; }
	}

	/// <summary>
	/// One entry of BuildDTO.StatusHistory. Date is not nullable, so an entry built without a date
	/// carries DateTime.MinValue.
	/// </summary>
	[DataContract]
	public class BuildStatusDTO
	{
		[DataMember]
		public DateTime Date { get; set; }

		[DataMember]
		public BuildState State { get; set; }

		[DataMember]
		public string Message { get; set; }
	}

	[DataContract]
	public class BuildTagDTO
	{
		[DataMember]
		public Guid Id { get; set; }

		[DataMember]
		public string Name { get; set; }
	}

	[DataContract]
	public class StageDTO
	{
		[DataMember]
		public Guid Id { get; set; }

		[DataMember]
		public Guid DefinitionId { get; set; }

		[DataMember]
		public string Name { get; set; }

		[DataMember]
		public int Order { get; set; }

		[DataMember]
		public BuildState State { get; set; }

		[DataMember]
		public bool IsSpecial { get; set; }

		[DataMember]
		public bool HasWarnings { get; set; }

		[DataMember]
		public string AgentName { get; set; }

		[DataMember]
		public DateTime? Started { get; set; }

		[DataMember]
		public DateTime? Finished { get; set; }

		/// <summary>
		/// Elapsed always has a value. PreviousDuration is nullable, so a missing earlier duration
		/// can be told apart from a duration of zero.
		/// </summary>
		[DataMember]
		public TimeSpan Elapsed { get; set; }

		[DataMember]
		public TimeSpan? PreviousDuration { get; set; }

		[DataMember]
		public int RequeueCount { get; set; }

		[DataMember]
		public UserDTO PromotedBy { get; set; }
	}

	[DataContract]
	public class LightweightStageDTO
	{
		/// <summary>
		/// Declaring the five-argument constructor alone would remove the implicit parameterless
		/// one. This keeps it for serializers and object initializers.
		/// </summary>
		public LightweightStageDTO()
		{
		}

		/// <summary>
		/// Sets only identity, order and state. Every other member keeps its type default (false,
		/// null or 0) until assigned.
		/// </summary>
		public LightweightStageDTO(Guid id, Guid definitionId, string name, int order, BuildState state)
		{
			Id = id;
			DefinitionId = definitionId;
			Name = name;
			Order = order;
			State = state;
		}

		[DataMember]
		public Guid Id { get; set; }

		[DataMember]
		public Guid DefinitionId { get; set; }

		[DataMember]
		public string Name { get; set; }

		[DataMember]
		public int Order { get; set; }

		[DataMember]
		public BuildState State { get; set; }

		// The short names keep the dashboard's frequent polls small.
		[DataMember]
		public bool P { get; set; }

		[DataMember]
		public double? PD { get; set; }

		[DataMember]
		public bool W { get; set; }

		[DataMember]
		public string St { get; set; }

		[DataMember]
		public string F { get; set; }

		[DataMember]
		public string A { get; set; }

		[DataMember]
		public int RC { get; set; }

		[DataMember]
		public double E { get; set; }
	}

	[DataContract]
	public class ActionDTO
	{
		/// <summary>
		/// Executions starts empty. NewActionDTO has no constructor of its own, so its implicit one
		/// calls this and new actions also begin with an empty list.
		/// </summary>
		public ActionDTO()
		{
			Executions = new List<ExecutionDTO>();
		}

		[DataMember]
		public Guid Id { get; set; }

		[DataMember]
		public string Name { get; set; }

		[DataMember]
		public string NameEx { get; set; }

		[DataMember]
		public string TypeName { get; set; }

		[DataMember]
		public bool HasChildren { get; set; }

		[DataMember]
		public IList<ExecutionDTO> Executions { get; set; }
	}

	[DataContract]
	public class ExecutionDTO
	{
		[DataMember]
		public Guid Id { get; set; }

		[DataMember]
		public int Iteration { get; set; }

		[DataMember]
		public string IterationText { get; set; }

		[DataMember]
		public DateTime? Started { get; set; }

		[DataMember]
		public DateTime? Finished { get; set; }

		[DataMember]
		public TimeSpan Elapsed { get; set; }

		[DataMember]
		public bool HasMessages { get; set; }

		[DataMember]
		public SteppingActionResult Result { get; set; }
	}

	/// <summary>
	/// An action added or changed since the client last polled, with where it goes in the log tree.
	/// </summary>
	[DataContract]
	public class NewActionDTO : ActionDTO
	{
		/// <summary>
		/// Two parent references travel here, a string row id and a nullable Guid. Either can be
		/// absent, and nothing checks that they agree. NewExecutionDTO carries the same pair.
		/// </summary>
		[DataMember]
		public string ParentRowId { get; set; }

		[DataMember]
		public Guid? ParentItemId { get; set; }
	}

	/// <summary>
	/// Mirrors NewActionDTO for an execution. Neither this class nor ExecutionDTO declares a
	/// constructor, so every member starts at its default.
	/// </summary>
	[DataContract]
	public class NewExecutionDTO : ExecutionDTO
	{
		[DataMember]
		public string ParentRowId { get; set; }

		[DataMember]
		public Guid? ParentItemId { get; set; }
	}

	/// <summary>
	/// What the log page already shows, so that a poll returns only what is new or still running.
	/// </summary>
	[DataContract]
	public class LogItemsToUpdateDTO
	{
		/// <summary>
		/// The three timestamps are nullable, so a first poll can leave them unset instead of
		/// sending a fake time.
		/// </summary>
		[DataMember]
		public DateTime? LastStage { get; set; }

		/// <summary>
		/// Arrays of ids, one for each kind of item. Null and an empty array are distinct values
		/// once serialized.
		/// </summary>
		[DataMember]
		public Guid[] StagesInProgress { get; set; }

		[DataMember]
		public DateTime? LastExecution { get; set; }

		[DataMember]
		public Guid[] ExecutionsInProgress { get; set; }

		[DataMember]
		public DateTime? LastAction { get; set; }

		[DataMember]
		public Guid[] ActionsInProgress { get; set; }

		/// <summary>
		/// A long rather than a timestamp, and not nullable, so its unset value is 0.
		/// </summary>
		[DataMember]
		public long LastMessage { get; set; }
	}

	[DataContract]
	public class ConfigurationDTO : ISecurableDTO
	{
		/// <summary>
		/// Eight collections start empty for code that builds a configuration. Project stays null
		/// until set.
		/// </summary>
		public ConfigurationDTO()
		{
			Permissions = new List<PermissionDTO>();
			Variables = new List<ConfigurationVariableDTO>();
			Conditions = new List<ConfigurationConditionDTO>();
			Repositories = new List<EntityDTO>();
			Stages = new List<StageDefinitionDTO>();
			Triggers = new List<TriggerDTO>();
			BuildEventHandlers = new List<BuildEventHandlerDTO>();
			Reports = new List<BuildReportDefinitionDTO>();
		}

		/// <summary>
		/// Chains to the parameterless constructor first, so the collections exist before Name and
		/// Description are set. Other members keep their defaults, for example Enabled false and
		/// Version 0.
		/// </summary>
		public ConfigurationDTO(string name, string description)
			: this()
		{
			Name = name;
			Description = description;
		}

		[DataMember]
		public Guid Id { get; set; }

		[DataMember]
		public string Name { get; set; }

		[DataMember]
		public string Description { get; set; }

		[DataMember]
		public bool Enabled { get; set; }

		[DataMember]
		public IEnumerable<PermissionDTO> Permissions { get; set; }

		[DataMember]
		public SecurableEntityDTO Project { get; set; }

		[DataMember]
		public int Version { get; set; }

		[DataMember]
		public string VersionFormat { get; set; }

		/// <summary>
		/// Nullable, unlike Version just above, so a missing project-level version is sent as null
		/// rather than 0.
		/// </summary>
		[DataMember]
		public int? ProjectVersion { get; set; }

		[DataMember]
		public string ProjectVersionFormat { get; set; }

		[DataMember]
		public bool ProjectDecrementBuildNumberOnDiscard { get; set; }

		[DataMember]
		public int ProjectDailyBuildNumberResetNumber { get; set; }

		[DataMember]
		public int DailyBuildNumberResetNumber { get; set; }

		[DataMember]
		public bool EnableQueueBuildButton { get; set; }

		[DataMember]
		public bool EnableQuickStartBuildButton { get; set; }

		[DataMember]
		public bool EnableRequeueBuildButton { get; set; }

		[DataMember]
		public BuildChangesetAssociationOptions DefaultChangesetAssociation { get; set; }

		[DataMember]
		public bool DefaultForceRepositoryCheck { get; set; }

		[DataMember]
		public bool DefaultAccumulateChanges { get; set; }

		[DataMember]
		public Guid VariableNamespaceId { get; set; }

		/// <summary>
		/// Declared as IEnumerable although the constructor stores a List. Code that needs to add
		/// entries must assign a new sequence or cast.
		/// </summary>
		[DataMember]
		public IEnumerable<ConfigurationVariableDTO> Variables { get; set; }

		[DataMember]
		public IList<ConfigurationConditionDTO> Conditions { get; set; }

		/// <summary>
		/// Holds EntityDTO references rather than full RepositoryDTO objects.
		/// </summary>
		[DataMember]
		public List<EntityDTO> Repositories { get; set; }

		[DataMember]
		public IList<StageDefinitionDTO> Stages { get; set; }

		[DataMember]
		public IList<TriggerDTO> Triggers { get; set; }

		[DataMember]
		public IList<BuildEventHandlerDTO> BuildEventHandlers { get; set; }

		[DataMember]
		public IList<BuildReportDefinitionDTO> Reports { get; set; }

		/// <summary>
		/// Stored, not counted from any list in this class.
		/// </summary>
		[DataMember]
		public int BuildCount { get; set; }
	}

	/// <summary>
	/// Has no constructor, so Permissions and Project are null until set, unlike in
	/// ConfigurationDTO.
	/// </summary>
	[DataContract]
	public class ConfigurationSummaryDTO : ISecurableDTO
	{
		[DataMember]
		public Guid Id { get; set; }

		[DataMember]
		public string Name { get; set; }

		[DataMember]
		public IEnumerable<PermissionDTO> Permissions { get; set; }

		[DataMember]
		public SecurableEntityDTO Project { get; set; }
	}

	/// <summary>
	/// Carries no Permissions and does not implement ISecurableDTO, unlike ConfigurationSummaryDTO.
	/// </summary>
	[DataContract]
	public class ConfigurationDetailsDTO
	{
		[DataMember]
		public Guid Id { get; set; }

		[DataMember]
		public string Name { get; set; }

		[DataMember]
		public string Description { get; set; }

		[DataMember]
		public bool Enabled { get; set; }

		[DataMember]
		public SecurableEntityDTO Project { get; set; }
	}

	[DataContract]
	public class GlobalSummaryDTO
	{
		[DataMember]
		public ConfigurationSummaryDTO Configuration { get; set; }

		[DataMember]
		public PageableEnumeration<BuildDTO> HistoryBuilds { get; set; }
	}

	/// <summary>
	/// Every member is stored. Nothing makes Total equal Success plus Failure, so a receiver must
	/// not assume the sum.
	/// </summary>
	[DataContract]
	public class ConfigurationStatisticsDTO
	{
		[DataMember]
		public int Success { get; set; }

		[DataMember]
		public int Failure { get; set; }

		[DataMember]
		public int Total { get; set; }

		[DataMember]
		public long BuildTimes { get; set; }

		[DataMember]
		public long TimeOnQueue { get; set; }
	}

	[DataContract]
	public class ConfigurationConditionDTO
	{
		/// <summary>
		/// Both lists start empty, so a condition can be built with no expressions or locks and
		/// filled afterwards.
		/// </summary>
		public ConfigurationConditionDTO()
		{
			Expressions = new List<ExpressionDTO>();
			SharedResourceLocks = new List<SharedResourceLockDTO>();
		}

		[DataMember]
		public Guid Id { get; set; }

		[DataMember]
		public bool Enabled { get; set; }

		[DataMember]
		public ConfigurationQueueConditionType Type { get; set; }

		[DataMember]
		public ConfigurationConditionBehaviour Behaviour { get; set; }

		[DataMember]
		public ConfigurationConditionAppliedTo AppliedTo { get; set; }

		[DataMember]
		public ConditionExpressionLogic ExpressionLogic { get; set; }

		[DataMember]
		public IList<ExpressionDTO> Expressions { get; set; }

		[DataMember]
		public IList<SharedResourceLockDTO> SharedResourceLocks { get; set; }
	}

	[DataContract]
	public class SharedResourceLockDTO
	{
		[DataMember]
		public Guid SharedResourceId { get; set; }

		[DataMember]
		public string Name { get; set; }

		/// <summary>
		/// A plain int with no range check here, so zero or negative quotas pass through unchanged.
		/// </summary>
		[DataMember]
		public int Quota { get; set; }
	}

	/// <summary>
	/// The Default members repeat those on ConfigurationDTO but are set separately, and nothing
	/// keeps them in step with Configuration. With no constructor, every collection here is null
	/// until assigned.
	/// </summary>
	[DataContract]
	public class QueueConfigurationDetailsDTO
	{
		[DataMember]
		public ConfigurationDTO Configuration { get; set; }

		[DataMember]
		public bool HasQueueConditions { get; set; }

		[DataMember]
		public IEnumerable<ConfigurationVariableDTO> ExpandedVariables { get; set; }

		[DataMember]
		public BuildChangesetAssociationOptions DefaultChangesetAssociation { get; set; }

		[DataMember]
		public bool DefaultForceRepositoryCheck { get; set; }

		[DataMember]
		public bool DefaultAccumulateChanges { get; set; }

		[DataMember]
		public IList<RepositoryBranchesAndTagsDTO> RepositoryBranchesAndTags { get; set; }

		[DataMember]
		public string TabSequence { get; set; }
	}

	[DataContract]
	public class RepositoryBranchesAndTagsDTO
	{
		[DataMember]
		public Guid RepositoryId { get; set; }

		[DataMember]
		public string RepositoryName { get; set; }

		[DataMember]
		public IList<string> Branches { get; set; }

		[DataMember]
		public IList<string> Tags { get; set; }
	}

	/// <summary>
	/// The build's ConfigurationVersion and LatestConfigurationVersion travel together, and any
	/// comparison is left to the receiver. The four Cleaned flags are independent of each other.
	/// </summary>
	[DataContract]
	public class StageRequeueDetailsDTO
	{
		[DataMember]
		public string StageName { get; set; }

		[DataMember]
		public int BuildNumber { get; set; }

		[DataMember]
		public string BuildVersion { get; set; }

		[DataMember]
		public int ConfigurationVersion { get; set; }

		[DataMember]
		public int LatestConfigurationVersion { get; set; }

		[DataMember]
		public bool ArtifactsCleaned { get; set; }

		[DataMember]
		public bool ReportsCleaned { get; set; }

		[DataMember]
		public bool LogsCleaned { get; set; }

		[DataMember]
		public bool OtherFilesCleaned { get; set; }
	}

	[DataContract]
	public class ArtifactDTO
	{
		[DataMember]
		public Guid Id { get; set; }

		[DataMember]
		public string FileName { get; set; }

		[DataMember]
		public long FileSize { get; set; }

		/// <summary>
		/// Both path forms are carried, and neither is derived from the other here.
		/// </summary>
		[DataMember]
		public string LocalFullPath { get; set; }

		[DataMember]
		public string UncFullPath { get; set; }

		[DataMember]
		public string ViewerType { get; set; }

		[DataMember]
		public bool Viewable { get; set; }
	}

	[DataContract]
	public class BuildReportDefinitionDTO
	{
		[DataMember]
		public Guid Id { get; set; }

		[DataMember]
		public string Name { get; set; }

		[DataMember]
		public string Description { get; set; }

		[DataMember]
		public bool Enabled { get; set; }

		[DataMember]
		public string Filename { get; set; }

		[DataMember]
		public string IncludeFiles { get; set; }

		[DataMember]
		public int RunOrder { get; set; }
	}

	[DataContract]
	public class MetricTotalDTO
	{
		[DataMember]
		public string Category { get; set; }

		[DataMember]
		public string Name { get; set; }

		[DataMember]
		public double Value { get; set; }
	}

	[DataContract]
	public class IssueDTO
	{
		/// <summary>
		/// The dictionary starts empty with the default string comparer, which is ordinal and
		/// case-sensitive, so keys differing only in case are separate entries. Add with an
		/// existing key throws, while the indexer overwrites it.
		/// </summary>
		public IssueDTO()
		{
			PlaceholdersAndValues = new Dictionary<string, string>();
		}

		[DataMember]
		public string Name { get; set; }

		[DataMember]
		public string IssueURL { get; set; }

		[DataMember]
		public string Params { get; set; }

		[DataMember]
		public Dictionary<string, string> PlaceholdersAndValues { get; set; }
	}

	[DataContract]
	public class CommentDTO
	{
		[DataMember]
		public string Hash { get; set; }

		[DataMember]
		public string Message { get; set; }

		[DataMember]
		public DateTime PostDate { get; set; }

		[DataMember]
		public NamedEntityDTO User { get; set; }

		[DataMember]
		public NamedEntityDTO LastEditedBy { get; set; }

		[DataMember]
		public DateTime? LastEditedDate { get; set; }

		[DataMember]
		public int CommentCount { get; set; }
	}

	[DataContract]
	public class UnitTestDTO
	{
		[DataMember]
		public Guid Id { get; set; }

		[DataMember]
		public string Assembly { get; set; }

		[DataMember]
		public string Namespace { get; set; }

		[DataMember]
		public string Fixture { get; set; }

		[DataMember]
		public string Name { get; set; }

		[DataMember]
		public UnitTestType Status { get; set; }

		[DataMember]
		public TimeSpan Duration { get; set; }

		[DataMember]
		public bool IsNew { get; set; }

		[DataMember]
		public bool IsShelved { get; set; }
	}

	[DataContract]
	public class UnitTestSummaryDTO
	{
		[DataMember]
		public string Assembly { get; set; }

		[DataMember]
		public string Namespace { get; set; }

		[DataMember]
		public string Fixture { get; set; }

		/// <summary>
		/// Total is stored, not summed from Passed, Failed, Errors and Ignored, so it can disagree
		/// with them.
		/// </summary>
		[DataMember]
		public int Total { get; set; }

		[DataMember]
		public int Passed { get; set; }

		[DataMember]
		public int Failed { get; set; }

		[DataMember]
		public int Errors { get; set; }

		[DataMember]
		public int Ignored { get; set; }
	}

	[DataContract]
	public class UnitTestShelveDTO
	{
		[DataMember]
		public string Project { get; set; }

		[DataMember]
		public string Configuration { get; set; }

		[DataMember]
		public NamedEntityDTO ShelvedBy { get; set; }

		[DataMember]
		public DateTime ShelvedOn { get; set; }

		[DataMember]
		public ShelveFor ShelvedFor { get; set; }

		[DataMember]
		public string Comment { get; set; }
	}

	[DataContract]
	public class UnitTestMessageDTO
	{
		[DataMember]
		public string Message { get; set; }

		[DataMember]
		public string StackTrace { get; set; }
	}

	[DataContract]
	public class ShelveUnitTestDTO
	{
		/// <summary>
		/// Needed because declaring the eight-argument constructor removes the implicit
		/// parameterless one.
		/// </summary>
		public ShelveUnitTestDTO()
		{
		}

		/// <summary>
		/// The parameter is named testNamespace because namespace is a C# keyword, and it is
		/// assigned to Namespace. configurationId may be null while buildId is a required int.
		/// </summary>
		public ShelveUnitTestDTO(Guid? configurationId, string assembly, string testNamespace, string fixture, ShelveScope scope, ShelveFor shelveFor, string comment, int buildId)
		{
			ConfigurationId = configurationId;
			Assembly = assembly;
			Namespace = testNamespace;
			Fixture = fixture;
			Scope = scope;
			ShelveFor = shelveFor;
			Comment = comment;
			BuildId = buildId;
		}

		[DataMember]
		public Guid? ConfigurationId { get; set; }

		[DataMember]
		public string Assembly { get; set; }

		[DataMember]
		public string Namespace { get; set; }

		[DataMember]
		public string Fixture { get; set; }

		[DataMember]
		public ShelveScope Scope { get; set; }

		[DataMember]
		public ShelveFor ShelveFor { get; set; }

		[DataMember]
		public string Comment { get; set; }

		[DataMember]
		public int BuildId { get; set; }
	}

	[DataContract]
	public class ChangesetDTO
	{
		/// <summary>
		/// Files, Tags and Issues start empty. Their counts further down are separate members and
		/// are not updated when the lists change.
		/// </summary>
		public ChangesetDTO()
		{
			Files = new List<SourceFileDTO>();
			Tags = new List<ChangesetTagDTO>();
			Issues = new List<IssueDTO>();
		}

		[DataMember]
		public Guid Id { get; set; }

		[DataMember]
		public Guid RepositoryId { get; set; }

		[DataMember]
		public string RepositoryName { get; set; }

		[DataMember]
		public string RepositoryChangeId { get; set; }

		[DataMember]
		public string Branch { get; set; }

		[DataMember]
		public string BranchDisplayName { get; set; }

		[DataMember]
		public string Comment { get; set; }

		[DataMember]
		public DateTime Created { get; set; }

		[DataMember]
		public string ErrorMessage { get; set; }

		/// <summary>
		/// Sent independently of Files, so a changeset can report its file count without carrying
		/// the files.
		/// </summary>
		[DataMember]
		public int FileCount { get; set; }

		[DataMember]
		public IList<SourceFileDTO> Files { get; set; }

		[DataMember]
		public string FirstName { get; set; }

		[DataMember]
		public string LastName { get; set; }

		[DataMember]
		public string FullName { get; set; }

		[DataMember]
		public Guid? UserId { get; set; }

		[DataMember]
		public string UserName { get; set; }

		[DataMember]
		public string RepositoryUserName { get; set; }

		[DataMember]
		public long OrderNumber { get; set; }

		[DataMember]
		public string Parents { get; set; }

		[DataMember]
		public bool Triggering { get; set; }

		[DataMember]
		public bool Built { get; set; }

		[DataMember]
		public int IssueCount { get; set; }

		[DataMember]
		public IList<IssueDTO> Issues { get; set; }

		[DataMember]
		public IList<ChangesetTagDTO> Tags { get; set; }

		[DataMember]
		public int TagCount { get; set; }

		/// <summary>
		/// Stored alongside TagCount and not read from Tags, so it can be set when the Tags list is
		/// empty.
		/// </summary>
		[DataMember]
		public string FirstTagName { get; set; }

		/// <summary>
		/// IsTagChange, ChangedTagName and TagChangeType are set separately, and nothing here ties
		/// the name or change type to the flag.
		/// </summary>
		[DataMember]
		public bool IsTagChange { get; set; }

		[DataMember]
		public string ChangedTagName { get; set; }

		[DataMember]
		public ChangesetTagChangeType TagChangeType { get; set; }

		[DataMember]
		public bool HasFileCommits { get; set; }

		[DataMember]
		public bool SupportsListingAllChangesetFiles { get; set; }

		[DataMember]
		public int BuildCount { get; set; }

		[DataMember]
		public string LatestBuildVersion { get; set; }
	}

	[DataContract]
	public class SourceFileDTO
	{
		[DataMember]
		public string Action { get; set; }

		[DataMember]
		public string RelativePath { get; set; }

		[DataMember]
		public string RelativePathAndFile { get; set; }
	}

	[DataContract]
	public class ChangesetTagDTO
	{
		[DataMember]
		public Guid Id { get; set; }

		[DataMember]
		public string Name { get; set; }

		[DataMember]
		public string Message { get; set; }

		[DataMember]
		public DateTime? Modified { get; set; }

		[DataMember]
		public string TaggerName { get; set; }
	}

	[DataContract]
	public class ChangesetQueryInfoDTO
	{
		[DataMember]
		public string Revision { get; set; }

		[DataMember]
		public string Comment { get; set; }
	}

	[DataContract]
	public class RepositoryDTO
	{
		/// <summary>
		/// Only the two lists are created. PlugIn, Project and Configuration stay null until set.
		/// </summary>
		public RepositoryDTO()
		{
			DisabledTimes = new List<RepositoryDisabledTimeDTO>();
			Configurations = new List<ConfigurationDTO>();
		}

		[DataMember]
		public Guid Id { get; set; }

		[DataMember]
		public Guid OldId { get; set; }

		[DataMember]
		public string Name { get; set; }

		[DataMember]
		public string Description { get; set; }

		[DataMember]
		public PlugInDTO PlugIn { get; set; }

		[DataMember]
		public bool Enabled { get; set; }

		[DataMember]
		public int Interval { get; set; }

		[DataMember]
		public string ChangesetExcludePatterns { get; set; }

		[DataMember]
		public bool SkipValidation { get; set; }

		[DataMember]
		public bool IsBranchAware { get; set; }

		[DataMember]
		public bool IsBusy { get; set; }

		[DataMember]
		public bool IsErrored { get; set; }

		[DataMember]
		public bool IsInitialized { get; set; }

		[DataMember]
		public bool IsInDowntimePeriod { get; set; }

		[DataMember]
		public string Status { get; set; }

		[DataMember]
		public string CurrentOperation { get; set; }

		[DataMember]
		public DateTime? LastChecked { get; set; }

		[DataMember]
		public string IssueTrackerName { get; set; }

		[DataMember]
		public IList<RepositoryDisabledTimeDTO> DisabledTimes { get; set; }

		[DataMember]
		public SecurableEntityDTO Project { get; set; }

		/// <summary>
		/// A single Configuration reference and the Configurations list are separate members, and
		/// the constructor fills only the list.
		/// </summary>
		[DataMember]
		public EntityDTO Configuration { get; set; }

		[DataMember]
		public IList<ConfigurationDTO> Configurations { get; set; }
	}

	[DataContract]
	public class RepositoryDisabledTimeDTO
	{
		/// <summary>
		/// Both times are required values, but nothing checks that FromTime comes before ToTime.
		/// </summary>
		[DataMember]
		public DateTime FromTime { get; set; }

		[DataMember]
		public DateTime ToTime { get; set; }
	}

	/// <summary>
	/// Holds only the status members of RepositoryDTO plus its Id, without name, plug-in, project
	/// or configurations.
	/// </summary>
	[DataContract]
	public class RepositoryStatusDTO
	{
		[DataMember]
		public Guid Id { get; set; }

		[DataMember]
		public bool Enabled { get; set; }

		[DataMember]
		public bool IsBusy { get; set; }

		[DataMember]
		public bool IsErrored { get; set; }

		[DataMember]
		public bool IsInitialized { get; set; }

		[DataMember]
		public bool IsInDowntimePeriod { get; set; }

		[DataMember]
		public string Status { get; set; }

		[DataMember]
		public string CurrentOperation { get; set; }

		[DataMember]
		public DateTime? LastChecked { get; set; }
	}

	[DataContract]
	public class RepositoryStatsDTO
	{
		[DataMember]
		public Guid RepositoryId { get; set; }

		[DataMember]
		public int ChangesetCount { get; set; }

		[DataMember]
		public int BranchCount { get; set; }

		[DataMember]
		public int TagCount { get; set; }

		[DataMember]
		public DateTime? LatestChangesetCreated { get; set; }

		[DataMember]
		public string LatestChangesetComment { get; set; }

		[DataMember]
		public string LatestBranchDisplayName { get; set; }
	}

	[DataContract]
	public class ConfigurationRepositoriesDTO
	{
		/// <summary>
		/// Repositories and RepositoryStats start empty as two parallel lists. Nothing pairs each
		/// stats entry with its repository except the RepositoryId it carries.
		/// </summary>
		public ConfigurationRepositoriesDTO()
		{
			Repositories = new List<RepositoryDTO>();
			RepositoryStats = new List<RepositoryStatsDTO>();
		}

		[DataMember]
		public SecurableEntityWithProjectDTO Configuration { get; set; }

		[DataMember]
		public IList<RepositoryDTO> Repositories { get; set; }

		[DataMember]
		public IList<RepositoryStatsDTO> RepositoryStats { get; set; }
	}

	[DataContract]
	public class RepositoryBranchDTO
	{
		[DataMember]
		public string Path { get; set; }

		[DataMember]
		public string DisplayName { get; set; }

		[DataMember]
		public DateTime? LastCommitDate { get; set; }
	}

	[DataContract]
	public class ConfigurationRepositoryBranchDTO
	{
		/// <summary>
		/// Kept for serializers and initializers, since the two-argument constructor would
		/// otherwise remove the implicit one.
		/// </summary>
		public ConfigurationRepositoryBranchDTO()
		{
		}

		/// <summary>
		/// Copies Path and DisplayName from branch and drops its LastCommitDate. A null branch
		/// throws NullReferenceException at the first line.
		/// </summary>
		public ConfigurationRepositoryBranchDTO(RepositoryBranchDTO branch, bool hasMappings)
		{
			Path = branch.Path;
			DisplayName = branch.DisplayName;
			HasMappings = hasMappings;
		}

		[DataMember]
		public string Path { get; set; }

		[DataMember]
		public string DisplayName { get; set; }

		[DataMember]
		public bool HasMappings { get; set; }
	}

	[DataContract]
	public class BranchAwareRepositoryDetailsDTO
	{
		[DataMember]
		public Guid RepositoryId { get; set; }

		[DataMember]
		public string RepositoryName { get; set; }

		[DataMember]
		public string DefaultBranch { get; set; }

		[DataMember]
		public IList<string> Branches { get; set; }
	}

	/// <summary>
	/// No constructor, so both lists are null until assigned.
	/// </summary>
	[DataContract]
	public class ConfigurationRepositoryBranchMappingsDTO
	{
		[DataMember]
		public Guid ConfigurationId { get; set; }

		[DataMember]
		public Guid RepositoryId { get; set; }

		[DataMember]
		public IList<BranchAwareRepositoryDetailsDTO> BranchAwareRepositoryDetails { get; set; }

		[DataMember]
		public IList<RepositoryBranchDTO> Mappings { get; set; }
	}

	[DataContract]
	public class RepositoryUserMapDTO
	{
		[DataMember]
		public Guid Id { get; set; }

		[DataMember]
		public EntityDTO Repository { get; set; }

		[DataMember]
		public string RepositoryType { get; set; }

		[DataMember]
		public string Username { get; set; }

		[DataMember]
		public EntityDTO User { get; set; }
	}

	[DataContract]
	public class RepositoryScopeDTO
	{
		[DataMember]
		public Guid Id { get; set; }

		[DataMember]
		public string Name { get; set; }

		[DataMember]
		public string Scope { get; set; }
	}

	[DataContract]
	public class RepositoryCloneActionDTO
	{
		[DataMember]
		public Guid RepositoryId { get; set; }

		[DataMember]
		public string Action { get; set; }
	}

	[DataContract]
	public class TriggerDTO
	{
		public TriggerDTO()
		{
			// Starts empty with the default ordinal, case-sensitive comparer. Add throws on a
			// repeated key, while the indexer overwrites it.
			OverriddenVariables = new Dictionary<string, string>();
		}

		[DataMember]
		public Guid Id { get; set; }

		[DataMember]
		public string Name { get; set; }

		[DataMember]
		public string Description { get; set; }

		[DataMember]
		public bool Enabled { get; set; }

		[DataMember]
		public BuildPriority Priority { get; set; }

		[DataMember]
		public bool ForceRepositoryCheck { get; set; }

		[DataMember]
		public PlugInDTO PlugIn { get; set; }

		[DataMember]
		public Dictionary<string, string> OverriddenVariables { get; set; }

		[DataMember]
		public DateTime? LastExecuted { get; set; }

		[DataMember]
		public DateTime? LastModified { get; set; }
	}

	[DataContract]
	public class BuildEventHandlerDTO
	{
		[DataMember]
		public Guid Id { get; set; }

		[DataMember]
		public Guid CloneId { get; set; }

		[DataMember]
		public string Name { get; set; }

		[DataMember]
		public string Description { get; set; }

		[DataMember]
		public bool Enabled { get; set; }

		/// <summary>
		/// A plain int. Nothing here enforces unique or consecutive values across handlers.
		/// </summary>
		[DataMember]
		public int RunOrder { get; set; }

		[DataMember]
		public string BuildEventDescription { get; set; }

		[DataMember]
		public string BuildStatusDescription { get; set; }

		[DataMember]
		public PlugInDTO PlugIn { get; set; }
	}

	[DataContract]
	public class BuildCleanupPolicyDTO
	{
		public BuildCleanupPolicyDTO()
		{
			// Rules starts empty. ProjectId, ConfigurationId and Override stay null until set.
			Rules = new List<BuildCleanupPolicyRuleDTO>();
		}

		[DataMember]
		public Guid Id { get; set; }

		/// <summary>
		/// Both owner ids are nullable, and nothing here requires exactly one of them to be set.
		/// </summary>
		[DataMember]
		public Guid? ProjectId { get; set; }

		[DataMember]
		public Guid? ConfigurationId { get; set; }

		/// <summary>
		/// A nullable bool has three states, so null is a distinct value from false once
		/// serialized.
		/// </summary>
		[DataMember]
		public bool? Override { get; set; }

		[DataMember]
		public IList<BuildCleanupPolicyRuleDTO> Rules { get; set; }
	}

	[DataContract]
	public class BuildCleanupPolicyRuleDTO
	{
		[DataMember]
		public Guid Id { get; set; }

		[DataMember]
		public bool Enabled { get; set; }

		[DataMember]
		public BuildExpiryType ExpiryType { get; set; }

		[DataMember]
		public int ExpiryCount { get; set; }

		/// <summary>
		/// Nothing checks that MinimumBuilds is no greater than MaximumBuilds, or that either is
		/// non-negative.
		/// </summary>
		[DataMember]
		public int MinimumBuilds { get; set; }

		[DataMember]
		public int MaximumBuilds { get; set; }

		[DataMember]
		public CleanupFlags CleanupOptions { get; set; }

		[DataMember]
		public Guid? ProjectId { get; set; }

		[DataMember]
		public string ProjectSlug { get; set; }

		[DataMember]
		public Guid? ConfigurationId { get; set; }

		/// <summary>
		/// The nullable rule id and the OverridesProjectPolicyRule flag below are set separately,
		/// and no code here keeps them in agreement.
		/// </summary>
		[DataMember]
		public Guid? OverridesPolicyRuleId { get; set; }

		[DataMember]
		public bool OverridesProjectPolicyRule { get; set; }
	}

	/// <summary>
	/// No constructor, so Faults is null until assigned, and FaultCount is not derived from it.
	/// </summary>
	[DataContract]
	public class RegisteredAgentSlimDTO
	{
		[DataMember]
		public Guid AgentId { get; set; }

		[DataMember]
		public string Name { get; set; }

		[DataMember]
		public string Address { get; set; }

		[DataMember]
		public string Hostname { get; set; }

		[DataMember]
		public int Port { get; set; }

		[DataMember]
		public string Version { get; set; }

		[DataMember]
		public AgentAuthorizationDTO Authorization { get; set; }

		[DataMember]
		public DateTime LastActive { get; set; }

		[DataMember]
		public AgentStatus Status { get; set; }

		[DataMember]
		public int MaxConcurrentStages { get; set; }

		[DataMember]
		public int ConditionCount { get; set; }

		[DataMember]
		public bool ConditionsEnabled { get; set; }

		[DataMember]
		public int PropertyCount { get; set; }

		[DataMember]
		public int FaultCount { get; set; }

		[DataMember]
		public int SharedResourceCount { get; set; }

		[DataMember]
		public IList<string> Faults { get; set; }
	}

	[DataContract]
	public class AgentAuthorizationDTO
	{
		[DataMember]
		public DateTime Date { get; set; }

		[DataMember]
		public UserDTO User { get; set; }
	}

	/// <summary>
	/// Adds the condition expressions on top of the slim agent. Conditions is not created here and
	/// stays null until assigned, while the inherited ConditionCount is set independently.
	/// </summary>
	[DataContract]
	public class RegisteredAgentDTO : RegisteredAgentSlimDTO
	{
		[DataMember]
		public List<ExpressionDTO> Conditions { get; set; }
	}

	/// <summary>
	/// IsCompatible and Reason are set independently. Reason is a free string that nothing here
	/// requires or clears.
	/// </summary>
	[DataContract]
	public class AgentCompatibilityDTO
	{
		[DataMember]
		public EntityDTO Agent { get; set; }

		[DataMember]
		public EntityDTO Configuration { get; set; }

		[DataMember]
		public EntityDTO Project { get; set; }

		[DataMember]
		public bool IsCompatible { get; set; }

		[DataMember]
		public string Reason { get; set; }
	}

	/// <summary>
	/// A project on the dashboard; the view types differ in their configurations.
	/// </summary>
	[DataContract]
	public class ProjectViewDTO : ISecurableDTO
	{
		[DataMember]
		public Guid Id { get; set; }

		[DataMember]
		public string Name { get; set; }

		[DataMember]
		public string Slug { get; set; }

		[DataMember]
		public IEnumerable<PermissionDTO> Permissions { get; set; }
	}

	/// <summary>
	/// Each derived project view declares its own Configurations member with a different element
	/// type, so the base class has none, and code holding a ProjectViewDTO must cast to reach the
	/// configurations.
	/// </summary>
	[DataContract]
	public class ProjectTileViewDTO : ProjectViewDTO
	{
		[DataMember]
		public IList<ConfigTileViewDTO> Configurations { get; set; }
	}

	[DataContract]
	public class ProjectDetailViewDTO : ProjectViewDTO
	{
		[DataMember]
		public IList<ConfigDetailViewDTO> Configurations { get; set; }
	}

	[DataContract]
	public class ProjectListViewDTO : ProjectViewDTO
	{
		[DataMember]
		public IList<ConfigListViewDTO> Configurations { get; set; }
	}

	[DataContract]
	public class ProjectBuildsViewDTO : ProjectViewDTO
	{
		[DataMember]
		public IList<ConfigBuildsViewDTO> Configurations { get; set; }
	}

	/// <summary>
	/// Root of the configuration views. Tile adds build counts and LastBuild, Detail adds
	/// Statistics, and List adds the build lists. ConfigBuildsViewDTO derives straight from this
	/// class and so has no counts, LastBuild or Statistics.
	/// </summary>
	[DataContract]
	public class ConfigViewDTO
	{
		[DataMember]
		public Guid Id { get; set; }

		[DataMember]
		public string Name { get; set; }

		[DataMember]
		public bool Enabled { get; set; }

		[DataMember]
		public bool Updated { get; set; }

		[DataMember]
		public bool CanEdit { get; set; }

		[DataMember]
		public bool CanPromote { get; set; }

		[DataMember]
		public bool CanStart { get; set; }

		[DataMember]
		public bool CanStop { get; set; }

		[DataMember]
		public bool CanSkipConditions { get; set; }

		[DataMember]
		public bool EnableQueueBuildButton { get; set; }

		[DataMember]
		public bool EnableQuickStartBuildButton { get; set; }
	}

	[DataContract]
	public class ConfigTileViewDTO : ConfigViewDTO
	{
		/// <summary>
		/// These counts are stored apart from the build lists that ConfigListViewDTO adds, so the
		/// two can differ.
		/// </summary>
		[DataMember]
		public int InitialisingBuildsCount { get; set; }

		[DataMember]
		public int QueuedBuildsCount { get; set; }

		[DataMember]
		public int RunningBuildsCount { get; set; }

		[DataMember]
		public BuildDTO LastBuild { get; set; }
	}

	[DataContract]
	public class ConfigDetailViewDTO : ConfigTileViewDTO
	{
		[DataMember]
		public ConfigurationStatisticsDTO Statistics { get; set; }
	}

	[DataContract]
	public class ConfigListViewDTO : ConfigDetailViewDTO
	{
		/// <summary>
		/// The three build lists are not created by any constructor and stay null until assigned.
		/// </summary>
		[DataMember]
		public BuildDTO LastFinishedBuild { get; set; }

		[DataMember]
		public List<BuildDTO> InitialisingBuilds { get; set; }

		[DataMember]
		public List<BuildDTO> QueuedBuilds { get; set; }

		[DataMember]
		public List<BuildDTO> RunningBuilds { get; set; }
	}

	[DataContract]
	public class ConfigBuildsViewDTO : ConfigViewDTO
	{
		/// <summary>
		/// Five build lists with no constructor, each null until assigned.
		/// </summary>
		[DataMember]
		public List<BuildDTO> CompletedBuilds { get; set; }

		[DataMember]
		public List<BuildDTO> InitialisingBuilds { get; set; }

		[DataMember]
		public List<BuildDTO> PendingPromotionBuilds { get; set; }

		[DataMember]
		public List<BuildDTO> QueuedBuilds { get; set; }

		[DataMember]
		public List<BuildDTO> RunningBuilds { get; set; }
	}

	[DataContract]
	public class BuildStatisticsDTO
	{
		[DataMember]
		public int Queued { get; set; }

		[DataMember]
		public int Running { get; set; }

		[DataMember]
		public int Finished { get; set; }

		/// <summary>
		/// Multiplication binds tighter than exclusive-or, so the value is ((Queued * 397) ^
		/// Running) * 397 ^ Finished. For Queued 1, Running 2 and Finished 3: 397 ^ 2 = 399, then
		/// 399 * 397 = 158403, then 158403 ^ 3 = 158400. Large counts wrap around in the default
		/// unchecked context. The hash follows the current counts, so an instance used as a
		/// dictionary key or set member must not have its counts changed.
		/// </summary>
		public override int GetHashCode()
		{
			return (Queued * 397 ^ Running) * 397 ^ Finished;
		}

		/// <summary>
		/// The as cast yields null for null or for an object of another type, and both give false.
		/// Otherwise the three counts are compared, so equal objects always have equal hashes from
		/// GetHashCode.
		/// </summary>
		public override bool Equals(object obj)
		{
			var other = obj as BuildStatisticsDTO;
			return other != null && other.Queued == Queued && other.Running == Running && other.Finished == Finished;
		}
	}

	/// <summary>
	/// Activity, LastBuildStatus and LastBuildLabel are strings rather than the BuildState enums
	/// used elsewhere. LastBuildTime is not nullable, so it is DateTime.MinValue unless set.
	/// </summary>
	[DataContract]
	public class CCTrayProjectDTO
	{
		[DataMember]
		public string Name { get; set; }

		[DataMember]
		public string ProjectSlug { get; set; }

		[DataMember]
		public string ConfigSlug { get; set; }

		[DataMember]
		public string Activity { get; set; }

		[DataMember]
		public string LastBuildStatus { get; set; }

		[DataMember]
		public string LastBuildLabel { get; set; }

		[DataMember]
		public DateTime LastBuildTime { get; set; }
	}

	[DataContract]
	public class ViewableConfigDTO
	{
		[DataMember]
		public Guid Id { get; set; }

		[DataMember]
		public string Name { get; set; }

		[DataMember]
		public bool Enabled { get; set; }

		[DataMember]
		public string SortCode { get; set; }

		[DataMember]
		public ViewableProjectDTO Project { get; set; }
	}

	[DataContract]
	public class ViewableProjectDTO
	{
		[DataMember]
		public Guid Id { get; set; }

		[DataMember]
		public string Name { get; set; }

		[DataMember]
		public string SortCode { get; set; }
	}

	[DataContract]
	public class MetricsChartOptionsDTO
	{
		[DataMember]
		public TimeSpan CurrentTimeZoneOffset { get; set; }

		/// <summary>
		/// A required int beside the nullable From and To, so a chart request always carries a
		/// build limit even when the range is open.
		/// </summary>
		[DataMember]
		public int MaximumBuilds { get; set; }

		[DataMember]
		public DateTime? From { get; set; }

		[DataMember]
		public DateTime? To { get; set; }
	}

	[DataContract]
	public class BuildHistoryItemDTO
	{
		[DataMember]
		public int BuildId { get; set; }

		[DataMember]
		public string Version { get; set; }

		[DataMember]
		public BuildState State { get; set; }

		[DataMember]
		public DateTime Entry { get; set; }
	}

	[DataContract]
	public class BuildDurationItemDTO
	{
		[DataMember]
		public string Version { get; set; }

		/// <summary>
		/// Duration and TimeOnQueue are longs with no unit shown here, so code that fills them must
		/// agree on one.
		/// </summary>
		[DataMember]
		public long Duration { get; set; }

		[DataMember]
		public long TimeOnQueue { get; set; }

		[DataMember]
		public DateTime Finished { get; set; }

		[DataMember]
		public bool BuildSuccess { get; set; }
	}

	[DataContract]
	public class BuildUnitTestItemDTO
	{
		[DataMember]
		public string Version { get; set; }

		[DataMember]
		public DateTime Finished { get; set; }

		[DataMember]
		public int Passed { get; set; }

		[DataMember]
		public int Failed { get; set; }

		[DataMember]
		public int Ignored { get; set; }
	}

	[DataContract]
	public class ExportSelectionDTO
	{
		/// <summary>
		/// All five id lists start empty, and a List allows duplicate entries, so repeated ids or
		/// steps are not filtered here.
		/// </summary>
		public ExportSelectionDTO()
		{
			CompletedSteps = new List<int>();
			ConfigurationIds = new List<Guid>();
			RepositoryIds = new List<Guid>();
			VariableIds = new List<Guid>();
			SharedResourceIds = new List<Guid>();
		}

		[DataMember]
		public Guid ProjectId { get; set; }

		[DataMember]
		public string ProjectName { get; set; }

		[DataMember]
		public string FileName { get; set; }

		/// <summary>
		/// Nullable, so an unset choice is null rather than JSON, which is the enum's zero value.
		/// The property shares its type's name, and C# resolves which one is meant from the
		/// context.
		/// </summary>
		[DataMember]
		public ExportFormat? ExportFormat { get; set; }

		[DataMember]
		public bool IncludeProjectDetails { get; set; }

		[DataMember]
		public bool ConfigurationsChanged { get; set; }

		[DataMember]
		public bool IncludeEncryptedSensitiveVariables { get; set; }

		[DataMember]
		public bool OmitDefaults { get; set; }

		/// <summary>
		/// Step numbers in the order they were added. Nothing here sorts them or removes
		/// duplicates.
		/// </summary>
		[DataMember]
		public IList<int> CompletedSteps { get; set; }

		[DataMember]
		public IList<Guid> ConfigurationIds { get; set; }

		[DataMember]
		public IList<Guid> RepositoryIds { get; set; }

		[DataMember]
		public IList<Guid> VariableIds { get; set; }

		[DataMember]
		public IList<Guid> SharedResourceIds { get; set; }
	}

	[DataContract]
	public class ImportSelectionDTO
	{
		/// <summary>
		/// Six lists start empty. ProjectDetails and EncryptionDetails stay null until assigned.
		/// </summary>
		public ImportSelectionDTO()
		{
			Configurations = new List<ImportEntitySelectionDTO>();
			Repositories = new List<ImportEntitySelectionDTO>();
			Variables = new List<ImportEntitySelectionDTO>();
			SharedResources = new List<ImportEntitySelectionDTO>();
			IssueConnectors = new List<ImportEntitySelectionDTO>();
			CompletedSteps = new List<int>();
		}

		[DataMember]
		public string FileName { get; set; }

		[DataMember]
		public ImportProjectDetailsDTO ProjectDetails { get; set; }

		[DataMember]
		public IList<ImportEntitySelectionDTO> Configurations { get; set; }

		[DataMember]
		public IList<ImportEntitySelectionDTO> Repositories { get; set; }

		[DataMember]
		public IList<ImportEntitySelectionDTO> Variables { get; set; }

		[DataMember]
		public IList<ImportEntitySelectionDTO> SharedResources { get; set; }

		[DataMember]
		public IList<ImportEntitySelectionDTO> IssueConnectors { get; set; }

		[DataMember]
		public EncryptionDetailsDTO EncryptionDetails { get; set; }

		[DataMember]
		public IList<int> CompletedSteps { get; set; }
	}

	[DataContract]
	public class ImportProjectDetailsDTO
	{
		[DataMember]
		public bool ImportSuccess { get; set; }

		/// <summary>
		/// A string rather than a DateTime, so any formatting or parsing is the job of whoever
		/// fills it.
		/// </summary>
		[DataMember]
		public string ImportTime { get; set; }

		[DataMember]
		public string ExistingProjectSlug { get; set; }

		[DataMember]
		public string NewProjectName { get; set; }

		[DataMember]
		public string NewProjectSlug { get; set; }

		[DataMember]
		public ProjectImportOption ProjectImportSelection { get; set; }

		/// <summary>
		/// The four Overwrite flags are independent of ProjectImportSelection and of each other,
		/// and nothing here ignores them when the selection is None.
		/// </summary>
		[DataMember]
		public bool OverwriteProjectDetails { get; set; }

		[DataMember]
		public bool OverwriteProjectName { get; set; }

		[DataMember]
		public bool OverwriteProjectPermissions { get; set; }

		[DataMember]
		public bool OverwriteConfigurationPermissions { get; set; }
	}

	[DataContract]
	public class ImportEntitySelectionDTO
	{
		[DataMember]
		public Guid Id { get; set; }

		[DataMember]
		public string Name { get; set; }

		/// <summary>
		/// Selected, Exists and Overwrite are separate flags, and no rule here links Overwrite to
		/// Exists.
		/// </summary>
		[DataMember]
		public bool Selected { get; set; }

		[DataMember]
		public bool Exists { get; set; }

		[DataMember]
		public bool Overwrite { get; set; }

		[DataMember]
		public string Message { get; set; }
	}

	[DataContract]
	public class EncryptionDetailsDTO
	{
		[DataMember]
		public bool HasEncryptedValues { get; set; }

		[DataMember]
		public string EncryptionKey { get; set; }

		[DataMember]
		public bool KeyMatches { get; set; }
	}

	/// <summary>
	/// Same shape as ExportStatusMessage, but a separate type, so each forms its own data contract.
	/// </summary>
	[DataContract]
	public class ImportStatusMessage
	{
		[DataMember]
		public DateTime Time { get; set; }

		[DataMember]
		public string Message { get; set; }

		[DataMember]
		public bool IsError { get; set; }
	}

	[DataContract]
	public class ExportStatusMessage
	{
		[DataMember]
		public DateTime Time { get; set; }

		[DataMember]
		public string Message { get; set; }

		[DataMember]
		public bool IsError { get; set; }
	}

	[DataContract]
	public class VariableDescriptionDTO
	{
		[DataMember]
		public Guid Id { get; set; }

		[DataMember]
		public string Name { get; set; }
	}

	[DataContract]
	public class SharedResourceDescriptionDTO
	{
		[DataMember]
		public Guid Id { get; set; }

		[DataMember]
		public string Name { get; set; }
	}

	[DataContract]
	public class IssueConnectorDTO
	{
		[DataMember]
		public Guid Id { get; set; }

		[DataMember]
		public string Name { get; set; }

		[DataMember]
		public string ServerUrl { get; set; }

		[DataMember]
		public string CommitMessageRegex { get; set; }

		[DataMember]
		public string Description { get; set; }
	}

	[DataContract]
	public class StageDefinitionDTO
	{
		[DataMember]
		public Guid Id { get; set; }

		[DataMember]
		public string Name { get; set; }

		[DataMember]
		public int Order { get; set; }

		[DataMember]
		public bool Enabled { get; set; }

		/// <summary>
		/// The stage's actions travel as one string rather than as a list of action objects.
		/// </summary>
		[DataMember]
		public string Actions { get; set; }
	}

	[DataContract]
	public class WorkspaceRuleDTO
	{
		[DataMember]
		public string Rule { get; set; }

		[DataMember]
		public bool IsValid { get; set; }

		[DataMember]
		public string Message { get; set; }
	}

	/// <summary>
	/// Same members as WorkspaceRuleDTO, kept as a separate contract type.
	/// </summary>
	[DataContract]
	public class ArtifactRuleDTO
	{
		[DataMember]
		public string Rule { get; set; }

		[DataMember]
		public bool IsValid { get; set; }

		[DataMember]
		public string Message { get; set; }
	}

	/// <summary>
	/// Unlike SecurableEntityWithProjectDTO below, this class does not derive from
	/// SecurableEntityDTO and declares its own Id and Name.
	/// </summary>
	[DataContract]
	public class EntityWithProjectDTO
	{
		[DataMember]
		public Guid Id { get; set; }

		[DataMember]
		public string Name { get; set; }

		[DataMember]
		public SecurableEntityDTO Project { get; set; }
	}

	[DataContract]
	public class SecurableEntityWithProjectDTO : SecurableEntityDTO
	{
		[DataMember]
		public SecurableEntityDTO Project { get; set; }
	}

	[DataContract]
	public class VariablePromptValidationExpressionDTO
	{
		[DataMember]
		public string Expression { get; set; }

		[DataMember]
		public string Message { get; set; }
	}

	[DataContract]
	public class BuildViewBuildDTO
	{
		/// <summary>
		/// Kept for serializers and initializers, since the id constructor would otherwise remove
		/// the implicit one.
		/// </summary>
		public BuildViewBuildDTO()
		{
		}

		/// <summary>
		/// Sets only Id. Stages, Branches and Permissions stay null until assigned.
		/// </summary>
		public BuildViewBuildDTO(int id)
		{
			Id = id;
		}

		[DataMember]
		public int Id { get; set; }

		[DataMember]
		public Guid ProjectId { get; set; }

		[DataMember]
		public Guid ConfigId { get; set; }

		/// <summary>
		/// SummaryState, State, Elapsed and QuietPeriodExpiry are strings here, while BuildDTO uses
		/// enums, TimeSpan and DateTime, so whoever fills this type does the conversion.
		/// </summary>
		[DataMember]
		public string SummaryState { get; set; }

		[DataMember]
		public string State { get; set; }

		[DataMember]
		public string StateString { get; set; }

		[DataMember]
		public string Version { get; set; }

		[DataMember]
		public string StartedBy { get; set; }

		[DataMember]
		public DateTime? Started { get; set; }

		[DataMember]
		public DateTime? Created { get; set; }

		[DataMember]
		public DateTime? Finished { get; set; }

		[DataMember]
		public string Elapsed { get; set; }

		/// <summary>
		/// An array of the short-form stages rather than a list of StageDTO.
		/// </summary>
		[DataMember]
		public LightweightStageDTO[] Stages { get; set; }

		[DataMember]
		public List<BranchesForBuild> Branches { get; set; }

		[DataMember]
		public string QuietPeriodExpiry { get; set; }

		[DataMember]
		public bool IsInQuietPeriod { get; set; }

		[DataMember]
		public string TriggeringBranchName { get; set; }

		[DataMember]
		public int ChangesetCount { get; set; }

		[DataMember]
		public bool CanStop { get; set; }

		/// <summary>
		/// A string rather than a Guid, so an empty or null value and the formatting of an id are
		/// left to the sender.
		/// </summary>
		[DataMember]
		public string PromoteStageId { get; set; }

		[DataMember]
		public bool CanStopPromote { get; set; }

		[DataMember]
		public bool CanStart { get; set; }

		[DataMember]
		public bool CanSkipConditions { get; set; }

		[DataMember]
		public bool Enabled { get; set; }

		[DataMember]
		public int BuildNumber { get; set; }

		/// <summary>
		/// Carries Permissions even though this class does not implement ISecurableDTO.
		/// </summary>
		[DataMember]
		public IEnumerable<PermissionDTO> Permissions { get; set; }

		[DataMember]
		public string AgentName { get; set; }

		[DataMember]
		public bool Updated { get; set; }

		[DataMember]
		public string FirstTagName { get; set; }

		[DataMember]
		public int TagCount { get; set; }
	}
}
