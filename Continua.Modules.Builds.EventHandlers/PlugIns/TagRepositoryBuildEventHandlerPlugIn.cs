/*
 * Lets a build event create, move or delete a named tag in one chosen repository, with its
 * settings declared as plug-in properties. The Get...Description methods build summary text from
 * those settings, Validate checks them before use, and Execute does the work when the event fires.
 * Execute checks the repository again and expands the tag name and comment against the build. It
 * then calls the repository manager's CreateTag or DeleteTag, which report failure through a ref
 * result. A Failure result becomes Completed unless FailBuildOnError is set. Otherwise the
 * returned changeset is added to the repository and the repository is polled.
 */
using System;
using System.Collections.Generic;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Common;
using Continua.Modules.Builds.API.EventHandlers;
using Continua.Modules.Builds.API.EventHandlers.Arguments;
using Continua.Modules.Builds.API.EventHandlers.Context;
using Continua.Modules.Builds.API.EventHandlers.GetterTypes;
using Continua.Modules.Builds.Enums;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using Continua.Stepping.Common;

namespace Continua.Modules.Builds.EventHandlers.PlugIns
{
    [Serializable]
    [PlugIn("Miscellaneous", "Tag Repository Changeset", HelpUrlKey = "TagRepositoryBuildEventHandlerHelp", HelpUrlResource = "Continua.Modules.Builds.EventHandlers.Resources")]
    [PlugInGroupOrder("Tag Repository Changeset", 1)]
    [PlugInGroupOrder("When To Run", 2)]
    [PlugInGroupOrder("Options", 3)]
    public class TagRepositoryBuildEventHandlerPlugIn : SelectableBuildEventHandlerPlugIn, API.EventHandlers.IRepositoryBuildEventHandlerPlugIn
    {
        /// <summary>
        /// Defaults are to tag the last changeset of the build, create or move the tag, handle any
        /// build status and start with Enabled false.
        /// </summary>
        public TagRepositoryBuildEventHandlerPlugIn()
        {
            ChangesetToTag = TaggingChangesetType.LastChangesetAssociatedWithBuild;
            Action = TaggingActionType.MoveExistingTag;
            BuildStatus = BuildEventStatusType.Any;
            Enabled = false;
        }

        #region IBuildEventHandlerPlugIn Interface Implementation

        public override String GetDescription(IBuildEventHandlerDescriptionContext context)
        {
            string repositoryName;

            // A repository that cannot be found throws ResourceNotFoundException here, and the
            // placeholder name lets the description still be built.
            try
            {
                repositoryName = context.GetRepositoryName(RepositoryId);
            }
            catch (ResourceNotFoundException)
            {
                repositoryName = "{Missing Repository}";
            }

            // Any value other than FirstChangesetAssociatedWithBuild reads as 'last'.
            string changesetType = ChangesetToTag == TaggingChangesetType.FirstChangesetAssociatedWithBuild ? "first" : "last";
            string description;

            switch (Action)
            {
                case TaggingActionType.CreateNewTag:
                    description = "Creates a new tag with name '{0}' on the {1} changeset in build for repository '{2}'";
                    break;
                case TaggingActionType.MoveExistingTag:
                    description = "Creates a new tag or moves an existing tag with name '{0}' on to the {1} changeset in build for repository '{2}'";
                    break;
                case TaggingActionType.DeleteExistingTag:
                // The delete template has no {1} placeholder, so String.Format ignores the
                // changeset type. Unrecognised actions are also described as deletes.
                default:
                    description = "Deletes a tag with name '{0}' from repository '{2}'";
                    break;
            }

            // For example, TagName 'v1.0' with MoveExistingTag, the last changeset and repository
            // 'Main' gives: Creates a new tag or moves an existing tag with name 'v1.0' on to the
            // last changeset in build for repository 'Main'.
            return String.Format(description, TagName, changesetType, repositoryName);
        }

        public override String GetBuildEventDescription(IBuildEventHandlerDescriptionContext context)
        {
            var stageDescription = "for all stages";

            // With no stage chosen the text is 'for all stages'. With a stage chosen, a stage
            // event names the stage and falls back to all stages if the name is blank. A non-stage
            // event gets empty stage text, giving "Handles event 'X' ".
            if (StageDefinitionId != Guid.Empty)
            {
                var stageName = context.GetStageName(StageDefinitionId);
                stageDescription = BuildEvent.IsStageEvent ? !string.IsNullOrWhiteSpace(stageName) ? $"for stage '{stageName}'" : "for all stages" : string.Empty;
            }

            return $"Handles event '{BuildEvent.DisplayName}' {stageDescription}";
        }

