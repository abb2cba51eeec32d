using Continua.API.PlugIns;
using Continua.Modules.Builds.API.EventHandlers;
using Continua.Modules.Builds.API.EventHandlers.Arguments;
using Continua.Modules.Builds.API.EventHandlers.Context;
using Continua.Modules.Builds.API.EventHandlers.GetterTypes;
using Continua.Modules.Builds.Enums;
using Continua.Shared.Exceptions;
using Continua.Stepping.Variables;
using System;
using System.Collections.Generic;

namespace Continua.Modules.Builds.EventHandlers.PlugIns
{
    [Serializable]
    [PlugIn("Miscellaneous", "Load Build Variable", HelpUrlKey = "LoadVariableBuildEventHandlerHelp", HelpUrlResource = "Continua.Modules.Builds.EventHandlers.Resources")]
    [PlugInGroupOrder("Load Build Variable", 1)]
    [PlugInGroupOrder("Options", 2)]
    public class LoadVariableBuildEventHandlerPlugIn : SelectableBuildEventHandlerPlugIn
    {
        #region Properties

        // - The name of the variable to load
        [PlugInProperty("Variables", "Variable Name", IsRequired = true, Type = PlugInPropertyType.DropdownList, Description = "Select the build variable to load. Note that Expression variables are read-only and are excluded from this list.", ValueOptionsGetterType = typeof(VariableNameValueOptionsGetter), ValueOptionsGetterBlankSelectionText = "Select a build variable")]
        public virtual string VariableName { get; set; }

        // - The Build Event after which the variable value will be loaded (the "Load Event")
        [PlugInProperty("Variables", "Load On Build Event", Type = PlugInPropertyType.DropdownList, Description = "When to load the Build variable. The current value of the Configuration, Project or Application variable is loaded as the new value of the Build variable..", ValueOptionsGetterType = typeof(BuildEventsPropertyValueOptionsGetterType), ValueOptionsGetterExcludeDisplayNames = "On Build Completed")]
        public override BuildEventType BuildEvent { get; set; }

        // - The Stage after which the variable value will be loaded (the "Load Stage")
        [PlugInProperty("Variables", "Stage", Type = PlugInPropertyType.DropdownList, IsRequired = true, ValueOptionsGetterType = typeof(StagePropertyValueOptionsGetterType), ValueOptionsGetterBlankSelectionText = "(all stages)")]
        [VisibilityRule("BuildEvent", PlugInRuleOperator.ContainsTag, "StageEvent", UseTag = true)]
        public override Guid StageDefinitionId { get; set; }

        // - The Build Status for the load
        [PlugInProperty("Variables", "Build Status", Type = PlugInPropertyType.DropdownList, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter), Default = "Any")]
        [VisibilityRule("BuildEvent", PlugInRuleOperator.ContainsTag, "HasStatus", UseTag = true)]
        public override BuildEventStatusType BuildStatus { get; set; }

        // - Optional check for modification since another build event occurred, if we are loading onto a different build event to the
        // check event, then the load event could be later than the check event but before the variable was ever modified, so its "current"
        // value is already what we would have set it to anyway so no need to load.
        [PlugInProperty("Variables", "Do not overwrite if modified", Type = PlugInPropertyType.Boolean, Description = "Tick this to ensure that we don't overwrite any changes to the Build variable made so far during the build process. i.e. since the current build or stage started.", Group = "Options", Default = "False")]
        public virtual bool IgnoreIfModified { get; set; }

        // - The Modified Check Build Event for modified since check (the "Check Event")
        [PlugInProperty("Variables", "Since Build Event", Type = PlugInPropertyType.DropdownList, Description = "When to store the current Build variable value for checking for modification.", Group = "Options", ValueOptionsGetterType = typeof(BuildEventsPropertyValueOptionsGetterType), ValueOptionsGetterTagFilter = "ModifiedSince")]
        [VisibilityRule("IgnoreIfModified", PlugInRuleOperator.Equal, "true")]
        public virtual BuildEventType ModifiedSinceBuildEvent { get; set; }

        // - The Modified Check Stage for modified since check (the "Check Stage")
        [PlugInProperty("Variables", "Stage", Type = PlugInPropertyType.DropdownList, IsRequired = true, Group = "Options", ValueOptionsGetterType = typeof(StagePropertyValueOptionsGetterType), ValueOptionsGetterBlankSelectionText = "(all stages)", VisibilityRuleEvaluationType = PlugInPropertyRuleEvaluationType.CacheAndRecheckBeforeGettingValueOptions)]
        [VisibilityRule("IgnoreIfModified", PlugInRuleOperator.Equal, "true")]
        [VisibilityRule("ModifiedSinceBuildEvent", PlugInRuleOperator.ContainsTag, "StageEvent", UseTag = true)]
        public virtual Guid ModifiedSinceStageDefinitionId { get; set; }

