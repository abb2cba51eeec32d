/*
 * Declares the serialisable vocabulary shared by the build services: data-contract enums for
 * build, test, log, agent and condition states, and small DTO classes for fetch options,
 * changesets, plug-ins, properties and variables. Everything carries DataContract, DataMember or
 * EnumMember attributes so it can travel through the service contracts declared in Contracts.cs.
 * Several enums are [Flags] with power-of-two values and are combined with bitwise OR; the rest
 * hold one value at a time. The only behaviour is in the constructors, which set properties or
 * seed list properties, and in ConfigurationVariableDTO.ShouldExpandOptionList.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Continua.Common.Expressions;
using Continua.API.PlugIns;

namespace Continua.Modules.Builds.Common
{
	/// <summary>
	/// Members are not grouped by outcome: the finished states are 5, 10, 18 to 24 and 27 to 29,
	/// with Promotable (25) and PromotionPending (26) in between, so test a state through
	/// BuildStateExtensions rather than by numeric range. The explicit numbers fix each member's
	/// integer value whatever the order of declaration.
	/// </summary>
	[DataContract]
	public enum BuildState
	{
		[EnumMember] Pending = 0,
		[EnumMember] Queued = 1,
		[EnumMember] Initialising = 2,
		[EnumMember] PreProcessing = 3,
		[EnumMember] Capturing = 4,
		[EnumMember] CaptureFailed = 5,
		[EnumMember] WaitingForConditions = 6,
		[EnumMember] WaitingForDependencies = 7,
		[EnumMember] WaitingForAgent = 8,
		[EnumMember] Verifying = 9,
		[EnumMember] VerificationFailed = 10,
		[EnumMember] PassedVerification = 11,
		[EnumMember] PassedOverride = 12,
		[EnumMember] Building = 13,
		[EnumMember] PostProcessing = 14,
		[EnumMember] Paused = 15,
		[EnumMember] Stopping = 16,
		[EnumMember] Cancelling = 17,
		[EnumMember] Cancelled = 18,
		[EnumMember] Error = 19,
		[EnumMember] Failed = 20,
		[EnumMember] FinishedFailed = 21,
		[EnumMember] FinishedInReview = 22,
		[EnumMember] Successful = 23,
		[EnumMember] SucceededWithErrors = 24,
		[EnumMember] Promotable = 25,
		[EnumMember] PromotionPending = 26,
		[EnumMember] Promoted = 27,
		[EnumMember] PromotionCancelled = 28,
		[EnumMember] PromotionFailed = 29
	}

	[DataContract]
	public enum BuildSummaryState
	{
		[EnumMember] Pending = 0,
		[EnumMember] Initialising = 1,
		[EnumMember] Active = 2,
		[EnumMember] Finished = 3,
		[EnumMember] FreeBuild = 4,
		[EnumMember] FreeQueue = 5,
		[EnumMember] FailedQueue = 6
	}

	/// <summary>
	/// None is 0 and so is the value of an unset field; Normal (2) is what IBuildService.ReQueue
	/// uses when no priority is passed.
	/// </summary>
	[DataContract]
	public enum BuildPriority
	{
		[EnumMember] None = 0,
		[EnumMember] Low = 1,
		[EnumMember] Normal = 2,
		[EnumMember] High = 3
	}

	/// <summary>
	/// Bits combine with bitwise OR, e.g. Details | Stage | Log is 2 + 8 + 8192 = 8202. Default is
	/// a bit of its own (1), not the zero value; None (0) sets no bit, so HasFlag(None) is true for
	/// every value. A new member needs the next unused power of two, 16384.
	/// </summary>
	[Flags]
	[DataContract]
	public enum BuildSummaryFetchType
	{
		[EnumMember] None = 0,
		[EnumMember] Default = 1,
		[EnumMember] Details = 2,
		[EnumMember] Summary = 4,
		[EnumMember] Stage = 8,
		[EnumMember] ChangeSet = 16,
		[EnumMember] Config = 32,
		[EnumMember] TimeLine = 64,
		[EnumMember] Variables = 128,
		[EnumMember] Comments = 256,
		[EnumMember] Metrics = 512,
		[EnumMember] Issues = 1024,
		[EnumMember] UnitTests = 2048,
		[EnumMember] Reports = 4096,
		[EnumMember] Log = 8192
	}

	/// <summary>
	/// Also a bit set, so one value can ask for several forms at once: Dashboard | History is 3.
	/// </summary>
	[Flags]
	[DataContract]
	public enum SummaryFetchType
	{
		[EnumMember] None = 0,
		[EnumMember] Dashboard = 1,
		[EnumMember] History = 2,
		[EnumMember] Export = 4
	}

	/// <summary>
	/// Not a flags enum: All (1) is a member of its own rather than a union of the others, so only
	/// one kind is chosen per search or view.
	/// </summary>
	[DataContract]
	public enum UnitTestType
	{
		[EnumMember] None = 0,
		[EnumMember] All = 1,
		[EnumMember] New = 2,
		[EnumMember] Failed = 3,
		[EnumMember] Error = 4,
		[EnumMember] Inconclusive = 5,
		[EnumMember] NotRun = 6,
		[EnumMember] Passed = 7,
		[EnumMember] Shelved = 8
	}

	/// <summary>
	/// Setting every member gives 1 + 2 + 4 + ... + 128 = 255; clearing AgentBuildDirectories from
	/// that leaves 127.
	/// </summary>
	[Flags]
	[DataContract]
	public enum CleanupFlags
	{
		[EnumMember] None = 0,
		[EnumMember] Builds = 1,
		[EnumMember] Unittests = 2,
		[EnumMember] Stats = 4,
		[EnumMember] Artifacts = 8,
		[EnumMember] Reports = 16,
		[EnumMember] Logs = 32,
		[EnumMember] OtherFiles = 64,
		[EnumMember] AgentBuildDirectories = 128
	}

	[DataContract]
	public enum BuildExpiryType
	{
		[EnumMember] Days = 0,
		[EnumMember] Builds = 1
	}

	[DataContract]
	public enum QuerySuggestionFor
	{
		[EnumMember] Variables = 0,
		[EnumMember] Conditions = 1,
		[EnumMember] Repositories = 2,
		[EnumMember] Agents = 3
	}

	/// <summary>
	/// Each of the four members has a name in ArtifactRuleMessage.ViewerTypes; a member added here
	/// without an entry there has no name, and reading it through that dictionary's indexer throws
	/// KeyNotFoundException.
	/// </summary>
	[DataContract]
	public enum ArtifactViewerTypes
	{
		[EnumMember] Raw = 0,
		[EnumMember] Nunit = 1,
		[EnumMember] Image = 2,
		[EnumMember] Variables = 3
	}

	[DataContract]
	public enum ChangesetIdentifierType
	{
		[EnumMember] Branch = 0,
		[EnumMember] Tag = 1,
		[EnumMember] Revision = 2
	}

	[DataContract]
	public enum CompletedBuildsFilter
	{
		[EnumMember] None = 0,
		[EnumMember] Successful = 1,
		[EnumMember] Failed = 2,
		[EnumMember] Stopped = 3
	}

	[DataContract]
	public enum ShelveScope
	{
		[EnumMember] Test = 0,
		[EnumMember] Fixture = 1,
		[EnumMember] Namespace = 2,
		[EnumMember] Assembly = 3
	}

	[DataContract]
	public enum ShelveFor
	{
		[EnumMember] Configuration = 0,
		[EnumMember] Project = 1,
		[EnumMember] Global = 2
	}

	[DataContract]
	public enum StopAllBuildsActions
	{
		[EnumMember] StopAll = 0,
		[EnumMember] StopQueued = 1,
		[EnumMember] StopAllButLatest = 2
	}

	/// <summary>
	/// Numbering differs from LogDatabaseStatus: Exists is 3 here and 2 there, so convert between
	/// the two by member name, not by integer.
	/// </summary>
	[DataContract]
	public enum LogFileStatus
	{
		[EnumMember] Unknown = 0,
		[EnumMember] Missing = 1,
		[EnumMember] Generating = 2,
		[EnumMember] Exists = 3,
		[EnumMember] Errored = 4
	}

	[DataContract]
	public enum LogDatabaseStatus
	{
		[EnumMember] Unknown = 0,
		[EnumMember] Missing = 1,
		[EnumMember] Exists = 2,
		[EnumMember] Cleaned = 3
	}

	[DataContract]
	public enum ConfigurationConditionBehaviour
	{
		[EnumMember] MustPass = 0,
		[EnumMember] CanSkip = 1
	}

	[DataContract]
	public enum ConfigurationConditionAppliedTo
	{
		[EnumMember] Queue = 0,
		[EnumMember] Stage = 1
	}

	[DataContract]
	public enum ConditionExpressionLogic
	{
		[EnumMember] All = 0,
		[EnumMember] Any = 1
	}

	/// <summary>
	/// Which parts of a build GetBuildSummaryById fills in.
	/// </summary>
	[DataContract]
	public class BuildSummaryFetchOptions
	{
		[DataMember]
		public BuildSummaryFetchType FetchType { get; set; }

		/// <summary>
		/// Holds a single UnitTestType; when the field is not set it is None (0).
		/// </summary>
		[DataMember]
		public UnitTestType UnitTestViewType { get; set; }
	}

	[DataContract]
	public class UnitTestSearchCriteria
	{
		[DataMember]
		public UnitTestType TestType { get; set; }

		[DataMember]
		public string Assembly { get; set; }

		[DataMember]
		public string Namespace { get; set; }

		[DataMember]
		public string Fixture { get; set; }
	}

	/// <summary>
	/// A branch a build was made from.
	/// </summary>
	[DataContract]
	public class BranchesForBuild
	{
		[DataMember]
		public string Branch { get; set; }

		[DataMember]
		public string RepositoryName { get; set; }

		[DataMember]
		public bool Triggered { get; set; }

		[DataMember]
		public DateTime LastChanged { get; set; }
	}

	/// <summary>
	/// A branch, tag or revision chosen to build from a repository.
	/// </summary>
	[DataContract]
	public class ChangesetIdentifier
	{
		/// <summary>
		/// Leaves Type at Branch (0) and Value null until the properties are set.
		/// </summary>
		public ChangesetIdentifier()
		{
		}

		public ChangesetIdentifier(ChangesetIdentifierType type, string value)
		{
			Type = type;
			Value = value;
		}

		[DataMember]
		public ChangesetIdentifierType Type { get; set; }

		[DataMember]
		public string Value { get; set; }
	}
}

namespace Continua.Modules.Builds.Common.Services
{
	/// <summary>
	/// Which repositories GetRepositories returns: those of a configuration, of a project, or of both and the global ones.
	/// </summary>
	[DataContract]
	public class RepositoryFetchOptions
	{
		/// <summary>
		/// Unlike the data-contract enums here, this one has no explicit values: None, All, Project
		/// and ConfigAndProjectAndGlobal are 0 to 3 by position, so inserting or reordering members
		/// renumbers them.
		/// </summary>
		public enum FetchType
		{
			None,
			All,
			Project,
			ConfigAndProjectAndGlobal
		}

		[DataMember]
		public Guid? ConfigurationId { get; set; }

		[DataMember]
		public Guid? ProjectId { get; set; }

		[DataMember]
		public FetchType Type { get; set; }

		[DataMember]
		public bool IgnoreFetchType { get; set; }
	}
}

namespace Continua.Modules.Builds.Common.Enums
{
	[DataContract]
	public enum ConfigurationQueueConditionType
	{
		[EnumMember] BeforeQueue = 0,
		[EnumMember] BeforeStage = 1,
		[EnumMember] QueueIfAnyItemInCollectionMatches = 2
	}
}

namespace Continua.Modules.Builds.Common.Agents
{
	/// <summary>
	/// Statuses are separate bits, so one value can hold several, e.g. Online | Busy | Authorised =
	/// 1 + 4 + 8 = 13. Online and Offline, like Authorised and NotAuthorised, are distinct bits, so
	/// testing one of a pair tells nothing about the other.
	/// </summary>
	[Flags]
	[DataContract]
	public enum AgentStatus
	{
		[EnumMember] None = 0,
		[EnumMember] Online = 1,
		[EnumMember] Offline = 2,
		[EnumMember] Busy = 4,
		[EnumMember] Authorised = 8,
		[EnumMember] NotAuthorised = 16,
		[EnumMember] Incompatible = 32,
		[EnumMember] NoReverseAccess = 64,
		[EnumMember] MixedVersion = 128,
		[EnumMember] Licensed = 256
	}
}

namespace Continua.Common.Expressions.DataTransferObjects
{
	/// <summary>
	/// One comparison of a condition: Left Operator Right.
	/// </summary>
	[DataContract]
	public class ExpressionDTO
	{
		[DataMember]
		public string Left { get; set; }

		[DataMember]
		public Operator Operator { get; set; }

		[DataMember]
		public string Right { get; set; }
	}
}

namespace Continua.Common.Notification
{
	/// <summary>
	/// How a publisher's message queue is doing.
	/// </summary>
	[DataContract]
	public class PublisherMetrics
	{
		[DataMember]
		public int MessagesInQueue { get; set; }

		[DataMember]
		public int MessagesInRetryQueue { get; set; }

		[DataMember]
		public double AverageMessageQueueDurationInMilliseconds { get; set; }

		[DataMember]
		public double AverageMessageSendingDurationInMilliseconds { get; set; }

		[DataMember]
		public double AverageMessagesSentPerSecond { get; set; }

		[DataMember]
		public double AverageMessagesSentPerMinute { get; set; }

		[DataMember]
		public double PausedForInMilliseconds { get; set; }

		[DataMember]
		public double AverageErrorsPerMinute { get; set; }
	}
}

namespace Continua.Shared.PropertyCollectors.DTO
{
	/// <summary>
	/// A server, agent or user property; collected ones have a default that a user may override.
	/// </summary>
	[DataContract]
	public class PropertyDTO
	{
		[DataMember]
		public Guid Id { get; set; }

		[DataMember]
		public string Key { get; set; }

		[DataMember]
		public string Namespace { get; set; }

		[DataMember]
		public string PropertyName { get; set; }

		[DataMember]
		public string Value { get; set; }

		[DataMember]
		public string DefaultOrCollectedValue { get; set; }

		[DataMember]
		public bool ReadOnly { get; set; }

		[DataMember]
		public bool IsUserCreated { get; set; }
	}

	[DataContract]
	public class PropertyCollectorDTO
	{
		[DataMember]
		public Guid Id { get; set; }

		[DataMember]
		public string Name { get; set; }

		[DataMember]
		public bool Enabled { get; set; }

		[DataMember]
		public Continua.Plugins.DTO.PlugInDTO PlugIn { get; set; }
	}
}

namespace Continua.Plugins.DTO
{
	/// <summary>
	/// A plug-in property's value, by name.
	/// </summary>
	[DataContract]
	public class PlugInPropertyDTO
	{
		public PlugInPropertyDTO()
		{
		}

		public PlugInPropertyDTO(string name, string value)
		{
			Name = name;
			Value = value;
		}

		[DataMember]
		public string Name { get; set; }

		[DataMember]
		public string Value { get; set; }
	}

	/// <summary>
	/// A configured plug-in: its name and its property values.
	/// </summary>
	[DataContract]
	public class PlugInDTO
	{
		/// <summary>
		/// Starts Properties as an empty list so code can add to it at once; the setter can still
		/// replace it, and DataContractSerializer does not run constructors, so a deserialised
		/// instance has only what the message carried.
		/// </summary>
		public PlugInDTO()
		{
			Properties = new List<PlugInPropertyDTO>();
		}

		public PlugInDTO(string name, IEnumerable<PlugInPropertyDTO> properties)
		{
			Name = name;
			// Null gives an empty list; otherwise the sequence is copied into a new List, so later
			// changes to the caller's collection do not reach Properties, though the
			// PlugInPropertyDTO objects themselves are shared.
			Properties = properties == null ? new List<PlugInPropertyDTO>() : new List<PlugInPropertyDTO>(properties);
		}

		[DataMember]
		public Guid Id { get; set; }

		[DataMember]
		public Guid? StageEditId { get; set; }

		[DataMember]
		public string Name { get; set; }

		[DataMember]
		public List<PlugInPropertyDTO> Properties { get; set; }
	}

	/// <summary>
	/// The few fields of a plug-in's description that a picker lists.
	/// </summary>
	[DataContract]
	public class PlugInDescriptionSlim
	{
		[DataMember]
		public string Name { get; set; }

		[DataMember]
		public string DisplayName { get; set; }

		[DataMember]
		public string Description { get; set; }

		[DataMember]
		public string Category { get; set; }
	}
}

namespace Continua.Variables.Common.DataTransferObjects
{
	[DataContract]
	public enum VariableElementType
	{
		[EnumMember] Unchanged = 0,
		[EnumMember] Added = 1,
		[EnumMember] Updated = 2,
		[EnumMember] Removed = 3
	}

	[DataContract]
	public enum VariableReferenceReplacementStatus
	{
		[EnumMember] Unknown = 0,
		[EnumMember] None = 1,
		[EnumMember] InProgress = 2,
		[EnumMember] Completed = 3,
		[EnumMember] Error = 4
	}

	[DataContract]
	public class VariableDTO
	{
		[DataMember]
		public Guid Id { get; set; }

		[DataMember]
		public string Name { get; set; }

		[DataMember]
		public string Namespace { get; set; }

		[DataMember]
		public string Value { get; set; }

		[DataMember]
		public ElementType ElementType { get; set; }

		[DataMember]
		public string Description { get; set; }

		[DataMember]
		public bool Persisted { get; set; }

		[DataMember]
		public bool UpdatedDuringBuild { get; set; }

		[DataMember]
		public bool MaskValue { get; set; }

		[DataMember]
		public bool ExpandExpressions { get; set; }

		[DataMember]
		public bool OverridesParent { get; set; }

		[DataMember]
		public bool IsOverridden { get; set; }
	}

	/// <summary>
	/// A configuration variable, with how it is prompted for when a build is queued.
	/// </summary>
	[DataContract]
	public class ConfigurationVariableDTO : VariableDTO
	{
		public ConfigurationVariableDTO()
		{
			// Follows the same pattern as PlugInDTO: an empty list at construction, with no such
			// guarantee after deserialisation or assignment.
			ValidationExpressions = new List<Continua.Modules.Builds.Common.Services.DataTransferObjects.VariablePromptValidationExpressionDTO>();
		}

		[DataMember]
		public PlugInPropertyType? PromptType { get; set; }

		[DataMember]
		public int DisplayOrder { get; set; }

		/// <summary>
		/// Whether the variable was added, updated or removed since the configuration was saved.
		/// </summary>
		[DataMember]
		public VariableElementType VariableElementType { get; set; }

		[DataMember]
		public bool Required { get; set; }

		[DataMember]
		public bool ReadOnly { get; set; }

		[DataMember]
		public bool ReadOnlyOnPromotion { get; set; }

		[DataMember]
		public bool ExpandExpressionsInOptions { get; set; }

		[DataMember]
		public string[] OptionListLabels { get; set; }

		[DataMember]
		public string[] OptionListValues { get; set; }

		[DataMember]
		public IEnumerable<Continua.Modules.Builds.Common.Services.DataTransferObjects.VariablePromptValidationExpressionDTO> ValidationExpressions { get; set; }

		/// <summary>
		/// Whether the option list holds expressions that the server expands before prompting.
		/// </summary>
		public bool ShouldExpandOptionList()
		{
			// True only when all three hold: with the flag set, OptionListValues null or an empty
			// array gives false and one value gives true. The && order checks for null before
			// Length is read.
			return ExpandExpressionsInOptions && OptionListValues != null && OptionListValues.Length > 0;
		}
	}
}

namespace Continua.Common.Expressions
{
	/// <summary>
	/// These are the twelve comparisons ExpressionDTO.Operator can take; the explicit numbers keep
	/// each member's value fixed.
	/// </summary>
	[DataContract]
	public enum Operator
	{
		[EnumMember] EqualTo = 0,
		[EnumMember] NotEqualTo = 1,
		[EnumMember] GreaterThan = 2,
		[EnumMember] GreaterThanOrEqualTo = 3,
		[EnumMember] LessThan = 4,
		[EnumMember] LessThanOrEqualTo = 5,
		[EnumMember] Contains = 6,
		[EnumMember] DoesNotContain = 7,
		[EnumMember] StartsWith = 8,
		[EnumMember] EndsWith = 9,
		[EnumMember] Matches = 10,
		[EnumMember] DoesNotMatch = 11
	}
}
