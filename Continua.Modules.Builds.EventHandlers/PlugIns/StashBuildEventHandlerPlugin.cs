/*
 * Posts Bitbucket Server commit build statuses in response to Continua CI build events. The host
 * first asks HandlesEvent whether an event applies, which filters by the handled event list and
 * the chosen start and end stages. It then calls the public Execute, which picks a pending,
 * successful or failed status and comment, checks build-event state saved by earlier runs, and
 * hands off to the private Execute. That method expands and checks the URL, credentials,
 * repositories, link, status name and key, then calls ExecuteForBuildRepository for each matched
 * repository, which finds the build's latest commit and calls PostStatus to send the REST request.
 * After a successful post, the public Execute records the posted status and the completing event
 * name, so later events can tell whether a pending status was posted and whether a completion was
 * already sent.
 */
#region Usings

using Continua.Modules.Builds.API.Common;
using Continua.Modules.Builds.API.EventHandlers;
using Continua.Modules.Builds.API.EventHandlers.Arguments;
using Continua.Modules.Builds.API.EventHandlers.Context;
using GetterTypes = Continua.Modules.Builds.API.EventHandlers.GetterTypes;
using Continua.Modules.Builds.EventHandlers.Enums;
using Continua.API.PlugIns;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Utils;
using RestSharp;
using RestSharp.Authenticators;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Runtime.Serialization;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

#endregion

namespace Continua.Modules.Builds.EventHandlers.PlugIns
{
    /// <summary>
    /// Plug-in listed under 'Miscellaneous' whose settings are serialized in DataMember order and
    /// shown as grouped properties; it implements ISelectableStagesPlugIn so the host can read and
    /// replace its two stage IDs through GetStageDefinitionIds and UpdateStageDefinitionIds.
    /// </summary>
    [Serializable]
    [PlugIn("Miscellaneous", "Update Bitbucket Server Build Status",
        HelpUrlKey = "UpdateStashStatusActionHelp",
        HelpUrlResource = "Continua.Modules.Builds.EventHandlers.Resources")]
    [PlugInGroupOrder("Update Bitbucket Server Build Status", 1)]
    [PlugInGroupOrder("When To Run", 2)]
    [PlugInGroupOrder("Comments", 3)]
    [PlugInGroupOrder("Options", 4)]
    public class StashBuildEventHandlerPlugin : BuildEventHandlerPlugIn, ISelectableStagesPlugIn
    {
        /// <summary>
        /// Backing store for StatusName; while it is null the getter supplies the configuration
        /// slug expression instead.
        /// </summary>
        private string _statusName;
        /// <summary>
        /// Backing store for KeyType; a null value is reported as Custom by the getter, so KeyType
        /// itself never returns null.
        /// </summary>
        private BitbucketServerKeyTypes? _keyType;

        /// <summary>
        /// May contain build expressions, which are expanded per build before the URL is parsed; a
        /// git@host:path form is turned into an ssh URI first.
        /// </summary>
        [DataMember(Order = 1)]
        [PlugInProperty("Bitbucket Server", "Bitbucket Server URL", Type = PlugInPropertyType.GeneralTextBox, Expandable = true, Validation = PluginValidationType.Url,
            Description = "URL of the Bitbucket server e.g. http://bbserver:7990",
            PlaceHolderText = "http://<stash-base-url>:7990")]
        public string StashUrl { get; set; }

        /// <summary>
        /// Expanded per build before use; an empty result stops the post with a failure message.
        /// </summary>
        [DataMember(Order = 2)]
        [PlugInProperty("Bitbucket Server", "Username", Type = PlugInPropertyType.GeneralTextBox, Expandable = true, IsUserNameField = true, IsRequired = true)]
        public string UserName { get; set; }

        /// <summary>
        /// Held encrypted: SetProtectedPropertyValue encrypts incoming values, and the private
        /// Execute decrypts and then expands it before the request.
        /// </summary>
        [DataMember(Order = 3)]
        [PlugInProperty("Bitbucket Server", "Password", Type = PlugInPropertyType.Password, Expandable = true, HasAssociatedUserNameField = true, IsRequired = true)]
        public string Password { get; set; }

        /// <summary>
        /// When true, PostStatus attaches a certificate callback for the duration of the request
        /// that accepts the server certificate whenever the request's host and port equal the base
        /// URL's, whatever the validation errors.
        /// </summary>
        [DataMember(Order = 4)]
        [PlugInProperty("Bitbucket Server", "Allow insecure certificates",
            Description = "Allow insecure (such as self-signed) SSL certificates.",
            Default = "False",
            Type = PlugInPropertyType.Boolean)]
        public bool AllowInsecureCertificates { get; set; }

        /// <summary>
        /// Each array element is one line; the lines are joined with newlines, expanded, then cut
        /// to 255 characters. Used for the in-progress status posted when the start stage begins.
        /// </summary>
        [DataMember(Order = 8)]
        [PlugInProperty("Bitbucket Server", "In Progress Comment", "Comments", Type = PlugInPropertyType.TextArea, Expandable = true, IsRequired = true,
            Description = "Note: a maximum of 255 characters will be used.",
            Default = "Continua CI Build $Project.Name$::$Configuration.Name$ - $Build.Version$ is Building.")]
        public string[] PendingComment { get; set; }

