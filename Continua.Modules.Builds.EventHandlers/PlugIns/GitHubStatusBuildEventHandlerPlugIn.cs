/*
 * Posts commit statuses to the GitHub REST API for build events: a Pending status when the chosen
 * start stage begins, then one final Success, Failure or Error status when the chosen end stage
 * completes, the build waits for promotion, stops or completes. HandlesEvent screens events
 * against the configured stages, and the public Execute maps the event and build result to a
 * status and comment. It then checks the state stored under "gitHubStatus" and "completionEvent"
 * so that only one final status follows a Pending one. The private Execute expands settings and
 * resolves the named Git repositories. ExecuteForBuildRepository turns each remote URL into an
 * owner and repository name, picks the build's commit and hands it to PostStatus.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;

using RestSharp;
using RestSharp.Authenticators;

using Continua.Modules.Builds.API.EventHandlers;
using Continua.Modules.Builds.API.EventHandlers.Arguments;
using Continua.Modules.Builds.API.EventHandlers.Context;
using Continua.Modules.Builds.API.EventHandlers.GetterTypes;
using Continua.Modules.Builds.API.Common;
using Continua.Modules.Builds.Enums;
using Continua.Modules.Builds.EventHandlers.Enums;
using Continua.API.PlugIns;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using Continua.Shared.Utils;
using Continua.Stepping.Common;

namespace Continua.Modules.Builds.EventHandlers.PlugIns
{   
    /// <summary>
    /// The group order attributes control the order of the settings groups in the editor, and the
    /// PlugIn attribute files the handler under "Miscellaneous". The class also takes part in stage
    /// selection through ISelectableStagesPlugIn, whose two methods sit at the end of the class.
    /// </summary>
    [PlugInGroupOrder("Update GitHub Status", 1)]
    [PlugInGroupOrder("When To Run", 2)]
    [PlugInGroupOrder("Comments", 3)]
    [PlugInGroupOrder("Options", 4)]
    [PlugIn("Miscellaneous", "Update GitHub Status", HelpUrlKey = "UpdateGitHubStatusActionHelp", HelpUrlResource = "Continua.Modules.Builds.EventHandlers.Resources")]
    [Serializable]
    public class GitHubStatusBuildEventHandlerPlugIn : BuildEventHandlerPlugIn, ISelectableStagesPlugIn
    {
        #region Variables

        /// <summary>
        /// These event types are the only ones this handler accepts. HandlesEvent rejects any other
        /// type before looking at stages, and GetBuildEventDescription lists these entries in this
        /// order.
        /// </summary>
        private readonly BuildEventType[] _buildEventTypesHandled =
            {
            BuildEventType.OnBeforeStageStart,
            BuildEventType.OnBuildPendingPromotion,
            BuildEventType.OnStageCompleted,
            BuildEventType.OnBuildStopping,
            BuildEventType.OnBuildCompleted
            };

        #endregion

        #region Constructors

        public GitHubStatusBuildEventHandlerPlugIn()
        {
        }

        #endregion

        #region Methods

        public override string GetDescription(IBuildEventHandlerDescriptionContext context)
        {
            // Uses the raw, unexpanded Repositories setting, so any expressions in it appear as
            // typed.
            var repoList = string.Join(", ", Repositories);
            return "Automatically updates the GitHub status for the repositories '" + repoList + "'";
        }

        public override string GetBuildEventDescription(IBuildEventHandlerDescriptionContext context)
        {
            var buildEventList = string.Join(", ", _buildEventTypesHandled.Select(e => "'" + ((IEnumeration)e).DisplayName + "'"));
            // The first group is greedy, so it runs up to the last comma, and only that comma is
            // replaced. For example, "'A', 'B', 'C'" becomes "'A', 'B' and 'C'". The second group
            // keeps its leading space, which is why the replacement has no space after "and".
            buildEventList = Regex.Replace(buildEventList, "^(.+),(.+)$", "$1 and$2");
            return $"Automatically handles the events " + buildEventList;
        }

        public override string GetBuildStatusDescription(IBuildEventHandlerDescriptionContext context)
        {
            return "Automatically handles all build statuses";
        }

        /// <summary>
        /// Acts as a pre-filter before Execute runs. Execute repeats the stage checks and fails if
        /// a stage event slips through.
        /// </summary>
        public override bool HandlesEvent(IBuildEventType buildEventType, IBuildEventArgs buildEventArgs)
        {
            if (!buildEventType.In(_buildEventTypesHandled))
                return false;

            // With CompleteOnWaitingPromotion off, promotion waits are ignored entirely, and the
            // final status comes later from a stage or build completion event.
            if (buildEventType == BuildEventType.OnBuildPendingPromotion && !CompleteOnWaitingPromotion)
                return false;

            // If we know the stage def id we can use it to determine if this event occurred against the stage we want
            if (buildEventArgs is IStageEventArgs stageEventArgs)
            {
                // An empty StartStageDefinitionId means "(first stage)". The event passes if it is
                // the first stage, or if its id matches the one chosen. With an empty setting on
                // any later stage, the id comparison decides, and a real stage id does not equal
                // Guid.Empty, so the event is rejected.
                if (buildEventType == BuildEventType.OnBeforeStageStart)
                {
                    if (StartStageDefinitionId == Guid.Empty)
                    {
                        if (stageEventArgs.IsFirstStage)
                            return true;
                    }
                    if (stageEventArgs.StageDefinitionEditId != StartStageDefinitionId)
                        return false;
                }

                // This is the same rule for the end: an empty EndStageDefinitionId selects the
                // last stage, otherwise only the chosen stage's completion passes.
                if (buildEventType == BuildEventType.OnStageCompleted)
                {
                    if (EndStageDefinitionId == Guid.Empty)
                    {
                        if (stageEventArgs.IsLastStage)
                            return true;
                    }
                    if (stageEventArgs.StageDefinitionEditId != EndStageDefinitionId)
                        return false;
                }
            }

            // Events whose arguments are not stage arguments, such as build completion, stopping
            // and pending promotion, reach here without any stage check.
            return true;
        }

        public override bool HandlesResult(IBuildEventType buildEventType, IBuildEventArgs buildEventArgs)
        {
            return true;
        }

        /// <summary>
        /// Chooses the status and comment for the event, then applies a one-shot rule through the
        /// build event state. It posts Pending freely, and it posts a final status only when the
        /// stored status is still Pending. A successful post stores the new status, and for a final
        /// status also the event name, so that later events skip posting. Example: Pending at start
        /// is stored; OnStageCompleted posts "success"; a later OnBuildCompleted sees a non-Pending
        /// stored value, logs a warning and returns Success without posting.
        /// </summary>
        public override Result Execute(IBuildEventHandlerExecutionContext context, IBuildEventType buildEventType, IBuildEventArgs buildEventArgs)
        {
            string[] commentLines;
            GitHubStatus status;
            var stageEventArgs = buildEventArgs as IStageEventArgs;

            // This is the string form of Pending, used to tell whether the stored status has
            // already become final.
            var prevStatusStr = StringEnum.GetStringValue(GitHubStatus.Pending);
            // A start event ignores any stored status, so a Pending post is never blocked by state
            // from an earlier event in the build.
            var prevStatus = buildEventType == BuildEventType.OnBeforeStageStart
                                 ? null
                                 : context.GetBuildEventState("gitHubStatus");
            // The stored event name is used only in the warning text below.
            var prevEventName = context.GetBuildEventState("completionEvent");

            if (buildEventType == BuildEventType.OnBeforeStageStart)
            {
                if (stageEventArgs == null)
                {
                    if (LogBuildMessages)
                        context.SendLogMessage(new Message(MessageStatusType.Failure, "No stage arguments were provided when running a GitHub status event handler for a stage event"));
                    return Result.Failure;
                }

                // This reverses the HandlesEvent rule. It continues only if the stage id matches
                // StartStageDefinitionId, or if the setting is empty and this is the first stage.
                if (stageEventArgs.StageDefinitionEditId != StartStageDefinitionId &&
                    (!stageEventArgs.IsFirstStage || StartStageDefinitionId != Guid.Empty))
                {
                    if (LogBuildMessages)
                        context.SendLogMessage(new Message(MessageStatusType.Warning, "GitHub status event handler has not been setup to handle this stage"));
                    return Result.Failure;
                }

                commentLines = PendingComment;
                status = GitHubStatus.Pending;
            }
            else if (buildEventType == BuildEventType.OnBuildPendingPromotion)
            {
                // Repeats the HandlesEvent check, so a direct call with the option off does
                // nothing and still reports success.
                if (!CompleteOnWaitingPromotion)
                    return Result.Success;

                commentLines = SuccessComment;
                status = GitHubStatus.Success;
            }
            else if (buildEventType == BuildEventType.OnBuildStopping)
            {
                commentLines = FailureComment;
                status = GitHubStatus.Failure;
            }
            else if (buildEventType == BuildEventType.OnStageCompleted ||
                     buildEventType == BuildEventType.OnBuildCompleted)
            {
                if (buildEventType == BuildEventType.OnStageCompleted && stageEventArgs == null)
                {
                    if (LogBuildMessages)
                        context.SendLogMessage(new Message(MessageStatusType.Failure, "No stage arguments were provided when running a GitHub status event handler for a stage event"));
                    return Result.Failure;
                }

                // Applies the end-stage rule only to stage completion. Build completion has no
                // stage and goes straight to the result mapping.
                if (buildEventType == BuildEventType.OnStageCompleted && stageEventArgs.StageDefinitionEditId != EndStageDefinitionId &&
                    (!stageEventArgs.IsLastStage || EndStageDefinitionId != Guid.Empty))
                {
                    if (LogBuildMessages)
                        context.SendLogMessage(new Message(MessageStatusType.Warning, "GitHub status event handler has not been setup to handle this stage"));
                    return Result.Failure;
                }

                // Only Error maps to the GitHub "error" state. Success and the two
                // pending-promotion results become "success". Every other result, including
                // warnings without a promotion, becomes "failure".
                switch (buildEventArgs.CurrentResult)
                {
                    case Result.Success:
                    case Result.SuccessButPendingPromotion:
                    case Result.WarningsButPendingPromotion:
                        status = GitHubStatus.Success;
                        commentLines = SuccessComment;
                        break;
                    case Result.Error:
                        status = GitHubStatus.Error;
                        commentLines = FailureComment;
                        break;
                    default:
                        status = GitHubStatus.Failure;
                        commentLines = FailureComment;
                        break;
                }
            }
            else
            {
                if (LogBuildMessages)
                    context.SendLogMessage(new Message(MessageStatusType.Failure, "The current build event '{0}' is not supported by the Update GitHub Status handler", buildEventType.DisplayName));
                return Result.Failure;
            }

            // A stored status other than Pending means a final status was already posted for this
            // build, so this event leaves GitHub unchanged. Returning Success keeps the skip from
            // counting as a handler failure.
            if (prevStatus != null && prevStatus != prevStatusStr)
            {
                if (LogBuildMessages)
                    context.SendLogMessage(
                        new Message(
                            MessageStatusType.Warning,
                            "The GitHub status was already been set to '{0}' during the '{1}' event and will not be updated to '{2}' in the '{3}' event",
                            prevStatus,
                            prevEventName,
                            StringEnum.GetStringValue(status),
                            buildEventType.Name));
                return Result.Success;
            }

            // No stored status means no Pending was ever posted, for example when the start stage
            // was skipped. A Success or Failure post is then suppressed, so a commit is not marked
            // complete without first being marked as building.
            if (prevStatus == null && (status == GitHubStatus.Success || status == GitHubStatus.Failure))
            {
                if (LogBuildMessages)
                {
                    context.SendLogMessage(
                        new Message(
                            MessageStatusType.Warning,
                            "Skipping posting a status of '{0}' in the '{1}' event as status was not previously set to Pending", StringEnum.GetStringValue(status),
                            buildEventType.Name));
                }
                return Result.Success;
            }

            // Posts to every resolved repository and records state only if all of them succeed. On
            // failure the stored status stays as it was, so a later event can try again.
            if (Execute(context, commentLines, status, buildEventArgs.BuildId))
            {
                Dictionary<string, string> statePairs = new Dictionary<string, string> { { "gitHubStatus", StringEnum.GetStringValue(status) } };
                // completionEvent is written only for final statuses, so it names the event that
                // closed the status.
                if (status != GitHubStatus.Pending)
                {
                    statePairs.Add("completionEvent", buildEventType.Name);
                }
                context.SetBuildEventState(statePairs);
                return Result.Success;
            }

            return Result.Failure;
        }

        /// <summary>
        /// Expands the settings for this build, checks the credentials, resolves the
        /// comma-separated repository names to enabled Git repositories of the build, and prepares
        /// the link, comment and context once. It then posts for each repository in turn and
        /// returns false on the first repository that fails. Repositories earlier in the list keep
        /// the status already posted to them.
        /// </summary>
        private bool Execute(IBuildEventHandlerExecutionContext context, string[] commentLines, GitHubStatus status, int buildId)
        {
            var buildManager = context.BuildManager;
            var githubUserName = buildManager.ExpandQueryExpressionForBuild(buildId, UserName, true);
            // Password and AccessToken are stored encrypted, as SetProtectedPropertyValue shows.
            // They are decrypted before expansion so that expressions inside them are resolved.
            var githubPwd = buildManager.ExpandQueryExpressionForBuild(buildId, Password.Decrypt(), true);
            var githubAccessToken = buildManager.ExpandQueryExpressionForBuild(buildId, AccessToken.Decrypt(), true);

            string message;
            // Either a full username and password pair or a non-empty access token is enough. A
            // lone username or password without a token is rejected.
            if (string.IsNullOrEmpty(githubUserName) || string.IsNullOrEmpty(githubPwd))
            {
                if (string.IsNullOrEmpty(githubAccessToken))
                {
                    message = "You must provide both a username and password, or an access token to post status information to GitHub";
                    if (LogBuildMessages)
                        context.SendLogMessage(new Message(MessageStatusType.Failure, message));
                    Log.Write.Debug("GitHub Status", $"Error: {message}");
                    return false;
                }
            }

            List<string> repos;
            try
            {
                // Splits the expanded list on commas and drops empty entries. For example,
                // "Main,Tools" gives two names, while "," gives none and fails the check below.
                repos = buildManager.ExpandQueryExpressionForBuild(buildId, Repositories, true).Trim().Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            }
            catch (Exception ex)
            {
                message = $"Error expanding Repositories field '{Repositories}'. Message: {ex.Message}";
                if (LogBuildMessages)
                    context.SendLogMessage(new Message(MessageStatusType.Failure, message));
                Log.Write.Debug("GitHub Status", $"Error: {message}");
                return false;
            }

            if (repos.Count == 0)
            {
                message = "No repositories were specified";
                if (LogBuildMessages)
                    context.SendLogMessage(new Message(MessageStatusType.Failure, message));
                Log.Write.Debug("GitHub Status", $"Error: {message}");
                return false;
            }

            // Where is lazy, so this filter for enabled repositories whose type is "git" (in any
            // case) is applied again for each name in the loop below.
            var validBuildRepos = buildManager.GetEnabledBuildRepositories(buildId).Where(r => string.Equals(r.RepositoryType, "git", StringComparison.OrdinalIgnoreCase));

            var filteredRepositoryInfos = new List<IRepositoryInfo>();
            foreach (var repoName in repos)
            {
                // A name matches only a repository that also has a valid remote URL. If several
                // match, the first one is used.
                var repo = validBuildRepos.Where(r => r.HasMatchingNameAndValidRemoteUrl(repoName)).FirstOrDefault();
                // An unknown name is a warning rather than an error, so the other listed
                // repositories are still processed.
                if (repo == null)
                {
                    message = $"No enabled Git repositories with the name '{repoName}' and a valid remote url were found associated with this build.";
                    if (LogBuildMessages)
                        context.SendLogMessage(new Message(MessageStatusType.Warning, message));
                    Log.Write.Debug("GitHub Status", $"Warning: {message}");
                }
                else
                {
                    filteredRepositoryInfos.Add(repo);
                }
            }

            // The build fails this step only when none of the listed names resolved.
            if (!filteredRepositoryInfos.Any())
            {
                message = "No enabled GitHub repositories were found associated with this build";
                if (LogBuildMessages)
                    context.SendLogMessage(new Message(MessageStatusType.Failure, message));
                Log.Write.Debug("GitHub Status", $"Error: {message}");
                return false;
            }

            // The build's link becomes the status target_url, so the status on GitHub links back
            // to this build.
            var targetUrl = buildManager.ExpandQueryExpressionForBuild(buildId, "$Build.LinkUrl$", false);

            // GitHub will reject this method if the URL is not a valid http(s) address
            try
            {
                var uriTest = new Uri(targetUrl);
                if (uriTest.Scheme != "http" && uriTest.Scheme != "https")
                {
                    // A link with any other scheme, or one the Uri constructor cannot parse
                    // (caught below), is sent as an empty string.
                    targetUrl = string.Empty;
                }
            }
            catch (Exception)
            {
                targetUrl = string.Empty;
            }

            // The comment setting holds multiple lines. They are joined before expansion so that
            // expressions spanning lines still expand, and the 140-character cut is applied to the
            // expanded text.
            var comment = string.Join(Environment.NewLine, commentLines);
            comment = buildManager.ExpandQueryExpressionForBuild(buildId, comment, true);
            comment = comment.SafeSubstring(0, 140); // GitHub won't accept any comments longer than this.

            var contextLabel = buildManager.ExpandQueryExpressionForBuild(buildId, ContextLabel, true);
            // An empty or whitespace label falls back to "default", so a status is still posted
            // under a named context.
            if (string.IsNullOrWhiteSpace(contextLabel))
                contextLabel = "default";

            // get the list of changesets for this build
            IList<IChangesetInfo> buildChangesets = buildManager.GetBuildById(buildId).Changesets;

            // The build's changesets are fetched once above and shared by all repositories. Each
            // call picks out its own repository's changesets by id.
            foreach (var repo in filteredRepositoryInfos)
            {
                if (!ExecuteForBuildRepository(
                    context,
                    comment,
                    status,
                    contextLabel,
                    githubUserName,
                    githubPwd,
                    githubAccessToken,
                    buildChangesets,
                    repo,
                    targetUrl))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns true both after a successful post and when the repository should be skipped
        /// quietly (no URL, an unparsable URL, a file path, or no changeset for this repository).
        /// Returns false for a URL without an owner and name, a pull request lookup failure or a
        /// failed post, which stops the caller's loop.
        /// </summary>
        private bool ExecuteForBuildRepository(
            IBuildEventHandlerExecutionContext context,
            string comment,
            GitHubStatus status,
            string contextLabel,
            string userName,
            string pwd,
            string accessToken,
            IList<IChangesetInfo> buildChangesets,
            IRepositoryInfo repo,
            string targetUrl)
        {
            if (LogBuildMessages)
                context.SendLogMessage(new Message(MessageStatusType.Log, "Processing Continua repository '{0}' ", repo.Name));

            string errorMessage;

            var repoUrl = repo.NormalisedRepositoryUrl;

            if (string.IsNullOrWhiteSpace(repoUrl))
            {
                errorMessage = $"The Url for Repository '{repo.Name}' is empty";
                if (LogBuildMessages)
                    context.SendLogMessage(new Message(MessageStatusType.Warning, errorMessage));
                Log.Write.Debug("GitHub Status", $"Warning: {errorMessage}");
                // Repositories which are not GitHub repositories will not have a URL and should be skipped with no error.
                return true;
            }

            // Trimming comes before the prefix test and URI parsing, so surrounding whitespace in
            // the stored URL does not affect either.
            repoUrl = repoUrl.Trim();

            // SSH data urls for GitHub repositories should be in the format of 'git@github.com:username/project.git', which needs changing to 'ssh://git@github.com/username/project.git'.
            if (repoUrl.StartsWith("git@", StringComparison.InvariantCultureIgnoreCase))
                repoUrl = "ssh://" + repoUrl.Replace(":", "/");

            if (!Uri.TryCreate(repoUrl, UriKind.Absolute, out Uri uri))
            {
                errorMessage = $"The Url '{repoUrl}' for Repository '{repo.Name}' is not valid";
                if (LogBuildMessages)
                    context.SendLogMessage(new Message(MessageStatusType.Warning, errorMessage));
                Log.Write.Debug("GitHub Status", $"Warning: {errorMessage}");
                return true;
            }

            // File URIs are local paths with no GitHub owner, so the repository is skipped and the
            // loop carries on.
            if (uri.IsFile)
            {
                // Repositories which are plain file system paths will not be GitHub repos and should be skipped with no error.
                errorMessage = $"Repository '{repo.Name}' with Url '{repoUrl}' is not a GitHub repository";
                if (LogBuildMessages)
                    context.SendLogMessage(new Message(MessageStatusType.Warning, errorMessage));
                Log.Write.Debug("GitHub Status", $"Error: {errorMessage}");
                return true;
            }

            string owner, repoName;
            try
            {
                var segments = uri.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                if (segments.Length < 2)
                {
                    errorMessage = $"The repository url '{repoUrl}' for repository '{repo.Name}' is not a valid GitHub url";
                    if (LogBuildMessages)
                        context.SendLogMessage(new Message(MessageStatusType.Failure, errorMessage));
                    Log.Write.Debug("GitHub Status", $"Error: {errorMessage}");
                    return false;
                }

                owner = segments[0];
                repoName = segments[1];
            }
            catch (Exception ex)
            {
                errorMessage = $"Error in repository url, possibly not GitHub? Details: {ex.Message}";
                if (LogBuildMessages)
                    context.SendLogMessage(new Message(MessageStatusType.Failure, errorMessage));
                Log.Write.Debug("GitHub Status", $"Error: {errorMessage}");
                return false;
            }

            // Picks this repository's latest changeset in the build: the highest OrderNumber, with
            // the latest Created breaking ties. If the build has no changeset for the repository,
            // nothing is posted and the method returns true.
            IChangesetInfo buildChangeset = buildChangesets.Where((c) => c.RepositoryId == repo.Id)
                .OrderBy((c) => c.OrderNumber)
                .ThenBy((c) => c.Created)
                .LastOrDefault();

            if (buildChangeset != null)
            {
                var commit = buildChangeset.RepositoryChangeId;
                // A branch starting with "pr/" is a pull request. The status is posted to the pull
                // request's head commit from GitHub, not to the stored change id.
                if (buildChangeset.Branch.StartsWith("pr/"))
                {
                    //For Pull Requests, get the head commit id of the pull request from GitHub.
                    if (GetPullRequestCommit(owner, repoName, buildChangeset.Branch, userName, pwd, accessToken, out string getCommitMessage))
                    {
                        commit = getCommitMessage;
                    }
                    else
                    {
                        errorMessage = $"An error occurred while getting the revision for a pull request: {getCommitMessage}";
                        if (LogBuildMessages)
                            context.SendLogMessage(new Message(MessageStatusType.Failure, errorMessage));
                        Log.Write.Debug("GitHub Status", $"Error: {errorMessage}");
                        return false;
                    }
                }

                if (!PostStatus(context, status, contextLabel, commit, owner, repoName, userName, pwd, accessToken, comment, targetUrl))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Looks up a pull request by number and returns its head commit SHA through message. On
        /// failure, message holds GitHub's "message" field or the raw response body. For example,
        /// branch "pr/42" requests /repos/owner/repo/pulls/42.
        /// </summary>
        private bool GetPullRequestCommit(
            string owner,
            string repoName,
            string branch,
            string username,
            string password,
            string accesstoken,
            out string message)
        {
            message = string.Empty;
            // Removes the first three characters, "pr/", so the rest must be the pull request
            // number the API expects.
            branch = branch.SafeSubstring(3); // strip off the leading "pr/"

            var apiClient = new RestClient();

            if (string.IsNullOrWhiteSpace(GitHubUrl) || !Uri.TryCreate(GitHubUrl.Trim(), UriKind.Absolute, out Uri apiBaseUri))
            {
                message = $"The GitHub API Url '{GitHubUrl}' is invalid";
                return false;
            }

            apiClient.BaseUrl = apiBaseUri;
            var apiRequest = new RestRequest();

            // A username with a password selects basic authentication. Otherwise the token is
            // sent in the Authorization header.
            if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
                apiClient.Authenticator = new HttpBasicAuthenticator(username, password);
            else
                apiRequest.AddHeader("Authorization", $"token {accesstoken}");

            apiRequest.Resource = $"/repos/{owner}/{repoName}/pulls/{branch}";

            // The response is deserialised into PullRequestInfo, and only head.sha is read from
            // it.
            var response = apiClient.Execute<PullRequestInfo>(apiRequest);

            if (response == null)
                return false;

            // Any status other than 200 OK counts as failure. For example, an unknown pull request
            // number or bad credentials both land here.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                var postResponse = response.Content.FromJson<Dictionary<string, string>>();
                message = postResponse.ContainsKey("message") ? postResponse["message"] : response.Content;
                return false;
            }

            message = response.Data.head.sha;

            return true;
        }

        /// <summary>
        /// Sends POST /repos/{owner}/{repo}/statuses/{commit} with the state, description, target
        /// URL and context. Only 201 Created counts as success. The call is wrapped in a build log
        /// message group that is opened here and closed in the finally block. Failures are logged
        /// at Failure level whatever LogBuildMessages is set to, and they return false, not throw.
        /// </summary>
        protected bool PostStatus(IBuildEventHandlerExecutionContext context, GitHubStatus status, string contextLabel, string commit, string owner, string repo, string username, string password, string accesstoken, string comment, string linkUrl)
        {
            var apiClient = new RestClient();

            if (string.IsNullOrWhiteSpace(GitHubUrl) || !Uri.TryCreate(GitHubUrl.Trim(), UriKind.Absolute, out Uri apiBaseUri))
            {
                if (LogBuildMessages)
                    context.SendLogMessage(new Message(MessageStatusType.Failure, $"The GitHub API Url '{GitHubUrl}' is invalid"));
                return false;
            }

            apiClient.BaseUrl = apiBaseUri;
            // A User-Agent is set on this client so that every status request carries one.
            apiClient.UserAgent = "ContinuaCI";
            var apiRequest = new RestRequest();

            // The same authentication choice as in GetPullRequestCommit: basic authentication when
            // a username and password exist, otherwise the token header.
            if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
                apiClient.Authenticator = new HttpBasicAuthenticator(username, password);
            else
                apiRequest.AddHeader("Authorization", $"token {accesstoken}");

            apiRequest.Resource = $"/repos/{owner}/{repo}/statuses/{commit}";

            // The group is opened whatever LogBuildMessages is set to, so the "Updating status"
            // heading always appears in the build log.
            var statusGroup = new MessageGroup(MessageGroupType.Start, MessageStatusType.Log, "Updating status");
            var statusGroupSucceeded = false;

            context.SendLogMessage(statusGroup);

            try
            {
                if (LogBuildMessages)
                {
                    context.SendLogMessage(new Message(MessageStatusType.Log, $"Owner : {owner}"));
                    context.SendLogMessage(new Message(MessageStatusType.Log, $"Repository : {repo}"));
                    context.SendLogMessage(new Message(MessageStatusType.Log, $"Commit : {commit}"));
                    context.SendLogMessage(new Message(MessageStatusType.Log, $"Comment : {comment}"));
                    context.SendLogMessage(new Message(MessageStatusType.Log, $"Link : {linkUrl}"));
                    context.SendLogMessage(new Message(MessageStatusType.Log, $"Context : {contextLabel}"));
                }

                // GitHub expects lowercase state names, so the enum name is lowercased. For
                // example, Success becomes "success" and Pending becomes "pending".
                var body = new
                {
                    state = status.ToString().ToLower(),
                    description = comment,
                    target_url = linkUrl,
                    context = contextLabel
                };
                apiRequest.RequestFormat = DataFormat.Json;
                apiRequest.Method = Method.POST;
                apiRequest.AddJsonBody(body);

                var response = apiClient.Execute(apiRequest);

                // The error text grows with each piece of detail the response holds: status code,
                // description, body and transport error.
                if (response.StatusCode != HttpStatusCode.Created)
                {
                    var errorMessage = $"Failed to post status update to GitHub API at {GitHubUrl}. Status: {response.StatusCode}";
                    if (!string.IsNullOrWhiteSpace(response.StatusDescription))
                        errorMessage = $"{errorMessage} - {response.StatusDescription}.";
                    if (!string.IsNullOrWhiteSpace(response.Content))
                        errorMessage = $"{errorMessage} Response: {response.Content}.";
                    if (!string.IsNullOrWhiteSpace(response.ErrorMessage))
                    {
                        errorMessage = $"{errorMessage} Error message: {response.ErrorMessage}";
                        // A TLS handshake failure gets a hint about the server's allowed security
                        // protocols.
                        if (response.ErrorMessage.Contains("SSL/TLS"))
                        {
                            errorMessage += " This may be because your server allows weak cryptographic standards. You can restrict cryptographic standards by setting the Continua.Service.SecurityProtocolType app setting in the server configuration file to Tls|Tls11|Tls12";
                        }
                    }
                    context.SendLogMessage(new Message(MessageStatusType.Failure, errorMessage));
                    Log.Write.Debug("GitHub Status", $"Error: {errorMessage}");
                    return false;
                }
                else
                {
                    if (LogBuildMessages)
                        context.SendLogMessage(new Message(MessageStatusType.Success, "Status updated OK."));
                    statusGroupSucceeded = true;
                }
            }
            catch (Exception ex)
            {
                var errorMessage = $"Error posting status update to GitHub API at {GitHubUrl}. Message: {ex.Message}";
                context.SendLogMessage(new Message(MessageStatusType.Failure, errorMessage));
                Log.Write.Debug("GitHub Status", $"Error: {errorMessage}");
                return false;
            }
            finally
            {
                // statusGroupSucceeded is set only after a 201 response. Every other path closes
                // the group with a Failure status.
                if (LogBuildMessages)
                    context.SendLogMessage(new MessageGroup(MessageGroupType.Finish, statusGroupSucceeded ? MessageStatusType.Success : MessageStatusType.Failure, string.Empty));
            }

            return true;
        }
        #endregion

        #region Properties

        /// <summary>
        /// The DataMember orders fix the serialised order of the settings, and the orders are not
        /// consecutive. Expandable settings are passed through ExpandQueryExpressionForBuild before
        /// use.
        /// </summary>
        [DataMember(Order = 1)]
        [PlugInProperty(
            "GitHub",
            "GitHub API URL",
            Type = PlugInPropertyType.GeneralTextBox,
            Expandable = true,
            Validation = PluginValidationType.Url,
            Description = "GitHub API URL, leave default unless using GitHub Enterprise.",
            Default = "https://api.github.com",
            PlaceHolderText = "https://api.github.com")]
        public string GitHubUrl { get; set; }

        [DataMember(Order = 2)]
        [PlugInProperty(
            "GitHub",
            "Username",
            Type = PlugInPropertyType.GeneralTextBox,
            Expandable = true,
            IsUserNameField = true,
            Description = "GitHub Username")]
        public string UserName { get; set; }

        /// <summary>
        /// Held encrypted. SetProtectedPropertyValue encrypts incoming values, and the private
        /// Execute decrypts before use.
        /// </summary>
        [DataMember(Order = 3)]
        [PlugInProperty(
            "GitHub",
            "Password",
            Type = PlugInPropertyType.Password,
            HasAssociatedUserNameField = true,
            Expandable = true,
            Description = "GitHub Password - specify username/password or Access Token.")]
        public string Password { get; set; }

        /// <summary>
        /// Used only when the username or password is empty. It is sent as "token {value}" in the
        /// Authorization header.
        /// </summary>
        [DataMember(Order = 5)]
        [PlugInProperty(
            "GitHub",
            "Access Token",
            Type = PlugInPropertyType.Password,
            Expandable = true,
            HasAssociatedUserNameField = true,
            Description = "GitHub API access token.")]
        public string AccessToken { get; set; }

        /// <summary>
        /// Each comment is an array of lines, joined with newlines and expanded before the
        /// 140-character cut. All three comments are required.
        /// </summary>
        [DataMember(Order = 8)]
        [PlugInProperty(
            "GitHub",
            "Pending Comment",
            "Comments",
            Type = PlugInPropertyType.TextArea,
            Expandable = true,
            IsRequired = true,
            Description = "Note, Max 140 characters will be used.",
            Default = "Continua CI Build $Project.Name$::$Configuration.Name$ - $Build.Version$ is Building.")]
        public String[] PendingComment { get; set; }

        [DataMember(Order = 9)]
        [PlugInProperty(
            "GitHub",
            "Failure Comment",
            "Comments",
            Type = PlugInPropertyType.TextArea,
            Expandable = true,
            IsRequired = true,
            Description = "Note, Max 140 characters will be used.",
            Default = "Continua CI Build $Project.Name$::$Configuration.Name$ - $Build.Version$ Failed.")]
        public String[] FailureComment { get; set; }

        [DataMember(Order = 10)]
        [PlugInProperty(
            "GitHub",
            "Success Comment",
            "Comments",
            Type = PlugInPropertyType.TextArea,
            Expandable = true,
            IsRequired = true,
            Description = "Note, Max 140 characters will be used.",
            Default = "Continua CI Build $Project.Name$::$Configuration.Name$ - $Build.Version$ Successful.")]
        public String[] SuccessComment { get; set; }

        /// <summary>
        /// A comma-separated list of Continua repository names. It is expanded per build, so
        /// expressions can produce the list.
        /// </summary>
        [DataMember(Order = 11)]
        [PlugInProperty(
            "GitHub",
            "Repositories",
            Type = PlugInPropertyType.GeneralTextBox,
            Expandable = true,
            IsRequired = true,
            Description = "The Continua Repository names to apply this status to (separated by commas).")]
        public String Repositories { get; set; }

        /// <summary>
        /// Sent as the status context. GitHub keeps one status per context for each commit, so
        /// different labels let several configurations report on the same commit side by side.
        /// </summary>
        [DataMember(Order = 12)]
        [PlugInProperty(
            "Behaviour",
            "Context",
            Type = PlugInPropertyType.GeneralTextBox,
            IsRequired = false,
            Expandable = true,
            PlaceHolderText = "$Configuration.Name$",
            Description = "A label to differentiate this status from the status of other configurations building the same repositories."
            )]
        public string ContextLabel { get; set; }

        [DataMember(Order = 13)]
        [PlugInProperty(
            "GitHub",
            "Wait for results",
            "Options",
            Type = PlugInPropertyType.Boolean,
            Default = "True"
            )]
        public override bool WaitForResult { get; set; }

        /// <summary>
        /// These options appear only when WaitForResult is true. LogBuildMessages controls most
        /// build log output, but post failures are logged whatever its value.
        /// </summary>
        [DataMember(Order = 14)]
        [VisibilityRule("WaitForResult", PlugInRuleOperator.Equal, "true")]
        [PlugInProperty(
            "Behaviour",
            "Fail build on error",
            "Options" ,
            Type = PlugInPropertyType.Boolean,
            Default = "False"
            )]
        public override bool FailBuildOnError { get; set; }

        [DataMember(Order = 15)]
        [VisibilityRule("WaitForResult", PlugInRuleOperator.Equal, "true")]
        [PlugInProperty(
            "Behaviour",
            "Log build messages",
            "Options",
            Type = PlugInPropertyType.Boolean,
            Default = "True"
            )]
        public override bool LogBuildMessages { get; set; }

        /// <summary>
        /// Guid.Empty, the blank "(first stage)" choice, means the first stage of the build. It is
        /// checked in both HandlesEvent and Execute.
        /// </summary>
        [DataMember(Order = 16)]
        [PlugInProperty("When To Run",
            "Start Stage",
            "When To Run",
            Description = "Post Pending status at the start of this stage.",
            Type = PlugInPropertyType.DropdownList,
            ValueOptionsGetterType = typeof(StagePropertyValueOptionsGetterType),
            ValueOptionsGetterBlankSelectionText = "(first stage)"
            )]
        public virtual Guid StartStageDefinitionId { get; set; }

        /// <summary>
        /// Guid.Empty, the blank "(last stage)" choice, means the last stage of the build.
        /// </summary>
        [DataMember(Order = 17)]
        [PlugInProperty("When To Run",
            "End Stage",
            "When To Run",
            Description = "Post Success or Failure status at the end of this stage.",
            Type = PlugInPropertyType.DropdownList,
            ValueOptionsGetterType = typeof(StagePropertyValueOptionsGetterType),
            ValueOptionsGetterBlankSelectionText = "(last stage)"
            )]
        public virtual Guid EndStageDefinitionId { get; set; }

        /// <summary>
        /// When true, a build waiting for promotion posts Success straight away. Any later
        /// completion event is then skipped by the one-shot rule in Execute.
        /// </summary>
        [DataMember(Order = 18)]
        [PlugInProperty("When To Run",
            "Complete on waiting promotion",
            "When To Run",
            Description = "Post Success or Failure status if any stage is waiting promotion.",
            Type = PlugInPropertyType.Boolean,
            Default = "True"
            )]
        public virtual bool CompleteOnWaitingPromotion { get; set; }
        #endregion

        #region Interface Implements

        /// <summary>
        /// Returns the stored value as it is, which for Password and AccessToken is the encrypted
        /// form. Other names go to the base class.
        /// </summary>
        public override bool GetEncryptedPropertyValue(string propertyName, out string value)
        {
            if (propertyName.Equals(nameof(Password), StringComparison.OrdinalIgnoreCase))
            {
                value = Password;
                return true;
            }
            else if (propertyName.Equals(nameof(AccessToken), StringComparison.OrdinalIgnoreCase))
            {
                value = AccessToken;
                return true;
            }

            return base.GetEncryptedPropertyValue(propertyName, out value);
        }

        /// <summary>
        /// Encrypts incoming values for the two secret settings, so the properties never hold plain
        /// text set through this path.
        /// </summary>
        public override bool SetProtectedPropertyValue(string propertyName, string value)
        {
            if (propertyName.Equals(nameof(Password), StringComparison.OrdinalIgnoreCase))
            {
                Password = value.Encrypt();
                return true;
            }
            else if (propertyName.Equals(nameof(AccessToken), StringComparison.OrdinalIgnoreCase))
            {
                AccessToken = value.Encrypt();
                return true;
            }

            return base.SetProtectedPropertyValue(propertyName, value);
        }

        /// <summary>
        /// The property names are used as keys, so UpdateStageDefinitionIds can map values back to
        /// the same properties.
        /// </summary>
        public IDictionary<string, Guid> GetStageDefinitionIds()
        {
            return new Dictionary<string, Guid>
            {
                { nameof(StartStageDefinitionId), StartStageDefinitionId },
                { nameof(EndStageDefinitionId), EndStageDefinitionId }
            };
        }

        /// <summary>
        /// Only keys that are present are applied, so a dictionary holding just one id leaves the
        /// other stage setting unchanged.
        /// </summary>
        public void UpdateStageDefinitionIds(IDictionary<string, Guid> stageDefIdPropDictionary)
        {
            if (stageDefIdPropDictionary.ContainsKey(nameof(StartStageDefinitionId)))
                StartStageDefinitionId = stageDefIdPropDictionary[nameof(StartStageDefinitionId)];

            if (stageDefIdPropDictionary.ContainsKey(nameof(EndStageDefinitionId)))
                EndStageDefinitionId = stageDefIdPropDictionary[nameof(EndStageDefinitionId)];
        }

        #endregion
    }
}
