/*
 * Lets a build server create, deploy and promote releases on an Octopus Deploy server when chosen
 * build events fire, with all server calls made through IOctopusDeployManager. The public
 * properties hold the user's settings, and their attributes decide the serialization order, the
 * settings form and which fields show for the chosen Actions. The host asks HandlesEvent,
 * HandlesResult and the Check* methods whether an incoming event, stage and build result match
 * each selected action's event, stage and status. Execute then connects, resolves the space and
 * the project (sharing ProjectDetails through the event handler cache), sets project variables,
 * and runs create, deploy and promote in that order, stopping at the first result that is not
 * Success. Create stores the new release id in build event state under "deployedReleaseId", and
 * deploy can read it back later. Deploy and promote start one task per target environment and can
 * poll those tasks until they finish or time out.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using System;
using System.Linq;
using System.Threading;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.EventHandlers;
using Continua.Modules.Builds.API.EventHandlers.Arguments;
using Continua.Modules.Builds.API.EventHandlers.Context;
using Continua.Modules.Builds.API.EventHandlers.GetterTypes;
using Continua.Modules.Builds.EventHandlers.OctopusDeploy;
using Continua.Modules.Builds.EventHandlers.PlugIns.OctopusDeploy;
using Continua.Modules.Builds.Enums;
using Continua.Shared;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using Continua.Shared.Utils;
using Continua.Stepping.Common;
using Newtonsoft.Json;
using NuGet.Versioning;

namespace Continua.Modules.Builds.EventHandlers.PlugIns
{
    /// <summary>
    /// The group order attributes pair each group name used by the properties below with a number
    /// from 1 to 8, and the PlugIn attribute files the handler under "Miscellaneous" with the help
    /// key taken from the named resource.
    /// </summary>
    [Serializable]
    [PlugIn("Miscellaneous", "Octopus Deploy", HelpUrlKey = "DeployToOctopusActionHelp", HelpUrlResource = "Continua.Modules.Builds.EventHandlers.Resources")]
    [PlugInGroupOrder("Octopus Deploy", 1)]
    [PlugInGroupOrder("Create", 2)]
    [PlugInGroupOrder("Create Options", 3)]
    [PlugInGroupOrder("Deploy", 4)]  
    [PlugInGroupOrder("Deploy Options", 5)]     
    [PlugInGroupOrder("Promote", 6)]
    [PlugInGroupOrder("Promote Options", 7)]     
    [PlugInGroupOrder("Variables", 8)]
    public class OctopusDeployBuildEventHandlerPlugIn : BuildEventHandlerPlugIn, ISelectableBuildEventHandlerPlugIn, ISelectableStagesPlugIn
    {
        /// <summary>
        /// Splits one "name=value" line of ProjectVariables. Group 1 is a run of word characters
        /// directly before an '=', and group 2 is everything after the '=' and any spaces up to the
        /// end of the line. For example, "Env = Prod" gives "Env" and "Prod", and "a=b=c" gives "a"
        /// and "b=c" because the value capture is greedy. Lines with no '=' after a word character
        /// do not match, and SetProjectVariables ignores them without any message.
        /// </summary>
        private static readonly Regex _envRegEx = new Regex(@"(\w+)\s*=\s*(.*)$", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        public OctopusDeployBuildEventHandlerPlugIn()
        {
	
        }

        /// <summary>
        /// Validate rejects a blank value, and Execute checks again before trimming the value and
        /// expanding any expressions in it into the URL that SetUpClient receives.
        /// </summary>
        [DataMember(Order = 1)]
        [PlugInProperty("Octopus Deploy", "Octopus Deploy URL", Type = PlugInPropertyType.GeneralTextBox,
                    Expandable = true, Validation = PluginValidationType.Required,
                    Description = "Octopus Deploy API URL.", PlaceHolderText = @"https://octopusserver/api")]
        public string OctopusDeployUrl { get; set; }

        /// <summary>
        /// SetProtectedPropertyValue stores this in encrypted form, and Execute calls Decrypt and
        /// then expands the result before it is passed to SetUpClient.
        /// </summary>
        [DataMember(Order = 2)]
        [PlugInProperty("Octopus Deploy", "API Key", Type = PlugInPropertyType.Password,
                        Validation = PluginValidationType.Required,
                        Expandable = true, Description = "Octopus Deploy API access token.")]
        public string ApiKey { get; set; }

        /// <summary>
        /// Trimmed and expanded in Execute, and then used with GetProjectDetails unless the event
        /// handler cache already holds a ProjectDetails item.
        /// </summary>
        [DataMember(Order = 3)]
        [PlugInProperty("Octopus Deploy", "Project Name", Type = PlugInPropertyType.GeneralTextBox,
                        Validation = PluginValidationType.Required,
                        Expandable = true, Description = "Name of the deployment project.")]
        public string ProjectName { get; set; }

		/// <summary>
		/// When the expanded value is blank, Execute makes no space lookup and calls no SetSpace. A
		/// null value reaches the expansion as null because of the null-conditional Trim.
		/// </summary>
		[DataMember(Order = 4)]
		[PlugInProperty("Octopus Deploy", "Space Name", Validation = PluginValidationType.SafeName, Type = PlugInPropertyType.GeneralTextBox,
						IsRequired = false, Expandable = true, Description = "Name of the Octopus Deploy space. Leave blank to use the default space")]
		public string SpaceName { get; set; }

		/// <summary>
		/// Creating, Deploying and Promoting test this array with Contains, so every description,
		/// matching and execution path depends on it being set. Its element count also picks
		/// between comma and "and" joins in the description texts.
		/// </summary>
		[DataMember(Order = 5)]
        [PlugInProperty("Octopus Deploy", "Actions", Type  = PlugInPropertyType.MultipleSelection,
            Validation = PluginValidationType.Required, IsRequired = true,
            Description = "Actions to carry out when this event handler runs.",
            ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
        public Actions[] Actions { get; set; }

		/// <summary>
		/// Shown for Create or Deploy (the visibility rules use Any). CreateRelease reads it, and
		/// so does the HighestReleaseVersionForProjectAndChannel case of DeployRelease. An expanded
		/// blank value means no channel id, which is sent as an empty string.
		/// </summary>
		[DataMember(Order = 6)]
		[PlugInProperty("Octopus Deploy", "Channel", Type = PlugInPropertyType.GeneralTextBox, IsRequired = false,
						Expandable = true, Description = "Name of channel for this release.",
						VisibilityRuleEvaluationType = PlugInPropertyRuleEvaluationType.Any)]
		[VisibilityRule("Actions", PlugInRuleOperator.ContainsKey, "Create")]
		[VisibilityRule("Actions", PlugInRuleOperator.ContainsKey, "Deploy")]
		public string ChannelName { get; set; }

        // Create
        [DataMember(Order = 10)]
        [PlugInProperty("Create", "Release Version", "Create", Type = PlugInPropertyType.GeneralTextBox, IsRequired = false,
                        Expandable = true, Description = "Version number to use for the new release. Leave this blank to automatically create a number based on the highest package version.")]
        [VisibilityRule("Actions", PlugInRuleOperator.ContainsKey, "Create")]
        public string CreateReleaseVersionNumber { get; set; }

        /// <summary>
        /// CreateRelease expands this (null becomes an empty string) and passes it to
        /// GetDeploymentPackageVersions together with the explicit per-step versions. Validate
        /// requires either this field or at least one non-blank PackageVersions line.
        /// </summary>
        [DataMember(Order = 11)]
        [PlugInProperty("Create", "Default Package Version", "Create", Type = PlugInPropertyType.GeneralTextBox, IsRequired = false,
                        Expandable = true, Description = "Default version number of all packages to use for this release.")]
        [VisibilityRule("Actions", PlugInRuleOperator.ContainsKey, "Create")]
        public string DefaultPackageVersion { get; set; }

        /// <summary>
        /// Each line is expanded and then turned into a step-to-version dictionary by
        /// PropertyListParser.PropertyArrayToDictionary. A parse error stops release creation with
        /// Error, or fails Validate when the raw lines are checked.
        /// </summary>
        [DataMember(Order = 12)]
        [PlugInProperty("Create", "Step Package Versions", "Create",
                        Type = PlugInPropertyType.TextArea, IsRequired = false,
                        Expandable = true, Description = "Package version number to use for each deployment step. e.g. \"Step 1\"=\"1.2.0.1\"")]
        [VisibilityRule("Actions", PlugInRuleOperator.ContainsKey, "Create")]
        public string[] PackageVersions { get; set; }

		/// <summary>
		/// When true, CreateRelease asks GetReleaseVersion for the resolved version number and
		/// returns Success without creating anything if a release already exists, so later deploy
		/// and promote actions still run.
		/// </summary>
		[DataMember(Order = 13)]
        [PlugInProperty("Create", "Skip if release version already exists", "Create", Type = PlugInPropertyType.Boolean, Default = "True")]
        [VisibilityRule("Actions", PlugInRuleOperator.ContainsKey, "Create")]
        public bool SkipIfVersionAlreadyExists { get; set; }

		/// <summary>
		/// Lines are joined with "\n", then expanded as one text before being sent with the new
		/// release. A null array gives empty notes.
		/// </summary>
		[DataMember(Order = 14)]
        [PlugInProperty("Create", "Release Notes", "Create",
                        Type = PlugInPropertyType.TextArea, IsRequired = false,
                        Expandable = true, Description = "Release notes for the new release.")]
        [VisibilityRule("Actions", PlugInRuleOperator.ContainsKey, "Create")]
        public string[] ReleaseNotes { get; set; }

		/// <summary>
		/// The event that triggers release creation. BuildEventMatches compares its Value with the
		/// incoming event's Value.
		/// </summary>
		[DataMember(Order = 15)]
        [PlugInProperty("Create", "Build Event", "Create Options", Validation = PluginValidationType.Required,
            Type = PlugInPropertyType.DropdownList, ValueOptionsGetterType = typeof(BuildEventsPropertyValueOptionsGetterType))]
        [VisibilityRule("Actions", PlugInRuleOperator.ContainsKey, "Create")]
        public virtual BuildEventType CreateReleaseBuildEvent { get; set; }

        /// <summary>
        /// Guid.Empty means any stage, because BuildEventMatches accepts every stage in that case.
        /// A set id must equal the incoming StageDefinitionEditId for stage events.
        /// </summary>
        [DataMember(Order = 16)]
        [PlugInProperty("Create", "Stage", "Create Options", Type = PlugInPropertyType.DropdownList,
            IsRequired = true, ValueOptionsGetterType = typeof(StagePropertyValueOptionsGetterType),
            ValueOptionsGetterBlankSelectionText = "(all stages)")]
        [VisibilityRule("Actions", PlugInRuleOperator.ContainsKey, "Create")]        
        [VisibilityRule("CreateReleaseBuildEvent", PlugInRuleOperator.ContainsKey, "StageEvent", UseTag = true)]
        public virtual Guid CreateReleaseStageDefinitionId { get; set; }

        /// <summary>
        /// Checked only when the incoming event HasStatus: Successful matches Result.Success,
        /// Failure matches Result.Error or Result.Failure, and Any matches every result.
        /// </summary>
        [DataMember(Order = 17)]
        [PlugInProperty("Create", "Build Status", "Create Options", Default = "Any", IsRequired = true, Type = PlugInPropertyType.DropdownList, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
        [VisibilityRule("Actions", PlugInRuleOperator.ContainsKey, "Create")]
        [VisibilityRule("CreateReleaseBuildEvent", PlugInRuleOperator.ContainsKey, "HasStatus", UseTag = true)]
        public virtual BuildEventStatusType CreateReleaseBuildStatus { get; set; }

        /// <summary>
        /// When true, CreateRelease calls CreateBuildInformation after the channel lookup and
        /// before the release is created, and a failure there stops the creation.
        /// </summary>
        [DataMember(Order = 18)]
        [PlugInProperty("Create Behaviour", "Add Build Information", "Create Options", Type = PlugInPropertyType.Boolean, Default = "True")]
        [VisibilityRule("Actions", PlugInRuleOperator.ContainsKey, "Create")]
        public virtual bool IncludeBuildInformation { get; set; }

		/// <summary>
		/// Comma-separated and expanded. CreateBuildInformation trims each entry, drops empty ones,
		/// and fails with Error when none remain.
		/// </summary>
		[DataMember(Order = 19)]
		[PlugInProperty("Create Behaviour", "Package Ids", "Create Options", Type = PlugInPropertyType.GeneralTextBox,
                        IsRequired = true, Expandable = true,
                        Description = "A comma-delimited list of package ids to associate build information with.")]
		[VisibilityRule("IncludeBuildInformation", PlugInRuleOperator.Equal, "True")]
        public string PackageIds { get; set; }

		/// <summary>
		/// Passed unchanged to each CreateBuildInformation call on the manager, once per package
		/// id.
		/// </summary>
		[DataMember(Order = 19)]
		[PlugInProperty("Create Behaviour", "Overwrite Mode", "Create Options", Type = PlugInPropertyType.DropdownList,
            Default = "FailIfExists",
            Description = "Specify the behaviour if the build information already exists on the server for the specified package(s).",
            ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
		[VisibilityRule("IncludeBuildInformation", PlugInRuleOperator.Equal, "True")]
        public OctopusDeployOverwriteMode OverwriteMode { get; set; }

        /// <summary>
        /// Read only by CheckWaitForResult. CreateRelease itself starts no task and does not poll.
        /// </summary>
        [DataMember(Order = 20)]
        [PlugInProperty("Create Behaviour", "Wait for Results", "Create Options", Type = PlugInPropertyType.Boolean, Default = "True")]
        [VisibilityRule("Actions", PlugInRuleOperator.ContainsKey, "Create")]
        public virtual bool WaitForCreateReleaseResult { get; set; }

        /// <summary>
        /// Read by CheckFailBuildOnError, which returns true only when the create action also
        /// matches the event, stage and status.
        /// </summary>
        [DataMember(Order = 21)]
        [PlugInProperty("Create Behaviour", "Fail Build on Error", "Create Options", Type = PlugInPropertyType.Boolean, Default = "False")]
        [VisibilityRule("Actions", PlugInRuleOperator.ContainsKey, "Create")]
        [VisibilityRule("WaitForCreateReleaseResult", PlugInRuleOperator.Equal, "true")]
        public virtual bool FailBuildOnCreateReleaseError { get; set; }

        /// <summary>
        /// Gates the Information messages from CreateRelease and the channel lookup error message,
        /// and joins the logBuildMessages flag that Execute passes to SetProjectVariables.
        /// </summary>
        [DataMember(Order = 22)]
        [PlugInProperty("Create Behaviour", "Log Build Messages", "Create Options", Type = PlugInPropertyType.Boolean, Default = "True")]
        [VisibilityRule("Actions", PlugInRuleOperator.ContainsKey, "Create")]
        [VisibilityRule("WaitForCreateReleaseResult", PlugInRuleOperator.Equal, "true")]
        public virtual bool LogCreateReleaseBuildMessages { get; set; }

        // Deploy
        [DataMember(Order = 30)]
        [PlugInProperty("Deploy", "Deploy To", "Deploy", Type = PlugInPropertyType.TextArea, IsRequired = true, Expandable = true,
            Description = "Names of environments to deploy to, e.g., Production")]
        [VisibilityRule("Actions", PlugInRuleOperator.ContainsKey, "Deploy")]
        public string[] DeployTo { get; set; }

		/// <summary>
		/// Chooses the switch case in DeployRelease that finds the release id. Every value other
		/// than the four named cases falls through to the specific version case.
		/// </summary>
		[DataMember(Order = 31)]
		[PlugInProperty("Deploy", "Release Version to Deploy", "Deploy", Validation = PluginValidationType.Required, Type = PlugInPropertyType.DropdownList, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
        [VisibilityRule("Actions", PlugInRuleOperator.ContainsKey, "Deploy")]
        public ReleaseToDeployOptions ReleaseToDeploy { get; set; }

        /// <summary>
        /// Used by the default case of DeployRelease, where it is trimmed, expanded and checked as
        /// a NuGetVersion before the lookup. Validate checks the raw value unless IsExpression
        /// reports it as an expression.
        /// </summary>
        [DataMember(Order = 32)]
        [PlugInProperty("Deploy", "Release Version", "Deploy", Type = PlugInPropertyType.GeneralTextBox, IsRequired = true,
            Expandable = true, Description = "Release version number to deploy.")]
        [VisibilityRule("Actions", PlugInRuleOperator.ContainsKey, "Deploy")]
        [VisibilityRule("ReleaseToDeploy", PlugInRuleOperator.Equal, "SpecificReleaseVersion")]
        public string DeployReleaseVersionNumber { get; set; }

        /// <summary>
        /// Passed as the first force flag of each octopusDeployManager.DeployRelease call that
        /// DeployRelease makes.
        /// </summary>
        [DataMember(Order = 33)]
        [PlugInProperty("Deploy", "Force Package Download", "Deploy", Type = PlugInPropertyType.Boolean, Default = "False", Description = "Tick to force downloading of already installed packages.")]
        [VisibilityRule("Actions", PlugInRuleOperator.ContainsKey, "Deploy")]
        public virtual bool DeployReleaseForcePackageDownload { get; set; }

		/// <summary>
		/// Passed as the second force flag of each octopusDeployManager.DeployRelease call that
		/// DeployRelease makes.
		/// </summary>
		[DataMember(Order = 34)]
        [PlugInProperty("Deploy", "Force Re-deployment", "Deploy", Type = PlugInPropertyType.Boolean, Default = "False", Description = "Tick to override the project setting to skip packages with already-installed versions and to force re-deployment.")]
        [VisibilityRule("Actions", PlugInRuleOperator.ContainsKey, "Deploy")]
        public virtual bool DeployReleaseForcePackageRedeployment { get; set; }

		/// <summary>
		/// Blank lines become null entries, and the other lines are trimmed and expanded. The
		/// resulting list, empty when the property is null, goes to GetMachineIds, whose null reply
		/// aborts the deploy with Error.
		/// </summary>
		[DataMember(Order = 35)]
        [PlugInProperty("Deploy", "Specific Machines", "Deploy", Type = PlugInPropertyType.TextArea, Expandable = true,
            Description = "A list of machine names to target in the deployed environment. If not specified all machines in the environment will be considered.")]
        [VisibilityRule("Actions", PlugInRuleOperator.ContainsKey, "Deploy")]
        public virtual string[] DeployReleaseSpecificMachines { get; set; }

        /// <summary>
        /// With no PlugInProperty attribute this is not offered as a setting, and EmitDefaultValue
        /// = false leaves it out of serialized output while it is null.
        /// </summary>
        [DataMember(Order = 36, EmitDefaultValue = false)]
        [Obsolete("Not used by Octopus Deploy")]
        public virtual string[] DeployReleaseNotes { get; set; }

        /// <summary>
        /// The event that triggers deployment. BuildEventMatches compares it the same way as the
        /// create event.
        /// </summary>
        [DataMember(Order = 40)]
        [PlugInProperty("Deploy", "Build Event", "Deploy Options", Validation = PluginValidationType.Required,
            Type = PlugInPropertyType.DropdownList, ValueOptionsGetterType = typeof(BuildEventsPropertyValueOptionsGetterType))]
        [VisibilityRule("Actions", PlugInRuleOperator.ContainsKey, "Deploy")]
        public virtual BuildEventType DeployReleaseBuildEvent { get; set; }

        /// <summary>
        /// Guid.Empty accepts any stage. Otherwise the stage event's StageDefinitionEditId must
        /// equal this id.
        /// </summary>
        [DataMember(Order = 41)]
        [PlugInProperty("Deploy", "Stage", "Deploy Options", Type = PlugInPropertyType.DropdownList, 
            IsRequired = true, ValueOptionsGetterType = typeof(StagePropertyValueOptionsGetterType),
            ValueOptionsGetterBlankSelectionText = "(all stages)")]
        [VisibilityRule("Actions", PlugInRuleOperator.ContainsKey, "Deploy")]        
        [VisibilityRule("DeployReleaseBuildEvent", PlugInRuleOperator.ContainsKey, "StageEvent", UseTag = true)]
        public virtual Guid DeployReleaseStageDefinitionId { get; set; }

        /// <summary>
        /// Same status rules as the create status, applied to the deploy action in
        /// BuildEventAndResultMatches.
        /// </summary>
        [DataMember(Order = 42)]
        [PlugInProperty("Deploy", "Build Status", "Deploy Options", Default = "Any", Validation = PluginValidationType.Required,
            Type = PlugInPropertyType.DropdownList, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
        [VisibilityRule("Actions", PlugInRuleOperator.ContainsKey, "Deploy")]
        [VisibilityRule("DeployReleaseBuildEvent", PlugInRuleOperator.ContainsKey, "HasStatus", UseTag = true)]
        public virtual BuildEventStatusType DeployReleaseBuildStatus { get; set; }

		/// <summary>
		/// When true, DeployRelease polls every task it started through WaitForDeploymentToComplete
		/// and folds the outcome into its result. CheckWaitForResult also reports it to the host.
		/// </summary>
		[DataMember(Order = 43)]
        [PlugInProperty("Deploy Behaviour", "Wait for Results", "Deploy Options", Type = PlugInPropertyType.Boolean, Default = "True")]
        [VisibilityRule("Actions", PlugInRuleOperator.ContainsKey, "Deploy")]
        public virtual bool WaitForDeployReleaseResult { get; set; }

        /// <summary>
        /// Read only by CheckFailBuildOnError, for a deploy action that matches the event, stage
        /// and status.
        /// </summary>
        [DataMember(Order = 44)]
        [PlugInProperty("Deploy Behaviour", "Fail Build on Error", "Deploy Options", Type = PlugInPropertyType.Boolean, Default = "False")]
        [VisibilityRule("Actions", PlugInRuleOperator.ContainsKey, "Deploy")]
        [VisibilityRule("WaitForDeployReleaseResult", PlugInRuleOperator.Equal, "true")]
        public virtual bool FailBuildOnDeployReleaseError { get; set; }

        /// <summary>
        /// Passed to WaitForDeploymentToComplete. There it decides whether non-error task messages
        /// and the timeout warning reach the build log, while Error and Fatal messages are sent in
        /// every case. It also gates two channel lookup errors in DeployRelease.
        /// </summary>
        [DataMember(Order = 45)]
        [PlugInProperty("Deploy Behaviour", "Log Build Messages", "Deploy Options", Type = PlugInPropertyType.Boolean, Default = "True")]
        [VisibilityRule("Actions", PlugInRuleOperator.ContainsKey, "Deploy")]
        [VisibilityRule("WaitForDeployReleaseResult", PlugInRuleOperator.Equal, "true")]
        public virtual bool LogDeployReleaseBuildMessages { get; set; }

        /// <summary>
        /// Minutes, turned into a TimeSpan in WaitForDeploymentToComplete. That method is used for
        /// promotion waits as well, so this value bounds both. With the default 30, the polling
        /// stops with Error once 30 minutes have passed since the wait began.
        /// </summary>
        [DataMember(Order = 46)]
        [PlugInProperty("Deploy Behaviour", "Wait For Result Timeout", "Deploy Options", Validation = PluginValidationType.PositiveInteger,
            Type = PlugInPropertyType.Integer, Description = "Specifies the timeout for pushing to a server in minutes. Defaults to 30 minutes.",
            PlaceHolderText = "30", Default = "30")]
        [VisibilityRule("Actions", PlugInRuleOperator.ContainsKey, "Deploy")]
        public virtual int WaitTimeoutForDeployRelease { get; set; }

		// Promote
		[DataMember(Order = 50)]
		[PlugInProperty("Promote", "Promote From", "Promote", Type = PlugInPropertyType.GeneralTextBox, IsRequired = true,
			Expandable = true, Description = "The environment that the release is currently deployed to, e.g. Development")]
		[VisibilityRule("Actions", PlugInRuleOperator.ContainsKey, "Promote")]
		public string PromoteFrom { get; set; }

		/// <summary>
		/// Expanded line by line in PromoteRelease, where blank lines become null entries. Validate
		/// needs at least one non-blank line.
		/// </summary>
		[DataMember(Order = 51)]
		[PlugInProperty("Promote", "Promote To", "Promote", Type = PlugInPropertyType.TextArea, IsRequired = true,
			Expandable = true, Description = "Names of environments to promote to, e.g. Production")]
        [VisibilityRule("Actions", PlugInRuleOperator.ContainsKey, "Promote")]
        public string[] PromoteTo { get; set; }
		
        /// <summary>
        /// Passed as the first force flag of each octopusDeployManager.DeployRelease call that
        /// PromoteRelease makes.
        /// </summary>
        [DataMember(Order = 52)]
		[PlugInProperty("Promote", "Force Package Download", "Promote", Type = PlugInPropertyType.Boolean, Default = "False", Description = "Tick to force downloading of already installed packages.")]
		[VisibilityRule("Actions", PlugInRuleOperator.ContainsKey, "Promote")]
		public virtual bool PromoteReleaseForcePackageDownload { get; set; }

		/// <summary>
		/// Passed as the second force flag of each octopusDeployManager.DeployRelease call that
		/// PromoteRelease makes.
		/// </summary>
		[DataMember(Order = 53)]
		[PlugInProperty("Promote", "Force Re-deployment", "Promote", Type = PlugInPropertyType.Boolean, Default = "False", Description = "Tick to override the project setting to skip packages with already-installed versions and to force re-deployment.")]
		[VisibilityRule("Actions", PlugInRuleOperator.ContainsKey, "Promote")]
		public virtual bool PromoteReleaseForcePackageRedeployment { get; set; }

		/// <summary>
		/// Expanded the same way as the deploy machine list and resolved through GetMachineIds,
		/// whose null reply aborts the promotion with Error.
		/// </summary>
		[DataMember(Order = 54)]
		[PlugInProperty("Promote", "Specific Machines", "Promote", Type = PlugInPropertyType.TextArea, Expandable = true,
			Description = "A list of machine names to target in the deployed environment. If not specified all machines in the environment will be considered.")]
		[VisibilityRule("Actions", PlugInRuleOperator.ContainsKey, "Promote")]
		public virtual string[] PromoteReleaseSpecificMachines { get; set; }

        /// <summary>
        /// Like the deploy notes, this has no PlugInProperty attribute and is left out of
        /// serialized output while null.
        /// </summary>
        [DataMember(Order = 55, EmitDefaultValue = false)]
        [Obsolete("Not used by Octopus Deploy")]
        public virtual string[] PromoteReleaseNotes { get; set; }

        /// <summary>
        /// The event that triggers promotion. BuildEventMatches compares it the same way as the
        /// create event.
        /// </summary>
        [DataMember(Order = 60)]
		[PlugInProperty("Promote", "Build Event", "Promote Options", Type = PlugInPropertyType.DropdownList, Validation = PluginValidationType.Required, ValueOptionsGetterType = typeof(BuildEventsPropertyValueOptionsGetterType))]
		[VisibilityRule("Actions", PlugInRuleOperator.ContainsKey, "Promote")]
		public virtual BuildEventType PromoteReleaseBuildEvent { get; set; }

        /// <summary>
        /// Guid.Empty accepts any stage. Otherwise the stage event's StageDefinitionEditId must
        /// equal this id.
        /// </summary>
        [DataMember(Order = 61)]
        [PlugInProperty("Promote", "Stage", "Promote Options", Type = PlugInPropertyType.DropdownList, 
            IsRequired = true, ValueOptionsGetterType = typeof(StagePropertyValueOptionsGetterType),
            ValueOptionsGetterBlankSelectionText = "(all stages)")]
        [VisibilityRule("Actions", PlugInRuleOperator.ContainsKey, "Promote")]        
        [VisibilityRule("PromoteReleaseBuildEvent", PlugInRuleOperator.ContainsKey, "StageEvent", UseTag = true)]
        public virtual Guid PromoteReleaseStageDefinitionId { get; set; }

		/// <summary>
		/// Same status rules as the create and deploy statuses, applied to the promote action.
		/// </summary>
		[DataMember(Order = 62)]
		[PlugInProperty("Promote", "Build Status", "Promote Options", Validation = PluginValidationType.Required, Default = "Any", Type = PlugInPropertyType.DropdownList, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
		[VisibilityRule("Actions", PlugInRuleOperator.ContainsKey, "Promote")]
		[VisibilityRule("PromoteReleaseBuildEvent", PlugInRuleOperator.ContainsKey, "HasStatus", UseTag = true)]
		public virtual BuildEventStatusType PromoteReleaseBuildStatus { get; set; }

		/// <summary>
		/// When true, PromoteRelease polls its started tasks through WaitForDeploymentToComplete,
		/// using the shared WaitTimeoutForDeployRelease value.
		/// </summary>
		[DataMember(Order = 63)]
		[PlugInProperty("Promote Behaviour", "Wait for Results", "Promote Options", Type = PlugInPropertyType.Boolean, Default = "True")]
		[VisibilityRule("Actions", PlugInRuleOperator.ContainsKey, "Promote")]
		public virtual bool WaitForPromoteReleaseResult { get; set; }

        /// <summary>
        /// Read only by CheckFailBuildOnError, for a promote action that matches the event, stage
        /// and status.
        /// </summary>
        [DataMember(Order = 64)]
        [PlugInProperty("Promote Behaviour", "Fail Build on Error", "Promote Options", Type = PlugInPropertyType.Boolean, Default = "False")]
        [VisibilityRule("Actions", PlugInRuleOperator.ContainsKey, "Promote")]
        [VisibilityRule("WaitForPromoteReleaseResult", PlugInRuleOperator.Equal, "true")]
        public virtual bool FailBuildOnPromoteReleaseError { get; set; }

		/// <summary>
		/// Passed to WaitForDeploymentToComplete for promotions, with the same rule that Error and
		/// Fatal task messages are sent in every case.
		/// </summary>
		[DataMember(Order = 65)]
		[PlugInProperty("Promote Behaviour", "Log Build Messages", "Promote Options", Type = PlugInPropertyType.Boolean, Default = "True")]
		[VisibilityRule("Actions", PlugInRuleOperator.ContainsKey, "Promote")]
		[VisibilityRule("WaitForPromoteReleaseResult", PlugInRuleOperator.Equal, "true")]
		public virtual bool LogPromoteReleaseBuildMessages { get; set; }

		// Variables
		[DataMember(Order = 70)]
		[PlugInProperty("Project Variables", "Variables", FullWidth = true, Description = "Specify one name & value pair per line. These project variables will be set on the Octopus Deploy server before each action is run.", 
                        PlaceHolderText = ("variable_name" + "=" + "variable_value"), Expandable = true, MaxLength = 10240, Size = 12, Type = PlugInPropertyType.TextArea, Group = "Variables")]
		public string[] ProjectVariables { get; set; }

		/// <summary>
		/// Handles getting an encrypted property value.
		/// </summary>
		/// <param name="propertyName">The name of the property.</param>
		/// <param name="value">Returns the property value.</param>
		/// <returns>True if the specified propertyName was handled, and a value exists. False otherwise.</returns>
		public override bool GetEncryptedPropertyValue(string propertyName, out string value)
		{
			// The name comparison ignores case, so "apikey" and "ApiKey" are both handled here.
			// Every other name goes to the base class.
			if (propertyName.Equals("ApiKey", StringComparison.OrdinalIgnoreCase))
			{
				// Returns the stored value as it is, without calling Decrypt. When it was set
				// through SetProtectedPropertyValue, that is the encrypted form.
				value = ApiKey;
				return true;
			}

			return base.GetEncryptedPropertyValue(propertyName, out value);
		}

		/// <summary>
		/// Handles setting a protected (encrypted or credential type) value.
		/// </summary>
		/// <param name="propertyName">The name of the property.</param>
		/// <param name="value">The value to set.</param>
		/// <returns>True if the specified propertyName was handled, and a value exists. False otherwise.</returns>
		public override bool SetProtectedPropertyValue(string propertyName, string value)
		{
			if (propertyName.Equals("ApiKey", StringComparison.OrdinalIgnoreCase))
			{
				// The value is encrypted before it is stored, which is why Execute calls Decrypt
				// on ApiKey before it expands the key.
				ApiKey = value.Encrypt();
				return true;
			}

			return base.SetProtectedPropertyValue(propertyName, value);
		}

        /// <summary>
        /// Builds a format string with placeholders for each selected action and fills all five at
        /// the end: {0} release version, {1} release to deploy, {2} deploy targets, {3} promote
        /// source, {4} promote targets. For example, Create and Deploy with a blank release
        /// version, HighestReleaseVersionForProject and DeployTo ["Prod"] gives "Creates new
        /// release version based on the highest package version and deploys latest release version
        /// to environment 'Prod'".
        /// </summary>
        public override string GetDescription(IBuildEventHandlerDescriptionContext context)
        {
	        string result = null;
			if (Creating)
			    result = "Creates new release version {0}";
			if (Deploying)
			{
				// With more than two actions selected, deploy is joined with a comma so that
				// promote can take the final " and ".
				if (string.IsNullOrEmpty(result))
					result = "Deploys";
				else if (Actions.Count() > 2)
					result += ", deploys";
				else
					result += " and deploys";
				result += " {1} to {2}";
			}
			if (Promoting)
			{
				if (string.IsNullOrEmpty(result))
					result = "Promotes";
				else
				    result += " and promotes";
				result += " from environment '{3}' to {4}";
			}
			// A blank CreateReleaseVersionNumber is described by the rule CreateRelease uses,
			// which takes the highest package version.
			var releaseVersionNumber = string.IsNullOrWhiteSpace(CreateReleaseVersionNumber) ? "based on the highest package version" : CreateReleaseVersionNumber;
			// HighestReleaseVersionForProject and ReleaseCreatedByThisEventHandler have fixed
			// phrases. Every other option shows "release version X" when
			// DeployReleaseVersionNumber is set, and "latest release version" when it is blank.
			var releaseNumberToDeploy = ReleaseToDeploy == ReleaseToDeployOptions.HighestReleaseVersionForProject ? "latest release version" :
			ReleaseToDeploy == ReleaseToDeployOptions.ReleaseCreatedByThisEventHandler ? "release created" : (string.IsNullOrWhiteSpace(DeployReleaseVersionNumber) ? "latest release version" : ("release version " + DeployReleaseVersionNumber));
			var environmentsToDeployTo = string.Empty; ;
	        // A missing DeployTo or PromoteTo gives empty text. The text shows quoted, comma-joined
	        // names when there are several, and a single name otherwise.
	        if (DeployTo != null && DeployTo.Any())
				environmentsToDeployTo = DeployTo.Count() > 1 ? "environments '" + string.Join("' , '", DeployTo) + "'" : "environment '" + DeployTo[0] + "'";
            // Inserted as it is, unexpanded, inside the quotes that the promote phrase supplies
            // around {3}.
            var promoteFromEnvironment = PromoteFrom;
            var environmentsToPromoteTo = string.Empty;
            // Same shape as the deploy targets: ["Test","Prod"] becomes "environments 'Test' ,
            // 'Prod'", ["Prod"] becomes "environment 'Prod'", and null or empty stays empty.
            if (PromoteTo != null && PromoteTo.Any())
                environmentsToPromoteTo = PromoteTo.Count() > 1 ? "environments '" + string.Join("' , '", PromoteTo) + "'" : "environment '" + PromoteTo[0] + "'";
            // string.Format ignores arguments that the built format string does not reference, so
            // a single-action format with fewer placeholders still formats.
            return !string.IsNullOrEmpty(result) ? string.Format(result, releaseVersionNumber, releaseNumberToDeploy, environmentsToDeployTo, promoteFromEnvironment, environmentsToPromoteTo) : "No actions selected";
        }

	    /// <summary>
	    /// Names each selected action's event by its DisplayName and adds a stage phrase. For
	    /// example, Create on a stage event with a known stage "Build" and Deploy on an event with
	    /// no stage id gives "Handles events 'X' for stage 'Build' when creating and 'Y' for all
	    /// stages when deploying".
	    /// </summary>
	    public override string GetBuildEventDescription(IBuildEventHandlerDescriptionContext context)
	    {
		    string result = null;
			if (Creating)
			{
				var stageText = " for all stages when creating";
				// The "all stages" default stays when no stage id is set. With an id, a non-stage
				// event gets no stage text, and a stage event whose name cannot be found falls
				// back to "all stages".
				if (CreateReleaseStageDefinitionId != Guid.Empty)
				{
					var stageName = context.GetStageName(CreateReleaseStageDefinitionId);
					stageText = CreateReleaseBuildEvent.IsStageEvent ?
						(!string.IsNullOrWhiteSpace(stageName) ? " for stage '" + stageName + "' when creating"
							: " for all stages when creating") : string.Empty;
				}
				result = "'" + CreateReleaseBuildEvent.DisplayName + "'" + stageText;
			}
			if (Deploying)
			{
					// Same stage phrase rules as for creating. The repeated Guid check inside the
					// condition below is always true here, because the enclosing if has already
					// tested it.
					var stageText = " for all stages when deploying";
					if (DeployReleaseStageDefinitionId != Guid.Empty)
					{
						var stageName = context.GetStageName(DeployReleaseStageDefinitionId);
						stageText = DeployReleaseBuildEvent.IsStageEvent && DeployReleaseStageDefinitionId != Guid.Empty ?
							(string.IsNullOrWhiteSpace(stageName) ? " for all stages when deploying"
								: " for stage '" + stageName + "' when deploying") : string.Empty;
					}
					var deployText = "'" + DeployReleaseBuildEvent.DisplayName + "'" + stageText;
					if (string.IsNullOrEmpty(result))
						result = deployText;
					else
						result += Actions.Count() > 2 ? ", " + deployText : " and " + deployText;
			}
			if (Promoting)
			{
				var stageText = " for all stages when promoting";
				if (PromoteReleaseStageDefinitionId != Guid.Empty)
				{
					var stageName = context.GetStageName(PromoteReleaseStageDefinitionId);
					stageText = PromoteReleaseBuildEvent.IsStageEvent && PromoteReleaseStageDefinitionId != Guid.Empty ?
						(string.IsNullOrWhiteSpace(stageName) ? " for all stages when promoting"
							: " for stage '" + stageName + "' when promoting") : string.Empty;
				}
				var promoteText = "'" + PromoteReleaseBuildEvent .DisplayName+ "'" + stageText;
				// The promote part is always joined with " and ", so three actions read "A, B and
				// C".
				result = string.IsNullOrEmpty(result) ? promoteText : result + " and " + promoteText;
			}
		    return !string.IsNullOrEmpty(result) ? "Handles events " + result : "Handles no events";
        }

	    /// <summary>
	    /// Joins the per-action status phrases, lowercasing each one after the first. For example,
	    /// Create with Any and Deploy with Failure gives "Creates for any build status and deploys
	    /// when build status indicates failure".
	    /// </summary>
	    public override string GetBuildStatusDescription(IBuildEventHandlerDescriptionContext context)
	    {
		    string result = null;
		    if (Creating)
		    {
			    result = GetBuildStatusDescription("Creates", CreateReleaseBuildEvent, CreateReleaseBuildStatus);
		    }
		    if (Deploying)
		    {
			    var resultText = GetBuildStatusDescription("Deploys", DeployReleaseBuildEvent, DeployReleaseBuildStatus);
				if (string.IsNullOrEmpty(result))
					result = resultText;
				else
					result += Actions.Count() > 2 ? ", " + resultText.ToLower() : " and " + resultText.ToLower();
		    }
		    if (Promoting)
		    {
			    var resultText = GetBuildStatusDescription("Promotes", PromoteReleaseBuildEvent, PromoteReleaseBuildStatus);
			    result = string.IsNullOrEmpty(result) ? resultText : result + " and " + resultText.ToLower();
		    }
		    return string.IsNullOrEmpty(result) ? "No actions specified" : result;

	    }

	    /// <summary>
	    /// An event without a status and the Any status share the "any build status" phrase.
	    /// Failure has its own phrase, and every other status value is described as success.
	    /// </summary>
	    private static string GetBuildStatusDescription(string verb, BuildEventType buildEvent, BuildEventStatusType eventStatus)
	    {
			var responseFormat = !buildEvent.HasStatus ? "{0} for any build status" :
				(eventStatus == BuildEventStatusType.Any ? "{0} for any build status" :
				(eventStatus == BuildEventStatusType.Failure ? "{0} when build status indicates failure" : "{0} when build status indicates success"));
			return string.Format(responseFormat, verb);
		}

	    /// <summary>
	    /// The event matches when the configured event is not null and has the same Value.
	    /// Arguments that are not stage arguments match any stage. For stage arguments, Guid.Empty
	    /// accepts any stage, and any other id must equal StageDefinitionEditId.
	    /// </summary>
	    private static bool BuildEventMatches(IBuildEventType buildEvent, IBuildEventArgs buildEventArgs, IBuildEventType comparisonBuildEvent, Guid comparisonStageDefinitionId)
	    {
		    if (comparisonBuildEvent == null || buildEvent.Value != comparisonBuildEvent.Value) return false;
		    var stageEventArgs = buildEventArgs as IStageEventArgs;
		    if (stageEventArgs == null) return true;
		    return comparisonStageDefinitionId == Guid.Empty ||
		           stageEventArgs.StageDefinitionEditId == comparisonStageDefinitionId;
	    }

		/// <summary>
		/// Checks only the event and the stage, not the build result, and returns true as soon as
		/// any selected action matches.
		/// </summary>
		public override bool HandlesEvent(IBuildEventType buildEvent, IBuildEventArgs buildEventArgs)
		{
			if (Creating && BuildEventMatches(buildEvent, buildEventArgs, CreateReleaseBuildEvent, CreateReleaseStageDefinitionId))
				return true;
			if (Deploying && BuildEventMatches(buildEvent, buildEventArgs, DeployReleaseBuildEvent, DeployReleaseStageDefinitionId))
				return true;
			if (Promoting && BuildEventMatches(buildEvent, buildEventArgs, PromoteReleaseBuildEvent, PromoteReleaseStageDefinitionId))
				return true;
			return false;
		}

		/// <summary>
		/// After the event and stage match, the status passes when the event has no status or the
		/// action allows Any. Result.Success needs Successful, and Result.Error or Result.Failure
		/// needs Failure. Any other Result, such as Aborted, passes only through those first two
		/// rules.
		/// </summary>
		private static bool BuildEventAndResultMatches(IBuildEventType buildEvent, IBuildEventArgs buildEventArgs, Result eventStatus, IBuildEventType comparisonBuildEvent, Guid comparisonStageDefinitionId, BuildEventStatusType comparisonStatus)
		{
			if (!BuildEventMatches(buildEvent, buildEventArgs, comparisonBuildEvent, comparisonStageDefinitionId)) return false;
			if(!buildEvent.HasStatus || comparisonStatus == BuildEventStatusType.Any) return true;
			if (eventStatus == Result.Success && comparisonStatus == BuildEventStatusType.Successful) return true;
			if ((eventStatus == Result.Error || eventStatus == Result.Failure) && comparisonStatus == BuildEventStatusType.Failure) return true;
			return false;
		}

		/// <summary>
		/// Uses the arguments' CurrentResult as the status, so an action with a status filter
		/// matches only when that result agrees with it.
		/// </summary>
		public override bool HandlesResult(IBuildEventType buildEvent, IBuildEventArgs buildEventArgs)
		{
			var result = buildEventArgs.CurrentResult;
			if (Creating && BuildEventAndResultMatches(buildEvent, buildEventArgs, result, CreateReleaseBuildEvent, CreateReleaseStageDefinitionId, CreateReleaseBuildStatus))
				return true;
			if (Deploying && BuildEventAndResultMatches(buildEvent, buildEventArgs, result, DeployReleaseBuildEvent, DeployReleaseStageDefinitionId, DeployReleaseBuildStatus))
				return true;
			if (Promoting && BuildEventAndResultMatches(buildEvent, buildEventArgs, result, PromoteReleaseBuildEvent, PromoteReleaseStageDefinitionId, PromoteReleaseBuildStatus))
				return true;
			return false;
		}

		/// <summary>
		/// Uses the eventStatus that the caller passes instead of CurrentResult. The answer is true
		/// only when an action both matches and has its own wait flag set.
		/// </summary>
		public override bool CheckWaitForResult(IBuildEventType buildEvent, IBuildEventArgs buildEventArgs, Result eventStatus)
		{
			if (Creating && BuildEventAndResultMatches(buildEvent, buildEventArgs, eventStatus, CreateReleaseBuildEvent, CreateReleaseStageDefinitionId, CreateReleaseBuildStatus) && WaitForCreateReleaseResult)
			    return true;
            if (Deploying && BuildEventAndResultMatches(buildEvent, buildEventArgs, eventStatus, DeployReleaseBuildEvent, DeployReleaseStageDefinitionId, DeployReleaseBuildStatus) && WaitForDeployReleaseResult)
                return true;
			if (Promoting && BuildEventAndResultMatches(buildEvent, buildEventArgs, eventStatus, PromoteReleaseBuildEvent, PromoteReleaseStageDefinitionId, PromoteReleaseBuildStatus) && WaitForPromoteReleaseResult)
				return true;
			return false;
		}

        /// <summary>
        /// True only when an action that matches the event, stage and status also has its own
        /// fail-build flag set.
        /// </summary>
        public override bool CheckFailBuildOnError(IBuildEventType buildEvent, IBuildEventArgs buildEventArgs, Result eventStatus)
        {
            if (Creating && BuildEventAndResultMatches(buildEvent, buildEventArgs, eventStatus, CreateReleaseBuildEvent, CreateReleaseStageDefinitionId, CreateReleaseBuildStatus) && FailBuildOnCreateReleaseError)
                return true;
            if (Deploying && BuildEventAndResultMatches(buildEvent, buildEventArgs, eventStatus, DeployReleaseBuildEvent, DeployReleaseStageDefinitionId, DeployReleaseBuildStatus) && FailBuildOnDeployReleaseError)
                return true;
			if (Promoting && BuildEventAndResultMatches(buildEvent, buildEventArgs, eventStatus, PromoteReleaseBuildEvent, PromoteReleaseStageDefinitionId, PromoteReleaseBuildStatus) && FailBuildOnPromoteReleaseError)
				return true;
			return false;
        }

        /// <summary>
        /// True only when an action that matches the event, stage and CurrentResult also has its
        /// own log flag set.
        /// </summary>
        public override bool CheckLogBuildMessages(IBuildEventType buildEvent, IBuildEventArgs buildEventArgs)
        {
            var result = buildEventArgs.CurrentResult;
			if (Creating && BuildEventAndResultMatches(buildEvent, buildEventArgs, result, CreateReleaseBuildEvent, CreateReleaseStageDefinitionId, CreateReleaseBuildStatus) && LogCreateReleaseBuildMessages)
				return true;
            if (Deploying && BuildEventAndResultMatches(buildEvent, buildEventArgs, result, DeployReleaseBuildEvent, DeployReleaseStageDefinitionId, DeployReleaseBuildStatus) && LogDeployReleaseBuildMessages)
                return true;
			if (Promoting && BuildEventAndResultMatches(buildEvent, buildEventArgs, result, PromoteReleaseBuildEvent, PromoteReleaseStageDefinitionId, PromoteReleaseBuildStatus) && LogPromoteReleaseBuildMessages)
				return true;
			return false;
        }
        
        /// <summary>
        /// Returns a new list of six stage and build lifecycle events on each call, converted to
        /// IBuildEventType with ToList&lt;IBuildEventType&gt;().
        /// </summary>
        public virtual List<IBuildEventType> GetSelectableEvents(string filter)
		{
			return new List<BuildEventType>
			{
				BuildEventType.OnBeforeStageStart,
				BuildEventType.OnSendingStageToAgent,
				BuildEventType.OnStageCompleted,
				BuildEventType.OnBuildPendingPromotion,
				BuildEventType.OnAfterBuildContinued,
				BuildEventType.OnBuildCompleted
			}.ToList<IBuildEventType>();
		}

        public override Result Execute(IBuildEventHandlerExecutionContext context, IBuildEventType buildEvent, IBuildEventArgs buildEventArgs)
        {
            // A new manager is made for each execution. All work is done by the overload below,
            // which takes any IOctopusDeployManager.
            var octopusDeployManager = new OctopusDeployManager();

            return Execute(context, buildEvent, buildEventArgs, octopusDeployManager);
        }

        /// <summary>
        /// Does the same matching as HandlesResult to pick the actions, connects once, resolves the
        /// space and the project, and sets variables. It then runs each chosen action in a fixed
        /// order and returns the first result that is not Success.
        /// </summary>
        public Result Execute(IBuildEventHandlerExecutionContext context, IBuildEventType buildEvent, IBuildEventArgs buildEventArgs, IOctopusDeployManager octopusDeployManager)
        {
            var buildId = buildEventArgs.BuildId;
            var stageEventArgs = buildEventArgs as IStageEventArgs;
            // A stage event must come with IStageEventArgs, because the stage name below is read
            // from its StageDefinitionEditId. Without it the handler reports Error before any
            // server call.
            if (buildEvent.IsStageEvent)
            {
                if (stageEventArgs == null)
                {
                    context.SendLogMessage(new Message(MessageStatusType.Error, "No stage arguments were provided when running an Octopus Deploy event handler for stage event '{0}'", buildEvent.Name));
                    return Result.Error;
                }
            }
            // The check above makes stageEventArgs non-null whenever this dereference runs.
            var stageName = buildEvent.IsStageEvent ? context.GetStageName(stageEventArgs.StageDefinitionEditId) : string.Empty;

            var result = buildEventArgs.CurrentResult;

            // Each action is decided on its own, so one event can trigger several actions in the
            // same execution.
            var shouldCreate = Creating && BuildEventAndResultMatches(buildEvent, buildEventArgs, result, CreateReleaseBuildEvent, CreateReleaseStageDefinitionId, CreateReleaseBuildStatus);
            var shouldDeploy = Deploying && BuildEventAndResultMatches(buildEvent, buildEventArgs, result, DeployReleaseBuildEvent, DeployReleaseStageDefinitionId, DeployReleaseBuildStatus);
            var shouldPromote = Promoting && BuildEventAndResultMatches(buildEvent, buildEventArgs, result, PromoteReleaseBuildEvent, PromoteReleaseStageDefinitionId, PromoteReleaseBuildStatus);
            
            // When the event matches no action, an information message names the event, stage and
            // status, and Success is returned without connecting to the server.
            if (!shouldCreate && !shouldDeploy && !shouldPromote)
            {
                var statusDescription = buildEvent.HasStatus ? $" with status '{buildEventArgs.CurrentResult}'" : string.Empty;
                var stageDescription = buildEvent.IsStageEvent ? $" for stage '{stageName}'" : string.Empty;
                context.SendLogMessage(new Message(MessageStatusType.Information, "Octopus Deploy event handler has not been setup to handle the event '{0}'{1}{2}", buildEvent.Name, stageDescription, statusDescription));
                return Result.Success;
            }

            // True when any triggered action has logging enabled. SetProjectVariables uses it to
            // decide whether its warnings reach the build log.
            var logBuildMessages = (shouldCreate && LogCreateReleaseBuildMessages) || (shouldDeploy && LogDeployReleaseBuildMessages) || (shouldPromote && LogPromoteReleaseBuildMessages);

            var buildManager = context.BuildManager;

            // These checks raise MissingArgumentException, while the failures below return a
            // Result.
            if (string.IsNullOrWhiteSpace(OctopusDeployUrl))
                throw new MissingArgumentException("Octopus Deploy Url", "The Octopus Deploy Url is required");
            if (string.IsNullOrWhiteSpace(ProjectName))
                throw new MissingArgumentException("Project Name", "The Project Name is required");

            // Get expanded properties (including any variable references/expressions)
            var expandedApiKey = buildManager.ExpandQueryExpressionForBuild(buildId, ApiKey.Decrypt(), true);
            // Values are trimmed before expansion, so spaces around an expression do not reach the
            // server call.
            var expandedOctopusDeployUrl = buildManager.ExpandQueryExpressionForBuild(buildId, OctopusDeployUrl.Trim(), true);
            var expandedProjectName = buildManager.ExpandQueryExpressionForBuild(buildId, ProjectName.Trim(), true);
			// The null-conditional Trim lets a null SpaceName go through to the expansion.
			var expandedSpaceName = buildManager.ExpandQueryExpressionForBuild(buildId, SpaceName?.Trim(), true);

			Log.Write.Debug("Octopus Deploy", "Setting up client for url '{0}'.", expandedOctopusDeployUrl);

            // Connects
            octopusDeployManager.SetUpClient(expandedOctopusDeployUrl, expandedApiKey);

			// A blank expanded space name leaves the client on its default space and skips
			// GetSpaceId and SetSpace.
			if (!string.IsNullOrWhiteSpace(expandedSpaceName))
			{
				var spaceId = octopusDeployManager.GetSpaceId(expandedSpaceName);
				if (string.IsNullOrWhiteSpace(spaceId))
				{
					// Messages collected by the manager take priority over the generic "not found"
					// text. The same pattern repeats for every manager failure below.
					var messageText = octopusDeployManager.Messages.Count == 0
													? "Could not find the Octopus Deploy space named '" + expandedSpaceName + "'."
													: string.Join("\n", octopusDeployManager.Messages);

					Log.Write.Debug("Octopus Deploy", "Execution failure: {0}", messageText);
					context.SendLogMessage(new Message(MessageStatusType.Error, messageText, true));
					return Result.Error;
				}

				// The space is set before the project lookup and before every later manager call
				// in this execution.
				octopusDeployManager.SetSpace(spaceId);
			}

			// Find the deployment project for the supplied name
			Log.Write.Debug("Octopus Deploy", "Finding project with name '{0}'", expandedProjectName);

            // Get from cache if has been cached previously
            var auditLogTaskDetails = context.GetItemFromBuildEventHandlerCache<ProjectDetails>();
            if (auditLogTaskDetails == null)
                auditLogTaskDetails = octopusDeployManager.GetProjectDetails(expandedProjectName);
			// The project lookup runs only when the cache is empty, and a null after both sources
			// ends the execution with Error.
			if (auditLogTaskDetails == null)
			{
				var messageText = octopusDeployManager.Messages.Count == 0
												? "Could not find the Octopus Deploy project named '" + expandedProjectName + "'."
												: string.Join("\n", octopusDeployManager.Messages);

                Log.Write.Debug("Octopus Deploy", "Execution failure: {0}", messageText);
				context.SendLogMessage(new Message(MessageStatusType.Error, messageText, true));
                return Result.Error;
            }
            // Cache to be used by other actions in the same run of this event handler
            context.StoreItemInBuildEventHandlerCache(auditLogTaskDetails);

            // Set Project Variables (if any)
            var actionResult = SetProjectVariables(context, buildId, buildManager, octopusDeployManager, auditLogTaskDetails, logBuildMessages);
            // Variables are written before any action runs, and a non-Success result here stops
            // create, deploy and promote.
            if (actionResult != Result.Success) return actionResult;

            // Create runs before deploy, because the ReleaseCreatedByThisEventHandler deploy
            // option reads the "deployedReleaseId" state that CreateRelease writes.
            if (shouldCreate)
            {
                actionResult = CreateRelease(context, buildId, buildManager, octopusDeployManager, auditLogTaskDetails);
                if (actionResult != Result.Success) return actionResult;
            }

            if (shouldDeploy)
            {
                actionResult = DeployRelease(context, buildId, buildManager, octopusDeployManager, auditLogTaskDetails);
                if (actionResult != Result.Success) return actionResult;
            }
			if (shouldPromote)
			{
				actionResult = PromoteRelease(context, buildId, buildManager, octopusDeployManager, auditLogTaskDetails);
				if (actionResult != Result.Success) return actionResult;
			}

			// Every non-Success result returned early above, so this is the result of the last
			// action that ran.
			return actionResult;
        }
        
        /// <summary>
        /// Parses ProjectVariables into a name-to-value map, expands each value, and sends the
        /// whole map in one UpdateProjectVariableSet call. The manager reports back the names that
        /// are missing or read-only, and each one becomes a warning.
        /// </summary>
        private Result SetProjectVariables(IBuildEventHandlerExecutionContext context, int buildId, IBuildEventBuildManager buildManager, IOctopusDeployManager octopusDeployManager, ProjectDetails projectDetails, bool logBuildMessages)
        {
            var variables = ProjectVariables;

            // A null or empty list returns Success without contacting the server.
            if (variables == null || variables.Length == 0)
                return Result.Success;

            var updatedVariables = new Dictionary<string, string>();
            foreach (var variable in variables)
            {
                var trimmedVariable = variable.Trim();
                // Each line is trimmed before matching, and lines that do not match are skipped
                // without any message.
                var match = _envRegEx.Match(trimmedVariable);
                if (match.Success)
                {
                    try
                    {
                        var variableName = match.Groups[1].Value.Trim();
                        if (string.IsNullOrWhiteSpace(variableName))
                        {
                            context.SendLogMessage(new Message(MessageStatusType.Error, "Error extracting project variable from line '{0}'. No variable name is specified", trimmedVariable));
                            return Result.Failure;
                        }
                        // The value is trimmed and then expanded with the build's expression
                        // context, so "Url = $(x)" stores the expanded text under "Url".
                        var unexpandedVariableValue = match.Groups[2].Value;
                        var variableValue = buildManager.ExpandQueryExpressionForBuild(buildId, unexpandedVariableValue.Trim(), true);
                        // The indexer assignment lets a later line overwrite an earlier one with
                        // the same name. For example, "Env=Prod" followed by "Env=Test" sends
                        // "Test".
                        updatedVariables[variableName] = variableValue;
                    }
                    catch (Exception ex)
                    {
                        // An exception during extraction or expansion of one line stops the whole
                        // update with Failure, before any variable is sent.
                        context.SendLogMessage(new Message(MessageStatusType.Error, "Error extracting project variable from line '{0}'. Message: {1}", trimmedVariable, ex.Message));
                        return Result.Failure;
                    }
                }
            }

            // A null return means the update itself failed. Otherwise it lists the names that are
            // not defined on the project, and the out parameter lists the names that cannot be
            // edited.
            var missingNames = octopusDeployManager.UpdateProjectVariableSet(projectDetails.VariableSetId, updatedVariables, out var readOnlyVariables);

            if (missingNames == null)
            {
                var messageText = octopusDeployManager.Messages.Count == 0
                    ? "Could not update the Octopus Deploy project variable set with id '" + projectDetails.VariableSetId + "'."
                    : string.Join("\n", octopusDeployManager.Messages);

                Log.Write.Debug("Octopus Deploy", "Execution failure: {0}", messageText);
                context.SendLogMessage(new Message(MessageStatusType.Error, messageText, true));
                return Result.Failure;
            }

            // Read-only names are always written to the debug log, and they reach the build log
            // only when logBuildMessages is set.
            foreach (var name in readOnlyVariables)
            {
                var messageText = "The project variable with name '" + name + "' is not editable for Octopus Deploy project with id '" + projectDetails.Id + "'. Setting of this variable was skipped.";
                Log.Write.Debug("Octopus Deploy", "Warning: {0}", messageText);
                if (logBuildMessages)
                    context.SendLogMessage(new Message(MessageStatusType.Warning, messageText, true));
            }
            // Names missing from the project follow the same logging rule as the read-only ones.
            foreach (var name in missingNames)
            {
                var messageText = "The project variable with name '" + name + "' has not been defined for Octopus Deploy project with id '" + projectDetails.Id + "'. Setting of this variable was skipped.";
                Log.Write.Debug("Octopus Deploy", "Warning: {0}", messageText);
                if (logBuildMessages)
                    context.SendLogMessage(new Message(MessageStatusType.Warning, messageText, true));
            }

            // Skipped variables are only warnings, so the actions still run.
            return Result.Success;
        }

        /// <summary>
        /// Resolves a version for every package step, picks or checks the release version, and can
        /// skip an existing release. It then resolves the channel, records build information,
        /// creates the release and stores the release id in build event state. Most failures return
        /// Error, and an invalid release version returns Failure.
        /// </summary>
        private Result CreateRelease(IBuildEventHandlerExecutionContext context, int buildId, IBuildEventBuildManager buildManager, IOctopusDeployManager octopusDeployManager, ProjectDetails projectDetails)
        {
            // Get the set of package versions for the release
            Dictionary<string, string> explicitPackageVersions;
            try
            {
                // Each line is trimmed and expanded before parsing, and null lines become empty
                // strings. Any parser exception becomes an Error with the parser's message.
                explicitPackageVersions = PropertyListParser.PropertyArrayToDictionary(PackageVersions.Select(pv => pv == null ? string.Empty : buildManager.ExpandQueryExpressionForBuild(buildId, pv.Trim(), true)).ToArray());
            }
            catch (Exception ex)
            {
                var messageText = "An error occurred while parsing the Package Versions field: " + ex.Message;
                context.SendLogMessage(new Message(MessageStatusType.Error, messageText, true));
                Log.Write.Debug("Octopus Deploy", "Execution failure: {0}", messageText);
                return Result.Error;
            }

            // Deployment process id
            var deploymentProcessId = projectDetails.DeploymentProcessId;
            Log.Write.Debug("Octopus Deploy", "Getting package versions for deployment process with id '{0}' for project '{1}'", deploymentProcessId, projectDetails.Name);
            // A null default is sent as an empty string, and any other value is trimmed and
            // expanded.
            var defaultPackageVersion = DefaultPackageVersion == null ? string.Empty : buildManager.ExpandQueryExpressionForBuild(buildId, DefaultPackageVersion.Trim(), true);
            // Returns one entry per deployment step with StepName and Version. Explicit per-step
            // versions and the default are both passed, and null means the lookup failed.
            var packageVersions = octopusDeployManager.GetDeploymentPackageVersions(deploymentProcessId, defaultPackageVersion, explicitPackageVersions);
            if (packageVersions == null)
            {
                var messageText = octopusDeployManager.Messages.Count == 0
                                ? "Could not retrieve the Octopus Deploy package versions for deployment process with id '" + deploymentProcessId + "'."
                                : string.Join("\n", octopusDeployManager.Messages);

                Log.Write.Debug("Octopus Deploy", "Execution failure: {0}", messageText);
                context.SendLogMessage(new Message(MessageStatusType.Error, messageText, true));
                return Result.Error;
            }

            // Check for unresolved package versions
            Log.Write.Debug("Octopus Deploy", "Unresolved package versions found for deployment process with id '{0}' for project '{1}'", deploymentProcessId, projectDetails.Name);
            // Steps still without a version are listed by name, one per line, and release creation
            // stops with Error.
            var unresolved = packageVersions.Where(s => string.IsNullOrWhiteSpace(s.Version)).ToList();
            if (unresolved.Count > 0)
            {
                var messageText = "Could not resolve package versions for the following deployment steps:\n" +
                    string.Join("\n", unresolved.Select(p => p.StepName)) + ". Please supply these in the Package Versions field or provide a Default Package Version";
                Log.Write.Debug("Octopus Deploy", "Execution failure: {0}", messageText);
                context.SendLogMessage(new Message(MessageStatusType.Error, messageText, true));
                return Result.Error;
            }

            // Get expanded release version (including any variable references/expressions)
            var releaseVersionNumber = buildManager.ExpandQueryExpressionForBuild(buildId, CreateReleaseVersionNumber, true);

            // Use the specified release version or compute the highest version if required
	         if (string.IsNullOrWhiteSpace(releaseVersionNumber))
            {
                // Parses every resolved version as a NuGetVersion and takes the highest, so
                // semantic order is used rather than text order. For example, "1.10.0" is chosen
                // over "1.9.2". The value is null only when there are no steps.
                var version = packageVersions.Select(p => NuGetVersion.Parse(p.Version)).OrderByDescending(v => v).Select(v => v).FirstOrDefault();
                if (version == null)
                {
				    Log.Write.Debug("Octopus Deploy", "Execution failure: {0}", "None of the deployment steps in this release reference a NuGet package, so the highest package version number cannot be determined. You must specify a Release Number.");
					context.SendLogMessage(new Message(MessageStatusType.Error, "None of the deployment steps in this release reference a NuGet package, so the highest package version number cannot be determined. You must specify a Release Number.", true));
                    return Result.Error;
                }

                // The chosen version's ToString output becomes the release number sent to the
                // server.
                releaseVersionNumber = version.ToString();
            }

            // Parsing here only checks the format. An invalid number returns Failure, not the
            // Error used elsewhere.
            if (!NuGetVersion.TryParse(releaseVersionNumber.Trim(), out var releaseVersion))
            {
                var messageText = "Release version '" + releaseVersionNumber + "' is invalid. Please enter semantic version, for example '1.3' or '1.19.310.9000'";
                Log.Write.Debug("Octopus Deploy", "Execution failure: {0}", messageText);
                context.SendLogMessage(new Message(MessageStatusType.Error, messageText, true));
                return Result.Failure;
            }

            // A version found by GetReleaseVersion leads to a Success return before channel, build
            // information and creation, and no "deployedReleaseId" state is written.
            if (SkipIfVersionAlreadyExists)
            {
                // Check the release version does not exist
                if (octopusDeployManager.GetReleaseVersion(projectDetails.Id, releaseVersionNumber) != null)
                {
                    var messageText = "Release version '" + releaseVersionNumber + "' already exists - skipping release creation";
                    Log.Write.Debug("Octopus Deploy", "{0}", messageText);
                    if (LogCreateReleaseBuildMessages)
                        context.SendLogMessage(new Message(MessageStatusType.Information, messageText, true));
                    return Result.Success;
                }
            }

            // Get channel release version with name or id
		    var expandedChannelName = buildManager.ExpandQueryExpressionForBuild(buildId, ChannelName, true);
		    // An empty channel id is what CreateRelease receives when no channel is named.
		    var channelId = string.Empty;
            if (!string.IsNullOrWhiteSpace(expandedChannelName))
            {
                channelId = octopusDeployManager.GetChannelId(projectDetails.Id, expandedChannelName);
                // Only null counts as a failed lookup. The error message reaches the build log
                // only when LogCreateReleaseBuildMessages is set, but Error is returned in both
                // cases.
                if (channelId == null)
                {
	                var messageText = octopusDeployManager.Messages.Count == 0
											? "Could not find the Octopus Deploy channel named '" + expandedChannelName + "'."
											: string.Join("\n", octopusDeployManager.Messages);

	                Log.Write.Debug("Octopus Deploy", "Execution failure: {0}", messageText);
	                if (LogCreateReleaseBuildMessages)
						context.SendLogMessage(new Message(MessageStatusType.Error, messageText, true));
					return Result.Error;
				}
            }

            // Include build information
            if (IncludeBuildInformation)
            {
                // Build information is recorded under the release version number before the
                // release exists, and a non-Success result leaves the release uncreated.
                var result = CreateBuildInformation(context, buildId, buildManager, octopusDeployManager, projectDetails, releaseVersionNumber);
                if (result != Result.Success) return result;
            }

            // Release notes (optional)
            var releaseNotes = ReleaseNotes == null ? string.Empty : string.Join("\n", ReleaseNotes);

            // Expand release notes if any
            var expandedReleaseNotes = buildManager.ExpandQueryExpressionForBuild(buildId, releaseNotes, true);

            // Create the release
            var release = octopusDeployManager.CreateRelease(projectDetails.Id, channelId, releaseVersionNumber, packageVersions, expandedReleaseNotes);
            // CreateRelease returns the new release's id, and null means creation failed.
            if (release == null)
            {
                var messageText = octopusDeployManager.Messages.Count == 0
                                ? "Could not create an Octopus Deploy release for project '" + projectDetails.Name + "'."
                                : string.Join("\n", octopusDeployManager.Messages);

                Log.Write.Debug("Octopus Deploy", "Execution failure: {0}", messageText);
                context.SendLogMessage(new Message(MessageStatusType.Error, messageText, true));
                return Result.Error;
            }

            // Save release id
            var state = new Dictionary<string, string> { { "deployedReleaseId", release } };

            // The success message always goes to the debug log, and it reaches the build log only
            // when LogCreateReleaseBuildMessages is set.
            var releaseCreatedMessage = "A new Octopus Deploy release has been created for release version '" + releaseVersionNumber + "'";
            Log.Write.Debug("Octopus Deploy", "{0}", releaseCreatedMessage);
            if (LogCreateReleaseBuildMessages)
                context.SendLogMessage(new Message(MessageStatusType.Information, releaseCreatedMessage, true));

            // Stores the release id under "deployedReleaseId". The
            // ReleaseCreatedByThisEventHandler and LatestReleaseCreatedByThisBuild deploy options
            // read it back through GetBuildEventState and GetAllBuildEventStatesForBuild.
            context.SetBuildEventState(state);

            return Result.Success;
        }

        /// <summary>
        /// Expands PackageIds, gets the build's information from the build manager, and sends it
        /// once for each package id with the release version and OverwriteMode.
        /// </summary>
        private Result CreateBuildInformation(IBuildEventHandlerExecutionContext context, int buildId, IBuildEventBuildManager buildManager, IOctopusDeployManager octopusDeployManager, ProjectDetails projectDetails, string releaseVersionNumber)
        {
            // Get package ids
            var packageIds = buildManager.ExpandQueryExpressionForBuild(buildId, PackageIds, true).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToList();
            // Splitting drops empty pieces before the trim. For example, "App.Web, App.Api," gives
            // ["App.Web", "App.Api"], and an empty or comma-only value gives no ids and an Error.
            if (packageIds.Count == 0)
            {
                var messageText = "Could not create an Octopus Deploy build information for project '" + projectDetails.Name + "' as no package ids were specified in the Package Ids field.";
                Log.Write.Debug("Octopus Deploy", "Execution failure: {0}", messageText);
                context.SendLogMessage(new Message(MessageStatusType.Error, messageText, true));
                return Result.Error;
            }

            // Get build information
            var buildInformation = buildManager.GetBuildInformation(buildId);

            // Packages are handled in order. The first null reply returns Error, and packages
            // handled before it stay recorded on the server.
            foreach (var packageId in packageIds)
            {
                var result = octopusDeployManager.CreateBuildInformation(projectDetails.Id, packageId, releaseVersionNumber, buildInformation, OverwriteMode);
                if (result == null)
                {
                    var messageText = octopusDeployManager.Messages.Count == 0
                                    ? "Could not create an Octopus Deploy build information for project '" + projectDetails.Name + "' and packageId '" + packageId + "'."
                                    : string.Join("\n", octopusDeployManager.Messages);

                    Log.Write.Debug("Octopus Deploy", "Execution failure: {0}", messageText);
                    context.SendLogMessage(new Message(MessageStatusType.Error, messageText, true));
                    return Result.Error;
                }
            }

            return Result.Success;
        }

        /// <summary>
        /// Expands the target environments, finds one release id from the ReleaseToDeploy option,
        /// and maps the environment and machine names to ids. It then starts one deployment task
        /// per environment and, if asked, waits for all started tasks.
        /// </summary>
        private Result DeployRelease(IBuildEventHandlerExecutionContext context, int buildId, IBuildEventBuildManager buildManager, IOctopusDeployManager octopusDeployManager, ProjectDetails projectDetails)
        {
            // Get Deploy environments
            List<string> environmentNames = new List<string>();
            // Blank lines become null entries instead of being removed. For example, ["", "Prod"]
            // gives [null, "Prod"], which has a count of 2 and is passed to GetEnvironmentIds as
            // it is.
            if (DeployTo != null)
                environmentNames = DeployTo.Select(line => string.IsNullOrWhiteSpace(line) ? null : buildManager.ExpandQueryExpressionForBuild(buildId, line.Trim(), true)).ToList();

            // The count is zero only when DeployTo is null or empty. Validate separately requires
            // a non-blank line.
            if (environmentNames.Count == 0)
            {
                Log.Write.Debug("Octopus Deploy", "Execution failure: {0}", "At least one Deploy To environment is required.");
				context.SendLogMessage(new Message(MessageStatusType.Error, "At least one Deploy To environment is required.", true));
                return Result.Error;
            }

            string releaseId;
            // Retrieve release depending on release to deploy
            switch (ReleaseToDeploy)
            {
                // Reads the state that CreateRelease stored in this handler's build event state.
                // It is empty when no release was created, including when the existing-version
                // skip was taken.
                case ReleaseToDeployOptions.ReleaseCreatedByThisEventHandler: // Use the release created by this event handler in this build
                    releaseId = context.GetBuildEventState("deployedReleaseId");
                    if (string.IsNullOrWhiteSpace(releaseId))
                    {
                        Log.Write.Debug("Octopus Deploy", "Execution failure: {0}", "No release has been created by this event handler to deploy.");
                        context.SendLogMessage(new Message(MessageStatusType.Error, "No release has been created by this event handler to deploy.", true));
                        return Result.Error;
                    }
                    break;
                case ReleaseToDeployOptions.LatestReleaseCreatedByThisBuild: // Use the release created by any event handlers in this build with the highest id
                    var releaseIds = context.GetAllBuildEventStatesForBuild("deployedReleaseId");
                    // Collects the "deployedReleaseId" states from all event handlers in the
                    // build. With more than one, the id with the largest
                    // ExtractFirstPositiveInteger value is used, and a single id is used as it is.
                    releaseId = releaseIds.Count > 1 ? releaseIds.OrderByDescending(s => s.ExtractFirstPositiveInteger()).FirstOrDefault() : releaseIds.FirstOrDefault();
                    if (string.IsNullOrWhiteSpace(releaseId))
                    {
                        Log.Write.Debug("Octopus Deploy", "Execution failure: {0}", "No release has been created by this build to deploy.");
                        context.SendLogMessage(new Message(MessageStatusType.Error, "No release has been created by this build to deploy.", true));
                        return Result.Error;
                    }
                    break;
                case ReleaseToDeployOptions.HighestReleaseVersionForProject: // Use the release with the highest version number for this project and no channel
                    // An empty channel id asks for the latest release without a channel filter.
                    releaseId = octopusDeployManager.GetLatestReleaseVersion(projectDetails.Id, string.Empty);
                    if (string.IsNullOrWhiteSpace(releaseId))
                    {
                        var messageText = "Could not find the latest release for the project '" + projectDetails.Name + "'";
                        Log.Write.Debug("Octopus Deploy", "Execution failure: {0}", messageText);
                        context.SendLogMessage(new Message(MessageStatusType.Error, messageText, true));
                        return Result.Error;
                    }
                    break;
                case ReleaseToDeployOptions.HighestReleaseVersionForProjectAndChannel: // Use the release with the highest version number for this project and channel name
                    // Get channel release version with name or id
	                var expandedChannelName = buildManager.ExpandQueryExpressionForBuild(buildId, ChannelName, true);
	                // A blank channel name leaves the id empty, so this case then asks for the
	                // same release as HighestReleaseVersionForProject.
	                var channelId = string.Empty;
                    if (!string.IsNullOrWhiteSpace(expandedChannelName))
                    {
                        channelId = octopusDeployManager.GetChannelId(projectDetails.Id, expandedChannelName);
                        // Only null means the channel lookup failed. The message depends on
                        // LogDeployReleaseBuildMessages, while the Error does not.
                        if (channelId == null)
                        {
	                        var messageText = octopusDeployManager.Messages.Count == 0
												? "Could not find the Octopus Deploy channel named '" + expandedChannelName + "'."
												: string.Join("\n", octopusDeployManager.Messages);

	                        Log.Write.Debug("Octopus Deploy", "Execution failure: {0}", messageText);
	                        if (LogDeployReleaseBuildMessages)
								context.SendLogMessage(new Message(MessageStatusType.Error, messageText, true));
							return Result.Error;
						}
                    }

                    releaseId = octopusDeployManager.GetLatestReleaseVersion(projectDetails.Id, channelId);
                    if (string.IsNullOrWhiteSpace(releaseId))
                    {
                        var messageText = "Could not find the latest release for the project '" + projectDetails.Name + "' and channel '" + expandedChannelName + "'";
                        Log.Write.Debug("Octopus Deploy", "Execution failure: {0}", messageText);
					    if (LogDeployReleaseBuildMessages)
                            context.SendLogMessage(new Message(MessageStatusType.Error, messageText, true));
					    return Result.Error;
                    }
                    break;
                default: // Get the supplied specific release version
                    // Covers SpecificReleaseVersion and any option value not named above.
                    if (string.IsNullOrWhiteSpace(DeployReleaseVersionNumber))
                    {
                        Log.Write.Debug("Octopus Deploy", "Execution failure: {0}", "The Release Version is required when deploying a Specific Release Version");
                        context.SendLogMessage(new Message(MessageStatusType.Error, "The Release Version is required when deploying a Specific Release Version", true));
                        return Result.Error;
                    }

                    var expandedDeployReleaseVersionNumber = buildManager.ExpandQueryExpressionForBuild(buildId, DeployReleaseVersionNumber.Trim(), true);

                    // The parse only checks the format. An invalid number returns Failure, and the
                    // expanded text, not the parsed value, is used for the lookup.
                    if (!NuGetVersion.TryParse(expandedDeployReleaseVersionNumber.Trim(), out var releaseVersion))
                    {
                        var messageText = "Release version '" + expandedDeployReleaseVersionNumber + "' is invalid. Please enter semantic version, for example '1.3' or '1.19.310.9000'";
                        Log.Write.Debug("Octopus Deploy", "Execution failure: {0}", messageText);
                        context.SendLogMessage(new Message(MessageStatusType.Error, messageText, true));
                        return Result.Failure;
                    }

                    // A null id means the project has no release with that version number.
                    releaseId = octopusDeployManager.GetReleaseVersion(projectDetails.Id, expandedDeployReleaseVersionNumber);
                    if (releaseId == null)
                    {
                        var messageText = "Release Version '" + expandedDeployReleaseVersionNumber + "' does not exist for project '" + projectDetails.Name + "'";
                        Log.Write.Debug("Octopus Deploy", "Execution failure: {0}", messageText);
                        context.SendLogMessage(new Message(MessageStatusType.Error, messageText, true));
                        return Result.Error;
                    }
                    break;
            }

            // Get the mapping of deploy environment names to ids
            var environmentIds = octopusDeployManager.GetEnvironmentIds(environmentNames, releaseId);
            // A null mapping means at least one environment could not be used for this release,
            // and the message joins the manager's messages.
            if (environmentIds == null)
            {
                var messageText = "Cannot deploy release as the environments are invalid: " + string.Join("\n", octopusDeployManager.Messages);
                Log.Write.Debug("Octopus Deploy", "Execution failure: {0}", messageText);
                context.SendLogMessage(new Message(MessageStatusType.Error, messageText, true));
                return Result.Error;
            }

            // Optional specific machines
            var specificMachineNames = new List<string>();
            // With no machine list, an empty list is sent, and the property text describes that as
            // targeting all machines in the environment.
            if (DeployReleaseSpecificMachines != null)
                specificMachineNames = DeployReleaseSpecificMachines.Select(line => string.IsNullOrWhiteSpace(line) ? null : buildManager.ExpandQueryExpressionForBuild(buildId, line.Trim(), true)).ToList();

            var machineIds = octopusDeployManager.GetMachineIds(specificMachineNames);

            if (machineIds == null)
            {
                var messageText = "Cannot deploy release as the specific machines are invalid: " + string.Join("\n", octopusDeployManager.Messages);
                Log.Write.Debug("Octopus Deploy", "Execution failure: {0}", messageText);
                context.SendLogMessage(new Message(MessageStatusType.Error, messageText, true));
                return Result.Error;
            }

            var deploymentTaskIds = new List<string>();
            var result = Result.Success;
            // One task is started per environment. A failed start records Error but does not stop
            // the loop, so the remaining environments are still deployed.
            foreach (var environmentId in environmentIds)
            {
                var deploymentTaskId = octopusDeployManager.DeployRelease(projectDetails.Id, releaseId, environmentId, machineIds, DeployReleaseForcePackageDownload,
                    DeployReleaseForcePackageRedeployment, "deploying");
                if (deploymentTaskId == null)
                {
                    var messageText = octopusDeployManager.Messages.Count == 0
                                    ? "Could not deploy an Octopus Deploy release for project '" + projectDetails.Name + "'."
                                    : string.Join("\n", octopusDeployManager.Messages);

                    context.SendLogMessage(new Message(MessageStatusType.Error, messageText, true));
                    Log.Write.Debug("Octopus Deploy", "Execution failure: {0}", messageText);
                    result = Result.Error;
                }
                else
                {
                    // Only tasks that started are collected for the wait below.
                    deploymentTaskIds.Add(deploymentTaskId);
                }
            }

            // When waiting, the outcome of the wait becomes the returned result unless an
            // environment failed to start. Error is returned if any environment failed to start.
            if (WaitForDeployReleaseResult)
            {
                var waitResult = WaitForDeploymentToComplete(context, octopusDeployManager, deploymentTaskIds, LogDeployReleaseBuildMessages);
                if (result == Result.Success)
                    result = waitResult;
            }

            return result;
        }

        /// <summary>
        /// Polls each task about once a second. It relays new task log messages, updates the build
        /// status, and removes each task once it completes. A timeout, an exception or an Error
        /// state ends all polling at once. The returned result is that of the last task to finish,
        /// unless an Error came first.
        /// </summary>
        private Result WaitForDeploymentToComplete(IBuildEventHandlerExecutionContext context, IOctopusDeployManager octopusDeployManager, List<string> deploymentTaskIds, bool logBuildMessages)
        {
            var result = Result.Success;

            // The timeout always comes from WaitTimeoutForDeployRelease, also for promotions.
            var waitTimeout = TimeSpan.FromMinutes(WaitTimeoutForDeployRelease);
            // Set once, so the timeout counts from the start of the whole wait, not from each
            // task's last status.
            var lastStatus = DateTime.Now;
            var deploymentTasks = new List<string>(deploymentTaskIds);
            // Holds the newest message time already relayed for each task, so the next poll sends
            // only later messages.
            var lastLogMessageTimes = new Dictionary<string, DateTime>();
            while (deploymentTasks.Count > 0)
            {
                // The loop runs over a copy, because completed tasks are removed from
                // deploymentTasks inside it.
                var deploymentTasksCopy = new List<string>(deploymentTasks);
                foreach (var deploymentTaskId in deploymentTasksCopy)
                {
                    var isComplete = false;
                    try
                    {
                        // Last time we got a log message
                        var lastLogMessageTime = lastLogMessageTimes.ContainsKey(deploymentTaskId)
                            ? lastLogMessageTimes[deploymentTaskId]
                            : Constants.MinDateTimeLocal;

                        // Fetch the status details from Octopus (includes log messages if available)
                        var deploymentTaskStatusDetails = octopusDeployManager.GetDeploymentTaskStatusDetails(deploymentTaskId);

                        // Handle log messages if any
                        foreach (var logMessage in deploymentTaskStatusDetails.LogMessages.OrderBy(m => m.OccurredAt))
                        {
                            // Messages at or before the newest time already relayed are skipped,
                            // so a new message with exactly that timestamp is not sent.
                            if (logMessage.OccurredAt <= lastLogMessageTime)
                                continue;

                            // Messages are ordered by OccurredAt, so this ends at the newest time
                            // relayed for the task.
                            lastLogMessageTimes[deploymentTaskId] = logMessage.OccurredAt;

                            var extraDetails = logMessage.Detail == null ? string.Empty : ". Details: " + logMessage.Detail;
                            // Categories other than the four below keep MessageStatusType.None.
                            var messageType = MessageStatusType.None;
                            switch (logMessage.Category)
                            {
                                case "Error":
                                    messageType = MessageStatusType.Error;
                                    break;
                                case "Fatal":
                                    messageType = MessageStatusType.Fatal;
                                    break;
                                case "Warning":
                                    messageType = MessageStatusType.Warning;
                                    break;
                                case "Info":
                                    messageType = MessageStatusType.Information;
                                    break;
                            }
                            var message = new Message
                            {
                                MessageType = messageType,
                                Text = $"[{logMessage.TaskName}] {logMessage.MessageText}{extraDetails}",
                            };

                            Log.Write.Debug("Octopus Deploy", "{0}: {1}", logMessage.Category, message.Text);

                            // Error and Fatal messages are always sent to the build log, and other
                            // messages only when logBuildMessages is set.
                            if (logBuildMessages || message.MessageType == MessageStatusType.Error || message.MessageType == MessageStatusType.Fatal)
                            {
                                context.SendLogMessage(message);
                            }
                        }

                        var status = deploymentTaskStatusDetails.ToStatusMessage();
                        Log.Write.Debug("Octopus Deploy", "Status is {0}", status);

                        isComplete = deploymentTaskStatusDetails.IsCompleted;

                        // Each poll reports the status text to the build with the task's
                        // completion flag.
                        context.UpdateBuildStatus(status, isComplete);

                        // An unfinished task past the timeout is treated as finished with Error,
                        // which then clears every remaining task. For example, with 30 minutes and
                        // a task still running at 31 minutes, polling stops.
                        if (!isComplete && (DateTime.Now - lastStatus) > waitTimeout)
                        {
                            // Check Timeout
                        var taskName = deploymentTaskStatusDetails == null? deploymentTaskId : deploymentTaskStatusDetails.Name;
                        var messageText = string.Format("Stopped waiting for deployment task '{0}' after a timeout of {1} minutes", taskName, waitTimeout.TotalMinutes);
                            Log.Write.Debug("Octopus Deploy", "Warning: {0}", messageText);
                            if (logBuildMessages)
                                context.SendLogMessage(new Message(MessageStatusType.Warning, messageText, true));
                        // Marking the task complete removes it from the list, and the Error set
                        // next ends the round.
                        isComplete = true;
                            result = Result.Error;
                        }
                        else if (isComplete) // Check State
                        {
                            // Only Success maps to Success and Cancelled to Aborted. Every other
                            // final state counts as Error. Tasks are checked in turn, so the
                            // result of the last task to finish is what remains, unless an Error
                            // stopped the loop first.
                            switch (deploymentTaskStatusDetails.State)
                            {
                                case TaskState.Cancelled: result = Result.Aborted; break;
                                case TaskState.Success: result = Result.Success; break;
                                default: result = Result.Error; break;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception while polling one task, such as a failed status request,
                        // ends the wait with Error.
                        isComplete = true;
                        Log.Write.Error("Octopus Deploy", "An unexpected error occurred while checking deployment status for deployment task with id '{0}' : {1}", deploymentTaskId, ex.ToDetailedString());
                        result = Result.Error;
                    }

                    if (isComplete)
                    {
                        // Finished tasks leave the list, and the outer loop ends when the list is
                        // empty.
                        deploymentTasks.Remove(deploymentTaskId);
                    }

                    // An Error from a timeout, a task state or an exception clears the list, so no
                    // other task is polled again.
                    if (result == Result.Error)
                    {
                        deploymentTasks.Clear();
                        break;
                    }
                }

                if (deploymentTasks.Count > 0)
                {
                    // The one-second pause comes after a full round over the remaining tasks, and
                    // it is skipped once none remain.
                    Thread.Sleep(1000);
                }
            }

            return result;
        }

	    /// <summary>
	    /// Finds the release currently in the source environment and starts one task per target
	    /// environment for it, with promotion's own force flags and machine list. If asked, it then
	    /// waits with the shared wait method.
	    /// </summary>
	    private Result PromoteRelease(IBuildEventHandlerExecutionContext context, int buildId, IBuildEventBuildManager buildManager, IOctopusDeployManager octopusDeployManager, ProjectDetails projectDetails)
	    {
		    // Checks the raw property before anything is expanded. A blank value returns Error
		    // here, as Validate does with an exception.
		    if (string.IsNullOrWhiteSpace(PromoteFrom))
		    {
			    Log.Write.Debug("Octopus Deploy", "Execution failure: {0}", "The Promote From environment is required.");
			    context.SendLogMessage(new Message(MessageStatusType.Error, "The Promote From environment is required.", true));
			    return Result.Error;
		    }

		    // Get Promote To environments
		    List<string> environmentNames = new List<string>();
			// Blank lines become null entries here too, so the count is zero only for a null or
			// empty PromoteTo.
			if (PromoteTo != null)
				environmentNames = PromoteTo.Select(line => string.IsNullOrWhiteSpace(line) ? null : buildManager.ExpandQueryExpressionForBuild(buildId, line.Trim(), true)).ToList();

			if (environmentNames.Count == 0)
			{
				Log.Write.Debug("Octopus Deploy", "Execution failure: {0}", "At least one Promote To environment is required.");
				context.SendLogMessage(new Message(MessageStatusType.Error, "At least one Promote To environment is required.", true));
				return Result.Error;
			}

			// The source name is trimmed and expanded before it is resolved to an id.
			var promoteFromEnvironmentName = buildManager.ExpandQueryExpressionForBuild(buildId, PromoteFrom.Trim(), true);
		    var promoteFromEnvironmentId = octopusDeployManager.GetEnvironmentId(promoteFromEnvironmentName);
		    // The release to promote is whatever GetCurrentEnvironmentRelease returns for the
		    // project in the source environment. That id feeds the target environment mapping and
		    // every DeployRelease call below.
		    var releaseId = octopusDeployManager.GetCurrentEnvironmentRelease(projectDetails.Id, promoteFromEnvironmentId);
		    // Get the mapping of promote to environment names to ids
		    var environmentIds = octopusDeployManager.GetEnvironmentIds(environmentNames, releaseId);
		    // A null mapping means the target environments cannot be used for this release.
		    if (environmentIds == null)
		    {
			    var messageText = "Cannot promote release as the environments are invalid: " + string.Join("\n", octopusDeployManager.Messages);
			    Log.Write.Debug("Octopus Deploy", "Execution failure: {0}", messageText);
			    context.SendLogMessage(new Message(MessageStatusType.Error, messageText, true));
			    return Result.Error;
		    }

			// Optional specific machines
			var specificMachineNames = new List<string>();
			if (PromoteReleaseSpecificMachines != null)
				specificMachineNames = PromoteReleaseSpecificMachines.Select(line => string.IsNullOrWhiteSpace(line) ? null : buildManager.ExpandQueryExpressionForBuild(buildId, line.Trim(), true)).ToList();

			var machineIds = octopusDeployManager.GetMachineIds(specificMachineNames);

			// A null reply means a named machine could not be resolved.
			if (machineIds == null)
			{
				var messageText = "Cannot promote release as the specific machines are invalid: " + string.Join("\n", octopusDeployManager.Messages);
				Log.Write.Debug("Octopus Deploy", "Execution failure: {0}", messageText);
				context.SendLogMessage(new Message(MessageStatusType.Error, messageText, true));
				return Result.Error;
			}
			var deploymentTaskIds = new List<string>();
			var result = Result.Success;
			// As with deployment, a failed start marks Error and the loop goes on to the remaining
			// environments, passing "promoting" as the label.
			foreach (var environmentId in environmentIds)
			{
				var deploymentTaskId = octopusDeployManager.DeployRelease(projectDetails.Id, releaseId, environmentId, machineIds, PromoteReleaseForcePackageDownload,
					PromoteReleaseForcePackageRedeployment, "promoting");
				if (deploymentTaskId == null)
				{
					var messageText = octopusDeployManager.Messages.Count == 0
						? "Could not promote an Octopus Deploy release for project '" + projectDetails.Name + "'."
						: string.Join("\n", octopusDeployManager.Messages);

					Log.Write.Debug("Octopus Deploy", "Execution failure: {0}", messageText);
					context.SendLogMessage(new Message(MessageStatusType.Error, messageText, true));
					result = Result.Error;
				}
				else
				{
					deploymentTaskIds.Add(deploymentTaskId);
				}
			}

			// When waiting, the wait result replaces a successful result from starting the tasks.
			if (WaitForPromoteReleaseResult)
			{
				var waitResult = WaitForDeploymentToComplete(context, octopusDeployManager, deploymentTaskIds, LogPromoteReleaseBuildMessages);
				if (result == Result.Success)
					result = waitResult;
			}

			return result;
		}

	    /// <summary>
	    /// Each flag is a LINQ Contains over Actions, so Actions must be non-null before any
	    /// description, matching or execution method reads it.
	    /// </summary>
	    private bool Creating => Actions.Contains(PlugIns.OctopusDeploy.Actions.Create);
	    private bool Deploying => Actions.Contains(PlugIns.OctopusDeploy.Actions.Deploy);
	    private bool Promoting => Actions.Contains(PlugIns.OctopusDeploy.Actions.Promote);
		/// <summary>
		/// Keys are the property names from nameof, and UpdateStageDefinitionIds reads the same
		/// keys back.
		/// </summary>
		public IDictionary<string, Guid> GetStageDefinitionIds()
        {
            return new Dictionary<string, Guid>
            {
                { nameof(CreateReleaseStageDefinitionId), CreateReleaseStageDefinitionId },
                { nameof(DeployReleaseStageDefinitionId), DeployReleaseStageDefinitionId },
		        { nameof(PromoteReleaseStageDefinitionId), PromoteReleaseStageDefinitionId }
			};
        }

        /// <summary>
        /// Only keys present in the dictionary are written, so a missing key keeps the current id.
        /// </summary>
        public void UpdateStageDefinitionIds(IDictionary<string, Guid> stageDefIdPropDictionary)
        {
            if (stageDefIdPropDictionary.ContainsKey(nameof(CreateReleaseStageDefinitionId)))
                CreateReleaseStageDefinitionId = stageDefIdPropDictionary[nameof(CreateReleaseStageDefinitionId)];

            if (stageDefIdPropDictionary.ContainsKey(nameof(DeployReleaseStageDefinitionId)))
                DeployReleaseStageDefinitionId = stageDefIdPropDictionary[nameof(DeployReleaseStageDefinitionId)];

	        if (stageDefIdPropDictionary.ContainsKey(nameof(PromoteReleaseStageDefinitionId)))
		        PromoteReleaseStageDefinitionId = stageDefIdPropDictionary[nameof(PromoteReleaseStageDefinitionId)];
		}

		/// <summary>
		/// Inspects the properties.
		/// Throws an exception if something is wrong.
		/// </summary>

		public override void Validate(IBuildEventHandlerExecutionContext context)
        {
            // Validate works on the raw, unexpanded settings and reports the first problem as a
            // ValidationException. Execute checks the URL and project name again at run time.
            if (string.IsNullOrWhiteSpace(OctopusDeployUrl))
                throw new ValidationException("The Octopus Deploy Url is required");

            if (string.IsNullOrWhiteSpace(ProjectName))
                throw new ValidationException("The  Project Name is required");

            if (Creating)
            {
                try
                {
                    // Parses the raw lines only to catch format errors, without expanding
                    // expressions.
                    PropertyListParser.PropertyArrayToDictionary(PackageVersions);
                }
                catch (Exception ex)
                {
                    throw new ValidationException("An error occurred while parsing the Package Versions field: " + ex.Message);
                }

                // Both sources of package versions empty is rejected, because CreateRelease would
                // otherwise leave every step unresolved.
                if (PackageVersions.All(v => string.IsNullOrWhiteSpace(v)) && string.IsNullOrWhiteSpace(DefaultPackageVersion))
                    throw new ValidationException("Both the Step Package Versions and Default Package Version fields are empty. You must enter package version details in at least one of these fields.");

				// A non-expression release version must parse as a NuGetVersion. For an
				// expression, a non-blank message from IsExpression becomes the validation error.
				if (!string.IsNullOrWhiteSpace(CreateReleaseVersionNumber))
				{
					// If no expression indicator, check base value
					if (!CreateReleaseVersionNumber.IsExpression(out var message))
					{
						// For example, "1.3" and "1.19.310.9000" pass, and text that NuGetVersion
						// cannot parse fails.
						if (!NuGetVersion.TryParse(CreateReleaseVersionNumber.Trim(), out var releaseVersion))
						    throw new ValidationException("Please enter a valid Release Version, for example '1.3' or '1.19.310.9000'");
					}
					else if(!string.IsNullOrWhiteSpace(message))
					{
						// The message returned by IsExpression follows the words "Release
						// Version".
						throw new ValidationException("Release Version " + message);
					}
				}
			}

            if (Deploying)
            {
                // At least one non-blank line is needed, while DeployRelease itself only checks
                // for an empty list.
                if (DeployTo == null || !DeployTo.Any(line => !string.IsNullOrWhiteSpace(line)))
                    throw new ValidationException("At least one Deploy To environment is required");

                // This option reads the state that CreateRelease writes, so it is refused unless
                // Create is also selected.
                if (ReleaseToDeploy == ReleaseToDeployOptions.ReleaseCreatedByThisEventHandler && !Creating)
                    throw new ValidationException("You must choose option to Create a release before choosing the option to deploy the Release Created By This Event Handler");

                // The specific option needs a version number, and the checks below apply to any
                // non-blank number whichever option is chosen.
                if (ReleaseToDeploy == ReleaseToDeployOptions.SpecificReleaseVersion && string.IsNullOrWhiteSpace(DeployReleaseVersionNumber))
                    throw new ValidationException("The Release Version is required when deploying a Specific Release Version");

                if (!string.IsNullOrWhiteSpace(DeployReleaseVersionNumber))
                {
                    // If no expression indicator, check base value
                    if (!DeployReleaseVersionNumber.IsExpression(out var message))
                    {
                        // Same NuGetVersion format rule as for the create release version.
                        if (!NuGetVersion.TryParse(DeployReleaseVersionNumber.Trim(), out var releaseVersion))
                            throw new ValidationException("Please enter a valid Release Version, for example '1.3' or '1.19.310.9000'");
                    }
                    else if (!string.IsNullOrWhiteSpace(message))
                    {
                        // The message returned by IsExpression follows the words "Release
                        // Version".
                        throw new ValidationException("Release Version " + message);
                    }
                }
            }

			if (Promoting)
			{
				// Promotion needs a source environment name, which is checked again when the
				// promotion runs.
				if (string.IsNullOrWhiteSpace(PromoteFrom))
					throw new ValidationException("The Promote From environment is required");

				// At least one non-blank target line is needed, while PromoteRelease itself only
				// checks for an empty list.
				if (PromoteTo == null || !PromoteTo.Any(line => !string.IsNullOrWhiteSpace(line)))
					throw new ValidationException("At least one Promote To environment is required");
			}
		}
    }
}
