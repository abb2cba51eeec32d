/*
 * Copies a chosen build variable's current value back to its server variable through
 * ctx.PersistVariable when a configured build event fires. With IgnoreIfModified set, it also
 * reacts to an earlier "modified since" event. There it stores the configuration variable's value
 * in build event state, and the persist step reads it back to pass along for the modification
 * check. HandlesEvent and Execute use the same two event predicates, and persisting is tested
 * first. While the variable is locked, persisting retries every LockRetryDelay seconds until
 * Timeout runs out. Validate checks that the snapshot event comes before the persist event.
 */
namespace Continua.Modules.Builds.EventHandlers.PlugIns
{
    using System;
    using System.Diagnostics;
    using System.Threading;

    using Continua.Modules.Builds.API.EventHandlers;
    using Continua.Modules.Builds.API.EventHandlers.Arguments;
    using Continua.Modules.Builds.API.EventHandlers.Context;
    using Continua.Modules.Builds.API.EventHandlers.GetterTypes;
    using Continua.Modules.Builds.Enums;
    using Continua.Shared.Exceptions;
    using Continua.Shared.Extensions;
    using Continua.Stepping.Common;
    using Continua.Stepping.Variables;
    using Continua.API.PlugIns;
    using Continua.Variables.Common;

    [Serializable]
    [PlugIn("Miscellaneous", "Persist Build Variable", HelpUrlResource = "Continua.Modules.Builds.EventHandlers.Resources", HelpUrlKey = "PersistVariableBuildEventHandlerHelp")]
    [PlugInGroupOrder("Persist Build Variable", 1)]
    [PlugInGroupOrder("Options", 2)]
    [PlugInGroupOrder("Update Value", 3)]
    public class PersistVariableBuildEventHandlerPlugIn : SelectableBuildEventHandlerPlugIn
    {
        /// <summary>
        /// Backing field for LockRetryDelay; null means never set, and the getter replaces null or
        /// anything below 1 with 3.
        /// </summary>
        private int? _lockRetryDelay = null;

        /// <summary>
        /// Defaults for a new handler: persist when the build completes, with any status, and start
        /// disabled.
        /// </summary>
        public PersistVariableBuildEventHandlerPlugIn()
        {
            BuildEvent = BuildEventType.OnBuildCompleted;
            BuildStatus = BuildEventStatusType.Any;
            Enabled = false;

            // Timeout is an auto-property declared here, so it starts at TimeSpan.Zero and gets 24
            // hours, the same as its declared Default of "1.00:00:00".
            if (Timeout == TimeSpan.Zero)
                Timeout = TimeSpan.FromHours(24);
        }

        public override string GetDescription(IBuildEventHandlerDescriptionContext context)
        {
            // With IgnoreIfModified set and VariableName "Counter", this gives "Persists the build
            // variable 'Counter' if not changed by another build".
            var ignoreIfModifiedWording = IgnoreIfModified ? " if not changed by another build" : string.Empty;
            return "Persists the build variable '" + VariableName + "'" + ignoreIfModifiedWording;
        }

