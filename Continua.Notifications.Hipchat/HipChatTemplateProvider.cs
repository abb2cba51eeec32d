/*
 * Supplies the HipChat plugin's default notification templates in three formats: plain text, HTML
 * and a JSON card. GetDefaultTemplate is the entry point. It checks the requested format against
 * the shared static format list, hands the event type to the matching private builder, and reports
 * success only when that builder returned a string. The builders return Liquid-style text with {{
 * }} placeholders and {% %} conditions left unrendered, so values are filled in after the string
 * leaves this class. Build-event cards get a background colour and a status lozenge style per
 * event type, and that colour mapping agrees with GetBackgroundColour.
 */
using System;
using System.Collections.Generic;
using Continua.API.Notifications;

namespace Continua.Notifications.Hipchat
{
    /// <summary>
    /// Keeps no instance state. Every instance method reads only constants and the static format
    /// list, so any instance gives the same results.
    /// </summary>
    public class HipChatTemplateProvider : ITemplateProvider
    {
        /// <summary>
        /// These constants serve both as the public format keys and as the case labels in
        /// GetDefaultTemplate. A requested format must match one exactly, because
        /// List&lt;string&gt;.Contains uses ordinal, case-sensitive equality for strings. For
        /// example, "text" fails the check and the call returns false.
        /// </summary>
        public const string TextMessage = "Text";
        public const string HtmlMessage = "Html";
        public const string Card = "Card";

        /// <summary>
        /// Shared list of accepted format keys, in the order Text, Html, Card. GetTemplateFormats
        /// returns this instance and GetDefaultTemplate checks it before dispatching. A key added
        /// here without a matching case in that switch passes the check but still ends with a null
        /// template and a false result.
        /// </summary>
        public static List<string> TemplateFormats = new List<string>{TextMessage, HtmlMessage, Card};

        /// <summary>
        /// Returns a fixed plugin name; nothing else in this class reads it.
        /// </summary>
        public string GetPluginName()
        {
            return "HipChat";
        }