        public override String GetBuildStatusDescription(IBuildEventHandlerDescriptionContext context)
        {
            String description;

            // Events that carry no build status are always described as any status, whatever
            // BuildStatus holds.
            if (!BuildEvent.HasStatus)
            {
                description = "Any build status";
            }
            else
            {
                switch (BuildStatus)
                {
                    case BuildEventStatusType.Any:
                        description = "Any build status";
                        break;
                    case BuildEventStatusType.Failure:
                        description = "Runs when build status indicates failure";
                        break;
                    // Every status other than Any and Failure is described as success.
                    default:
                        description = "Runs when build status indicates success";
                        break;
                }
            }

            return description;
        }

        public override void OnDeserialized()
        {
        }

        #endregion

        #region Plug-In Properties

        [PlugInProperty("Tagging", "Tag Name", Type = PlugInPropertyType.GeneralTextBox, IsRequired = true, Expandable = true, MaxLength = 256)]
        public virtual string TagName { get; set; }

        /// <summary>
        /// Entered as lines of text, which Execute joins with newlines before expanding expressions
        /// in them.
        /// </summary>
        [PlugInProperty("Tagging", "Tag Comment", Type = PlugInPropertyType.TextArea, IsRequired = false, Expandable = true, MaxLength = 10 * (1024 * 1024))]
        public virtual string[] TagComment { get; set; }