        /// <summary>
        /// Used for Failed statuses, which cover a stopping build and any result other than
        /// success, pending promotion or waiting for user.
        /// </summary>
        [DataMember(Order = 9)]
        [PlugInProperty("Bitbucket Server", "Failure Comment", "Comments", Type = PlugInPropertyType.TextArea, Expandable = true, IsRequired = true,
            Description = "Note: a maximum of 255 characters will be used.",
            Default = "Continua CI Build $Project.Name$::$Configuration.Name$ - $Build.Version$ Failed.")]
        public string[] FailureComment { get; set; }

        /// <summary>
        /// Used for Successful statuses, including a build that is waiting for promotion.
        /// </summary>
        [DataMember(Order = 10)]
        [PlugInProperty("Bitbucket Server", "Success Comment", "Comments", Type = PlugInPropertyType.TextArea, Expandable = true, IsRequired = true,
            Description = "Note: a maximum of 255 characters will be used.",
            Default = "Continua CI Build $Project.Name$::$Configuration.Name$ - $Build.Version$ Successful.")]
        public string[] SuccessComment { get; set; }

        /// <summary>
        /// Comma-separated names; after expansion only the whole string is trimmed and empty
        /// entries are dropped, so 'a, b' yields 'a' and ' b'.
        /// </summary>
        [DataMember(Order = 11)]
        [PlugInProperty("Bitbucket Server", "Repositories", Type = PlugInPropertyType.GeneralTextBox, Expandable = true, IsRequired = true,
            Description = "The Continua CI repository names to apply this status to (separated by commas).")]
        public string Repositories { get; set; }

        /// <summary>
        /// The getter returns '$Configuration.Slug$' while unset, and the result is expanded per
        /// build before being sent as the status name.
        /// </summary>
        [DataMember(Order = 12)]
        [PlugInProperty("Bitbucket Server", "Status Name", Type = PlugInPropertyType.GeneralTextBox,
            Description = "An optional name to be shown with the build status.",
            Default = "$Configuration.Name$ $Build.Version$",
            Expandable = true, IsRequired = false)]
        public string StatusName
        {
            get { return _statusName == null ? "$Configuration.Slug$" : _statusName; }
            set { _statusName = value; }
        }

        /// <summary>
        /// Selects how the status key is built; builds that produce the same key update one status
        /// on a commit, while differing keys create separate statuses.
        /// </summary>
        [DataMember(Order = 13)]
        [PlugInProperty("Bitbucket Server", "Key Type", Type = PlugInPropertyType.DropdownList,
            Description =
                "A key unique to the build will allow multiple Bitbucket Server builds to be created on one commit - one for each build." +
                " Use a key unique to the configuration (or project) to ensure each build in " +
                "the configuration (or project) makes updates to a single Bitbucket Server build per commit.",
            ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter),
            Default = "PerBuild",
            IsRequired = true)]
        public BitbucketServerKeyTypes? KeyType
        {
            get { return _keyType ?? BitbucketServerKeyTypes.Custom; }
            set { _keyType = value; }
        }

        private string customKey;

        /// <summary>
        /// Only shown when KeyType is Custom; the getter falls back to the build version expression
        /// while unset, and the value is expanded per build.
        /// </summary>
        [DataMember(Order = 14)]
        [PlugInProperty("Bitbucket Server", "Custom Key", Type = PlugInPropertyType.GeneralTextBox, Expandable = true, IsRequired = false)]
        [VisibilityRule("KeyType", PlugInRuleOperator.Equal, "Custom")]
        public string CustomKey
        {
            get { return customKey ?? "$Build.Version$"; }
            set { customKey = value; }
        }

        /// <summary>
        /// FailBuildOnError and LogBuildMessages are only visible in the editor when this is true.
        /// </summary>
        [DataMember(Order = 15)]
        [PlugInProperty("Behaviour", "Wait for results", "Options", Type = PlugInPropertyType.Boolean, Default = "True")]
        public override bool WaitForResult { get; set; }

        [DataMember(Order = 16)]
        [VisibilityRule("WaitForResult", PlugInRuleOperator.Equal, "true")]
        [PlugInProperty("Behaviour", "Fail build on error", "Options", Type = PlugInPropertyType.Boolean, Default = "False")]
        public override bool FailBuildOnError { get; set; }

        /// <summary>
        /// Gates most informational and warning messages and the closing of the 'Updating status'
        /// message group; failure messages are sent regardless of this setting.
        /// </summary>
        [DataMember(Order = 17)]
        [VisibilityRule("WaitForResult", PlugInRuleOperator.Equal, "true")]
        [PlugInProperty("Behaviour", "Log build messages", "Options", Type = PlugInPropertyType.Boolean, Default = "True")]
        public override bool LogBuildMessages { get; set; }

        /// <summary>
        /// Guid.Empty, shown as '(first stage)', means the pending status is posted when the first
        /// stage starts; otherwise it is posted only before the stage with this ID.
        /// </summary>
        [DataMember(Order = 18)]
        [PlugInProperty("When To Run", "Start Stage", "When To Run", Type = PlugInPropertyType.DropdownList,
            ValueOptionsGetterType = typeof(GetterTypes.StagePropertyValueOptionsGetterType),
            ValueOptionsGetterBlankSelectionText = "(first stage)",
            Description = "Post Pending status at the start of this stage.")]
        public virtual Guid StartStageDefinitionId { get; set; }

        /// <summary>
        /// Guid.Empty, shown as '(last stage)', means the completion status is posted after the
        /// last stage; otherwise only after the stage with this ID.
        /// </summary>
        [DataMember(Order = 19)]
        [PlugInProperty("When To Run", "End Stage", "When To Run", Type = PlugInPropertyType.DropdownList,
            ValueOptionsGetterType = typeof(GetterTypes.StagePropertyValueOptionsGetterType),
            ValueOptionsGetterBlankSelectionText = "(last stage)",
            Description = "Post Success or Failure status at the end of this stage.")]
        public virtual Guid EndStageDefinitionId { get; set; }