        /// <summary>
        /// Returns the plain-text template for one event type, or null when the event has no case
        /// below, which makes GetDefaultTemplate return false. It handles the same event set as
        /// GetHtmlTemplate: fourteen build events, five kinds of update, event-log messages and the
        /// two cleanup events.
        /// </summary>
        private string GetTextTemplate(NotificationEventType eventType)
        {
            switch (eventType)
            {
                // All fourteen build events fall through to one shared sentence. Their text
                // messages differ only in the values substituted for {{Name}}, {{Version}} and the
                // other fields, so a per-event wording needs its own case split out of this group.
                case NotificationEventType.BuildBroken:
                case NotificationEventType.BuildDiscarded:
                case NotificationEventType.BuildError:
                case NotificationEventType.BuildFailed:
                case NotificationEventType.BuildFixed:
                case NotificationEventType.BuildInit:
				case NotificationEventType.BuildQueued:
                case NotificationEventType.BuildStarted:
                case NotificationEventType.BuildStopped:
                case NotificationEventType.BuildSuccess:
                case NotificationEventType.BuildAwaitingPromotion:
                case NotificationEventType.BuildPromoted:
                case NotificationEventType.BuildPromotionCancelled:
                case NotificationEventType.BuildStageRequeued:
                    return @"Build '{{Version}}' of configuration '{{Project.Name}}:{{ConfigName}}' which was started by {{StartedBy}} has a status of {{Name}}";

                case NotificationEventType.ConfigurationUpdated:
                    // In a verbatim string a doubled quote yields one quote, so the condition
                    // reads Description != "" in the template, and the description line appears
                    // only when the value is neither null nor empty. ChangeType passes through the
                    // downcase filter, so a value such as Created renders as created.
                    return @"Configuration '{{Project.Name}}:{{DisplayName}}' has been {{ChangeType | downcase}}.
{% if Description != null and Description != """" %}Configuration Description: {{Description}}{% endif %}";

                case NotificationEventType.GroupUpdated:
                    // Each newline sits inside its conditional block, so an absent description or
                    // a MemberCount of 0 removes the whole line rather than leaving a blank one.
                    // For example, with no description and MemberCount 0 the message ends right
                    // after "Number of Members: 0".
                    return @"Group '{{DisplayName}}' has been {{ChangeType | downcase}}.{% if Description != null and Description != """" %}
Group Description: {{Description}}.{% endif %}
Number of Members: {{MemberCount}}{% if MemberCount > 0 %}
Members: {{MemberList}}{% endif %}";

                case NotificationEventType.NewEventLogMessage:
                    // Puts the log entry's Detail on the same line as the lead-in sentence; the
                    // HTML and card versions break the line before it instead.
                    return @"A new event has been added to the event log: {{Detail}}";

                case NotificationEventType.ProjectUpdated:
                    // Same pattern as the configuration text, but the name comes from DisplayName
                    // alone, with no project prefix.
                    return @"Project '{{DisplayName}}' has been {{ChangeType | downcase}}.
{% if Description != null and Description != """" %}Project Description: {{Description}}{% endif %}";

                case NotificationEventType.RoleUpdated:
                    return @"Role '{{DisplayName}}' has been {{ChangeType | downcase}}.
{% if Description != null and Description != """" %}Role Description: {{Description}}{% endif %}";

                // Has no conditions, so all four fields print even when a value is empty, leaving
                // lines such as "Email: " with nothing after them.
                case NotificationEventType.UserUpdated:
                    return @"User {{UserName}} has been {{ChangeType | downcase}}.
First Name: {{FirstName}}
Last Name: {{LastName}}
Email: {{Email}}";

                case NotificationEventType.CleanupStarted:
                    // When Aborted is true the sentence reads "was not started at … because
                    // another cleanup process…". When it is false both conditional fragments drop
                    // out and it reads "started at …".
                    return
@"Cleanup {{ScopeDescription}} {% if Aborted %}was not {% endif %}started at {{Started | date: ""G""}}{% if Aborted %} because another cleanup process is current running{% endif %}.";

                case NotificationEventType.CleanupCompleted:
                    // Chooses one of three outcomes: aborted if Aborted is true, otherwise
                    // "completed with errors" or "completed successfully" depending on
                    // Metrics.ErrorsOccurred. The error section appears only when ErrorsOccurred
                    // is set, and within it each counter line appears only when its count is above
                    // zero or its flag is set. Every line break sits inside its condition.
                    // Example: Aborted false, ErrorsOccurred true and BuildCleanupErrors 2 give
                    // "completed with errors", "Errors occurred:", then "2 errors while cleaning
                    // up database.", followed by the unconditional count lines.
                    return
@"Cleanup {{ScopeDescription}} {% if Aborted %}aborted due to an unhandled error{% else %}completed{% if Metrics.ErrorsOccurred %} with errors{% else %} successfully{% endif %}{% endif %} at {{Completed | date: ""G""}} after {{Duration}}. {% if Aborted and ErrorMessage %}
Error message: {{ErrorMessage}}{% endif %}{% if Metrics.ErrorsOccurred %}
Errors occurred:{% if Metrics.BuildCleanupErrors > 0 %}
{{Metrics.BuildCleanupErrors}} errors while cleaning up database.{% endif %}{% if Metrics.UnitTestCleanupErrors > 0 %}
{{Metrics.UnitTestCleanupErrors}} errors while cleaning up unit tests.{% endif %}{% if Metrics.ServerWorkspaceCleanupErrors > 0 %}
{{Metrics.ServerWorkspaceCleanupErrors}} errors while cleaning up server workspace.{% endif %}{% if Metrics.AgentWorkspaceCleanupErrors > 0 %}
{{Metrics.AgentWorkspaceCleanupErrors}} errors while cleaning up agent workspace.{% endif %}{% if Metrics.AgentWorkspaceCleanupTimeouts > 0 %}
{{Metrics.AgentWorkspaceCleanupTimeouts}} timeouts while cleaning up agent workspace.{% endif %}{% if Metrics.OrphanedChangesetsCleanupErrored %}
Error occurred while cleaning up orphaned changesets.{% endif %}{% if Metrics.ArchivedRepositoriesCleanupErrored %}
Error occurred while cleaning up archived repositories.{% endif %}{% if Metrics.OrphanedBuildFolderCleanupErrors > 0 %}
{{Metrics.OrphanedBuildFolderCleanupErrors}} errors occurred while cleaning up orphaned build folders.{% endif %}{% if Metrics.PrivateMessagesForArchivedUsersCleanupErrored %}
Error occurred while cleaning up private messages for archived users.{% endif %}{% if Metrics.OrphanedVariableNamespaceCleanupErrored %}
Error occurred while cleaning up orphaned variable namespaces.{% endif %}{% if Metrics.FirstErrorMessage %}
First error message was: {{FirstErrorMessage}}.{% endif %}{% endif %}
The cleanup ran on {{Metrics.BuildsToClean}} builds for {{Metrics.ConfigurationsToClean}} out of {{Metrics.TotalNonArchivedConfigurations}} active configurations{% if Metrics.TotalArchivedConfigurations > 0 %} and {{Metrics.TotalArchivedConfigurations}} archived configurations{% endif %}{% if Metrics.ConfigurationsNotScheduledToCleanup > 0 %}
{{Metrics.ConfigurationsNotScheduledToCleanup}} configurations were not scheduled for cleanup this hour{% endif %}{% if Metrics.ConfigurationsWithoutBuilds > 0 %}
{{Metrics.NonArchivedConfigurationsWithoutBuilds}} active configurations{% if Metrics.ArchivedConfigurationsWithoutBuilds > 0 %} and {{Metrics.ArchivedConfigurationsWithoutBuilds}} archived configurations{% endif %} had no builds to cleanup.{% endif %}
Artifact files were cleaned up for {{Metrics.ArtifactsCleaned}} builds.
Report files were cleaned up for {{Metrics.ReportsCleaned}} builds.
Log files were cleaned up for {{Metrics.LogsCleaned}} builds.
Workspace files other than logs or artifacts were cleaned up for {{Metrics.OtherFilesCleaned}} builds.
Unit tests  were cleaned up for {{Metrics.UnitTestsCleaned}} builds.
Agent workspaces were cleaned up for {{Metrics.AgentWorkspacesCleaned}} builds.
{{Metrics.BuildsCleaned}} builds were removed from the database.
Statistics were cleaned up for {{Metrics.ConfigurationStatisticsCleaned}} configurations.
{{Metrics.ArchivedRepositoriesCleaned}} archived repositories were cleaned up.
{{Metrics.OrphanedChangesetsCleaned}} orphaned changesets  were cleaned up.
{{Metrics.OrphanedBuildFoldersCleaned}} orphaned build folders were cleaned up.{% if Metrics.PrivateMessagesForArchivedUsersCleanupCompleted %}
Private message cleanup was successful.{% endif %}{% if Metrics.OrphanedVariableNamespaceCleanupCompleted %}
Orphaned variable cleanup was successful.{% endif %}";

                
            }
            // Reached for any event type with no case above; the null makes GetDefaultTemplate
            // return false.
            return null;
        }

        /// <summary>
        /// Returns the HTML template for an event type, covering the same events as the text
        /// builder, or null for any other event. Apart from the first summary sentence and the two
        /// cleanup templates, these use tables instead of separate lines, and link names to
        /// ProjectUrl or ConfigurationUrl where one is available.
        /// </summary>
        private string GetHtmlTemplate(NotificationEventType eventType)
        {
            switch (eventType)
            {
                case NotificationEventType.BuildBroken:
                case NotificationEventType.BuildDiscarded:
                case NotificationEventType.BuildError:
                case NotificationEventType.BuildFailed:
                case NotificationEventType.BuildFixed:
                case NotificationEventType.BuildInit:
				case NotificationEventType.BuildQueued:
                case NotificationEventType.BuildStarted:
                case NotificationEventType.BuildStopped:
                case NotificationEventType.BuildSuccess:
                case NotificationEventType.BuildAwaitingPromotion:
                case NotificationEventType.BuildPromoted:
                case NotificationEventType.BuildPromotionCancelled:
                case NotificationEventType.BuildStageRequeued:
                    // Repeats the text summary, then adds a details table in which the Comment row
                    // appears only for a non-empty StartComment. A second table is emitted only
                    // when ChangeSets.length > 0. It has one row per changeset, and the inner loop
                    // writes one link per issue into the Issues cell, so a changeset with no
                    // issues gets an empty cell.
                    return @"Build '{{Version}}' of configuration '{{Project.Name}}:{{ConfigName}}' which was started by {{StartedBy}} has a status of {{Name}}
<table>
	<tbody>
	<tr>
		<td><b>Project:</b></td>
		<td><a href=""{{ProjectUrl}}"">{{Project.Name}}</a></td>
	</tr>
	<tr>
		<td><b>Configuration:</b></td>
		<td><a href=""{{ConfigurationUrl}}"">{{ConfigName}}</a></td>
	</tr>
	<tr>
		<td><b>Status:</b></td>
		<td>{{Name}}</td>
	</tr>
	<tr>
		<td><b>Version:</b></td>
		<td>{{Version}}</td>
	</tr>
	<tr>
		<td><b>Started by:</b></td>
		<td>{{StartedBy}}</td>
	</tr>
	{% if StartComment != null and StartComment != """" %}
	<tr>
		<td><b>Comment:</b></td>
		<td>{{StartComment}}</td>
	</tr>
	{% endif %}
</tbody>
</table>
{% if ChangeSets.length > 0 %}
	
<table>
<thead>
	<tr>
		<th>Repository</th>
		<th>Branch</th>
		<th>User</th>
		<th>Issues</th>
		<th>Comment</th>
	</tr>
</thead>
<tbody>
	{% for change in ChangeSets %}
	<tr>
		<td>{{change.RepositoryName}}</td>
		<td>{{change.Branch}}</td>
		<td>{{change.RepositoryUserName}}</td>
		<td>
		{% for issue in change.Issues %}
			<a href=""{{issue.IssueURL}}"">{{issue.Name}}</a>
		{% endfor %}
		</td>
		<td>{{change.Comment}}</td>
	</tr>
	{% endfor %}
</tbody>
</table>
{% endif %}";

                case NotificationEventType.ConfigurationUpdated:
                    // The change type is downcased and shown in a coloured span. The configuration
                    // name links to ConfigurationUrl and the project name to ProjectUrl, and the
                    // Description row appears only when the value is neither null nor empty.
                    return
@"A configuration has been <span style=""color:#0071C5"">{{ChangeType | downcase}}</span>.
<table>
	<tbody>
	<tr>
		<td><b>Name:</b></td>
		<td><a href=""{{ConfigurationUrl}}"">{{DisplayName}}</a></td>
	</tr>
	<tr>
		<td><b>Project:</b></td>
		<td><a href=""{{ProjectUrl}}"">{{Project.Name}}</a></td>
	</tr>
	{% if Description != null and Description != """" %}
	<tr>
		<td><b>Description:</b></td>
		<td>{{Description}}</td>
	</tr>
	{% endif %}
</tbody>
</table>";
                // The member count row is always present, but the Members row appears only when
                // MemberCount > 0. A group with no members therefore shows "0" and no list.
                case NotificationEventType.GroupUpdated:
                    return
@"A group has been <span style=""color:#0071C5"">{{ChangeType | downcase}}</span>.
<table>
	<tbody>
	<tr>
		<td><b>Name:</b></td>
		<td>{{DisplayName}}</td>
	</tr>
	{% if Description != null and Description != """" %}
	<tr>
		<td><b>Description:</b></td>
		<td>{{Description}}</td>
	</tr>
	{% endif %}
	<tr>
		<td><b>Number of members:</b></td>
		<td>{{MemberCount}}</td>
	</tr>
	{% if MemberCount > 0 %}
	<tr>
		<td><b>Members:</b></td>
		<td>{{MemberList}}</td>
	</tr>
	{% endif %}
</tbody>
</table>";
                case NotificationEventType.NewEventLogMessage:
                    // Uses an HTML line break to put the Detail on its own line, where the text
                    // version uses a colon and a space.
                    return @"A new event has been added to the event log:<br />{{Detail}}";

                case NotificationEventType.ProjectUpdated:
		    // Links the project's DisplayName to ProjectUrl. The Description row follows the same
		    // null-or-empty condition as the other update templates.
		    return
@"A project has been <span style=""color:#0071C5"">{{ChangeType | downcase}}</span>.
<table>
	<tbody>
	<tr>
		<td><b>Name:</b></td>
		<td><a href=""{{ProjectUrl}}"">{{DisplayName}}</a></td>
	</tr>
	{% if Description != null and Description != """" %}
	<tr>
		<td><b>Description:</b></td>
		<td>{{Description}}</td>
	</tr>
	{% endif %}
</tbody>
</table>";
                case NotificationEventType.RoleUpdated:
                    // Roles get no link, because this template uses no URL placeholder for them.
                    return
@"A role has been <span style=""color:#0071C5"">{{ChangeType | downcase}}</span>.
<table>
	<tbody>
	<tr>
		<td><b>Name:</b></td>
		<td>{{DisplayName}}</td>
	</tr>
	{% if Description != null and Description != """" %}
	<tr>
		<td><b>Description:</b></td>
		<td>{{Description}}</td>
	</tr>
	{% endif %}
</tbody>
</table>";
                case NotificationEventType.UserUpdated:
                    // Every row is unconditional, so empty user fields still produce rows with
                    // empty cells.
                    return
@"A user has been <span style=""color:#0071C5"">{{ChangeType | downcase}}</span>.
<table>
	<tbody>
	<tr>
		<td><b>First Name:</b></td>
		<td>{{FirstName}}</td>
	</tr>
	<tr>
		<td><b>Last Name:</b></td>
		<td>{{LastName}}</td>
	</tr>
	<tr>
		<td><b>Username:</b></td>
		<td>{{UserName}}</td>
	</tr>
	<tr>
		<td><b>Email:</b></td>
		<td>{{Email}}</td>
	</tr>

</tbody>
</table>";

                case NotificationEventType.CleanupStarted:
                    // Same wording and Aborted logic as the text version; only the start time is
                    // wrapped in bold tags.
                    return
@"Cleanup {{ScopeDescription}} {% if Aborted %}was not {% endif %}started at <b>{{Started | date: ""G""}}</b>{% if Aborted %} because another cleanup process is current running{% endif %}.";

                case NotificationEventType.CleanupCompleted:
                    // Same three-way outcome and conditional sections as the text cleanup
                    // template. Each line break is written as <br /> placed inside its condition,
                    // so lines that are left out leave no empty breaks behind.
                    return
@"Cleanup {{ScopeDescription}} {% if Aborted %}aborted due to an unhandled error{% else %}completed{% if Metrics.ErrorsOccurred %} with errors{% else %} successfully{% endif %}{% endif %} at <b>{{Completed | date: ""G""}}</b> after <b>{{Duration}}</b>. {% if Aborted and ErrorMessage %}<br />
Error message: {{ErrorMessage}}{% endif %}{% if Metrics.ErrorsOccurred %}<br />
Errors occurred:{% if Metrics.BuildCleanupErrors > 0 %}<br />
{{Metrics.BuildCleanupErrors}} errors while cleaning up database{% endif %}{% if Metrics.UnitTestCleanupErrors > 0 %}<br />
{{Metrics.UnitTestCleanupErrors}} errors while cleaning up unit tests{% endif %}{% if Metrics.ServerWorkspaceCleanupErrors > 0 %}<br />
{{Metrics.ServerWorkspaceCleanupErrors}} errors while cleaning up server workspace{% endif %}{% if Metrics.AgentWorkspaceCleanupErrors > 0 %}<br />
{{Metrics.AgentWorkspaceCleanupErrors}} errors while cleaning up agent workspace{% endif %}{% if Metrics.AgentWorkspaceCleanupTimeouts > 0 %}<br />
{{Metrics.AgentWorkspaceCleanupTimeouts}} timeouts while cleaning up agent workspace{% endif %}{% if Metrics.OrphanedChangesetsCleanupErrored %}<br />
Error occurred while cleaning up orphaned changesets{% endif %}{% if Metrics.ArchivedRepositoriesCleanupErrored %}<br />
Error occurred while cleaning up archived repositories{% endif %}{% if Metrics.OrphanedBuildFolderCleanupErrors > 0 %}<br />
{{Metrics.OrphanedBuildFolderCleanupErrors}} errors occurred while cleaning up orphaned build folders{% endif %}{% if Metrics.PrivateMessagesForArchivedUsersCleanupErrored %}<br />
Error occurred while cleaning up private messages for archived users{% endif %}{% if Metrics.OrphanedVariableNamespaceCleanupErrored %}<br />
Error occurred while cleaning up orphaned variable namespaces{% endif %}{% if Metrics.FirstErrorMessage %}
First error message was: {{FirstErrorMessage}}.{% endif %}{% endif %}.<br />
The cleanup ran on {{Metrics.BuildsToClean}} builds for {{Metrics.ConfigurationsToClean}} out of {{Metrics.TotalNonArchivedConfigurations}} active configurations{% if Metrics.TotalArchivedConfigurations > 0 %} and {{Metrics.TotalArchivedConfigurations}} archived configurations{% endif %}{% if Metrics.ConfigurationsNotScheduledToCleanup > 0 %}<br />
{{Metrics.ConfigurationsNotScheduledToCleanup}} configurations were not scheduled for cleanup this hour{% endif %}{% if Metrics.ConfigurationsWithoutBuilds > 0 %}<br />
{{Metrics.NonArchivedConfigurationsWithoutBuilds}} active configurations{% if Metrics.ArchivedConfigurationsWithoutBuilds > 0 %} and {{Metrics.ArchivedConfigurationsWithoutBuilds}} archived configurations{% endif %} had no builds to cleanup.{% endif %}<br />
Artifact files were cleaned up for {{Metrics.ArtifactsCleaned}} builds.<br />
Report files were cleaned up for {{Metrics.ReportsCleaned}} builds.<br />
Log files were cleaned up for {{Metrics.LogsCleaned}} builds.<br />
Workspace files other than logs or artifacts were cleaned up for {{Metrics.OtherFilesCleaned}} builds.<br />
Unit tests  were cleaned up for {{Metrics.UnitTestsCleaned}} builds.<br />
Agent workspaces were cleaned up for {{Metrics.AgentWorkspacesCleaned}} builds.<br />
{{Metrics.BuildsCleaned}} builds were removed from the database.<br />
Statistics were cleaned up for {{Metrics.ConfigurationStatisticsCleaned}} configurations.<br />
{{Metrics.ArchivedRepositoriesCleaned}} archived repositories were cleaned up.<br />
{{Metrics.OrphanedChangesetsCleaned}} orphaned changesets  were cleaned up.<br />
{{Metrics.OrphanedBuildFoldersCleaned}} orphaned build folders were cleaned up.{% if Metrics.PrivateMessagesForArchivedUsersCleanupCompleted %}<br />
Private message cleanup was successful.{% endif %}{% if Metrics.OrphanedVariableNamespaceCleanupCompleted %}<br />
Orphaned variable cleanup was successful.{% endif %}";

                
            }
            // Reached for any event type with no case above; GetDefaultTemplate turns this null
            // into a false result.
            return null;
        }

		/// <summary>
		/// Returns a JSON card template for an event type, or null if no case matches. Each case
		/// fills a one-element array, and the final String.Join with a single element returns that
		/// element unchanged. The result is therefore one JSON object with a BackgroundColour field
		/// and a Card object.
		/// </summary>
		private string GetCardTemplate(NotificationEventType eventType)
        {
			// Stays null for event types without a case, and the final line relies on that to
			// return null.
			string[] sourceTemplates = null;

			switch(eventType)
			{
				case NotificationEventType.BuildBroken:
					// Placeholder pattern shared by every build-event card: the C# Replace calls
					// swap ###lozengecolor### and ###backgroundcolor### each time this method
					// runs, while the {{ }} placeholders stay for rendering later. In the verbatim
					// string \"" becomes \", which escapes the HTML attribute quotes inside the
					// JSON description value. This case uses lozenge-error and the name produced
					// by HipChatNotificationColour.Red, matching GetBackgroundColour for
					// BuildBroken.
					sourceTemplates = new string[]
					{
@"{
	""BackgroundColour"": ""###backgroundcolor###"",
	""Card"": {
		""style"": ""application"",
		""id"": ""{{UniqueId}}"",
		""url"": ""{{BuildUrl}}"",
		""format"": ""medium"",
		""title"": ""{{Name}} Notification"",
		""description"": 
		{ 
			""value"": ""Build version <a href=\""{{BuildUrl}}\""><span style=\""color:#0071C5\"">{{Version}}</span></a> of configuration <a href=\""{{ProjectUrl}}\""><span style=\""color:#0071C5\"">{{Project.Name}}</span></a> : <a href=\""{{ConfigurationUrl}}\""><span style=\""color:#0071C5\"">{{ConfigName}}</span></a> started by {{StartedBy}} has a status of <span style=\""color: rgba(137, 71, 179, 1)\"">{{Name}}</span>"",
			""format"": ""html""
		},
		""icon"": {
		""url"": ""https://cdn.example/i/ci-c-3232.png""
		},
		""attributes"": [
		{
			""label"": ""Started by"",
			""value"": {
			""icon"": {
				""url"": ""https://cdn.example/i/user.png""
			},
			""label"": ""{{StartedBy}}""
			}
		},
		{
			""label"": ""Status"",
			""value"": {
			""label"": ""{{Status}}"",
			""style"": ""###lozengecolor###""
			}
		}
		]
	}
}".Replace("###lozengecolor###", "lozenge-error").Replace("###backgroundcolor###", HipChatNotificationColour.Red.ToString())
					};
					break;

				case NotificationEventType.BuildDiscarded:
					// Discarded builds use lozenge-current with Gray, the same pair as
					// BuildSuccess and BuildStageRequeued.
					sourceTemplates = new string[]
					{
@"{
	""BackgroundColour"": ""###backgroundcolor###"",
	""Card"": {
		""style"": ""application"",
		""id"": ""{{UniqueId}}"",
		""url"": ""{{BuildUrl}}"",
		""format"": ""medium"",
		""title"": ""{{Name}} Notification"",
		""description"": 
		{ 
			""value"": ""Build version <a href=\""{{BuildUrl}}\""><span style=\""color:#0071C5\"">{{Version}}</span></a> of configuration <a href=\""{{ProjectUrl}}\""><span style=\""color:#0071C5\"">{{Project.Name}}</span></a> : <a href=\""{{ConfigurationUrl}}\""><span style=\""color:#0071C5\"">{{ConfigName}}</span></a> started by {{StartedBy}} has a status of <span style=\""color: rgba(137, 71, 179, 1)\"">{{Name}}</span>"",
			""format"": ""html""
		},
		""icon"": {
		""url"": ""https://cdn.example/i/ci-c-3232.png""
		},
		""attributes"": [
		{
			""label"": ""Started by"",
			""value"": {
			""icon"": {
				""url"": ""https://cdn.example/i/user.png""
			},
			""label"": ""{{StartedBy}}""
			}
		},
		{
			""label"": ""Status"",
			""value"": {
			""label"": ""{{Status}}"",
			""style"": ""###lozengecolor###""
			}
		}
		]
	}
}".Replace("###lozengecolor###", "lozenge-current").Replace("###backgroundcolor###", HipChatNotificationColour.Gray.ToString())
					};
					break;

				case NotificationEventType.BuildError:
					// Same styling as BuildBroken and BuildFailed: lozenge-error with Red.
					sourceTemplates = new string[]
					{
@"{
	""BackgroundColour"": ""###backgroundcolor###"",
	""Card"": {
		""style"": ""application"",
		""id"": ""{{UniqueId}}"",
		""url"": ""{{BuildUrl}}"",
		""format"": ""medium"",
		""title"": ""{{Name}} Notification"",
		""description"": 
		{ 
			""value"": ""Build version <a href=\""{{BuildUrl}}\""><span style=\""color:#0071C5\"">{{Version}}</span></a> of configuration <a href=\""{{ProjectUrl}}\""><span style=\""color:#0071C5\"">{{Project.Name}}</span></a> : <a href=\""{{ConfigurationUrl}}\""><span style=\""color:#0071C5\"">{{ConfigName}}</span></a> started by {{StartedBy}} has a status of <span style=\""color: rgba(137, 71, 179, 1)\"">{{Name}}</span>"",
			""format"": ""html""
		},
		""icon"": {
		""url"": ""https://cdn.example/i/ci-c-3232.png""
		},
		""attributes"": [
		{
			""label"": ""Started by"",
			""value"": {
			""icon"": {
				""url"": ""https://cdn.example/i/user.png""
			},
			""label"": ""{{StartedBy}}""
			}
		},
		{
			""label"": ""Status"",
			""value"": {
			""label"": ""{{Status}}"",
			""style"": ""###lozengecolor###""
			}
		}
		]
	}
}".Replace("###lozengecolor###", "lozenge-error").Replace("###backgroundcolor###", HipChatNotificationColour.Red.ToString())
					};
					break;

				case NotificationEventType.BuildFailed:
					// Uses lozenge-error with Red, identical to the BuildBroken and BuildError
					// cards.
					sourceTemplates = new string[]
					{
@"{
	""BackgroundColour"": ""###backgroundcolor###"",
	""Card"": {
		""style"": ""application"",
		""id"": ""{{UniqueId}}"",
		""url"": ""{{BuildUrl}}"",
		""format"": ""medium"",
		""title"": ""{{Name}} Notification"",
		""description"": 
		{ 
			""value"": ""Build version <a href=\""{{BuildUrl}}\""><span style=\""color:#0071C5\"">{{Version}}</span></a> of configuration <a href=\""{{ProjectUrl}}\""><span style=\""color:#0071C5\"">{{Project.Name}}</span></a> : <a href=\""{{ConfigurationUrl}}\""><span style=\""color:#0071C5\"">{{ConfigName}}</span></a> started by {{StartedBy}} has a status of <span style=\""color: rgba(137, 71, 179, 1)\"">{{Name}}</span>"",
			""format"": ""html""
		},
		""icon"": {
		""url"": ""https://cdn.example/i/ci-c-3232.png""
		},
		""attributes"": [
		{
			""label"": ""Started by"",
			""value"": {
			""icon"": {
				""url"": ""https://cdn.example/i/user.png""
			},
			""label"": ""{{StartedBy}}""
			}
		},
		{
			""label"": ""Status"",
			""value"": {
			""label"": ""{{Status}}"",
			""style"": ""###lozengecolor###""
			}
		}
		]
	}
}".Replace("###lozengecolor###", "lozenge-error").Replace("###backgroundcolor###", HipChatNotificationColour.Red.ToString())
					};
					break;

				case NotificationEventType.BuildFixed:
					// Uses lozenge-moved with Yellow, the same pair as the BuildQueued and
					// BuildPromoted cards and the same colour GetBackgroundColour gives
					// BuildFixed.
					sourceTemplates = new string[]
					{
@"{
	""BackgroundColour"": ""###backgroundcolor###"",
	""Card"": {
		""style"": ""application"",
		""id"": ""{{UniqueId}}"",
		""url"": ""{{BuildUrl}}"",
		""format"": ""medium"",
		""title"": ""{{Name}} Notification"",
		""description"": 
		{ 
			""value"": ""Build version <a href=\""{{BuildUrl}}\""><span style=\""color:#0071C5\"">{{Version}}</span></a> of configuration <a href=\""{{ProjectUrl}}\""><span style=\""color:#0071C5\"">{{Project.Name}}</span></a> : <a href=\""{{ConfigurationUrl}}\""><span style=\""color:#0071C5\"">{{ConfigName}}</span></a> started by {{StartedBy}} has a status of <span style=\""color: rgba(137, 71, 179, 1)\"">{{Name}}</span>"",
			""format"": ""html""
		},
		""icon"": {
		""url"": ""https://cdn.example/i/ci-c-3232.png""
		},
		""attributes"": [
		{
			""label"": ""Started by"",
			""value"": {
			""icon"": {
				""url"": ""https://cdn.example/i/user.png""
			},
			""label"": ""{{StartedBy}}""
			}
		},
		{
			""label"": ""Status"",
			""value"": {
			""label"": ""{{Status}}"",
			""style"": ""###lozengecolor###""
			}
		}
		]
	}
}".Replace("###lozengecolor###", "lozenge-moved").Replace("###backgroundcolor###", HipChatNotificationColour.Yellow.ToString())
					};
					break;

				case NotificationEventType.BuildSuccess:
					// Uses lozenge-current with Gray, matching the Gray that GetBackgroundColour
					// returns for BuildSuccess.
					sourceTemplates = new string[]
					{
@"{
	""BackgroundColour"": ""###backgroundcolor###"",
	""Card"": {
		""style"": ""application"",
		""id"": ""{{UniqueId}}"",
		""url"": ""{{BuildUrl}}"",
		""format"": ""medium"",
		""title"": ""{{Name}} Notification"",
		""description"": 
		{ 
			""value"": ""Build version <a href=\""{{BuildUrl}}\""><span style=\""color:#0071C5\"">{{Version}}</span></a> of configuration <a href=\""{{ProjectUrl}}\""><span style=\""color:#0071C5\"">{{Project.Name}}</span></a> : <a href=\""{{ConfigurationUrl}}\""><span style=\""color:#0071C5\"">{{ConfigName}}</span></a> started by {{StartedBy}} has a status of <span style=\""color: rgba(137, 71, 179, 1)\"">{{Name}}</span>"",
			""format"": ""html""
		},
		""icon"": {
		""url"": ""https://cdn.example/i/ci-c-3232.png""
		},
		""attributes"": [
		{
			""label"": ""Started by"",
			""value"": {
			""icon"": {
				""url"": ""https://cdn.example/i/user.png""
			},
			""label"": ""{{StartedBy}}""
			}
		},
		{
			""label"": ""Status"",
			""value"": {
			""label"": ""{{Status}}"",
			""style"": ""###lozengecolor###""
			}
		}
		]
	}
}".Replace("###lozengecolor###", "lozenge-current").Replace("###backgroundcolor###", HipChatNotificationColour.Gray.ToString())
					};
					break;

				// Both events share one card with lozenge-success and Green; this is the only
				// build card with the Green colour.
				case NotificationEventType.BuildInit:
				case NotificationEventType.BuildAwaitingPromotion:
					sourceTemplates = new string[]
					{
@"{
	""BackgroundColour"": ""###backgroundcolor###"",
	""Card"": {
		""style"": ""application"",
		""id"": ""{{UniqueId}}"",
		""url"": ""{{BuildUrl}}"",
		""format"": ""medium"",
		""title"": ""{{Name}} Notification"",
		""description"": 
		{ 
			""value"": ""Build version <a href=\""{{BuildUrl}}\""><span style=\""color:#0071C5\"">{{Version}}</span></a> of configuration <a href=\""{{ProjectUrl}}\""><span style=\""color:#0071C5\"">{{Project.Name}}</span></a> : <a href=\""{{ConfigurationUrl}}\""><span style=\""color:#0071C5\"">{{ConfigName}}</span></a> started by {{StartedBy}} has a status of <span style=\""color: rgba(137, 71, 179, 1)\"">{{Name}}</span>"",
			""format"": ""html""
		},
		""icon"": {
		""url"": ""https://cdn.example/i/ci-c-3232.png""
		},
		""attributes"": [
		{
			""label"": ""Started by"",
			""value"": {
			""icon"": {
				""url"": ""https://cdn.example/i/user.png""
			},
			""label"": ""{{StartedBy}}""
			}
		},
		{
			""label"": ""Status"",
			""value"": {
			""label"": ""{{Status}}"",
			""style"": ""###lozengecolor###""
			}
		}
		]
	}
}".Replace("###lozengecolor###", "lozenge-success").Replace("###backgroundcolor###", HipChatNotificationColour.Green.ToString())
					};
					break;

				// Both events share one card with lozenge-moved and Yellow.
				case NotificationEventType.BuildQueued:
				case NotificationEventType.BuildPromoted:
					sourceTemplates = new string[]
					{
@"{
	""BackgroundColour"": ""###backgroundcolor###"",
	""Card"": {
		""style"": ""application"",
		""id"": ""{{UniqueId}}"",
		""url"": ""{{BuildUrl}}"",
		""format"": ""medium"",
		""title"": ""{{Name}} Notification"",
		""description"": 
		{ 
			""value"": ""Build version <a href=\""{{BuildUrl}}\""><span style=\""color:#0071C5\"">{{Version}}</span></a> of configuration <a href=\""{{ProjectUrl}}\""><span style=\""color:#0071C5\"">{{Project.Name}}</span></a> : <a href=\""{{ConfigurationUrl}}\""><span style=\""color:#0071C5\"">{{ConfigName}}</span></a> started by {{StartedBy}} has a status of <span style=\""color: rgba(137, 71, 179, 1)\"">{{Name}}</span>"",
			""format"": ""html""
		},
		""icon"": {
		""url"": ""https://cdn.example/i/ci-c-3232.png""
		},
		""attributes"": [
		{
			""label"": ""Started by"",
			""value"": {
			""icon"": {
				""url"": ""https://cdn.example/i/user.png""
			},
			""label"": ""{{StartedBy}}""
			}
		},
		{
			""label"": ""Status"",
			""value"": {
			""label"": ""{{Status}}"",
			""style"": ""###lozengecolor###""
			}
		}
		]
	}
}".Replace("###lozengecolor###", "lozenge-moved").Replace("###backgroundcolor###", HipChatNotificationColour.Yellow.ToString())
					};
					break;

				// All three events share one card with lozenge-complete and Gray, which no other
				// case uses.
				case NotificationEventType.BuildStarted:
				case NotificationEventType.BuildStopped:
				case NotificationEventType.BuildPromotionCancelled:
					sourceTemplates = new string[]
					{
@"{
	""BackgroundColour"": ""###backgroundcolor###"",
	""Card"": {
		""style"": ""application"",
		""id"": ""{{UniqueId}}"",
		""url"": ""{{BuildUrl}}"",
		""format"": ""medium"",
		""title"": ""{{Name}} Notification"",
		""description"": 
		{ 
			""value"": ""Build version <a href=\""{{BuildUrl}}\""><span style=\""color:#0071C5\"">{{Version}}</span></a> of configuration <a href=\""{{ProjectUrl}}\""><span style=\""color:#0071C5\"">{{Project.Name}}</span></a> : <a href=\""{{ConfigurationUrl}}\""><span style=\""color:#0071C5\"">{{ConfigName}}</span></a> started by {{StartedBy}} has a status of <span style=\""color: rgba(137, 71, 179, 1)\"">{{Name}}</span>"",
			""format"": ""html""
		},
		""icon"": {
		""url"": ""https://cdn.example/i/ci-c-3232.png""
		},
		""attributes"": [
		{
			""label"": ""Started by"",
			""value"": {
			""icon"": {
				""url"": ""https://cdn.example/i/user.png""
			},
			""label"": ""{{StartedBy}}""
			}
		},
		{
			""label"": ""Status"",
			""value"": {
			""label"": ""{{Status}}"",
			""style"": ""###lozengecolor###""
			}
		}
		]
	}
}".Replace("###lozengecolor###", "lozenge-complete").Replace("###backgroundcolor###", HipChatNotificationColour.Gray.ToString())
					};
					break;

				case NotificationEventType.BuildStageRequeued:
					// Uses lozenge-current with Gray, matching GetBackgroundColour for
					// BuildStageRequeued.
					sourceTemplates = new string[]
					{
@"{
	""BackgroundColour"": ""###backgroundcolor###"",
	""Card"": {
		""style"": ""application"",
		""id"": ""{{UniqueId}}"",
		""url"": ""{{BuildUrl}}"",
		""format"": ""medium"",
		""title"": ""{{Name}} Notification"",
		""description"": 
		{ 
			""value"": ""Build version <a href=\""{{BuildUrl}}\""><span style=\""color:#0071C5\"">{{Version}}</span></a> of configuration <a href=\""{{ProjectUrl}}\""><span style=\""color:#0071C5\"">{{Project.Name}}</span></a> : <a href=\""{{ConfigurationUrl}}\""><span style=\""color:#0071C5\"">{{ConfigName}}</span></a> started by {{StartedBy}} has a status of <span style=\""color: rgba(137, 71, 179, 1)\"">{{Name}}</span>"",
			""format"": ""html""
		},
		""icon"": {
		""url"": ""https://cdn.example/i/ci-c-3232.png""
		},
		""attributes"": [
		{
			""label"": ""Started by"",
			""value"": {
			""icon"": {
				""url"": ""https://cdn.example/i/user.png""
			},
			""label"": ""{{StartedBy}}""
			}
		},
		{
			""label"": ""Status"",
			""value"": {
			""label"": ""{{Status}}"",
			""style"": ""###lozengecolor###""
			}
		}
		]
	}
}".Replace("###lozengecolor###", "lozenge-current").Replace("###backgroundcolor###", HipChatNotificationColour.Gray.ToString())
					};
					break;

				case NotificationEventType.ConfigurationUpdated:
					// Non-build cards write a literal Gray into BackgroundColour and use no
					// markers. The comma before the Description attribute sits inside the if
					// block, so the JSON array stays valid either way. With no description the
					// array ends after the Project entry, and with one it gains a third entry.
					sourceTemplates = new string[]
					{
@"{
	""BackgroundColour"": ""Gray"",
	""Card"": {
		""style"": ""application"",
		""id"": ""{{UniqueId}}"",
		""url"": ""{{ConfigurationUrl}}"",
		""format"": ""medium"",
		""title"": ""{{Name}} Notification"",
		""description"": 
		{ 
			""value"": ""A configuration has been <span style=\""color:#0071C5\"">{{ChangeType | downcase}}</span>."",
			""format"": ""html""
		},
		""icon"": {
		""url"": ""https://cdn.example/i/ci-c-3232.png""
		},
		""attributes"": 
		[
		{
			""label"": ""Configuration"",
			""value"": 
			{
				""label"": ""{{DisplayName}}"",
				""url"": ""{{ConfigurationUrl}}""
			}
		},
		{
			""label"": ""Project"",
			""value"": 
			{
				""label"": ""{{Project.Name}}"",
				""url"": ""{{ProjectUrl}}""
			}
		}
		{% if Description != null and Description != """" %},
		{
			""label"": ""Description"",
			""value"": {
			""label"": ""{{Description}}""
			}
		}{% endif %}
		]
	}
}"
					};
					break;

				case NotificationEventType.GroupUpdated:
					// Commas go with the optional entries: the Description entry carries its
					// trailing comma inside its block and the Members entry carries its leading
					// comma inside its block. With no description and MemberCount 0, the array
					// holds just the Group and Number of members entries. This card has no url
					// field.
					sourceTemplates = new string[]
					{
@"{
	""BackgroundColour"": ""Gray"",
	""Card"":
	{
		""style"": ""application"",
		""id"": ""{{UniqueId}}"",
		""format"": ""medium"",
		""title"": ""{{Name}} Notification"",
		""description"": 
		{ 
			""value"": ""A group has been <span style=\""color:#0071C5\"">{{ChangeType | downcase}}</span>."",
			""format"": ""html""
		},
		""icon"": {
		""url"": ""https://cdn.example/i/ci-c-3232.png""
		},
		""attributes"": 
		[
		{
			""label"": ""Group"",
			""value"": 
			{
				""label"": ""{{DisplayName}}""
			}
		},
		{% if Description != null and Description != """" %}
		{
			""label"": ""Description"",
			""value"": {
			""label"": ""{{Description}}""
			}
		},{% endif %}
		{	
			""label"": ""Number of members"",
			""value"": 
			{
				""label"": ""{{MemberCount}}""
			}
		}
		{% if MemberCount > 0 %},
		{
			""label"": ""Members"",
			""value"": 
			{
				""label"": ""{{MemberList}}""
			}
		}
		{% endif %}
					
		]
	}
}"
					};
					break;

				case NotificationEventType.NewEventLogMessage:
					// Carries the log Detail after a line break in the HTML description and has no
					// attributes array.
					sourceTemplates = new string[]
					{
@"{
	""BackgroundColour"": ""Gray"",
	""Card"": {
		""style"": ""application"",
		""id"": ""{{UniqueId}}"",
		""url"": ""{{BuildUrl}}"",
		""format"": ""medium"",
		""title"": ""{{Name}} Notification"", 
		""description"": 
		{ 
			""value"":  ""A new event has been added to the event log.<br />{{Detail}}"",
			""format"": ""html""
		},
		""icon"": {
		""url"": ""https://cdn.example/i/ci-c-3232.png""
		}
	}
}"
					};
					break;

				case NotificationEventType.ProjectUpdated:
					// Uses the same comma placement as the configuration card, so the array is a
					// single Project entry when the description is null or empty. The card url and
					// the Project attribute both point to ProjectUrl.
					sourceTemplates = new string[]
					{
@"{
	""BackgroundColour"": ""Gray"",
	""Card"": {
		""style"": ""application"",
		""id"": ""{{UniqueId}}"",
		""url"": ""{{ProjectUrl}}"",
		""format"": ""medium"",
		""title"": ""{{Name}} Notification"",
		""description"": 
		{ 
			""value"": ""A project has been <span style=\""color:#0071C5\"">{{ChangeType | downcase}}</span>."",
			""format"": ""html""
		},
		""icon"": {
		""url"": ""https://cdn.example/i/ci-c-3232.png""
		},
		""attributes"": 
		[
		{
			""label"": ""Project"",
			""value"": 
			{
				""label"": ""{{Project.Name}}"",
				""url"": ""{{ProjectUrl}}""
			}
		}
		{% if Description != null and Description != """" %},
		{
			""label"": ""Description"",
			""value"": {
			""label"": ""{{Description}}""
			}
		}{% endif %}
		]
	}
}"
					};
					break;

				case NotificationEventType.RoleUpdated:
					// Has no url field, and the optional Description entry brings its own leading
					// comma, so a role without a description yields a one-entry array.
					sourceTemplates = new string[]
					{
@"{
	""BackgroundColour"": ""Gray"",
	""Card"": {
		""style"": ""application"",
		""id"": ""{{UniqueId}}"",
		""format"": ""medium"",
		""title"": ""{{Name}} Notification"",
		""description"": 
		{ 
			""value"": ""A role has been <span style=\""color:#0071C5\"">{{ChangeType | downcase}}</span>."",
			""format"": ""html""
		},
		""icon"": {
		""url"": ""https://cdn.example/i/ci-c-3232.png""
		},
		""attributes"": 
		[
		{
			""label"": ""Role"",
			""value"": 
			{
				""label"": ""{{DisplayName}}""
			}
		}
		{% if Description != null and Description != """" %},
		{
			""label"": ""Description"",
			""value"": {
			""label"": ""{{Description}}""
			}
		}{% endif %}
		]
	}
}"
					};
					break;

				case NotificationEventType.UserUpdated:
					// Three unconditional attributes; the username appears only in the description
					// sentence, not as an attribute.
					sourceTemplates = new string[]
					{
@"{
	""BackgroundColour"": ""Gray"",
	""Card"": {
		""style"": ""application"",
		""id"": ""{{UniqueId}}"",
		""format"": ""medium"",
		""title"": ""{{Name}} Notification"",
		""description"": 
		{ 
			""value"": ""User {{UserName}} has been <span style=\""color:#0071C5\"">{{ChangeType | downcase}}</span>."",
			""format"": ""html""
		},
		""icon"": {
		""url"": ""https://cdn.example/i/ci-c-3232.png""
		},
		""attributes"": 
		[
		{
			""label"": ""First Name"",
			""value"": 
			{
				""label"": ""{{FirstName}}""
			}
		},
		{
			""label"": ""Last Name"",
			""value"": 
			{
			""label"": ""{{LastName}}""
			}
		},
		{
			""label"": ""Email"",
			""value"": 
			{
			""label"": ""{{Email}}""
			}
		}
		]
	}
}"
					};
					break;

				case NotificationEventType.CleanupStarted:
					// Embeds the HTML cleanup-started sentence, Aborted conditions included, as
					// the description value; the card has no attributes.
					sourceTemplates = new string[]
					{
@"{
	""BackgroundColour"": ""Gray"",
	""Card"": {
		""style"": ""application"",
		""id"": ""{{UniqueId}}"",
		""format"": ""medium"",
		""title"": ""{{Name}} Notification"", 
		""description"": 
		{ 
			""value"":  ""Cleanup {{ScopeDescription}} {% if Aborted %}was not {% endif %}started at <b>{{Started | date: \\""G\\""}}</b>{% if Aborted %} because another cleanup process is current running{% endif %}."",
			""format"": ""html""
		},
		""icon"": {
		""url"": ""https://cdn.example/i/ci-c-3232.png""
		}
	}
}"
					};
					break;

				case NotificationEventType.CleanupCompleted:
					// The entire HTML cleanup summary, with its conditional sections and <br />
					// breaks, is carried as the single description value. Its verbatim-string
					// newlines stay inside that value, and the card has no attributes.
					sourceTemplates = new string[]
					{
@"{
	""BackgroundColour"": ""Gray"",
	""Card"": {
		""style"": ""application"",
		""id"": ""{{UniqueId}}"",
		""format"": ""medium"",
		""title"": ""{{Name}} Notification"", 
		""description"": 
		{ 
			""value"":  ""Cleanup {{ScopeDescription}} {% if Aborted %}aborted due to an unhandled error{% else %}completed{% if Metrics.ErrorsOccurred %} with errors{% else %} successfully{% endif %}{% endif %} at <b>{{Completed | date: \\""G\\""}}</b> after <b>{{Duration}}</b>. {% if Aborted and ErrorMessage %}<br />
Error message: {{ErrorMessage}}{% endif %}{% if Metrics.ErrorsOccurred %}<br />
Errors occurred:{% if Metrics.BuildCleanupErrors > 0 %}<br />
{{Metrics.BuildCleanupErrors}} errors while cleaning up database{% endif %}{% if Metrics.UnitTestCleanupErrors > 0 %}<br />
{{Metrics.UnitTestCleanupErrors}} errors while cleaning up unit tests{% endif %}{% if Metrics.ServerWorkspaceCleanupErrors > 0 %}<br />
{{Metrics.ServerWorkspaceCleanupErrors}} errors while cleaning up server workspace{% endif %}{% if Metrics.AgentWorkspaceCleanupErrors > 0 %}<br />
{{Metrics.AgentWorkspaceCleanupErrors}} errors while cleaning up agent workspace{% endif %}{% if Metrics.AgentWorkspaceCleanupTimeouts > 0 %}<br />
{{Metrics.AgentWorkspaceCleanupTimeouts}} timeouts while cleaning up agent workspace{% endif %}{% if Metrics.OrphanedChangesetsCleanupErrored %}<br />
Error occurred while cleaning up orphaned changesets{% endif %}{% if Metrics.ArchivedRepositoriesCleanupErrored %}<br />
Error occurred while cleaning up archived repositories{% endif %}{% if Metrics.OrphanedBuildFolderCleanupErrors > 0 %}<br />
{{Metrics.OrphanedBuildFolderCleanupErrors}} errors occurred while cleaning up orphaned build folders{% endif %}{% if Metrics.PrivateMessagesForArchivedUsersCleanupErrored %}<br />
Error occurred while cleaning up private messages for archived users{% endif %}{% if Metrics.OrphanedVariableNamespaceCleanupErrored %}<br />
Error occurred while cleaning up orphaned variable namespaces{% endif %}{% if Metrics.FirstErrorMessage %}
First error message was: {{FirstErrorMessage}}.{% endif %}{% endif %}.<br />
The cleanup ran on {{Metrics.BuildsToClean}} builds for {{Metrics.ConfigurationsToClean}} out of {{Metrics.TotalNonArchivedConfigurations}} active configurations{% if Metrics.TotalArchivedConfigurations > 0 %} and {{Metrics.TotalArchivedConfigurations}} archived configurations{% endif %}{% if Metrics.ConfigurationsNotScheduledToCleanup > 0 %}<br />
{{Metrics.ConfigurationsNotScheduledToCleanup}} configurations were not scheduled for cleanup this hour{% endif %}{% if Metrics.ConfigurationsWithoutBuilds > 0 %}<br />
{{Metrics.NonArchivedConfigurationsWithoutBuilds}} active configurations{% if Metrics.ArchivedConfigurationsWithoutBuilds > 0 %} and {{Metrics.ArchivedConfigurationsWithoutBuilds}} archived configurations{% endif %} had no builds to cleanup.{% endif %}<br />
Artifact files were cleaned up for {{Metrics.ArtifactsCleaned}} builds.<br />
Report files were cleaned up for {{Metrics.ReportsCleaned}} builds.<br />
Log files were cleaned up for {{Metrics.LogsCleaned}} builds.<br />
Workspace files other than logs or artifacts were cleaned up for {{Metrics.OtherFilesCleaned}} builds.<br />
Unit tests  were cleaned up for {{Metrics.UnitTestsCleaned}} builds.<br />
Agent workspaces were cleaned up for {{Metrics.AgentWorkspacesCleaned}} builds.<br />
{{Metrics.BuildsCleaned}} builds were removed from the database.<br />
Statistics were cleaned up for {{Metrics.ConfigurationStatisticsCleaned}} configurations.<br />
{{Metrics.ArchivedRepositoriesCleaned}} archived repositories were cleaned up.<br />
{{Metrics.OrphanedChangesetsCleaned}} orphaned changesets  were cleaned up.<br />
{{Metrics.OrphanedBuildFoldersCleaned}} orphaned build folders were cleaned up.{% if Metrics.PrivateMessagesForArchivedUsersCleanupCompleted %}<br />
Private message cleanup was successful.{% endif %}{% if Metrics.OrphanedVariableNamespaceCleanupCompleted %}<br />
Orphaned variable cleanup was successful.{% endif %}"",
			""format"": ""html""
		},
		""icon"": {
		""url"": ""https://cdn.example/i/ci-c-3232.png""
		}
	}
}"
					};
					break;
			}

			// The null check is needed because String.Join throws ArgumentNullException for a null
			// array. A one-element array is returned unchanged, so the comma separator only
			// matters if a case ever supplies more than one element.
			return sourceTemplates == null ? null : String.Join(",", sourceTemplates);
        }

        /// <summary>
        /// Assigns the out parameter on every path. It returns true only when the format key is
        /// recognised and the chosen builder has a case for the event. For example, ("Card",
        /// BuildFailed) yields the red card and true, while ("Markdown", BuildFailed) returns false
        /// without calling any builder.
        /// </summary>
        public bool GetDefaultTemplate(string templateType, NotificationEventType eventType, out string template)
        {
            // Set first so that the early return below still leaves the caller with null.
            template = null;
            // Unknown keys stop here. Each current list entry has a matching case below, so any
            // key that passes reaches exactly one builder.
            if (!TemplateFormats.Contains(templateType))
                return false;

            // There is no default case, so a key that passes the membership check but matches no
            // label leaves the template null and the method returns false.
            switch (templateType)
            {
                case TextMessage:
                    template = GetTextTemplate(eventType);
                    break;

                case HtmlMessage:
                    template = GetHtmlTemplate(eventType);
                    break;

				case Card:
					template = GetCardTemplate(eventType);
					break;
            }
            // Success depends only on whether the builder returned a non-null string, so an
            // unmatched event type gives false even for a valid format.
            return template != null;
        }

        /// <summary>
        /// Returns the shared static list itself, not a copy. Changes a caller makes to it alter
        /// what GetDefaultTemplate accepts for every instance.
        /// </summary>
        public IList<string> GetTemplateFormats()
        {
            return TemplateFormats;
        }

		/// <summary>
		/// Static mapping from event type to card background colour. Its build-event cases give the
		/// same colours the card builder puts into the ###backgroundcolor### marker, so a colour
		/// change in one place needs the matching change in the other.
		/// </summary>
		public static HipChatNotificationColour GetBackgroundColour(NotificationEventType eventType)
		{
			switch (eventType)
			{
                // Failure events (broken, error, failed) map to Red, as their cards do.
                case NotificationEventType.BuildBroken:
                case NotificationEventType.BuildError:
                case NotificationEventType.BuildFailed:
                    return HipChatNotificationColour.Red;
                // Green is used only for these two events.
                case NotificationEventType.BuildInit:
				case NotificationEventType.BuildAwaitingPromotion:
                    return HipChatNotificationColour.Green;
                // Fixed, queued and promoted builds share Yellow.
                case NotificationEventType.BuildFixed:
                case NotificationEventType.BuildQueued:
				case NotificationEventType.BuildPromoted:
                    return HipChatNotificationColour.Yellow;
                // Six build events map to Gray, including BuildSuccess.
                case NotificationEventType.BuildDiscarded:
                case NotificationEventType.BuildStarted:
				case NotificationEventType.BuildSuccess:
                case NotificationEventType.BuildPromotionCancelled:
                case NotificationEventType.BuildStageRequeued:
                case NotificationEventType.BuildStopped:
                    return HipChatNotificationColour.Gray;
			}
			// Fallback for every event not listed above, which covers the update, event-log and
			// cleanup events. Their card templates carry a literal Gray instead of reading this
			// value.
			return HipChatNotificationColour.Yellow;
		}
    }
}