        [PlugInProperty("Variables", "Log warning if not loaded", Type = PlugInPropertyType.Boolean, Group = "Options", Default = "True")]
        [VisibilityRule("IgnoreIfModified", PlugInRuleOperator.Equal, "true")]
        public virtual bool LogWarning { get; set; }

        [PlugInProperty("Variables", "Fail build if not loaded", Type = PlugInPropertyType.Boolean, Group = "Options", Default = "False")]
        [VisibilityRule("IgnoreIfModified", PlugInRuleOperator.Equal, "true")]
        public virtual bool FailBuild { get; set; }

        public virtual bool Enabled { get; set; }

        #endregion

        #region Constructors

        public LoadVariableBuildEventHandlerPlugIn() : base()
        {
            // OnBuildCompleted is left out of the load options, so a user must pick a different
            // event before this is usable.
            BuildEvent = BuildEventType.OnBuildCompleted;
            BuildStatus = BuildEventStatusType.Any;

            Enabled = false;
        }

        #endregion

        #region Public Methods

        public override string GetDescription(IBuildEventHandlerDescriptionContext context)
        {
            // The check compares against a stored checkpoint value, so the wording here is broader
            // than what the code checks.
            var modVal = IgnoreIfModified ? " if not changed by another build" : string.Empty;
            return string.Format("Loads the build variable '{0}'{1}", VariableName, modVal);
        }

        public override string GetBuildEventDescription(IBuildEventHandlerDescriptionContext context)
        {
            var stageName = "for all stages";

            // Without a specific stage the text stays "for all stages", even for events that are
            // not stage events.
            if (StageDefinitionId != Guid.Empty)
            {
                var specStageName = context.GetStageName(StageDefinitionId);
                // Non-stage events drop the stage text, and a stage whose name cannot be found
                // reads as all stages.
                stageName = BuildEvent.IsStageEvent ? (!string.IsNullOrWhiteSpace(specStageName) ? string.Format("for stage '{0}'", specStageName) : "for all stages") : string.Empty;
            }

            var desc = string.Format("Loads on event '{0}' {1}", BuildEvent.DisplayName, stageName);

            if (IgnoreIfModified)
            {
                stageName = "for all stages";

                if (ModifiedSinceStageDefinitionId != Guid.Empty)
                {
                    var specStageName = context.GetStageName(ModifiedSinceStageDefinitionId);
                    stageName = ModifiedSinceBuildEvent.IsStageEvent ? (!string.IsNullOrWhiteSpace(specStageName) ? string.Format("for stage '{0}'", specStageName) : "for all stages") : string.Empty;
                }

                // Rewrites "Loads on..." as "and proceeds..." with Substring(1) dropping the
                // leading "L" after the literal "p", giving e.g. "Checks value on event 'X' for
                // all stages and poads..." only if the first letter were not "L"; keep the load
                // text starting with "Loads" or this breaks.
                desc = string.Format("Checks value on event '{0}' {1} and p{2}", ModifiedSinceBuildEvent.DisplayName, stageName, desc.Substring(1));
            }

            return desc;
        }

        public override string GetBuildStatusDescription(IBuildEventHandlerDescriptionContext context)
        {
            // Events without a status ignore BuildStatus, so any stored status does not apply.
            if (!BuildEvent.HasStatus)
                return "Loads on any build status";

            return BuildStatus == BuildEventStatusType.Any ? "Loads on any build status" : (BuildStatus == BuildEventStatusType.Failure) ? "Loads when build status indicates failure" : "Loads when build status indicates success";
        }

        /// <summary>
        /// True if the event matches either the load or the modified-since check, so Execute is
        /// called for both.
        /// </summary>
        public override bool HandlesEvent(IBuildEventType buildEvent, IBuildEventArgs buildEventArgs)
        {
            // Check load test
            if (HandlesEventForLoading(buildEvent, buildEventArgs))
                return true;

            // Check modified since test
            return HandlesEventForModifiedSinceTest(buildEvent, buildEventArgs);
        }

        private bool HandlesEventForLoading(IBuildEventType buildEvent, IBuildEventArgs buildEventArgs)
        {
            if (buildEvent.Value != this.BuildEvent.Value)
                return false;

            var stageArgs = buildEventArgs as IStageEventArgs;

            // Non-stage events ignore the stage filter, so any stored stage id has no effect on
            // them.
            if (stageArgs == null)
                return true;

            // Guid.Empty means "(all stages)", so every stage event of this type triggers a load.
            return StageDefinitionId == Guid.Empty || stageArgs.StageDefinitionEditId == StageDefinitionId;
        }

        private bool HandlesEventForModifiedSinceTest(IBuildEventType buildEvent, IBuildEventArgs buildEventArgs)
        {
            // With the option off the check event is never handled, even if
            // ModifiedSinceBuildEvent still holds an old selection.
            if (!IgnoreIfModified)
                return false;

            if (buildEvent.Value != ModifiedSinceBuildEvent.Value)
                return false;

            var stageArgs = buildEventArgs as IStageEventArgs;

            if (stageArgs == null)
                return true;

            return ModifiedSinceStageDefinitionId == Guid.Empty || stageArgs.StageDefinitionEditId == ModifiedSinceStageDefinitionId;
        }