        /// <summary>
        /// When false, HandlesEvent rejects OnBuildPendingPromotion, and Execute also returns
        /// Success without posting for that event.
        /// </summary>
        [DataMember(Order = 20)]
        [PlugInProperty("When To Run", "Complete on waiting promotion", "When To Run", Type = PlugInPropertyType.Boolean,
            Default = "True",
            Description = "Post Success or Failure status if any stage is waiting promotion.")]
        public virtual bool CompleteOnWaitingPromotion { get; set; }

        //Swallow events that don't apply
        private readonly BuildEventType[] _buildEventTypesHandled = new[]
        {
            BuildEventType.OnBeforeStageStart,
            BuildEventType.OnBuildPendingPromotion,
            BuildEventType.OnStageCompleted,
            BuildEventType.OnBuildStopping,
            BuildEventType.OnBuildCompleted
        };

        public override string GetDescription(IBuildEventHandlerDescriptionContext context)
        {
            var repos = String.Join(", ", Repositories);

            return $"Automatically updates the Bitbucket Server status for the repositories '{repos}'";
        }

        /// <summary>
        /// Quotes each handled event's display name and joins the names with commas before the last
        /// comma is reworded.
        /// </summary>
        public override string GetBuildEventDescription(IBuildEventHandlerDescriptionContext context)
        {
            var events = string.Join(", ", _buildEventTypesHandled.Select(e => $"'{e.DisplayName}'"));
            // The greedy first group captures everything up to the last comma, so "'A', 'B', 'C'"
            // becomes "'A', 'B' and 'C'"; a single name has no comma and is left unchanged.
            events = Regex.Replace(events, @"^(.+),(.+)$", "$1 and$2"); //Output is formatted like '<first, second and third>'
            return $"Automatically handles the events {events}";
        }

        public override string GetBuildStatusDescription(IBuildEventHandlerDescriptionContext context)
        {
            return "Automatically handles all build statuses";
        }

        /// <summary>
        /// Decides whether the host should run Execute for an event; Execute repeats the same stage
        /// tests. Events outside the handled list are rejected, and events whose arguments carry no
        /// stage information pass. For example, with StartStageDefinitionId empty,
        /// OnBeforeStageStart for the first stage returns true, while for a later stage its ID
        /// differs from Guid.Empty and the method returns false.
        /// </summary>
        public override bool HandlesEvent(IBuildEventType buildEventType, IBuildEventArgs buildEventArgs)
        {
            //If not handled by _buildEventTypesHandled then exit
            if (!buildEventType.In(_buildEventTypesHandled))
                return false;

            //If event is OnBuildPendingPromotion and not handling pending promotion then exit
            if (buildEventType == BuildEventType.OnBuildPendingPromotion && !CompleteOnWaitingPromotion)
                return false;

            // Stage tests apply only when the arguments carry stage information; otherwise the
            // event passes, and Execute later fails stage events that lack it.
            var stageEvtArgs = buildEventArgs as IStageEventArgs;

            if (stageEvtArgs != null)
            {
                //If event is OnBeforeStageStart...
                if (buildEventType == BuildEventType.OnBeforeStageStart)
                {
                    //Always start if posting for first stage only (empty guid)
                    if (StartStageDefinitionId == Guid.Empty && stageEvtArgs.IsFirstStage)
                    {
                        return true;
                    }

                    //Otherwise only continue if stage matches
                    if (stageEvtArgs.StageDefinitionEditId != StartStageDefinitionId)
                    {
                        return false;
                    }
                }

                //If event is OnStageCompleted..
                if (buildEventType == BuildEventType.OnStageCompleted)
                {
                    //Always end if posting for last stage only (empty guid)
                    if (EndStageDefinitionId == Guid.Empty && stageEvtArgs.IsLastStage)
                    {
                        return true;
                    }

                    //Otherwise end only if stage matches
                    if (stageEvtArgs.StageDefinitionEditId != EndStageDefinitionId)
                    {
                        return false;
                    }
                }
            }

            // Reached by accepted non-stage events and by stage events whose stage ID matched the
            // configured one.
            return true;
        }

        /// <summary>
        /// Every result is accepted; Execute maps results to statuses itself.
        /// </summary>
        public override bool HandlesResult(IBuildEventType buildEventType, IBuildEventArgs buildEventArgs)
        {
            return true;
        }

