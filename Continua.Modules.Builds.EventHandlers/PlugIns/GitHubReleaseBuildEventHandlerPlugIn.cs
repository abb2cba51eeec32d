using System;
using System.Linq;
using System.Runtime.Serialization;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.EventHandlers;
using Continua.Modules.Builds.API.EventHandlers.Arguments;
using Continua.Modules.Builds.API.EventHandlers.Context;
using Continua.Modules.Builds.API.EventHandlers.GetterTypes;
using Continua.Modules.Builds.Enums;
using Continua.Modules.Builds.EventHandlers.GitHub;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using Continua.Shared.Utils;
using Continua.Stepping.Common;

namespace Continua.Modules.Builds.EventHandlers.PlugIns
{
    /// <summary>
    /// Implements the build event handler plugin that can be used with GitHub
    /// </summary>
    [Serializable]
    [PlugIn("Miscellaneous", "GitHub Release"
        , HelpUrlKey = "GitHubReleaseBuildEventHandlerPlugInHelp"
        , HelpUrlResource = "Continua.Modules.Builds.EventHandlers.Resources")]
    [PlugInGroupOrder("GitHub Release", 1)]
    [PlugInGroupOrder("Release Details", 2)]
    [PlugInGroupOrder("Assets", 3)]
    [PlugInGroupOrder("When To Run", 4)]
    [PlugInGroupOrder("Options", 5)]
    public class GitHubReleaseBuildEventHandlerPlugIn : SelectableBuildEventHandlerPlugIn, IRepositoryBuildEventHandlerPlugIn
    {
        /// <summary>
        /// Construct the plugin instance
        /// </summary>
        public GitHubReleaseBuildEventHandlerPlugIn()
        {
            // Defaults for a new instance; the handler starts disabled and creates a release on
            // the last changeset of the build.
            Commit = ReleaseCommitType.LastChangesetInBuild;
            Operation = GitHubReleaseOperationType.CreateNewRelease;
            BuildStatus = BuildEventStatusType.Any;
            Enabled = false;
        }

        /// <inhertidoc/>
        public override string GetDescription(IBuildEventHandlerDescriptionContext context)
        {
            string repositoryName;
            try
            {
                repositoryName = context.GetRepositoryName(RepositoryId);
            }
            catch(ResourceNotFoundException)
            {
                // A deleted repository must not break the description, so a placeholder name is
                // shown instead.
                repositoryName = "{Missing Repository}";
            }
            string commitDetail = string.Empty;
            string descriptionString;
            if(Operation == GitHubReleaseOperationType.CreateNewRelease)
            {
                switch(Commit)
                {
                    case ReleaseCommitType.BranchAssociatedWithBuild:
                        commitDetail = " build branch";
                        break;
                    case ReleaseCommitType.FirstChangesetInBuild:
                        commitDetail = " first changeset in build";
                        break;
                    case ReleaseCommitType.LastChangesetInBuild:
                        commitDetail = " last changeset in build";
                        break;
                    case ReleaseCommitType.DefaultRemoteBranch:
                        commitDetail = " default branch";
                        break;
                    case ReleaseCommitType.SpecificBranchOrCommit:
                        commitDetail = $" branch or commit '{SpecificCommit}'";
                        break;
                }
                // {0} is the tag, {1} the commit detail with its own leading space, {2} the
                // repository; edit and delete formats skip {1}.
                descriptionString = "Creates a new release for tag name '{0}' on the{1} for repository '{2}'";
            }
            else if(Operation == GitHubReleaseOperationType.EditExistingRelease)
            {
                descriptionString = "Edits an existing release with tag name '{0}' for repository '{2}'";
            }
            else
            {
                descriptionString = "Deletes an existing release with tag name '{0}' from repository '{2}'";
            }
            return string.Format(descriptionString, TagName, commitDetail, repositoryName);
        }

        /// <inhertidoc/>
        public override string GetBuildEventDescription(IBuildEventHandlerDescriptionContext context)
        {
            string stageDescription = "for all stages";
            if(StageDefinitionId != Guid.Empty)
            {
                var stageName = context.GetStageName(StageDefinitionId);
                // The stage name only applies to stage events; for other events the stage part is
                // left empty.
                stageDescription = (BuildEvent.IsStageEvent ? (!string.IsNullOrWhiteSpace(stageName) ? $"for stage '{stageName}'" : "for all stages") : string.Empty);
            }

            return $"Handles event '{BuildEvent.DisplayName}' {stageDescription}";
        }

