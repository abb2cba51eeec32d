/*
 * Static HTML helpers for build-related MVC views. They render project and configuration links for
 * whatever uses a repository or shared resource, map build states to CSS classes and titles, and
 * compose a build's status message HTML. They also compute how long each status lasted, render
 * prompts for configuration variables, fold posted form values back into variable strings, and
 * turn plain text into HTML with clickable links. The only shared state is two static readonly
 * regex instances built from constants. GetBuildMessageBody depends on InQuietPeriod,
 * GetActionIconName and GenerateExtraLines, and returns overflow lines through its out parameter.
 */
using System.Text.RegularExpressions;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Common;
using Continua.Web.PlugIn;
using System.Web.Helpers;
using Continua.Variables.Common.DataTransferObjects;
using Continua.Common.Services.DataTransferObjects;
using System;
using System.Web;
using Continua.Web;
using System.Linq;
using System.Text;
using System.Web.Mvc;
using System.Web.Mvc.Html;
using Continua.Web.Models;
using System.Collections.Generic;
using Web = Continua.Web;
using Continua.Web.Utils;
using Continua.API.PlugIns;
using Continua.Common.Enums;
using Continua.Shared.Extensions;
using Continua.Shared.Utils;

namespace Continua.Web.Builds
{
    public static class Helpers
    {
        /// <summary>
        /// Matches any single non-word character; GetActionIconName replaces each one with an
        /// underscore, so "Run Tests" becomes "run_tests.png".
        /// </summary>
        static readonly Regex _actionIconRegex = new Regex(@"\W");
        private const string _linkPattern = @"(?:(?:https?|ftp|file):\/\/|www\.|ftp\.)(?:\([-A-Z0-9+&@#\/%=~_|$?!:,.]*\)|[-A-Z0-9+&@#\/%=~_|$?!:,.])*(?:\([-A-Z0-9+&@#\/%=~_|$?!:,.]*\)|[A-Z0-9+&@#\/%=~_|$])";
        /// <summary>
        /// IgnoreCase is required because the character classes in the pattern list only uppercase
        /// letters.
        /// </summary>
        static readonly Regex linkRegex = new Regex(_linkPattern, RegexOptions.Compiled | RegexOptions.IgnoreCase);
        /// <summary>
        /// Groups configurations by project, ordered by project key, and writes each project link
        /// followed by its configuration links. An example output is "P1: c1, c2 - P2: c3". Names
        /// are HTML-encoded and URLs come from url.Action. Configurations is enumerated without a
        /// null check here.
        /// </summary>
        public static HtmlString UsedBy(this RepositoryDTO repository, UrlHelper url)
        {
            var sb = new StringBuilder();
            var group = repository.Configurations.GroupBy(x => x.Project).OrderBy(x => x.Key);
            // Puts the " - " separator before every project except the first.
            var isFirstProject = true;
            foreach (var project in group)
            {
                if (!isFirstProject)
                {
                    sb.Append(" - ");
                }
                isFirstProject = false;
                sb.AppendFormat("<a href=\"{0}\">{1}</a>: ", url.Action("index", "projects", new { slug = project.Key.Slug }), HttpUtility.HtmlEncode(project.Key.Name));
                // Reset for each project so that commas appear only between configurations of the
                // same project.
                var isFirstConfiguration = true;
                foreach (var config in project)
                {
                    if (!isFirstConfiguration)
                    {
                        sb.Append(", ");
                    }
                    isFirstConfiguration = false;
                    sb.AppendFormat("<a href=\"{0}\">{1}</a>", url.Action("view", "configurations", new { slug = project.Key.Slug, id = config.Name }), HttpUtility.HtmlEncode(config.Name));
                }
            }
            return new HtmlString(sb.ToString());
        }