        /// <summary>
        /// Chooses the status and comment for the event, then uses two build-event state values,
        /// 'BitbucketServerBuildStatus' and 'completionEvent', so that a completion is posted only
        /// after a pending status and not after an earlier completion. Example: the start stage
        /// posts InProgress and stores its string value; a later OnStageCompleted with Success sees
        /// that value, posts Successful and stores its event name; OnBuildCompleted then finds a
        /// non-pending stored status and returns Success without posting.
        /// </summary>
        public override Builds.Enums.Result Execute(IBuildEventHandlerExecutionContext context, IBuildEventType buildEventType,
            IBuildEventArgs buildEventArgs)
        {
            var stageEvtArgs = buildEventArgs as IStageEventArgs;

            string[] comment;
            BitbucketServerBuildStatus status;
            // String form of InProgress, compared with the stored status to tell a pending post
            // apart from a completed one.
            var initState = StringEnum.GetStringValue(BitbucketServerBuildStatus.InProgress);
            // The start event ignores stored state, so the pending status stays eligible to post
            // there even if an earlier status was recorded.
            var lastBbsStatus = buildEventType == BuildEventType.OnBeforeStageStart
                ? null
                : context.GetBuildEventState("BitbucketServerBuildStatus");
            // Name of the event that posted the completion; it is only used in the already-set
            // warning.
            var completionEvent = context.GetBuildEventState("completionEvent");

            if (buildEventType == BuildEventType.OnBeforeStageStart)
            {
                // A stage event without stage arguments cannot be matched to the configured stage,
                // so it fails.
                if (stageEvtArgs == null)
                {
                    context.SendLogMessage(new Stepping.Common.Message(Stepping.Common.MessageStatusType.Failure,
                        "No stage arguments were provided when running a Bitbucket Server status event handler for a stage event",
                        true));
                    return Builds.Enums.Result.Failure;
                }

                //If not initial empty guid (or for first stage but expected stage doesn't match) and stage definition doesn't match selected then bail
                if (!(stageEvtArgs.StageDefinitionEditId == StartStageDefinitionId ||
                      (stageEvtArgs.IsFirstStage && StartStageDefinitionId == Guid.Empty)))
                {
                    // HandlesEvent applies the same test and returns false for such stages; here
                    // the mismatch is logged as a warning and reported as Failure.
                    context.SendLogMessage(new Stepping.Common.Message(Stepping.Common.MessageStatusType.Warning,
                        "Bitbucket Server status event handler has not been setup to handle this stage", true));
                    return Builds.Enums.Result.Failure;
                }

                comment = PendingComment;
                status = BitbucketServerBuildStatus.InProgress;
            }
            else if (buildEventType == BuildEventType.OnBuildPendingPromotion)
            {
                // Matches HandlesEvent, which rejects this event when the option is off; here it
                // returns Success without posting.
                if (!CompleteOnWaitingPromotion)
                {
                    return Builds.Enums.Result.Success;
                }

                // A build waiting for promotion is reported as Successful.
                comment = SuccessComment;
                status = BitbucketServerBuildStatus.Successful;
            }
            else if (buildEventType == BuildEventType.OnBuildStopping)
            {
                // A stopping build is reported as Failed.
                comment = FailureComment;
                status = BitbucketServerBuildStatus.Failed;
            }
            else if (buildEventType == BuildEventType.OnStageCompleted || buildEventType == BuildEventType.OnBuildCompleted)
            {
                if (buildEventType == BuildEventType.OnStageCompleted)
                {
                    // OnStageCompleted needs stage arguments for the end-stage test, while
                    // OnBuildCompleted skips these checks and goes straight to the result mapping.
                    if (stageEvtArgs == null)
                    {
                        context.SendLogMessage(new Stepping.Common.Message(Stepping.Common.MessageStatusType.Failure,
                            "No stage arguments were provided when running a Bitbucket Server status event handler for a stage event",
                            true));
                        return Builds.Enums.Result.Failure;
                    }

                    //If stage definition doesn't match selected then bail
                    if (!(stageEvtArgs.StageDefinitionEditId == EndStageDefinitionId ||
                          (stageEvtArgs.IsLastStage && EndStageDefinitionId == Guid.Empty)))
                    {
                        context.SendLogMessage(new Stepping.Common.Message(Stepping.Common.MessageStatusType.Warning,
                            "Bitbucket Server status event handler has not been setup to handle this stage",
                            true));
                        return Builds.Enums.Result.Failure;
                    }
                }

                // Success, SuccessButPendingPromotion and WaitingForUser give Successful; Failure
                // and every other result give Failed.
                switch (buildEventArgs.CurrentResult)
                {
                    case Builds.Enums.Result.Success:
                    case Builds.Enums.Result.SuccessButPendingPromotion:
                    case Builds.Enums.Result.WaitingForUser:
                        {
                            status = BitbucketServerBuildStatus.Successful;
                            comment = SuccessComment;

                            break;
                        }
                    case Builds.Enums.Result.Failure:
                        {
                            status = BitbucketServerBuildStatus.Failed;
                            comment = FailureComment;

                            break;
                        }
                    default:
                        {
                            status = BitbucketServerBuildStatus.Failed;
                            comment = FailureComment;
                            break;
                        }
                }
            }
            else
            {
                // Any event other than the five handled types ends here with Failure.
                context.SendLogMessage(new Stepping.Common.Message(Stepping.Common.MessageStatusType.Failure,
                    "The current build event '{0}' is not supported by the Update Bitbucket Server Status handler", buildEventType.DisplayName));

                return Builds.Enums.Result.Failure;
            }

            //Don't continue, if it's been done already
            if (lastBbsStatus != null && lastBbsStatus != initState)
            {
                // A completion was already recorded, so this event counts as Success without
                // posting; the warning names the stored status and the event that set it.
                if (LogBuildMessages)
                {
                    context.SendLogMessage(new Stepping.Common.Message(Stepping.Common.MessageStatusType.Warning,
                        "The Bitbucket Server status was already been set to '{0}' during the '{1}' event and will not be updated to '{2}' in the '{3}' event",
                        lastBbsStatus,
                        completionEvent,
                        StringEnum.GetStringValue(status),
                        buildEventType.Name));
                }

                return Builds.Enums.Result.Success;
            }

            //Don't post success or failure, if nothing has been posted previously
            if (lastBbsStatus == null &&
                (status == BitbucketServerBuildStatus.Successful || status == BitbucketServerBuildStatus.Failed))
            {
                // No pending status was recorded, for example because the start stage never
                // posted, so the completion is skipped and the handler still reports Success.
                if (LogBuildMessages)
                {
                    context.SendLogMessage(new Stepping.Common.Message(Stepping.Common.MessageStatusType.Warning,
                            "Skipping posting a status of '{0}' in the '{1}' event as status was not previously set to Pending",
                            StringEnum.GetStringValue(status),
                            buildEventType.Name));
                }

                return Builds.Enums.Result.Success;
            }

            // Posts to every matched repository; state is saved only when all posts succeed, so a
            // failed post leaves the stored values untouched.
            if (Execute(context, comment, status, buildEventArgs.BuildId))
            {
                var stateToSet = new Dictionary<string, string>();
                stateToSet.Add("BitbucketServerBuildStatus", StringEnum.GetStringValue(status));
                // Only completion statuses record the event name that later warnings report.
                if (status != BitbucketServerBuildStatus.InProgress)
                {
                    stateToSet.Add("completionEvent", buildEventType.Name);
                }
                
                context.SetBuildEventState(stateToSet);

                return Builds.Enums.Result.Success;
            }

            return Builds.Enums.Result.Failure;
        }

