/*
 * Base for build event handler plug-ins whose trigger the user picks: a build event, an optional
 * stage and a build status. HandlesEvent matches an incoming event by its value and stage.
 * GetStageDefinitionIds and UpdateStageDefinitionIds read and replace the stage id under the key
 * "StageDefinitionId".
 */
namespace Continua.Modules.Builds.EventHandlers.PlugIns
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using Continua.API.PlugIns;
    using Continua.Modules.Builds.API.EventHandlers;
    using Continua.Modules.Builds.API.EventHandlers.Arguments;
    using Continua.Modules.Builds.API.EventHandlers.GetterTypes;
    using Continua.Modules.Builds.Enums;
    using Continua.Shared.Utils;

    [Serializable]
    public abstract class SelectableBuildEventHandlerPlugIn : BuildEventHandlerPlugIn, ISelectableBuildEventHandlerPlugIn, ISelectableStagesPlugIn
    {
        /// <summary>
        /// Returns every BuildEventType, and ignores the filter here. Derived classes can take
        /// items out of this new list.
        /// </summary>
        public virtual List<IBuildEventType> GetSelectableEvents(string filter)
        {
            return Enumeration.GetAll<BuildEventType>().ToList<IBuildEventType>();
        }

        #region Plug-In Properties

        [PlugInProperty("When To Run", "Build Event", "When To Run", Type = PlugInPropertyType.DropdownList, ValueOptionsGetterType = typeof(BuildEventsPropertyValueOptionsGetterType))]
        public virtual BuildEventType BuildEvent { get; set; }

        [PlugInProperty("When To Run", "Stage", "When To Run", ValueOptionsGetterType = typeof(StagePropertyValueOptionsGetterType), IsRequired = true, ValueOptionsGetterBlankSelectionText = "(all stages)", Type = PlugInPropertyType.DropdownList)]
        [VisibilityRule("BuildEvent", PlugInRuleOperator.ContainsTag, "StageEvent", UseTag = true)]
        public virtual Guid StageDefinitionId { get; set; }

        [PlugInProperty("When To Run", "Build Status", "When To Run", Type = PlugInPropertyType.DropdownList, Default = "Any", ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
        [VisibilityRule("BuildEvent", PlugInRuleOperator.ContainsTag, "HasStatus", UseTag = true)]
        public virtual BuildEventStatusType BuildStatus { get; set; }

        #endregion

        /// <summary>
        /// Event args that are not stage args match whatever stage is chosen. Guid.Empty, shown as
        /// "(all stages)", matches every stage.
        /// </summary>
        public override bool HandlesEvent(IBuildEventType buildEvent, IBuildEventArgs buildEventArgs)
        {
            if (buildEvent.Value != BuildEvent.Value)
                return false;

            var stageEventArgs = buildEventArgs as IStageEventArgs;
            if (stageEventArgs == null)
                return true;

            return StageDefinitionId == Guid.Empty || stageEventArgs.StageDefinitionEditId == StageDefinitionId;
        }

        /// <summary>
        /// The key is the property name, and UpdateStageDefinitionIds looks up the same key.
        /// </summary>
        public IDictionary<string, Guid> GetStageDefinitionIds()
        {
            return new Dictionary<string, Guid> { { "StageDefinitionId", StageDefinitionId } };
        }

        /// <summary>
        /// If the key is missing, StageDefinitionId keeps its current value.
        /// </summary>
        public void UpdateStageDefinitionIds(IDictionary<string, Guid> stageDefIdPropDictionary)
        {
            if (stageDefIdPropDictionary.ContainsKey("StageDefinitionId"))
                StageDefinitionId = stageDefIdPropDictionary["StageDefinitionId"];
        }
    }
}