        public override List<IBuildEventType> GetSelectableEvents(string filter)
        {
            var ret = base.GetSelectableEvents(filter);

            // Stopping is too late in a build to load a variable
            ret.Remove(BuildEventType.OnBuildStopping);

            // The check may not run at completion because no load can follow it; the load may not
            // run at creation, leaving that event to the check.
            if (filter == "ModifiedSince")
                ret.Remove(BuildEventType.OnBuildCompleted);
            else
                ret.Remove(BuildEventType.OnBuildCreated);

            return ret;
        }

        public override void OnDeserialized()
        {
        }

        public override void Validate(IBuildEventHandlerExecutionContext ctx)
        {
            // Check we know what we are modified checking from and to
            if (!IgnoreIfModified)
                return;

            // Check earlier event has not been specified for modified check than for the load event
            if (BuildEvent.Value <= ModifiedSinceBuildEvent.Value)
            {
                // An equal or earlier load event is allowed only when both are stage events on
                // different stages, since then stage order decides which runs first.
                if (!BuildEvent.IsStageEvent || !ModifiedSinceBuildEvent.IsStageEvent || StageDefinitionId == ModifiedSinceStageDefinitionId)
                    throw new ValidationException("The Modified Since Build Event must occur before the Load On Build Event");
            }

            // If the same event, check if the target stage is at an earlier execution order than the modified check
            if (BuildEvent.Value >= ModifiedSinceBuildEvent.Value && BuildEvent.IsStageEvent && ModifiedSinceBuildEvent.IsStageEvent)
            {
                // With a blank stage id on either side the outcome rests on CheckStageOrder, as
                // "all stages" has no single position.
                if (!ctx.BuildManager.CheckStageOrder(ModifiedSinceStageDefinitionId, StageDefinitionId))
                    throw new ValidationException("The Modified Since Build Event stage must be before the Load On Build Event stage");
            }
        }

        public override Result Execute(IBuildEventHandlerExecutionContext ctx, IBuildEventType buildEventType, IBuildEventArgs buildEventArgs)
        {
            // Loading takes priority: when the load and check match the same event, only the load
            // runs and no checkpoint is stored.
            if (HandlesEventForLoading(buildEventType, buildEventArgs))
                return LoadVariable(ctx);
            if (HandlesEventForModifiedSinceTest(buildEventType, buildEventArgs))
                return GetCheckValue(ctx);

            // Reached only for events HandlesEvent would not report, so doing nothing counts as
            // success.
            return Result.Success;
        }

        #endregion

        #region Private Methods

        private Result GetCheckValue(IBuildEventHandlerExecutionContext ctx)
        {
            // Get current variable value
            var val = ctx.GetCurrentBuildVariableValue(VariableName);
            // Without a current value nothing is stored, so a later load sees no checkpoint for
            // this variable.
            if (val == null)
                return Result.Failure;

            // Store it as "Current" value, i.e. as at the latest specified event
            var key = "BuildVariable_" + VariableName;
            // A repeat of the check event, e.g. for every stage under "(all stages)", overwrites
            // the stored value, so the latest one wins.
            ctx.SetBuildEventState(key, val);

            return Result.Success;
        }

        private Result LoadVariable(IBuildEventHandlerExecutionContext ctx)
        {
            // Get the value at the "ModifiedSince" event, to determine if we should still load the variable
            string previousVal = null;
            // previousVal stays null when the modified check is off, so the load never compares
            // against a stored value.
            if (IgnoreIfModified)
            {
                // The key must match the one written in GetCheckValue, or the modified check finds
                // no stored value.
                var key = "BuildVariable_" + VariableName;
                previousVal = ctx.GetBuildEventState(key);
            }

            // Most events have a recorded Build Variables snapshot. Confirm that we should use the snapshot value, 
            // otherwise we will load the last value of the variable but not save it to a snapshot. However, 
            // this event could be the producing event for the build variable (i.e. it was the "create" event of an existing one-off variable)
            // in which case there is no previous snapshot and we should use the variable's create event value:
            bool useSnapshot = true;
            // These events produce the variable, so no earlier snapshot exists and the create-time
            // value is used instead.
            if (BuildEvent == BuildEventType.OnBuildCreated || BuildEvent == BuildEventType.OnBeforeBuildQueued)
            {
                useSnapshot = false;
            }

            // Load the variable
            var ret = ctx.LoadVariable(VariableName, LogWarning, previousVal, useSnapshot);

            // A failed load becomes success unless FailBuild is set, so a value skipped because it
            // changed only warns, per LogWarning.
            if (ret == Result.Failure && !FailBuild)
                ret = Result.Success;

            return ret;
        }

        #endregion
    }
}