        /// <summary>
        /// Resolves every setting for this build in order: comment, credentials, URL, repositories,
        /// link, build, status name, then key. It returns false with a failure log at the first
        /// value that cannot be resolved; an unusable link is blanked instead. It then posts to
        /// each matched repository and stops at the first failed post.
        /// </summary>
        private bool Execute(IBuildEventHandlerExecutionContext context, string[] commentLines,
            BitbucketServerBuildStatus status, int buildId)
        {
            // Passed to every expansion call here except the link's, which uses false.
            var showUnexpandedLines = true;

            var comment = String.Join(Environment.NewLine, commentLines);

            var manager = context.BuildManager;

            comment = manager.ExpandQueryExpressionForBuild(buildId, comment, showUnexpandedLines);
            // Truncation happens after expansion, so the limit applies to the expanded text; a
            // comment that expands to 300 characters is cut to its first 255.
            comment = comment.SafeSubstring(0, 255);

            var username = manager.ExpandQueryExpressionForBuild(buildId, UserName, showUnexpandedLines);
            // The stored password is encrypted, so it is decrypted before expression expansion.
            var password = manager.ExpandQueryExpressionForBuild(buildId, Password.Decrypt(), showUnexpandedLines);

            string errorMsg;

            // Empty results after expansion also fail here, so an expression that expands to
            // nothing is treated like a missing credential.
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
            {
                errorMsg = "You must provide both a username and password to post status information to Bitbucket Server";
                context.SendLogMessage(new Stepping.Common.Message(Stepping.Common.MessageStatusType.Failure, errorMsg, true));

                Shared.Logging.Log.Write.Debug("BitBucket Server Status", "Error: {0}", errorMsg);
                return false;
            }

            if (String.IsNullOrWhiteSpace(StashUrl))
            {
                errorMsg = $"The Bitbucket Server Url '{StashUrl}' is empty";
                context.SendLogMessage(new Stepping.Common.Message(Stepping.Common.MessageStatusType.Failure, errorMsg, true));

                Shared.Logging.Log.Write.Debug("BitBucket Server Status", "Error: {0}", errorMsg);
                return false;
            }

            // Trimmed before expansion; expansion errors are caught so a bad expression yields a
            // logged failure rather than an exception.
            var url = StashUrl.Trim();
            Uri stashBaseUri;
            string expandedUriString = String.Empty;
            try
            {
                expandedUriString = manager.ExpandQueryExpressionForBuild(buildId, url, showUnexpandedLines);
            }
            catch (Exception ex)
            {
                errorMsg = $"Error expanding Server Url field '{url}'. Message: {ex.Message}";
                context.SendLogMessage(new Stepping.Common.Message(Stepping.Common.MessageStatusType.Failure, errorMsg, true));

                Shared.Logging.Log.Write.Debug("BitBucket Server Status", "Error: {0}", errorMsg);
                return false;
            }

            //If expanded URI string is of the form git@host:owner/repo.git then convert to uri
            if (expandedUriString.StartsWith("git@", System.StringComparison.InvariantCultureIgnoreCase))
            {
                expandedUriString = "ssh://" + expandedUriString.Replace(":", "/");
            }

            // Only absolute URIs pass; a value with no scheme, such as 'server/path', fails here.
            if (!Uri.TryCreate(expandedUriString, UriKind.Absolute, out stashBaseUri))
            {
                errorMsg = $"The Bitbucket Server Url '{expandedUriString}' is invalid";
                context.SendLogMessage(new Stepping.Common.Message(Stepping.Common.MessageStatusType.Failure, errorMsg, true));

                Shared.Logging.Log.Write.Debug("BitBucket Server Status", "Error: {0}", errorMsg);

                return false;
            }

            var baseUri = stashBaseUri;
            var repositoryNames = new List<string>();
            try
            {
                repositoryNames = manager.ExpandQueryExpressionForBuild(buildId, Repositories, showUnexpandedLines)
                    .Trim().Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            }
            catch (Exception ex)
            {
                errorMsg = $"Error expanding Repositories field '{Repositories}'. Message: {ex.Message}";
                context.SendLogMessage(new Stepping.Common.Message(Stepping.Common.MessageStatusType.Failure, errorMsg, true));

                Shared.Logging.Log.Write.Debug("BitBucket Server Status", "Error: {0}", errorMsg);
                return false;
            }

            // A value that expands to ' , ' trims to ',' and splits into no entries, ending here.
            if (repositoryNames.Count == 0)
            {
                errorMsg = $"No repositories were specified";
                context.SendLogMessage(new Stepping.Common.Message(Stepping.Common.MessageStatusType.Failure, errorMsg, true));

                Shared.Logging.Log.Write.Debug("BitBucket Server Status", "Error: {0}", errorMsg);
                return false;
            }

            // Only enabled repositories of type git, compared case-insensitively, can be matched;
            // the query is deferred, so it is enumerated again for each name in the loop below.
            var buildRepos = manager.GetEnabledBuildRepositories(buildId)
                .Where(r => String.Equals(r.RepositoryType, "git", StringComparison.OrdinalIgnoreCase));

            //Find Repo Ids of Repo Names we have to work with
            var selectedRepositories = new List<IRepositoryInfo>();

            foreach (var repoName in repositoryNames)
            {
                // The first repository matching the name with a valid remote URL is used; a name
                // with no match is logged as a failure but skipped, so the remaining names are
                // still tried.
                var repo = buildRepos.Where(r => r.HasMatchingNameAndValidRemoteUrl(repoName)).FirstOrDefault();

                if (repo == null)
                {
                    errorMsg = $"No enabled Git repositories with the name '{repoName}' and a valid remote url were found associated with this build.";
                    context.SendLogMessage(new Stepping.Common.Message(Stepping.Common.MessageStatusType.Failure, errorMsg, true));
                    Shared.Logging.Log.Write.Debug("BitBucket Server Status", "Error: {0}", errorMsg);
                    continue;
                }
                selectedRepositories.Add(repo);
            }

            // Reached only when no configured name matched; it is logged as a warning but still
            // returns false.
            if (!selectedRepositories.Any())
            {
                errorMsg = "No enabled Bitbucket Server repositories were found associated with this build";
                context.SendLogMessage(new Stepping.Common.Message(Stepping.Common.MessageStatusType.Warning, errorMsg, true));

                Shared.Logging.Log.Write.Debug("BitBucket Server Status", "Error: {0}", errorMsg);
                return false;
            }

            // Expanded with the flag set to false, unlike the other fields; only absolute http or
            // https results are kept, and anything else, including a value that fails to parse,
            // becomes an empty url in the posted data.
            var link = manager.ExpandQueryExpressionForBuild(buildId, "$Build.LinkUrl$", false);
            try
            {
                //Try converting it into a URI to ensure the link is absolute
                var linkUri = new Uri(link);
                if (linkUri.Scheme != "http" && linkUri.Scheme != "https")
                {
                    link = string.Empty;
                }
            }
            catch (Exception)
            {
                //Conversion failed, so just ditch the value
                link = string.Empty;
            }

            // The build supplies the slugs, version, build number and changesets used for the key
            // and the commit lookup.
            var build = manager.GetBuildById(buildId);
            if (build == null)
            {
                errorMsg = $"Error: build with id {buildId} not found";
                context.SendLogMessage(new Stepping.Common.Message(Stepping.Common.MessageStatusType.Failure, errorMsg, true));
                Shared.Logging.Log.Write.Error("Bitbucket Server Status", errorMsg);
                return false;
            }

            //Status Name (used for visual identification)
            string statusName;

            // When StatusName is set its expression is expanded, and an expansion error fails the
            // post.
            if (StatusName == null)
                statusName = build.Configuration.Slug;
            else
            {
                try
                {
                    statusName = manager.ExpandQueryExpressionForBuild(buildId, StatusName, showUnexpandedLines);
                }
                catch (Exception ex)
                {
                    errorMsg = $"Error expanding Status Name field '{StatusName}'. Message: {ex.Message}";
                    context.SendLogMessage(new Stepping.Common.Message(Stepping.Common.MessageStatusType.Failure, errorMsg, true));

                    Shared.Logging.Log.Write.Debug("BitBucket Server Status", "Error: {0}", errorMsg);
                    return false;
                }
            }

            //Key Type recommended by Atlassian for uniqueness per build
            var key = build.Project.Slug + "_" + build.Configuration.Slug + "_" + build.Version;

            //Expand key based off of key type setting
            if (KeyType != null)
            {
                // Example with project slug 'web', configuration slug 'main' and build number 42:
                // PerBuild gives 'web_main_42', PerConfiguration gives 'web_main', and Custom with
                // the default key gives the expanded build version. The version-based key built
                // above remains only when the value matches none of the cases.
                switch (KeyType.Value)
                {
                    case BitbucketServerKeyTypes.PerBuild:
                        key = String.Format("{0}_{1}_{2}",
                            build.Project.Slug,
                            build.Configuration.Slug,
                            build.BuildNumber);
                        break;
                    case BitbucketServerKeyTypes.PerConfiguration:
                        key = build.Project.Slug + "_" + build.Configuration.Slug;
                        break;
                    case BitbucketServerKeyTypes.PerProject:
                        key = build.Project.Slug + "_" + build.Project.Slug;
                        break;
                    case BitbucketServerKeyTypes.Custom:
                        try
                        {
                            // Read through the CustomKey getter, so an unset custom key expands
                            // '$Build.Version$'.
                            key = manager.ExpandQueryExpressionForBuild(buildId, CustomKey, showUnexpandedLines);
                        }
                        catch (Exception ex)
                        {
                            errorMsg = $"Error expanding Custom Key field '{CustomKey}'. Message: {ex.Message}";
                            context.SendLogMessage(new Stepping.Common.Message(Stepping.Common.MessageStatusType.Failure, errorMsg, true));

                            Shared.Logging.Log.Write.Debug("Bitbucket Server Status", $"Error: {errorMsg}");
                            return false;
                        }
                        break;
                }
            }

            // The same changeset list is filtered per repository in ExecuteForBuildRepository.
            var buildChangesets = build.Changesets;

            foreach (var repo in selectedRepositories)
            {
                // Repositories are posted in configured order; the first failure returns false,
                // and statuses already posted for earlier repositories are not undone.
                var repodone = ExecuteForBuildRepository(context, comment, status, username, password, buildChangesets, repo, link, baseUri, key,
                    statusName);

                if (!repodone) { return false; }
            }
            return true;
        }