        public override string GetBuildEventDescription(IBuildEventHandlerDescriptionContext context)
        {
            // Once a stage is chosen, a non-stage event gets no stage wording at all. A stage
            // event whose name lookup is blank falls back to "for all stages".
            var extraDescription = "for all stages";
            if (StageDefinitionId != Guid.Empty)
            {
                var stageName = context.GetStageName(StageDefinitionId);
                extraDescription = BuildEvent.IsStageEvent ?
                    !string.IsNullOrWhiteSpace(stageName) ? "for stage '" + stageName + "'" : "for all stages" :
                    string.Empty;
            }
            // When extraDescription is empty, the string ends with a trailing space.
            var description = "Persists on event '" + BuildEvent.DisplayName + "' " + extraDescription;

            if (IgnoreIfModified)
            {
                // The modified-since wording is rebuilt with the same rules as the persist wording
                // above, using the modified-since event and stage.
                extraDescription = "for all stages";
                if (ModifiedSinceStageDefinitionId != Guid.Empty)
                {
                    var modifiedSinceStageName = context.GetStageName(ModifiedSinceStageDefinitionId);
                    extraDescription = ModifiedSinceBuildEvent.IsStageEvent
                        ? (!string.IsNullOrWhiteSpace(modifiedSinceStageName) ? "for stage '" + modifiedSinceStageName + "'" : "for all stages")
                        : string.Empty;
                }

                // Substring(1) drops the leading "P" so the persist sentence can follow "and p".
                // Result: "Checks value on event 'A' for all stages and persists on event 'B' for
                // all stages".
                description = "Checks value on event '" + ModifiedSinceBuildEvent.DisplayName + "' " + extraDescription + " and p" + description.Substring(1);
            }

            return description;
        }

        public override string GetBuildStatusDescription(IBuildEventHandlerDescriptionContext context)
        {
            // BuildStatus only matters for events that carry a status. Otherwise the text is the
            // same as for Any.
            if (!BuildEvent.HasStatus)
                return "Persists on any build status";

            switch (BuildStatus)
            {
                case BuildEventStatusType.Any:
                    return "Persists on any build status";
                case BuildEventStatusType.Failure:
                    return "Persists when build status indicates failure";
                // Any status other than Any and Failure is described as success.
                default:
                    return "Persists when build status indicates success";
            }
        }

        /// <summary>
        /// Widens the base match so the handler also runs on the modified-since event, not just on
        /// BuildEvent.
        /// </summary>
        public override bool HandlesEvent(IBuildEventType buildEvent, IBuildEventArgs buildEventArgs)
        {
            if (HandlesEventForPersisting(buildEvent, buildEventArgs))
                return true;

            return HandlesEventForModifiedSinceTest(buildEvent, buildEventArgs);
        }

        /// <summary>
        /// Same rule as the base HandlesEvent. Non-stage event args match whatever stage is set,
        /// and Guid.Empty matches every stage.
        /// </summary>
        private bool HandlesEventForPersisting(IBuildEventType buildEvent, IBuildEventArgs buildEventArgs)
        {
            if (buildEvent.Value != BuildEvent.Value)
                return false;

            var stageEventArgs = buildEventArgs as IStageEventArgs;
            if (stageEventArgs == null)
                return true;

            return StageDefinitionId == Guid.Empty || stageEventArgs.StageDefinitionEditId == StageDefinitionId;
        }

        /// <summary>
        /// Used only when IgnoreIfModified is set. It compares against the modified-since event and
        /// stage instead of the persist ones.
        /// </summary>
        private bool HandlesEventForModifiedSinceTest(IBuildEventType buildEvent, IBuildEventArgs buildEventArgs)
        {
            if (!IgnoreIfModified)
                return false;

            if (buildEvent.Value != ModifiedSinceBuildEvent.Value)
                return false;

            var stageEventArgs = buildEventArgs as IStageEventArgs;
            if (stageEventArgs == null)
                return true;

            return ModifiedSinceStageDefinitionId == Guid.Empty || stageEventArgs.StageDefinitionEditId == ModifiedSinceStageDefinitionId;
        }

        public override System.Collections.Generic.List<IBuildEventType> GetSelectableEvents(string filter)
        {
            var buildEvents = base.GetSelectableEvents(filter);

            // Stopping has no significance as no further build runs will occur
            buildEvents.Remove(BuildEventType.OnBuildStopping);
            // "ModifiedSince" is the tag filter set on the ModifiedSinceBuildEvent property. That
            // list drops OnBuildCompleted, and every other list drops OnBuildCreated instead.
            if (filter == "ModifiedSince")
                buildEvents.Remove(BuildEventType.OnBuildCompleted);
            else
                buildEvents.Remove(BuildEventType.OnBuildCreated);

            return buildEvents;
        }
        /// <summary>
        /// Has nothing to restore after deserialization. A missing LockRetryDelay is already
        /// handled by its getter.
        /// </summary>
        public override void OnDeserialized()
        {
        }