        /// <summary>
        /// Produces the same output format as the repository overload, but a null Configurations
        /// yields an empty HtmlString.
        /// </summary>
        public static HtmlString UsedBy(this SharedResourceDTO sharedResource, UrlHelper url)
        {
            var sb = new StringBuilder();
            if (sharedResource.Configurations != null)
            {
                var group = sharedResource.Configurations.GroupBy(x => x.Project).OrderBy(x => x.Key);
                var isFirstProject = true;
                foreach (var project in group)
                {
                    if (!isFirstProject)
                    {
                        sb.Append(" - ");
                    }
                    isFirstProject = false;
                    sb.AppendFormat("<a href=\"{0}\">{1}</a>: ", url.Action("index", "projects", new { slug = project.Key.Slug }), HttpUtility.HtmlEncode(project.Key.Name));
                    var isFirstConfiguration = true;
                    foreach (var config in project)
                    {
                        if (!isFirstConfiguration)
                        {
                            sb.Append(", ");
                        }
                        isFirstConfiguration = false;
                        sb.AppendFormat("<a href=\"{0}\">{1}</a>", url.Action("view", "configurations", new { slug = project.Key.Slug, id = config.Name }), HttpUtility.HtmlEncode(config.Name));
                    }
                }
            }
            return new HtmlString(sb.ToString());
        }

        /// <summary>
        /// Handles three cases. With neither project nor configuration it writes plain "Global".
        /// With a project only it writes a project link followed by ": ". Otherwise it writes a
        /// link to the configuration view, which also reads project.Slug.
        /// </summary>
        public static HtmlString RepoOwner(this RepositoryDTO repository, UrlHelper url)
        {
            var sb = new StringBuilder();
            var project = repository.Project;
            var config = repository.Configuration;
            if (project == null && config == null)
            {
                sb.Append("Global");
            }
            else if (project != null && config == null)
            {
                sb.AppendFormat("<a href=\"{0}\">{1}</a>: ", url.Action("index", "projects", new { slug = project.Slug }), HttpUtility.HtmlEncode(project.Name));
            }
            else
            {
                sb.AppendFormat("<a href=\"{0}\">{1}</a>", url.Action("view", "configurations", new { slug = project.Slug, name = config.Name }), HttpUtility.HtmlEncode(config.Name));
            }
            return new HtmlString(sb.ToString());
        }

        /// <summary>
        /// An active quiet period is checked against DateTime.UtcNow, so QuietPeriodExpiry is
        /// treated as UTC. The switch then buckets the states into error, queued, executing,
        /// pending-promotion, success and stopped classes. Any state not listed falls through to
        /// "notificationUnknown".
        /// </summary>
        public static string GetBuildCssClass(this HtmlHelper helper, BuildDTO build)
        {
            if (build.QuietPeriodExpiry.HasValue && DateTime.UtcNow < build.QuietPeriodExpiry.Value)
            {
                if (build.State == BuildState.Queued || build.State == BuildState.PassedVerification || build.State == BuildState.PassedOverride)
                {
                    return "notificationQueued";
                }
            }
            switch (build.State)
            {
                case BuildState.Error:
                case BuildState.Failed:
                    return "notificationError";
                case BuildState.CaptureFailed:
                case BuildState.VerificationFailed:
                    return "notificationError";
                case BuildState.Pending:
                case BuildState.Queued:
                case BuildState.PreProcessing:
                case BuildState.Capturing:
                case BuildState.WaitingForDependencies:
                case BuildState.WaitingForAgent:
                case BuildState.PassedVerification:
                case BuildState.PassedOverride:
                    return "notificationQueued";
                case BuildState.Building:
                case BuildState.Verifying:
                case BuildState.PostProcessing:
                    return "notificationExecuting";
                case BuildState.PromotionPending:
                    return "notificationPendingPromotion";
                case BuildState.Successful:
                case BuildState.Promoted:
                    return "notificationSuccess";
                case BuildState.Cancelled:
                case BuildState.PromotionCancelled:
                case BuildState.PromotionFailed:
                    return "notificationStopped";
                default:
                    return "notificationUnknown";
            }
        }

        /// <summary>
        /// Regex.Replace throws on a null input, so callers must pass a non-null action type.
        /// </summary>
        private static string GetActionIconName(string value)
        {
            value = _actionIconRegex.Replace(value, "_");
            return value.ToLower() + ".png";
        }

        /// <summary>
        /// Returns "In Quiet Period" only while InQuietPeriod is true, and an empty string
        /// otherwise.
        /// </summary>
        public static string GetBuildStatusTitle(this HtmlHelper helper, BuildDTO build)
        {
            if (!InQuietPeriod(build))
            {
                return string.Empty;
            }
            return "In Quiet Period";
        }