        /// <inhertidoc/>
        public override string GetBuildStatusDescription(IBuildEventHandlerDescriptionContext context)
        {
            // Events without a status always run whatever the build status; any status other than
            // All or Failure is described as success.
            return 
                !BuildEvent.HasStatus ? "Any build status" :
                BuildStatus switch
                {
                    BuildEventStatusType.Any     => "Any build status",
                    BuildEventStatusType.Failure => "Runs when build status indicates failure",
                    _ => "Runs when build status indicates success"
                };
        }

        /// <inhertidoc/>
        public override void OnDeserialized()
        {
            // nothing to do
        }

        #region Build Event Handler Methods

        /// <inhertidoc/>
        [PlugInProperty("When To Run", "Build Event", "When To Run", Type = PlugInPropertyType.DropdownList, Default = "11", ValueOptionsGetterType = typeof(BuildEventsPropertyValueOptionsGetterType))]
        public override BuildEventType BuildEvent { get; set; }

        /// <inhertidoc/>
        [PlugInProperty("When To Run", "Build Status", "When To Run", Type = PlugInPropertyType.DropdownList, Default = "Successful", ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
        [VisibilityRule("BuildEvent", PlugInRuleOperator.Contains, nameof(BuildEventType.HasStatus), UseTag = true)]
        public override BuildEventStatusType BuildStatus { get; set; }

        /// <summary>
        /// Gets or sets the Url of the GitHub API.
        /// Leave default unless using GitHub enterprise
        /// </summary>
        [DataMember(Order = 1)]
        [PlugInProperty("GitHub", "GitHub API URL", Type = PlugInPropertyType.GeneralTextBox, Expandable = true, Validation = PluginValidationType.Required, Description = "GitHub API URL, leave default unless using GitHub Enterprise.", Default = "https://api.github.com", PlaceHolderText = "https://api.github.com")]
        public string GitHubUrl { get; set; }

        /// <summary>
        /// Gets or sets the GitHub username
        /// </summary>
        [DataMember(Order = 2)]
        [PlugInProperty("GitHub", "GitHub Username", Type = PlugInPropertyType.GeneralTextBox, IsUserNameField = true, Expandable = true)]
        public string UserName { get; set; }

        /// <summary>
        /// Gets or sets the GitHub password
        /// </summary>
        [DataMember(Order = 3)]
        [PlugInProperty("GitHub", "GitHub Password", Type = PlugInPropertyType.Password, Expandable = true, HasAssociatedUserNameField = true, Description = "Specify username/password or access token.")]
        public string Password { get; set; }

        /// <summary>
        /// Gets or sets the GitHub personal access token.
        /// https://github.com/settings/tokens
        /// </summary>
        [DataMember(Order = 4)]
        [PlugInProperty("GitHub", "GitHub Access Token", Type = PlugInPropertyType.Password, HasAssociatedUserNameField = true, Expandable = true)]
        public string AccessToken { get; set; }

        /// <summary>
        /// Gets or sets the repository id to respond to for triggering the event handler
        /// </summary>
        [DataMember(Order = 5)]
        [PlugInProperty("Release", "Repository", Type = PlugInPropertyType.DropdownList, IsRequired = true, 
            ValueOptionsGetterType = typeof(RepositoryPropertyValueOptionsGetterType), 
            ValueOptionsGetterTagFilter = "RemoteGit", ValueOptionsGetterBlankSelectionText = "")]
        public virtual Guid RepositoryId { get; set; }

        /// <summary>
        /// Gets or sets the release operation to perform
        /// </summary>
        [DataMember(Order = 6)]
        [PlugInProperty("Release", "Operation", Type = PlugInPropertyType.DropdownList, Default = "CreateNewRelease", ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
        public virtual GitHubReleaseOperationType Operation { get; set; }

        /// <summary>
        /// Gets or sets the tag name to use on the release
        /// </summary>
        [DataMember(Order = 7)]
        [PlugInProperty("Release", "Tag Name", Type = PlugInPropertyType.GeneralTextBox, PlaceHolderText = "$Build.Version$", IsRequired = true, Expandable = true, 
            Group = "Release Details", MaxLength = 256)]
        public virtual string TagName { get; set; }

        /// <summary>
        /// Gets or sets whether to delete the tag and publish the release or just the release
        /// </summary>
        [DataMember(Order = 8)]
        [PlugInProperty("Release", "Delete Release Tag", Type = PlugInPropertyType.Boolean, PlaceHolderText = "$Build.Version$", Expandable = true,
               Group = "Release Details", MaxLength = 256)]
        [VisibilityRule("Operation", PlugInRuleOperator.Equal, nameof(GitHubReleaseOperationType.DeleteExistingRelease))]
        public virtual bool DeleteTag { get; set; }
        
        /// <summary>
        /// Gets or sets the Commit reference for the tag
        /// When creating a new relelease the tag will be made on the first or last changeset associated with the build,
        /// the head of the branch,
        /// or on a specific branch or changeset commit hash
        /// </summary>
        [DataMember(Order = 9)]
        [PlugInProperty("Release", "Target Commit", Type = PlugInPropertyType.DropdownList, Description = "The new release can be applied to the first or last changeset, or head of the branch, associated with the build. You can also specify the branch name or commit hash.", 
            Default = nameof(ReleaseCommitType.BranchAssociatedWithBuild), Group = "Release Details",
            ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
        [VisibilityRule("Operation", PlugInRuleOperator.Equal, nameof(GitHubReleaseOperationType.CreateNewRelease))]
        public virtual ReleaseCommitType Commit { get; set; }

        /// <summary>
        /// Gets or sets the specific commit hash or branch name to use when Commit = SpecificBranchOrCommit
        /// </summary>
        [DataMember(Order = 10)]
        [PlugInProperty("Release", "Specific Commit Hash or Branch Name", Type = PlugInPropertyType.GeneralTextBox, Expandable = true, Group = "Release Details",
            ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
        [VisibilityRule("Operation", PlugInRuleOperator.Equal, nameof(GitHubReleaseOperationType.CreateNewRelease))]
        [VisibilityRule("Commit", PlugInRuleOperator.Equal, nameof(ReleaseCommitType.SpecificBranchOrCommit))]
        public virtual string SpecificCommit { get; set; }

        /// <summary>
        /// Gets or sets the release name
        /// </summary>
        [DataMember(Order = 11)]
        [PlugInProperty("Release", "Release Name", Type = PlugInPropertyType.GeneralTextBox, PlaceHolderText = "$Build.Version$", Expandable = true, Group = "Release Details",
            MaxLength = 256)]
        [VisibilityRule("Operation", PlugInRuleOperator.NotEqual, nameof(GitHubReleaseOperationType.DeleteExistingRelease))]
        public virtual string ReleaseName { get; set; }
        
        /// <summary>
        /// Gets or sets the release description
        /// </summary>
        [DataMember(Order = 12)]
        [PlugInProperty("Release", "Description", Type = PlugInPropertyType.TextArea, IsRequired = false, Expandable = true, Group = "Release Details", MaxLength = 10240)]
        [VisibilityRule("Operation", PlugInRuleOperator.NotEqual, nameof(GitHubReleaseOperationType.DeleteExistingRelease))]
        public virtual string[] Description { get; set; }
        
        /// <summary>
        /// Gets or sets whether the new release should be drafted and not published
        /// </summary>
        [DataMember(Order = 13)]
        [PlugInProperty("Release", "Draft", Type = PlugInPropertyType.Boolean, Group = "Release Details")]
        [VisibilityRule("Operation", PlugInRuleOperator.NotEqual, nameof(GitHubReleaseOperationType.DeleteExistingRelease))]
        public virtual bool IsDraft { get; set; }

        /// <summary>
        /// Gets or sets whether the new release should be marked as a pre-release
        /// </summary>
        [DataMember(Order = 14)]
        [PlugInProperty("Release", "Pre-release", Type = PlugInPropertyType.Boolean, Group = "Release Details")]
        [VisibilityRule("Operation", PlugInRuleOperator.NotEqual, nameof(GitHubReleaseOperationType.DeleteExistingRelease))]
        public virtual bool IsPrerelease { get; set; }

        /// <summary>
        /// Gets or sets the files to upload similar to the way NuGet artifact patters work to specify files from the source paths directory
        /// </summary>
        [DataMember(Order = 15)]
        [PlugInProperty("Release", "Artifacts To Upload", Type = PlugInPropertyType.TextArea, IsRequired = false, Expandable = true, Patternable = true, Group = "Assets", 
            Size = 8, Description = "A list of build artifacts files to upload as release assets.", 
            MaxLength = 10240)]
        [VisibilityRule("Operation", PlugInRuleOperator.NotEqual, nameof(GitHubReleaseOperationType.DeleteExistingRelease))]
        public virtual string[] ArtifactsToUpload { get; set; }

        /// <summary>
        /// Gets or sets whether to delete any existing architec assets of the same name for edits,
        /// or skip uploading if a content type is different (default)
        /// </summary>
        [DataMember(Order = 16)]
        [PlugInProperty("Release", "Delete and replace any existing release assets with the same name", Group = "Assets", Type = PlugInPropertyType.Boolean)]
        [VisibilityRule("Operation", PlugInRuleOperator.Equal, nameof(GitHubReleaseOperationType.EditExistingRelease))]
        public bool OverwriteExistingAssets { get; set; }

        /// <summary>
        /// Gets or sets whether to wait for the repsonse of the event subscribers.
        /// If set to false then the plugin finishes immediately
        /// </summary>
        [DataMember(Order = 17)]
        [PlugInProperty("Behaviour", "Wait for result", "Options", Type = PlugInPropertyType.Boolean, Default = "True")]
        public override bool WaitForResult { get; set; }
        
        /// <summary>
        /// Error uploading artifacts and issue warning only
        /// </summary>
        [DataMember(Order = 18)]
        [PlugInProperty("Behaviour", "Ignore errors uploading artifacts. Log warning only", "Options", Type = PlugInPropertyType.Boolean)]
        [VisibilityRule("Operation", PlugInRuleOperator.NotEqual, nameof(GitHubReleaseOperationType.DeleteExistingRelease))]
        public bool WarnOnlyForUploadErrors { get; set; }
        
        /// <summary>
        /// Gets or sets whether to ignore errors when an existing release is not found and issue a warning only
        /// </summary>
        [DataMember(Order = 19)]
        [PlugInProperty("Behaviour", "Ignore errors if existing release is not found when deleting or updating. Log warning only", "Options", Type = PlugInPropertyType.Boolean)]
        [VisibilityRule("Operation", PlugInRuleOperator.NotEqual, nameof(GitHubReleaseOperationType.CreateNewRelease))]
        public bool WarnOnlyForMissingReleaseErrors { get; set; }

        /// <summary>
        /// Gets or sets whether to fail the build if the command fails
        /// (requires that WaitForResult=true)
        /// </summary>
        [DataMember(Order = 20)]
        [VisibilityRule("WaitForResult", PlugInRuleOperator.Equal, "true")]
        [PlugInProperty("Behaviour", "Fail build on error", "Options", Type = PlugInPropertyType.Boolean, Default = "False")]
        public override bool FailBuildOnError { get; set; }

        /// <summary>
        /// Gets or sets the whether to log plugin messages to the build log in the case that
        /// the subscribers do not do their own logging. Requires WaitForResult = true
        /// </summary>
        [DataMember(Order = 21)]
        [VisibilityRule("WaitForResult", PlugInRuleOperator.Equal, "true")]
        [PlugInProperty("Behaviour", "Log messages", "Options", Type = PlugInPropertyType.Boolean, Default = "True")]
        public override bool LogBuildMessages { get; set; }

        /// <summary>
        /// Gets or sets whether this event handler is enabled
        /// </summary>
        public virtual bool Enabled { get; set; }

        /// <inhertidoc/>
        public override void Validate(IBuildEventHandlerExecutionContext ctx)
        {
            if (string.IsNullOrWhiteSpace(TagName))
            {
                throw new ValidationException("Tag Name is required");
            }

            var repositoryManager = ctx.RepositoryManager;

            // Checked before tag-name validation because ValidateTagName needs a repository that
            // supports tags.
            if (!repositoryManager.IsRepositoryTagAware(RepositoryId))
            {
                throw new ValidationException("Repository was not found or does not allow tagging");
            }

            // A tag name containing an expression cannot be validated until the build expands it,
            // so only expression syntax errors are reported here; literal names are checked
            // against the repository rules.
            if (TagName.IsExpression(out var expressionException))
            {
                if (!string.IsNullOrWhiteSpace(expressionException))
                {
                    throw new ValidationException($"Tag Name {expressionException}");
                }
            }
            else
            {
                repositoryManager.ValidateTagName(TagName, RepositoryId);
            }
        }

        /// <inhertidoc/>
        public override Result Execute(IBuildEventHandlerExecutionContext context, IBuildEventType buildEventType, IBuildEventArgs buildEventArgs)
        {
            try
            {
                var repositoryId = RepositoryId;

                // Get the repository to update
                var buildRepositoryManager = context.RepositoryManager;
                var repository = buildRepositoryManager.GetRepositoryById(repositoryId);
                if(repository == null)
                {
                    throw new ResourceNotFoundException("Repository was not found", nameof(RepositoryId), repositoryId);
                }

                if(!repository.Enabled)
                {
                    throw new ResourceNotFoundException($"Repository '{repository.Name}' is disabled");
                }

                // repository.RepositoryUrl should turn out like this for GitHub
                // git@github.com:account/repository.git
                // https://github.com/account/repository.git

                string repositoryUrlText = repository.RepositoryUrl;
                if(string.IsNullOrWhiteSpace(repositoryUrlText))
                {
                    throw new ValidationException($"The Url for Repository '{repository.Name}' is empty");
                }

                repositoryUrlText = repositoryUrlText.Trim();
                // Parse the URL
                if(repositoryUrlText.StartsWith("git@", StringComparison.InvariantCultureIgnoreCase))
                {
                    repositoryUrlText = "ssh://" + repositoryUrlText.Replace(":", "/");
                }

                if(!Uri.TryCreate(repositoryUrlText, UriKind.Absolute, out var url))
                {
                    throw new ValidationException($"The Url '{repositoryUrlText}' for Repository '{repository.Name}' is not valid");
                }

                if(url.IsFile)
                {
                    throw new ValidationException($"Repository '{repository.Name}' with Url '{repositoryUrlText}' is not a remote repository");
                }


                
                // Get the account name and the repository name from the repositoryurl path
                string accountName;
                string repositoryName;
                try
                {
                    // AbsolutePath should break down like this
                    // /account/repository.git
                    string[] segments = url.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                    // Only the first two path segments are used; any further segments are ignored,
                    // so /account/repository.git/extra still resolves to account and repository.
                    if(segments.Length < 2)
                    {
                        throw new ValidationException($"The repository url '{repositoryUrlText}' for repository '{repository.Name}' is not a valid GitHub url");
                    }

                    accountName = segments[0];
                    repositoryName = segments[1];
                    if(repositoryName.EndsWith(".git"))
                    {
                        // Strips a trailing ".git" (4 characters), e.g. "repository.git" becomes
                        // "repository". The check is case-sensitive, so ".GIT" is kept.
                        repositoryName = repositoryName.Substring(0, repositoryName.Length - 4);
                    }
                }
                catch(Exception ex)
                {
                    // Any failure here, including the validation exception thrown just above, is
                    // rewrapped so the message always carries the repository URL and name.
                    throw new ValidationException($"Error in repository url '{repositoryUrlText}' for repository '{repository.Name}' possibly not a valid GitHub url? Details: {ex.Message}");
                }

                // Expand username for build events
                var buildId = buildEventArgs.BuildId;
                var buildMgr = context.BuildManager;
                string userName = buildMgr.ExpandQueryExpressionForBuild(buildId, UserName, true);
                // Password and AccessToken are stored encrypted (see SetProtectedPropertyValue)
                // and must be decrypted before expansion and use.
                string password = buildMgr.ExpandQueryExpressionForBuild(buildId, Password.Decrypt(), true);
                string accessToken = buildMgr.ExpandQueryExpressionForBuild(buildId, AccessToken.Decrypt(), true);
                // Username and password are only usable together; if either is missing the access
                // token becomes mandatory. When both pairs are given, all three values are still
                // handed to the GitHub manager.
                if(string.IsNullOrEmpty(userName) || string.IsNullOrEmpty(password))
                {
                    // If there is no user name and password specified then we need an access token
                    if(string.IsNullOrEmpty(accessToken))
                    {
                        throw new ValidationException("You must provide both a username and password, or an access token to post status information to GitHub");
                    }
                }

                // Expand tag name
                string tagName = buildMgr.ExpandQueryExpressionForBuild(buildId, TagName, true);
                if(string.IsNullOrWhiteSpace(tagName))
                {
                    throw new ValidationException("The expanded tag name is empty");
                }

                tagName = tagName.Trim();

                var releaseName = string.Empty;
                var description = string.Empty;
                if(Operation != GitHubReleaseOperationType.DeleteExistingRelease)
                {
                    // Release name and description are only expanded for create and edit; a delete
                    // leaves both empty.
                    releaseName = buildMgr.ExpandQueryExpressionForBuild(buildId, ReleaseName, true);
                    releaseName = releaseName?.Trim() ?? string.Empty;
                    // Description lines are joined with '\n'; a null Description becomes an empty
                    // string rather than failing.
                    description = string.Join("\n", Description ?? new string[0]);
                    description = buildMgr.ExpandQueryExpressionForBuild(buildId, description, true) ?? string.Empty;
                    // Max description length is 10240 characters, matching the Description field
                    description = description.SafeSubstring(0, 10240);
                }

                var result = Result.Success;

                // A stop request is checked between each remote step so a cancelled build does not
                // go on to change the release.
                if(context.IsStopRequested)
                {
                    return Result.StopRequested;
                }

                // Get the commitish
                var commitish = string.Empty;
                // Only creating a release needs a target commit; edit and delete pass an empty
                // commitish. DefaultRemoteBranch matches no case here, so it also leaves the
                // commitish empty.
                if(Operation == GitHubReleaseOperationType.CreateNewRelease)
                {
                    switch(Commit)
                    {
                        case ReleaseCommitType.BranchAssociatedWithBuild:
                        case ReleaseCommitType.FirstChangesetInBuild:
                        case ReleaseCommitType.LastChangesetInBuild:
                            // Get the commitish id
                            commitish = buildRepositoryManager.GetGitCommitish(repositoryId, buildId, Commit, LogBuildMessages, ref result);
                            // GetGitCommitish reports failure through the ref result; a failure
                            // here ends the run and only fails the build when FailBuildOnError is
                            // set.
                            if(result == Result.Failure)
                            {
                                return FailBuildOnError ? Result.SetBuildStatusToFail : Result.Success;
                            }
                            break;
                        case ReleaseCommitType.SpecificBranchOrCommit:
                            commitish = buildMgr.ExpandQueryExpressionForBuild(buildId, SpecificCommit, true);
                            if(string.IsNullOrWhiteSpace(commitish))
                            {
                                throw new ValidationException("The expanded specific commit or branch name is empty");
                            }
                            break;
                    }
                }

                if(context.IsStopRequested)
                {
                    return Result.StopRequested;
                }

                // Setup a git manager, providing the credentials
                var plugin = new GitHubManager(context, buildId, accountName, repositoryName, LogBuildMessages);
                // SetupClient returns false for an unusable API URL; this path returns Failed
                // regardless of FailBuildOnError.
                if (!plugin.SetupClient(GitHubUrl, userName, password, accessToken))
                {
                    if (LogBuildMessages)
                    {
                        context.SendLogMessage(new Message(MessageStatusType.Error, $"The GitHub API Url '{GitHubUrl}' is invalid", true));
                    }

                    return Result.Failure;
                }

                // WarnOnlyForMissingReleaseErrors lets edit and delete treat a missing release as
                // a warning instead of a failure.
                result = plugin.PostReleaseOperation(Operation, tagName, releaseName, commitish, description, IsDraft, IsPrerelease, WarnOnlyForMissingReleaseErrors);
                if (context.IsStopRequested)
                {
                    return Result.StopRequested;
                }

                if (result == Result.Failure)
                {
                    return FailBuildOnError ? Result.SetBuildStatusToFail : Result.Success;
                }

                // Deleting the tag runs only after the release was deleted successfully; a failed
                // release delete returns earlier and leaves the tag in place.
                if(Operation == GitHubReleaseOperationType.DeleteExistingRelease)
                {
                    if(DeleteTag)
                    {
                        result = plugin.DeleteGitTag(tagName);
                    }
                }
                else if(ArtifactsToUpload != null)
                {
                    // Upload artifacts to the release
                    if(ArtifactsToUpload.Any(x => !string.IsNullOrWhiteSpace(x)))
                    {
                        result = UploadArtifacts(context, plugin, buildId);
                    }
                }

                if(context.IsStopRequested)
                {
                    return Result.StopRequested;
                }

                if (result == Result.Failure)
                {
                    return FailBuildOnError ? Result.SetBuildStatusToFail : Result.Success;
                }

                return Result.Success;
            }
            catch(Exception ex)
            {
                Log.Write.Debug("GitHub Release", $"Error: {ex.ToDetailedString()}");
                if(LogBuildMessages)
                {
                    context.SendLogMessage(new Message(MessageStatusType.Error, ex.Message, true));
                }
                // Any unexpected exception always fails the build, even when FailBuildOnError is
                // false, unlike the handled failures above which respect that option.
                return Result.SetBuildStatusToFail;
            }
        }

        /// <summary>
        /// Resolves the artifact patterns for the build, optionally clears same-named assets on
        /// edit, then uploads. An empty match only logs a warning and still returns Success.
        /// </summary>
        private Result UploadArtifacts(IBuildEventHandlerExecutionContext context, GitHubManager gitHubManager, int buildId)
        {
            var result = Result.Success;
            var artifactFiles = context.BuildManager.GetArtifactsMatchingPatterns(ArtifactsToUpload, buildId);
            if(!artifactFiles.Any())
            {
                // This warning is sent even when LogBuildMessages is off.
                context.SendLogMessage(new Message(MessageStatusType.Warning, "No matching artifact files were found. Check that you have entered valid paths or patterns for the Artifacts To Upload field. Also ensure that the Workspace Rules are set up correctly to copy the files back to the server.", true));
            }
            else
            {
                // When editing with overwrite enabled, delete any existing assets of the same name to allow a fresh upload
                if(OverwriteExistingAssets && Operation == GitHubReleaseOperationType.EditExistingRelease)
                {
                    var existingReleaseAssets = gitHubManager.GetExistingReleaseAssets();
                    // Existing assets are keyed by file name, so an artifact is matched to an
                    // asset by name only, not by path.
                    if(existingReleaseAssets.Count > 0)
                    {
                        foreach(var filePath in artifactFiles)
                        {
                            var fileName = PathUtilities.GetFileName(filePath);
                            if(existingReleaseAssets.ContainsKey(fileName))
                            {
                                var assetId = existingReleaseAssets[fileName];
                                // An asset is only removed from the lookup once its delete
                                // succeeds; a failed delete leaves it for the upload step to
                                // handle.
                                if(gitHubManager.DeleteExistingReleaseAsset(assetId, fileName) == Result.Success)
                                {
                                    // remove from list
                                    existingReleaseAssets.Remove(fileName);
                                    // stop once all existing assets have been handled
                                    if(existingReleaseAssets.Count == 0)
                                    {
                                        // Once every existing asset has been deleted, no further
                                        // artifact can match, so the scan stops early.
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
                // Upload the artifacts to GitHub
                result = gitHubManager.UploadReleaseAssets(artifactFiles, WarnOnlyForUploadErrors);
            }

            return result;
        }


        /// <summary>
        /// Gets the encrypted value of a protected property
        /// </summary>
        /// <param name="propertyName">The property name</param>
        /// <param name="value">The encrypted string value</param>
        /// <returns>True if encrypted value is exposed otherwise false</returns>
        public override bool GetEncryptedPropertyValue(string propertyName, out string value)
        {
            // Property names match case-insensitively; the stored value is returned still
            // encrypted.
            if(propertyName.Equals("Password", StringComparison.OrdinalIgnoreCase))
            {
                value = Password;
                return true;
            }

            if(propertyName.Equals("AccessToken", StringComparison.OrdinalIgnoreCase))
            {
                value = AccessToken;
                return true;
            }

            return base.GetEncryptedPropertyValue(propertyName, out value);
        }

        /// <summary>
        /// Sets the protected property value
        /// </summary>
        /// <param name="propertyName">The property name</param>
        /// <param name="value">The encrypted value</param>
        /// <returns>True if the encrypted value is set otherwise false</returns>
        public override bool SetProtectedPropertyValue(string propertyName, string value)
        {
            if(propertyName.Equals("Password", StringComparison.OrdinalIgnoreCase))
            {
                // Incoming values are plain text and are encrypted before storage; Execute
                // decrypts them again.
                Password = value.Encrypt();
                return true;
            }

            if(propertyName.Equals("AccessToken", StringComparison.OrdinalIgnoreCase))
            {
                AccessToken = value.Encrypt();
                return true;
            }

            return base.SetProtectedPropertyValue(propertyName, value);
        }
        #endregion
    }
}