        #region Plug-In Properties

        /// <summary>
        /// Used both as the server variable name and as the suffix of the build event state key
        /// "ConfigVariable_&lt;name&gt;".
        /// </summary>
        [PlugInProperty(propertyGroupHeaderText: "Variables", text: "Variable Name", IsRequired = true, Type = PlugInPropertyType.DropdownList, ValueOptionsGetterType = typeof(VariableNameValueOptionsGetter), ValueOptionsGetterBlankSelectionText = "Select a build variable", Description = "Select the build variable to persist. Note that Expression variables are read-only and are excluded from this list.")]
        public virtual string VariableName { get; set; }

        [PlugInProperty(propertyGroupHeaderText: "Variables", text: "Persist On Build Event", Type = PlugInPropertyType.DropdownList, ValueOptionsGetterType = typeof(BuildEventsPropertyValueOptionsGetterType), Description = "When to persist the Build variable. The current value of the Build variable is persisted as the value of the Configuration, Project or Application variable. It is then used as the initial value of the Build variable for subsequent builds.")]
        public override BuildEventType BuildEvent { get; set; }

        [PlugInProperty(propertyGroupHeaderText: "Variables", text: "Stage", ValueOptionsGetterType = typeof(StagePropertyValueOptionsGetterType), IsRequired = true, ValueOptionsGetterBlankSelectionText = "(all stages)", Type = PlugInPropertyType.DropdownList)]
        [VisibilityRule("BuildEvent", PlugInRuleOperator.ContainsTag, "StageEvent", UseTag = true)]
        public override Guid StageDefinitionId { get; set; }