        /// <summary>
        /// Returns true only when the expiry lies in the future and the state is Queued or
        /// PassedVerification. PassedOverride is not included here, although GetBuildCssClass
        /// includes it.
        /// </summary>
        private static bool InQuietPeriod(BuildDTO build)
        {
            if (build.QuietPeriodExpiry.HasValue && DateTime.UtcNow < build.QuietPeriodExpiry.Value)
            {
                return build.State == BuildState.Queued || build.State == BuildState.PassedVerification;
            }
            return false;
        }

        private static void GenerateExtraLines(ref string extraLines, ref string messageBody, string statusMessage)
        {
            var lines = statusMessage.Split('\n');
            // Split always returns at least one element, so this is true only when the message
            // contains a '\n'.
            if (lines.Count() > 1)
            {
                for(var i = 1; i < lines.Length; i++)
                {
                    if (i < 3)
                    {
                        messageBody += "<br />";
                        messageBody += lines[i];
                    }
                    else
                    {
                        extraLines += lines[i];
                        if (i < (lines.Length - 1))
                        {
                            extraLines += "<br />";
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds an HTML fragment marked with a leading "#HTML:". During a quiet period it shows
        /// the expiry time and an end-quiet-period link. Otherwise it shows the status message, the
        /// running action and its message, an agent-compatibility link and a failed-stage link.
        /// Lines beyond the third of each message are returned through extraLines.
        /// </summary>
        public static string GetBuildMessageBody(this HtmlHelper helper, BuildDTO build, TimeZoneOffsetInfo timeZoneOffsetInfo, out string extraLines)
        {
            var inQuietPeriod = InQuietPeriod(build);
            var result = "#HTML:";
            extraLines = string.Empty;

            if (inQuietPeriod)
            {
                // QuietPeriodExpiry.Value is present here because InQuietPeriod returns true only
                // when HasValue is set.
                result += string.Format("In quiet period until {0}. ", build.QuietPeriodExpiry.Value.ToClientTime(timeZoneOffsetInfo));
                // Targets the endquietperiod action on the current controller with the build id.
                // The returned MvcHtmlString is concatenated as its string form.
                result += helper.ActionLink("[End Quiet Period]", "endquietperiod", new { id = build.Id }, new { @class = "endQuietPeriod queryLink" });
            }
            else
            {
                var statusMessageInSpecifiedTimeZone = string.Empty;
                var firstLineStatusMessageInSpecifiedTimeZone = string.Empty;
                if (!string.IsNullOrEmpty(build.StatusMessage))
                {
                    // The raw status message is first passed through
                    // DatePickerUtils.FormatStringWithDate with the client's time zone offset
                    // info.
                    statusMessageInSpecifiedTimeZone = DatePickerUtils.FormatStringWithDate(timeZoneOffsetInfo, build.StatusMessage);

                    // Strips the message's own "#HTML:" marker so it is not repeated inside
                    // result, which already begins with one.
                    if (statusMessageInSpecifiedTimeZone.StartsWith("#HTML:"))
                    {
                        statusMessageInSpecifiedTimeZone = statusMessageInSpecifiedTimeZone.SafeSubstring("#HTML:".Length);
                    }

                    // Only the first line goes into the status span; the remaining lines are
                    // distributed later by GenerateExtraLines.
                    firstLineStatusMessageInSpecifiedTimeZone = statusMessageInSpecifiedTimeZone.GetFirstLine();
                }
                // Adds the icon for the running action, looked up by action type under
                // /content/images/action_icons. The action name is HTML-encoded, while status
                // message lines are inserted as they are.
                if (build.RunningActionId.HasValue)
                {
                    var actionIconName = GetActionIconName(build.RunningActionType);
                    result += "<span class='statusMessage'>" + firstLineStatusMessageInSpecifiedTimeZone + "</span>" +
                        "<br/><span class='statusMessage'>Current action : </span><img src='/content/images/action_icons/" + actionIconName + "' />&nbsp;" +
                        "<span>" +
                        HttpUtility.HtmlEncode(build.RunningActionName) + "</span>";
                    GenerateExtraLines(ref extraLines, ref result, statusMessageInSpecifiedTimeZone);

                    // With no action message, only a line break is added after the action block.
                    if (string.IsNullOrEmpty(build.RunningActionMessage))
                    {
                        result += "<br />";
                    }
                    else
                    {
                        var actionStatusMessageInSpecifiedTimeZone = DatePickerUtils.FormatStringWithDate(timeZoneOffsetInfo, build.RunningActionMessage);
                        if (actionStatusMessageInSpecifiedTimeZone.StartsWith("#HTML:"))
                        {
                            actionStatusMessageInSpecifiedTimeZone = actionStatusMessageInSpecifiedTimeZone.SafeSubstring("#HTML:".Length);
                        }
                        var firstLineactionStatusMessageInSpecifiedTimeZone = actionStatusMessageInSpecifiedTimeZone.GetFirstLine();
                        result += "<br /><span class='actionStatusMessage'>" + firstLineactionStatusMessageInSpecifiedTimeZone + "</span>";
                        // Uses the same extraLines as the earlier call, so the action message's
                        // overflow lines are appended after the status message's overflow lines.
                        GenerateExtraLines(ref extraLines, ref result, actionStatusMessageInSpecifiedTimeZone);
                    }
                }
                else if (!string.IsNullOrEmpty(build.StatusMessage))
                {
                    result += "<span class='statusMessage'>" + firstLineStatusMessageInSpecifiedTimeZone + "</span> ";

                    GenerateExtraLines(ref extraLines, ref result, statusMessageInSpecifiedTimeZone);
                }

                // The compatibility list link appears only for builds waiting in the free or
                // failed queue that have no compatible agent. It routes to the agents action of
                // configurations by configuration name.
                if (!build.HasCompatibleAgent && build.SummaryState.In(BuildSummaryState.FreeQueue, BuildSummaryState.FailedQueue))
                {
                    var compatibleAgentsLink = helper.ActionLink("[Agent Compatibility list]", "agents", "configurations", new { id = build.Configuration.Name }, new { @class = "queryLink" });
                    result += string.Format(" {0}", compatibleAgentsLink);
                }

                // Queue states and FreeBuild get no failed-stage link. Otherwise LastOrDefault
                // picks the last stage in Stages order whose state is Failed and links to its log.
                if (!build.SummaryState.In(BuildSummaryState.FreeBuild, BuildSummaryState.FreeQueue, BuildSummaryState.FailedQueue))
                {
                    var failedStage = build.Stages.LastOrDefault(x => x.State == BuildState.Failed);
                    if (failedStage != null)
                    {
                        var viewFullLogLink = helper.ActionLink("Failed Stage: " + failedStage.Name, "log", "builds", new { id = build.Id, stageId = failedStage.Id }, null);
                        result += string.Format(" {0}", viewFullLogLink);
                    }
                }
            }

            // Prefixes extraLines with the "#HTML:" marker unless it already has one, so consumers
            // treat it as HTML just like result. An empty extraLines stays empty.
            if (!string.IsNullOrEmpty(extraLines))
            {
                extraLines = extraLines.StartsWith("#HTML:") ? extraLines : ("#HTML:" + extraLines);
            }

            return result;
        }

        /// <summary>
        /// The element before the status in statuses is taken as the next, later status, so its
        /// Date ends this one. For example, with [S2 at 10:05, S1 at 10:00], S1 lasts five minutes.
        /// The first element, or one that Array.IndexOf cannot find by Equals, falls through to the
        /// build finish time or the current time.
        /// </summary>
        public static TimeSpan Duration(this BuildStatusDTO status, IEnumerable<BuildStatusDTO> statuses, DateTime? buildFinished)
        {
            var array = statuses.ToArray();
            var i = Array.IndexOf(array, status);
            if (i >= 1 && i < array.Length)
            {
                var endDateTime = array[i - 1].Date;
                var elapsedTime = endDateTime - status.Date;
                return elapsedTime;
            }
            var endTime = buildFinished ?? DateTime.UtcNow;
            // A PromotionPending status recorded after the build finished is still running, so it
            // is measured up to now rather than to the finish time.
            if (status.State == BuildState.PromotionPending && buildFinished.HasValue && status.Date > buildFinished.Value)
            {
                endTime = DateTime.UtcNow;
            }
            var duration = endTime - status.Date;
            // A status dated after the end time would give a negative span, which is clamped to
            // zero. The neighbour-based branch above is not clamped.
            if (duration.Ticks < 0)
            {
                duration = new TimeSpan(0);
            }
            return duration;
        }

        /// <summary>
        /// Returns a tooltip div containing an "Edit" link to the configuration wizard and a
        /// "Queue" link with class "queue". Both links are routed by configuration name and project
        /// slug.
        /// </summary>
        public static HtmlString ConfigTooltip(ConfigurationSummaryDTO config, UrlHelper url)
        {
            return new HtmlString("<div class=\"tooltip\">" +
            string.Format("<a href=\"{0}\">{1}</a>", url.Action("start", "configwizard", new { id = config.Name, slug = config.Project.Slug }), "Edit") +
            " | " +
            string.Format("<a href=\"{0}\" class=\"queue\">{1}</a>", url.Action("queue", "configurations", new { id = config.Name, slug = config.Project.Slug }), "Queue") +
            "</div>");
        }

        /// <summary>
        /// Keeps only variables that have a PromptType and are not of element type Added. It orders
        /// them by DisplayOrder and then by name with NaturalComparer, and renders each one in
        /// table style into a single StringBuilder.
        /// </summary>
        public static string RenderVariablePrompt(TimeZoneOffsetInfo timeZoneOffsetInfo, IEnumerable<ConfigurationVariableDTO> variables, bool forPromotion = false)
        {
            var sb = new StringBuilder();
            var promptVariables = variables.Where(v => (v.PromptType != null) && v.VariableElementType != VariableElementType.Added).OrderBy(v => v.DisplayOrder).ThenBy(v => v.Name, new NaturalComparer());
            foreach (var variable in promptVariables)
            {
                var prop = ConvertVariablePromptToPluginProperty(variable);
                var isEnabled = !variable.ReadOnly;
                // On promotion, variables flagged ReadOnlyOnPromotion are disabled even if they
                // are otherwise editable.
                if (forPromotion && variable.ReadOnlyOnPromotion)
                {
                    isEnabled = false;
                }
                var renderer = new PropertyRenderer(timeZoneOffsetInfo);
                // Hidden-value prompts are rendered the same way, but wrapped in a span with class
                // "hidden".
                if (prop.Type == PlugInPropertyType.HiddenValue)
                {
                    sb.Append("<span class=\"hidden\">");
                    renderer.Render(sb, RenderStyle.Table, prop, HttpUtility.HtmlAttributeEncode(variable.Name), variable.Value, prop.Default, false, isEnabled, null, null);
                    sb.Append("</span>");
                }
                else
                {
                    renderer.Render(sb, RenderStyle.Table, prop, HttpUtility.HtmlAttributeEncode(variable.Name), variable.Value, prop.Default, false, isEnabled, null, null);
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// PromptType.Value cannot be null here, because RenderVariablePrompt filters out variables
        /// without a PromptType. Required maps to PluginValidationType.Required.
        /// </summary>
        private static PlugInPropertyDescription ConvertVariablePromptToPluginProperty(ConfigurationVariableDTO variable)
        {
            var validation = variable.Required ? PluginValidationType.Required : PluginValidationType.None;
            return new PlugInPropertyDescription(variable.Name, variable.Name, variable.Description, variable.Value,
                variable.PromptType.Value, validation, variable.OptionListLabels, variable.OptionListValues);
        }

        /// <summary>
        /// Extracts the name between "Variables[" and the first ']', so "Variables[Mode]" gives
        /// "Mode". The key must start with that prefix length and contain a ']' after it, otherwise
        /// Substring throws ArgumentOutOfRangeException.
        /// </summary>
        public static void AddPostedVariable(ConfigurationDTO config, Dictionary<string, string> variables, string key, string[] values)
        {
            var rest = key.Substring("Variables[".Length);
            var variableName = rest.Substring(0, rest.IndexOf(']'));
            // Removes the marker entries so that only real submitted values are counted.
            values = values.Where(x => x != "__☼CheckBoxList☺Marker☼__").ToArray();


            // When no values remain, the variable is set to an empty string.
            if (values.Length == 0)
            {
                variables[variableName] = string.Empty;
                return;
            }

            var variableConfig = config.Variables.FirstOrDefault(v => v.Name == variableName);
            var variablePromptType = variableConfig != null ? variableConfig.PromptType : null;
            // Multiple selections become CSV-style text with every value quoted and inner quotes
            // doubled, so a and b"c give "a","b""c".
            if (variablePromptType == PlugInPropertyType.MultipleSelection)
            {
                variables[variableName] = string.Join(",", values.Select(x => '"' + x.Replace("\"", "\"\"") + '"'));
                return;
            }
            // Other variables with several values are joined with Environment.NewLine.
            if (values.Length > 1)
            {
                variables[variableName] = string.Join(Environment.NewLine, values);
                return;
            }

            // Boolean.TryParse accepts "true" or "false" in any case, and anything else becomes
            // false. The stored text is bool.ToString, either "True" or "False".
            if (variablePromptType == PlugInPropertyType.Boolean)
            {
                bool yes;
                if (!Boolean.TryParse(values[0], out yes))
                {
                    yes = false;
                }
                variables[variableName] = yes.ToString();
                return;
            }
            // Single values for other prompt types, and for names missing from config.Variables,
            // are stored as posted.
            variables[variableName] = values[0];
        }

        /// <summary>
        /// Generate html for single anchor tag 
        /// </summary>
        /// <param name="linkName">Link name of anchor tag</param>
        /// <param name="linkUrl">Link url of anchor tag</param>
        /// <param name="classes">[optional] class name of anchor tag</param>
        /// <returns>Generated html string for a anchor tag</returns>      
        public static string GenerateQuickLink(string linkName, string linkUrl, string classes = "")
        {
            // All three arguments are inserted verbatim; with the default classes the output
            // carries class="".
            return "<a href=\"" + linkUrl + "\"" + " " + "class=\"" + classes + "\"" + " >" + linkName + "</a>";
        }

        /// <summary>
        /// Replaces "\r\n" first so a Windows line ending becomes one break rather than two, and
        /// then converts any lone "\n" or "\r".
        /// </summary>
        public static string RenderPlainTextAsHtml(string text)
        {
            if (String.IsNullOrEmpty(text))
            {
                return string.Empty;
            }
            var result = text.Replace("\r\n", "<br />");
            result = result.Replace("\n", "<br />");
            result = result.Replace("\r", "<br />");

            // $0 is the whole URL match, used both as the href and as the link text, and the link
            // opens in a new tab.
            result = linkRegex.Replace(result, "<a href=\"$0\" target=\"_blank\">$0</a>");
            result = result.Replace("href=\"www", "href=\"http://www");

            // The finished HTML, with its added breaks and anchors, is passed through
            // RemoveHtmlXss as the last step.
            return result.RemoveHtmlXss();
        }

        /// <summary>
        /// Delegates to RepositoryUserNameUtils, so views can call it as an HtmlHelper extension.
        /// </summary>
        public static string FixSystemUserNameForDisplay(this HtmlHelper helper, string username)
        {
            return RepositoryUserNameUtils.FixSystemUserNameForDisplay(username);
        }

        public static string GenerateTitle(this HtmlHelper helper, BuildDTO build, string sectionName = null)
        {
            string buildNumber = null;
            if (build != null)
            {
                // Prefers a non-blank Version and otherwise uses BuildNumber. A null build passes
                // a null number to the general GenerateTitle overload.
                buildNumber = !String.IsNullOrWhiteSpace(build.Version) ? build.Version : (build.BuildNumber).ToString();
            }
            return helper.GenerateTitle("Build", buildNumber, sectionName);
        }

        /// <summary>
        /// Requires HttpContext.Current. If an X-Forwarded-For header is present, it returns the
        /// last comma-separated entry untrimmed, which is the one appended by the nearest proxy.
        /// Otherwise it returns UserHostAddress.
        /// </summary>
        public static string GetClientIpAddress()
        {
            var request = HttpContext.Current.Request;
            var headerValue = request.ServerVariables["HTTP_X_FORWARDED_FOR"];
            if (!string.IsNullOrEmpty(headerValue))
            {
                var addresses = headerValue.Split(',');
                if (addresses.Length != 0)
                {
                    return addresses.Last();
                }
            }
            return request.UserHostAddress;
        }
    }
}