        /// <summary>
        /// Decides which repository manager call Execute makes. DeleteExistingTag goes to DeleteTag
        /// and the other actions go to CreateTag.
        /// </summary>
        [PlugInProperty("Tagging", "Tagging Action", Default = "CreateNewTag", Type = PlugInPropertyType.DropdownList, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
        public virtual TaggingActionType Action { get; set; }

        [PlugInProperty("Tagging", "Repository", Type = PlugInPropertyType.DropdownList, IsRequired = true, ValueOptionsGetterType = typeof(RepositoryPropertyValueOptionsGetterType), ValueOptionsGetterTagFilter = "Tagable", ValueOptionsGetterBlankSelectionText = "")]
        public virtual Guid RepositoryId { get; set; }

        /// <summary>
        /// Hidden for deletes because only CreateTag is given this value.
        /// </summary>
        [PlugInProperty("Tagging", "Changeset To Tag", Description = "The tag operation can be applied to the first or last changeset associated with the build.",
            Default = "LastChangesetAssociatedWithBuild",
            Type = PlugInPropertyType.DropdownList, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
        [VisibilityRule("Action", PlugInRuleOperator.NotEqual, "DeleteExistingTag")]
        public virtual TaggingChangesetType ChangesetToTag { get; set; }

        [PlugInProperty("Tagging", "Allow tagging of existing tag changeset", "Options",
            Description = "Tick this to include tag changes when selecting the changeset to tag from the list of changesets associated with the build.", Type = PlugInPropertyType.Boolean, Default = "False")]
        [VisibilityRule("Action", PlugInRuleOperator.NotEqual, "DeleteExistingTag")]
        public virtual bool AllowTaggingExistingTagChangeset { get; set; }

        /// <summary>
        /// Only DeleteTag receives this flag, so it is shown only for the delete action.
        /// </summary>
        [PlugInProperty("Tagging", "Warn and continue if tag does not exist", "Options", Type = PlugInPropertyType.Boolean, Default = "False")]
        [VisibilityRule("Action", PlugInRuleOperator.Equal, "DeleteExistingTag")]
        public virtual bool IgnoreMissingTagError { get; set; }

        [PlugInProperty("Behaviour", "Wait for result", "Options", Type = PlugInPropertyType.Boolean, Default = "True")]
        public override bool WaitForResult { get; set; }

        /// <summary>
        /// Execute passes a Failure result on only when this is set and otherwise returns
        /// Completed.
        /// </summary>
        [VisibilityRule("WaitForResult", PlugInRuleOperator.Equal, "true")]
        [PlugInProperty("Behaviour", "Fail build on error", "Options", Type = PlugInPropertyType.Boolean, Default = "False")]
        public override bool FailBuildOnError { get; set; }

        [VisibilityRule("WaitForResult", PlugInRuleOperator.Equal, "true")]
        [PlugInProperty("Behaviour", "Log build messages", "Options", Type = PlugInPropertyType.Boolean, Default = "True")]
        public override bool LogBuildMessages { get; set; }
        
        /// <summary>
        /// Not declared as a plug-in property like the others, and the constructor sets it false.
        /// </summary>
        public virtual bool Enabled { get; set; }

        #endregion

        #region IBuildEventHandlerPlugIn Methods

        public override void Validate(IBuildEventHandlerExecutionContext ctx)
        {
            // Whitespace-only names are rejected here, before any repository lookup.
            if (String.IsNullOrWhiteSpace(TagName))
            {
                throw new ValidationException("Tag Name is required");
            }

            var repositoryManager = ctx.RepositoryManager;

            // Validation fails if the repository manager reports the chosen repository as not
            // tag-aware.
            if (!repositoryManager.IsRepositoryTagAware(RepositoryId))
            {
                throw new ValidationException("Repository was not found or does not allow tagging");
            }

            //an expression can't be fully validated
            if (TagName.IsExpression(out var message))
            {
                // Only a non-blank message from IsExpression fails validation. An expression with
                // no message passes, and Execute checks its expanded value.
                if (!string.IsNullOrWhiteSpace(message))
                {
                    throw new ValidationException($"Tag Name {message}");
                }
            }
            else
            {
                // Literal names are checked against the repository's tag-name rules now, and
                // Execute checks the expanded name again.
                repositoryManager.ValidateTagName(TagName, RepositoryId);
            }
        }

        public override Result Execute(IBuildEventHandlerExecutionContext ctx, IBuildEventType buildEventType, IBuildEventArgs buildEventArgs)
        {
            var repositoryManager = ctx.RepositoryManager;
            var repository = repositoryManager.GetRepositoryById(RepositoryId);

            // Validate's repository checks are repeated against the repository as it is when the
            // event fires, and a disabled repository is refused as well. Each of these failures
            // throws rather than returning a result.
            if (repository == null)
            {
                throw new ResourceNotFoundException("Repository was not found", "RepositoryId", RepositoryId);
            }

            if (!repository.Enabled)
            {
                throw new ResourceNotFoundException($"Repository with id {RepositoryId} is disabled");
            }

            if (!repositoryManager.IsRepositoryTagAware(RepositoryId))
            {
                throw new ResourceNotFoundException("Repository does not allow tagging", "RepositoryId", RepositoryId);
            }

            var buildId = buildEventArgs.BuildId;

            var bm = ctx.BuildManager;
            // Expressions in TagName are resolved against this build, and the resolved name, not
            // the raw setting, is what gets validated and used.
            var tagName = bm.ExpandQueryExpressionForBuild(buildId, TagName, true);

            // An expression can expand to nothing, which Validate cannot detect.
            if (string.IsNullOrWhiteSpace(tagName))
            {
                throw new ValidationException("The expanded tag name is empty");
            }

            repositoryManager.ValidateTagName(tagName, RepositoryId);

            // A handler saved without a comment array has a null TagComment, which is joined as an
            // empty comment.
            var comment = string.Join(Environment.NewLine, TagComment ?? new string[0]);

            // The joined comment is expanded against the build in the same way as the tag name.
            var tagComment = bm.ExpandQueryExpressionForBuild(buildId, comment, true);

            // result starts as Completed and is passed by ref to CreateTag or DeleteTag, which can
            // change it. changeset stays null unless the call returns one.
            var result = Result.Completed;
            IChangeset changeset = null;

            // A stop request before or after the tag operation returns Failure, regardless of
            // FailBuildOnError.
            if (ctx.IsStopRequested)
            {
                return Result.Failure;
            }

            if (Action == TaggingActionType.DeleteExistingTag)
            {
                changeset = repositoryManager.DeleteTag(RepositoryId, buildId, tagName, tagComment, LogBuildMessages, IgnoreMissingTagError, ref result);
            }
            else
            {
                // Both create actions use CreateTag, and this flag is what tells MoveExistingTag
                // apart from CreateNewTag.
                var moveExistingTag = Action == TaggingActionType.MoveExistingTag;

                changeset = repositoryManager.CreateTag(RepositoryId, buildId, tagName, tagComment, moveExistingTag, ChangesetToTag, AllowTaggingExistingTagChangeset, LogBuildMessages, ref result);
            }

            if (ctx.IsStopRequested)
            {
                return Result.Failure;
            }

            // With FailBuildOnError false a tagging failure is returned as Completed, so a
            // DeleteTag that sets Failure yields Completed. Either way, AddChangesets and
            // ForcePoll are skipped.
            if (result == Result.Failure)
            {
                if (!FailBuildOnError)
                {
                    return Result.Completed;
                }

                return result;
            }

            // The changeset produced by the tag operation is added to the repository's changesets.
            if (changeset != null)
            {
                try
                {
                    repositoryManager.AddChangesets(RepositoryId, new List<IChangeset> { changeset }, null);
                }
                catch (Exception ex)
                {
                    // Errors here go to the build log only when LogBuildMessages is set but are
                    // always written through Log.Write. They are then mapped to a result the same
                    // way as a tagging failure, and ForcePoll is skipped.
                    var errorMessage = $"An error occurred while adding changesets to the repository '{repository.Name}'";

                    if (LogBuildMessages)
                    {
                        ctx.SendLogMessage(new Message(MessageStatusType.Error, "{0}. Message: {1}", errorMessage, ex.Message));
                    }

                    Log.Write.Error("Tag Repository", "{0}. Message: {1}", errorMessage, ex.Message);

                    return FailBuildOnError ? Result.Failure : Result.Completed;
                }
            }

            // Reached only when no earlier step returned, so the repository is polled only after a
            // tag operation that did not fail.
            repositoryManager.ForcePoll(RepositoryId);

            // At this point result is whatever value other than Failure the tag operation left.
            return result;
        }

        #endregion
    }
}