        [PlugInProperty(propertyGroupHeaderText: "Variables", text: "Build Status", Type = PlugInPropertyType.DropdownList, Default = "Any", ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
        [VisibilityRule("BuildEvent", PlugInRuleOperator.ContainsTag, "HasStatus", UseTag = true)]
        public override BuildEventStatusType BuildStatus { get; set; }

        /// <summary>
        /// Turns on the second event, the stored snapshot and the checks in Validate. With it off,
        /// Validate does nothing at all.
        /// </summary>
        [PlugInProperty(propertyGroupHeaderText: "Variables", text: "Do not persist if modified", Type = PlugInPropertyType.Boolean, Default = "False", Description = "Tick this to ensure that we don't overwrite Configuration, Project or Application variable values set by other concurrent builds or by users since the build or stage started.",
            Group = "Options")]
        public virtual bool IgnoreIfModified { get; set; }

        [PlugInProperty(propertyGroupHeaderText: "Variables", text: "Since Build Event", Type = PlugInPropertyType.DropdownList, ValueOptionsGetterType = typeof(BuildEventsPropertyValueOptionsGetterType), ValueOptionsGetterTagFilter = "ModifiedSince", Description = "When to store the Configuration, Project or Application variable value for checking for modification.",
            Group = "Options")]
        [VisibilityRule("IgnoreIfModified", PlugInRuleOperator.Equal, "true")]
        public virtual BuildEventType ModifiedSinceBuildEvent { get; set; }

        [PlugInProperty(propertyGroupHeaderText: "Variables", text: "Stage", ValueOptionsGetterType = typeof(StagePropertyValueOptionsGetterType), IsRequired = true, ValueOptionsGetterBlankSelectionText = "(all stages)", Type = PlugInPropertyType.DropdownList,
            Group = "Options", VisibilityRuleEvaluationType = PlugInPropertyRuleEvaluationType.All)]
        [VisibilityRule("IgnoreIfModified", PlugInRuleOperator.Equal, "true")]
        [VisibilityRule("ModifiedSinceBuildEvent", PlugInRuleOperator.ContainsTag, "StageEvent", UseTag = true)]
        public virtual Guid ModifiedSinceStageDefinitionId { get; set; }

        /// <summary>
        /// Passed straight to ctx.PersistVariable on every attempt.
        /// </summary>
        [PlugInProperty(propertyGroupHeaderText: "Variables", text: "Log warning if not persisted", Type = PlugInPropertyType.Boolean, Default = "True",
            Group = "Options")]
        [VisibilityRule("IgnoreIfModified", PlugInRuleOperator.Equal, "true")]
        public virtual bool LogWarning { get; set; }

        /// <summary>
        /// Only used at the end of PersistVariable, to decide whether a Warning result becomes
        /// Success. The lock-timeout exit returns Warning whatever this is set to.
        /// </summary>
        [PlugInProperty(propertyGroupHeaderText: "Variables", text: "Fail build if not persisted", Type = PlugInPropertyType.Boolean, Default = "False",
            Group = "Options")]
        [VisibilityRule("IgnoreIfModified", PlugInRuleOperator.Equal, "true")]
        public virtual bool FailBuild { get; set; }

        /// <summary>
        /// When true, Value is passed as the new value, with Operation and
        /// ExpandVariableReferences. When false, null is passed as the new value.
        /// </summary>
        [PlugInProperty(propertyGroupHeaderText: "Variables", text: "Update build variable before persisting", Type = PlugInPropertyType.Boolean, Default = "False",
            Group = "Options")]
        public virtual bool UpdateBuildVariable { get; set; }

        // Only show this operation option when UpdateBuildVariable is enabled
        [PlugInProperty(propertyGroupHeaderText: "Variables", Type = PlugInPropertyType.DropdownList, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter), Group = "Update Value", Description = "Replace value or increase/append the value. Note that DateTime/Date/Time variables can only be replaced.")]
        [VisibilityRule("UpdateBuildVariable", PlugInRuleOperator.Equal, "true")]
        public SetVariableOperation Operation { get; set; }

        // Only show Variable Value - when UpdateBuildVariable is enabled
        [PlugInProperty(propertyGroupHeaderText: "Variables", text: "New Value", Expandable = true, Group = "Update Value", Description = "The new value of the variable. Note that any date time variable values should be entered as UTC. Full date time format is yyyy-MM-dd'T'HH:mm:ss'Z' e.g. 2099-12-31T23:59:59Z")]
        [VisibilityRule("UpdateBuildVariable", PlugInRuleOperator.Equal, "true")]
        public string Value { get; set; }

        // Only show ExpandVariableReferences - when UpdateBuildVariable is enabled
        [PlugInProperty(propertyGroupHeaderText: "Variable", text: "Expand variable references in new value", Type = PlugInPropertyType.Boolean, 
            Group = "Update Value", Description = "Specify whether New Value should be expanded. eg. When checked, $Server.HostName$ = &lt;server_hostname&gt;")]
        [VisibilityRule("UpdateBuildVariable", PlugInRuleOperator.Equal, "true")]
        public bool ExpandVariableReferences { get; set; }

        /// <summary>
        /// Total time budget for lock retries, counted from the start of one PersistVariable call.
        /// </summary>
        [PlugInProperty(propertyGroupHeaderText: "Variable", text: "Lock Timeout", Type = PlugInPropertyType.TimeSpan, Default = "1.00:00:00",
            Group = "Options", UseSmallInputBox = true, TimeSpanUnits = "Seconds,Minutes,Hours", Description = "Maximum time to wait for a locked server variable to become available for writing. Default is 24 hours.")]
        public TimeSpan Timeout { get; set; }

        [PlugInProperty(propertyGroupHeaderText: "Variable", text: "Lock Retry Delay\n(in seconds)", Type = PlugInPropertyType.Text, Default = "3", Validation = PluginValidationType.Integer,
            Group = "Options", UseSmallInputBox = true, Description = "The number of seconds to wait before retrying if server variable is locked for writing. Default is 3 seconds.")]
        public int LockRetryDelay 
        { 
            // Also writes the corrected value back. An unset or zero value reads as 3, and so does
            // a negative one such as -2.
            get
            {
                // 2.0 configurations have the value null - default to 3 seconds
                if (!_lockRetryDelay.HasValue || _lockRetryDelay.Value < 1)
                    _lockRetryDelay = 3;

                return _lockRetryDelay.Value;
            }

            set
            {
                // Values below 1 are stored as 3, so the retry sleep is never zero or negative.
                if (value < 1)
                    value = 3;

                _lockRetryDelay = value;
            }
        }

        /// <summary>
        /// The constructor sets this to false. Nothing in this class reads it.
        /// </summary>
        public virtual bool Enabled { get; set; }

        #endregion

        public override void Validate(IBuildEventHandlerExecutionContext ctx)
        {
            if (!IgnoreIfModified)
                return;

            // If the persist event's value is not greater than the modified-since value, the setup
            // is rejected. The only exception is two stage events on different stages, whose order
            // is then settled by the stage check below.
            if (BuildEvent.Value <= ModifiedSinceBuildEvent.Value)
            {
                if(!BuildEvent.IsStageEvent || !ModifiedSinceBuildEvent.IsStageEvent || StageDefinitionId == ModifiedSinceStageDefinitionId)
                    throw new ValidationException("The Modified Since Build Event must occur before the Persist On Build Event");
            }

            // Uses >= so that the same stage event on two different stages still has its stage
            // order checked, with the modified-since stage required first.
            if (BuildEvent.Value >= ModifiedSinceBuildEvent.Value && BuildEvent.IsStageEvent && ModifiedSinceBuildEvent.IsStageEvent && !ctx.BuildManager.CheckStageOrder(ModifiedSinceStageDefinitionId, StageDefinitionId))
                throw new ValidationException("The Modified Since Build Event stage must be before the Persist On Build Event stage");

            // Reached only with IgnoreIfModified set, because of the early return above.
            ctx.ValidateServerVariable(VariableName);
        }

        /// <summary>
        /// Persisting is tried before the snapshot. If one event matches both predicates, it
        /// persists and takes no snapshot. An event that matches neither returns Success.
        /// </summary>
        public override Result Execute(IBuildEventHandlerExecutionContext ctx, IBuildEventType buildEventType, IBuildEventArgs buildEventArgs)
        {
            if (HandlesEventForPersisting(buildEventType, buildEventArgs))
                return PersistVariable(ctx);

            if (HandlesEventForModifiedSinceTest(buildEventType, buildEventArgs))
                return GetCheckValue(ctx);

            return Result.Success;
        }

        private Result GetCheckValue(IBuildEventHandlerExecutionContext ctx)
        {
            // Store the current value so it can be compared at the other event
            var buildEventState = ctx.GetCurrentConfigurationVariableValue(VariableName);

            // With no current value, no state is stored and the result is Warning.
            if (buildEventState == null)
                return Result.Warning;

            // Must build exactly the same key as PersistVariable, or the snapshot is never found.
            var key = "ConfigVariable_" + VariableName;
            ctx.SetBuildEventState(key, buildEventState);

            return Result.Success;
        }

        private Result PersistVariable(IBuildEventHandlerExecutionContext ctx)
        {
            // Stays null when IgnoreIfModified is off, so no earlier value is passed for
            // comparison.
            string configVariableValue = null;
            if (IgnoreIfModified)
            {
                // Get the current value so it can be compared with the new value and check for modification
                var key = "ConfigVariable_" + VariableName;
                configVariableValue = ctx.GetBuildEventState(key);
            }

            string newServerVariableValue = null;
            if (UpdateBuildVariable)  // We want to update the Build Variable
                newServerVariableValue = Value;
            
            //create a stopwatch for how long this will take
            var watch = Stopwatch.StartNew();
            bool isInLockTimeout;

            // Validation errors become warnings except on OnBuildCreated and OnBeforeBuildQueued.
            var treatValidationErrorsAsWarnings = true;
            if (BuildEvent == BuildEventType.OnBuildCreated || BuildEvent == BuildEventType.OnBeforeBuildQueued)
                treatValidationErrorsAsWarnings = false;

            var timeout = Timeout.TotalSeconds;

            // The deadline is fixed once, before the loop. With Timeout of 24 hours it falls on
            // the next calendar day, so the " on <date>" part is added. A 30-second timeout that
            // stays within the same day leaves it empty.
            var expireDateTime = DateTime.Now.AddSeconds(timeout);
            var expiryStringPart1 = expireDateTime.ToLongTimeString();

            var expiryStringPart2 = string.Empty;
            if (expireDateTime.Date != DateTime.Now.Date)
                expiryStringPart2 = " on " + expireDateTime.ToShortDateString();

            string logMessage = "";

            string errorMessage = string.Empty;
            Result result;
            do
            {
                // Checked before every attempt, including the first. When it has passed, a Failure
                // log message is sent but the method returns Warning.
                if (DateTime.Now > expireDateTime)
                {
                    var timeoutDescription = Timeout.ToHumanizedSummary(TimeFormat.SeparatedValues);
                    var message = "Unable to persist to server variable " + VariableName + " because it is locked for writing. Lock timeout of " + timeoutDescription + " has expired at " + expiryStringPart1 + expiryStringPart2 + " (server time).";
                    ctx.SendLogMessage(new Message(MessageStatusType.Failure, message, retryRelevant: true));

                    return Result.Warning;
                }

                // The out values control the loop. isInLockTimeout decides whether to try again,
                // and errorMessage starts the retry log text.
                result = ctx.PersistVariable(VariableName, LogWarning, configVariableValue, newServerVariableValue, Operation, ExpandVariableReferences, treatValidationErrorsAsWarnings, out isInLockTimeout, out errorMessage);
                if (result == Result.Success)
                {
                    return result;
                }

                // A result that is not Success and not caused by a lock leaves the loop after this
                // single pass.
                if (isInLockTimeout)
                {
                    // Thread.Sleep takes milliseconds, so 3 seconds becomes 3000.
                    var delay = LockRetryDelay * 1000;

                    string lockRetryMessage = $"{errorMessage} Will retry every {LockRetryDelay} seconds until {expireDateTime.ToLongTimeString()} on {expireDateTime.ToShortDateString()} (server time)";
                    // The retry text normally stays the same from pass to pass, so it is logged
                    // only when it differs from the last one sent, such as when errorMessage
                    // changes.
                    if (lockRetryMessage != logMessage)
                    {
                        ctx.SendLogMessage(new Message(MessageStatusType.Warning, lockRetryMessage, retryRelevant: true));
                        logMessage = lockRetryMessage;
                    }
                    else
                    {
                        // A progress line is sent only on passes where the floored elapsed seconds
                        // are an exact multiple of ten times the delay. With a 3-second delay that
                        // means passes at 30, 60 and so on. A pass that lands on 31 is skipped.
                        if (Math.Floor(watch.Elapsed.TotalSeconds) % (LockRetryDelay * 10) == 0)
                        {
                            string retryInfo = $"Still retrying to get write lock after {Math.Floor(watch.Elapsed.TotalSeconds)} seconds";
                            ctx.SendLogMessage(new Message(MessageStatusType.Warning, retryInfo, retryRelevant: true));
                        }
                    }
                    
                    // Blocks the calling thread for the whole delay.
                    Thread.Sleep(delay);
                }
            } while (isInLockTimeout);

            // Warning becomes Success unless FailBuild is set. Failure and any other result pass
            // through unchanged.
            if (result == Result.Warning && !FailBuild)
                result = Result.Success;

            return result;
        }
    }
}