        /// <summary>
        /// Posts the status to the newest commit this build recorded for one repository; a
        /// repository with no changeset in the build is skipped and counts as success.
        /// </summary>
        private bool ExecuteForBuildRepository(IBuildEventHandlerExecutionContext context, string comment,
            BitbucketServerBuildStatus status, string userName, string pwd,
            IList<IChangesetInfo> buildChangesets, IRepositoryInfo repo, string targetUrl, Uri baseUri, string key, string statusName)
        {
            if (LogBuildMessages)
            {
                context.SendLogMessage(new Stepping.Common.Message(Stepping.Common.MessageStatusType.Information,
                    "Processing Continua repository '{0}' ",
                    repo.Name));
            }

            // Newest means the highest OrderNumber, with ties broken by the latest Created time;
            // for example, changesets with OrderNumber 3 and 5 give the one with 5.
            var latestRepositoryChangesetForBuild = buildChangesets
                .Where(c => c.RepositoryId == repo.Id)
                .OrderBy(c => c.OrderNumber)
                .ThenBy(c => c.Created).LastOrDefault();

            if (latestRepositoryChangesetForBuild != null)
            {
                var commit = latestRepositoryChangesetForBuild.RepositoryChangeId;

                // Branches starting with 'pr/' produce a warning, and the status is then still
                // posted for the commit.
                if (latestRepositoryChangesetForBuild.Branch.StartsWith("pr/"))
                {
                    const string message = "Slash will not add status details to commit for pull request branch : {0}";
                    var returnErrorMessage = String.Format(message, latestRepositoryChangesetForBuild.Branch);
                    if (LogBuildMessages)
                    {
                        context.SendLogMessage(new Stepping.Common.Message(Stepping.Common.MessageStatusType.Warning,
                            returnErrorMessage, true));
                    }
                    Shared.Logging.Log.Write.Debug("Bitbucket Server Status", $"Warning: {returnErrorMessage}");
                }
                // RepositoryChangeId is used as the commit id in the REST path.
                if (!PostStatus(context, status, commit, userName, pwd, comment, targetUrl, statusName, key, baseUri))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Sends one JSON POST to '/rest/build-status/1.0/commits/{commit}' on the base URI with
        /// basic authentication and returns true only for a 200 or 204 response with no transport
        /// error; exceptions are caught and logged, so callers get false rather than an exception.
        /// </summary>
        protected bool PostStatus(IBuildEventHandlerExecutionContext context,
            BitbucketServerBuildStatus status, string commit, string username, string password,
            string comment, string linkUrl, string statusName, string key, Uri baseUri)
        {
            var client = new RestClient();
            client.BaseUrl = baseUri;
            client.UserAgent = "ContinuaCI";
            client.Authenticator = new HttpBasicAuthenticator(username, password);

            var request = new RestRequest();

            bool returnResult = false;
            string returnErrorMessage;

            // Opens a message group; the matching Finish group is sent in the finally block, but
            // only when LogBuildMessages is set.
            context.SendLogMessage(new Stepping.Common.MessageGroup(Stepping.Common.MessageGroupType.NotGrouping,
                Stepping.Common.MessageStatusType.Information, "Updating status"));

            try
            {
                if (LogBuildMessages)
                {
                    context.SendLogMessage(new Stepping.Common.Message(Stepping.Common.MessageStatusType.Information,
                        "Commit : " + commit, true));

                    context.SendLogMessage(new Stepping.Common.Message(Stepping.Common.MessageStatusType.Information,
                        "Comment : " + comment, true));

                    context.SendLogMessage(new Stepping.Common.Message(Stepping.Common.MessageStatusType.Information,
                        "Link : " + linkUrl, true));
                }

                // The state comes from the enum member name rather than StringEnum, so renaming a
                // member changes what is sent; url is empty when the build link was rejected.
                var statusData = new
                {
                    state = status.ToString().ToUpper(),        //e.g. SUCCESSFUL, INPROGRESS or FAILED
                    key = key,
                    name = statusName,
                    url = linkUrl,
                    description = comment
                };

                request.Resource = string.Format("/rest/build-status/1.0/commits/{0}", commit);
                request.RequestFormat = DataFormat.Json;
                request.Method = Method.POST;
                request.AddJsonBody(statusData);
                // Used only when AllowInsecureCertificates is set: it ignores sslPolicyErrors and
                // accepts the certificate only when the sender is an HttpWebRequest whose host and
                // port equal the base URI's.
                RemoteCertificateValidationCallback certificateCallback = (sender, certificate, chain, sslPolicyErrors) =>
                {
                    var webRequest = sender as System.Net.HttpWebRequest;
                    string baseHost = baseUri?.Authority;
                    if (webRequest == null || webRequest.RequestUri == null || webRequest.RequestUri.Authority == null || baseHost == null)
                    {
                        return false;
                    }
                    return webRequest.RequestUri.Authority.Equals(baseHost, StringComparison.OrdinalIgnoreCase);
                };
                IRestResponse response = null;
                try
                {
                    // ServicePointManager.ServerCertificateValidationCallback is static and
                    // applies process-wide, so the callback is attached just for this call and
                    // detached in finally even if Execute throws.
                    if (AllowInsecureCertificates)
                    {
                        ServicePointManager.ServerCertificateValidationCallback += certificateCallback;
                    }
                    response = client.Execute(request);
                }
                finally
                {
                    if (AllowInsecureCertificates)
                    {
                        ServicePointManager.ServerCertificateValidationCallback -= certificateCallback;
                    }
                }
                // Success needs both an OK or NoContent status and no ErrorException, since
                // RestSharp reports transport failures in ErrorException instead of throwing.
                if (!response.StatusCode.In(System.Net.HttpStatusCode.NoContent, System.Net.HttpStatusCode.OK)
                    || response.ErrorException != null)
                {
                    // Builds one failure line from the exception chain, the status code and any
                    // response body; the error part is made to end with a period.
                    string errorException = (response?.ErrorException == null) ? string.Empty : " Response error: " + response.ErrorException.FullMessage();
                    if (!errorException.EndsWith(".")) { errorException += "."; }
                    if (response.ErrorMessage != null && response.ErrorMessage.Contains("SSL/TLS"))
                    {
                        errorException += " This may be because your server allows weak cryptographic standards. "
                                + "You can restrict cryptographic standards by setting "
                                + "the Continua.Service.SecurityProtocolType app setting in the server configuration file "
                                + "to Tls|Tls11|Tls12";
                    }
                    string responseContent = string.IsNullOrWhiteSpace(response.Content) ? string.Empty : " Response content: " + response.Content + ".";
                    string errorMessage = $"Failed to post status update to Bitbucket Server API at {StashUrl}."
                        + errorException
                        + $" Response status code: {response.StatusCode}." + responseContent;
                    context.SendLogMessage(new Stepping.Common.Message(Stepping.Common.MessageStatusType.Failure,
                        errorMessage, true));
                    return false;
                }
                if (LogBuildMessages)
                {
                    context.SendLogMessage(new Stepping.Common.Message(Stepping.Common.MessageStatusType.Success,
                        "Status updated OK.", true));
                }

                // Set before returning so the finally block reports the message group as Success.
                returnResult = true;
                return true;
            }
            catch (Exception e)
            {
                // Any exception, including one from request setup or logging, is logged here and
                // falls through to return false.
                returnErrorMessage = "Error posting status update to Bitbucket Server API at " + StashUrl + ". Message: " + e.Message;
                context.SendLogMessage(new Stepping.Common.Message(Stepping.Common.MessageStatusType.Failure,
                    returnErrorMessage, true));

                Shared.Logging.Log.Write.Debug("Bitbucket Server Status", $"Error: {returnErrorMessage}");
            }
            finally
            {
                if (LogBuildMessages)
                {
                    context.SendLogMessage(new Stepping.Common.MessageGroup(Stepping.Common.MessageGroupType.Finish,
                        returnResult
                            ? Stepping.Common.MessageStatusType.Success
                            : Stepping.Common.MessageStatusType.Failure,
                        string.Empty));
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the stored, still-encrypted password for the Password property; other names go
        /// to the base class.
        /// </summary>
        public override bool GetEncryptedPropertyValue(string propertyName, out string value)
        {
            if (propertyName.Equals("Password", StringComparison.OrdinalIgnoreCase))
            {
                value = Password;
                return true;
            }

            return base.GetEncryptedPropertyValue(propertyName, out value);
        }

        /// <summary>
        /// Encrypts incoming Password values so the property holds encrypted text, which the
        /// private Execute decrypts before use.
        /// </summary>
        public override bool SetProtectedPropertyValue(string propertyName, string value)
        {
            if (propertyName.Equals("Password", StringComparison.OrdinalIgnoreCase))
            {
                Password = value.Encrypt();
                return true;
            }

            return base.SetProtectedPropertyValue(propertyName, value);
        }

        /// <summary>
        /// Exposes both stage IDs under keys equal to their property names, including Guid.Empty
        /// for the first-stage and last-stage defaults.
        /// </summary>
        public IDictionary<string, Guid> GetStageDefinitionIds()
        {
            return new Dictionary<string, Guid>()
            {
                {"StartStageDefinitionId", StartStageDefinitionId },
                {"EndStageDefinitionId", EndStageDefinitionId }
            };
        }

        /// <summary>
        /// Applies new IDs for whichever of the two keys are present; absent keys keep the current
        /// value, and other keys are ignored.
        /// </summary>
        public void UpdateStageDefinitionIds(IDictionary<string, Guid> stageDefIdPropDictionary)
        {
            if (stageDefIdPropDictionary.ContainsKey("StartStageDefinitionId"))
            {
                StartStageDefinitionId = stageDefIdPropDictionary["StartStageDefinitionId"];
            }

            if (stageDefIdPropDictionary.ContainsKey("EndStageDefinitionId"))
            {
                EndStageDefinitionId = stageDefIdPropDictionary["EndStageDefinitionId"];
            }
        }
    }
}
