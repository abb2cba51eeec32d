/*
 * Holds the message templates for Teams notifications, one nested class per event kind, each with
 * a Text template for plain messages and a Card template that renders to a MessageCard JSON
 * payload. Both use Liquid-style markup: {{Field}} inserts a value from the event's data, filters
 * such as downcase, truncate and date reshape it, and {% if %} blocks drop whole phrases or JSON
 * entries. The two templates of one class read the same field names, so either format can be
 * rendered from the same event data. Bold text and the logo in the titles are Markdown, which each
 * card enables with "markdown": true.
 */
using System;

namespace Continua.Notifications.Teams
{
	/// <summary>
	/// Only a container of constant strings: the nested classes are internal, and none of them
	/// holds state.
	/// </summary>
	public class Constants
	{
        /// <summary>
        /// Templates for a build status notification: Name carries the status, while Version,
        /// Project.Name, ConfigName and StartedBy identify the build.
        /// </summary>
        internal class BuildGeneric
		{
			/// <summary>
			/// Example: Version 1.2, Project.Name Web, ConfigName Nightly, StartedBy admin and Name
			/// Success render as "Build **1.2** of configuration **Web:Nightly** which was started
			/// by **admin** has a status of **Success**", where the asterisks mark bold Markdown.
			/// </summary>
			internal const string Text = "Build **{{Version}}** of configuration **{{Project.Name}}:{{ConfigName}}** which was started by **{{StartedBy}}** has a status of **{{Name}}**";
			/// <summary>
			/// The themeColor value ###themeColor### is not Liquid markup, so rendering leaves it
			/// as literal text, and the card carries that text as its color unless other code
			/// substitutes it; the other cards set #548dd4 directly. The three OpenUri actions
			/// become buttons linking to BuildUrl, ConfigurationUrl and ProjectUrl, and the escaped
			/// \r\n\t sequences only indent the JSON.
			/// </summary>
			internal const string Card = "{\r\n\t\"@type\": \"MessageCard\",\r\n\t\"@context\": \"http://schema.org/extensions\",\r\n\t\"themeColor\": \"###themeColor###\",\r\n\t\"summary\": \"Build has status of {{Name}}\",\r\n\t\"sections\": [{\r\n\t\t\"activityTitle\": \"![Continua CI](https://cdn.selnelio.com/i/ci-c-3232.png)Build **{{Version}}** has a status of **{{Name}}**\",\r\n\t\t\"activitySubtitle\": \"from configuration **{{Project.Name}}:{{ConfigName}}**\",\r\n\t\t\"activityImage\": \"https://cdn.selnelio.com/i/ci-c-3232.png\",\r\n\t\t\"facts\": [{\r\n\t\t\t\"name\": \"Status\",\r\n\t\t\t\"value\": \"{{Name}}\"\r\n\t\t}, {\r\n\t\t\t\"name\": \"Started by\",\r\n\t\t\t\"value\": \"{{StartedBy}}\"\r\n\t\t}],\r\n\t\t\"markdown\": true\r\n\t}],\r\n\t\"potentialAction\": [{\r\n\t\t\"@type\": \"OpenUri\",\r\n\t\t\"name\": \"View Build\",\r\n\t\t\"targets\": [\r\n\t\t{ \"os\": \"default\", \"uri\": \"{{BuildUrl}}\" }\r\n\t\t]\r\n\t}, {\r\n\t\t\"@type\": \"OpenUri\",\r\n\t\t\"name\": \"View Configuration\",\r\n\t\t\"targets\": [\r\n\t\t{ \"os\": \"default\", \"uri\": \"{{ConfigurationUrl}}\" }\r\n\t\t]\r\n\t}, {\r\n\t\t\"@type\": \"OpenUri\",\r\n\t\t\"name\": \"View Project\",\r\n\t\t\"targets\": [\r\n\t\t{ \"os\": \"default\", \"uri\": \"{{ProjectUrl}}\" }\r\n\t\t]\r\n\t}]\r\n}";
		}
		/// <summary>
		/// Templates for a configuration change, naming the configuration as
		/// Project.Name:DisplayName in the same way as the build templates.
		/// </summary>
		internal class ConfigurationUpdated
        {
			/// <summary>
			/// ChangeType is lower-cased, so Created reads as "has been **created**". The newline
			/// sits before the if block, so a null or empty Description still leaves a trailing
			/// line break with nothing after it.
			/// </summary>
			internal const string Text = "Configuration **{{Project.Name}}:{{DisplayName}}** has been **{{ChangeType | downcase}}**.\n{% if Description != null and Description != \"\" %}Configuration Description: {{Description}}{% endif %}";
			/// <summary>
			/// Each optional fact puts its leading comma inside the if block: with no Description
			/// the facts array closes right after the Change fact, and with one it gains ",
			/// {Description}", which keeps the JSON valid either way. Names are limited to 30
			/// characters by truncate only in the summary and titles, and the Change fact keeps
			/// ChangeType's original case.
			/// </summary>
			internal const string Card = "{\r\n\t\"@type\": \"MessageCard\",\r\n\t\"@context\": \"http://schema.org/extensions\",\r\n\t\"themeColor\": \"#548dd4\",\r\n\t\"summary\": \"Configuration {{DisplayName | truncate: 30}} has been {{ChangeType | downcase}}\",\r\n\t\"sections\": [{\r\n\t\t\"activityTitle\": \"![Continua CI](https://cdn.selnelio.com/i/ci-c-3232.png)Configuration **{{DisplayName | truncate: 30}}** has been **{{ChangeType | downcase}}**\",\r\n\t\t\"activitySubtitle\": \" of project **{{Project.Name | truncate: 30}}**\",\r\n\t\t\"activityImage\": \"https://cdn.selnelio.com/i/ci-c-3232.png\",\r\n\t\t\"facts\": [{\r\n\t\t\t\"name\": \"Change\",\r\n\t\t\t\"value\": \"{{ChangeType}}\"\r\n\t\t}{% if Description != null and Description != \"\" %}, {\r\n\t\t\t\"name\": \"Description\",\r\n\t\t\t\"value\": \"{{Description}}\"\r\n\t\t}{% endif %}],\r\n\t\t\"markdown\": true\r\n\t}],\r\n\t\"potentialAction\": [{\r\n\t\t\"@type\": \"OpenUri\",\r\n\t\t\"name\": \"View Configuration\",\r\n\t\t\"targets\": [\r\n\t\t{ \"os\": \"default\", \"uri\": \"{{ConfigurationUrl}}\" }\r\n\t\t]\r\n\t}, {\r\n\t\t\"@type\": \"OpenUri\",\r\n\t\t\"name\": \"View Project\",\r\n\t\t\"targets\": [\r\n\t\t{ \"os\": \"default\", \"uri\": \"{{ProjectUrl}}\" }\r\n\t\t]\r\n\t}]\r\n}";
		}
        /// <summary>
        /// Templates for a group change, which add the member count and member list.
        /// </summary>
        internal class GroupUpdated
        {
			/// <summary>
			/// The Members line appears only when MemberCount is above zero, so an empty group ends
			/// with "Number of Members: 0". Unlike the configuration template, each newline here
			/// sits inside its if block, so skipped parts leave no blank lines.
			/// </summary>
			internal const string Text = "Group **{{DisplayName}}** has been **{{ChangeType | downcase}}**.{% if Description != null and Description != \"\" %}\nGroup Description: {{Description}}.{% endif %}\nNumber of Members: {{MemberCount}}{% if MemberCount > 0 %}\nMembers: {{MemberList}}{% endif %}";
			/// <summary>
			/// Facts come in a fixed order: Change and Member Count always, then Members if
			/// MemberCount is above zero, then Description if it is neither null nor empty. Each
			/// optional fact brings its own leading comma. This card has no potentialAction
			/// buttons.
			/// </summary>
			internal const string Card = "{\r\n\t\"@type\": \"MessageCard\",\r\n\t\"@context\": \"http://schema.org/extensions\",\r\n\t\"themeColor\": \"#548dd4\",\r\n\t\"summary\": \"Group {{DisplayName | truncate: 30}} has been {{ChangeType | downcase}}\",\r\n\t\"sections\": [{\r\n\t\t\"activityTitle\": \"![Continua CI](https://cdn.selnelio.com/i/ci-c-3232.png)Group **{{DisplayName | truncate: 30}}** has been **{{ChangeType | downcase}}**\",\r\n\t\t\"activityImage\": \"https://cdn.selnelio.com/i/ci-c-3232.png\",\r\n\t\t\"facts\": [{\r\n\t\t\t\"name\": \"Change\",\r\n\t\t\t\"value\": \"{{ChangeType}}\"\r\n\t\t}, {\r\n\t\t\t\"name\": \"Member Count\",\r\n\t\t\t\"value\": \"{{MemberCount}}\"\r\n\t\t}{% if MemberCount > 0 %}, {\r\n\t\t\t\"name\": \"Members\",\r\n\t\t\t\"value\": \"{{MemberList}}\"\r\n\t\t}{% endif %}{% if Description != null and Description != \"\" %}, {\r\n\t\t\t\"name\": \"Description\",\r\n\t\t\t\"value\": \"{{Description}}\"\r\n\t\t}{% endif %}],\r\n\t\t\"markdown\": true\r\n\t}]\r\n}";
		}
		/// <summary>
		/// Templates for a role change. They have the same shape as the configuration templates but
		/// carry no project name or link.
		/// </summary>
		internal class RoleUpdated
        {
			/// <summary>
			/// A null or empty Description leaves only the first sentence followed by a trailing
			/// newline.
			/// </summary>
			internal const string Text = "Role **{{DisplayName}}** has been **{{ChangeType | downcase}}**.\n{% if Description != null and Description != \"\" %}Role Description: {{Description}}{% endif %}";
			/// <summary>
			/// Uses the same optional Description fact pattern as the configuration card, with no
			/// buttons.
			/// </summary>
			internal const string Card = "{\r\n\t\"@type\": \"MessageCard\",\r\n\t\"@context\": \"http://schema.org/extensions\",\r\n\t\"themeColor\": \"#548dd4\",\r\n\t\"summary\": \"Role {{DisplayName | truncate: 30}} has been {{ChangeType | downcase}}\",\r\n\t\"sections\": [{\r\n\t\t\"activityTitle\": \"![Continua CI](https://cdn.selnelio.com/i/ci-c-3232.png)Role **{{DisplayName | truncate: 30}}** has been **{{ChangeType | downcase}}**\",\r\n\t\t\"activityImage\": \"https://cdn.selnelio.com/i/ci-c-3232.png\",\r\n\t\t\"facts\": [{\r\n\t\t\t\"name\": \"Change\",\r\n\t\t\t\"value\": \"{{ChangeType}}\"\r\n\t\t}{% if Description != null and Description != \"\" %}, {\r\n\t\t\t\"name\": \"Description\",\r\n\t\t\t\"value\": \"{{Description}}\"\r\n\t\t}{% endif %}],\r\n\t\t\"markdown\": true\r\n\t}]\r\n}";
		}
		/// <summary>
		/// Templates for a project change.
		/// </summary>
		internal class ProjectUpdated
        {
			internal const string Text = "Project **{{DisplayName}}** has been **{{ChangeType | downcase}}**.\n{% if Description != null and Description != \"\" %}Project Description: {{Description}}{% endif %}";
			/// <summary>
			/// Like the role card, but with a single View Project button linking to ProjectUrl.
			/// </summary>
			internal const string Card = "{\r\n\t\"@type\": \"MessageCard\",\r\n\t\"@context\": \"http://schema.org/extensions\",\r\n\t\"themeColor\": \"#548dd4\",\r\n\t\"summary\": \"Project {{DisplayName | truncate: 30}} has been {{ChangeType | downcase}}\",\r\n\t\"sections\": [{\r\n\t\t\"activityTitle\": \"![Continua CI](https://cdn.selnelio.com/i/ci-c-3232.png)Project **{{DisplayName | truncate: 30}}** has been **{{ChangeType | downcase}}**\",\r\n\t\t\"activityImage\": \"https://cdn.selnelio.com/i/ci-c-3232.png\",\r\n\t\t\"facts\": [{\r\n\t\t\t\"name\": \"Change\",\r\n\t\t\t\"value\": \"{{ChangeType}}\"\r\n\t\t}{% if Description != null and Description != \"\" %}, {\r\n\t\t\t\"name\": \"Description\",\r\n\t\t\t\"value\": \"{{Description}}\"\r\n\t\t}{% endif %}],\r\n\t\t\"markdown\": true\r\n\t}],\r\n\t\"potentialAction\": [{\r\n\t\t\"@type\": \"OpenUri\",\r\n\t\t\"name\": \"View Project\",\r\n\t\t\"targets\": [\r\n\t\t{ \"os\": \"default\", \"uri\": \"{{ProjectUrl}}\" }\r\n\t\t]\r\n\t}]\r\n}";
		}
		/// <summary>
		/// Templates for a user change.
		/// </summary>
		internal class UserUpdated
        {
			/// <summary>
			/// No part is conditional: the first name, last name and email lines are always
			/// printed, so a missing value shows only its label, such as "Email: ".
			/// </summary>
			internal const string Text = "User **{{UserName}}** has been **{{ChangeType | downcase}}**.\nFirst Name: {{FirstName}}\nLast Name: {{LastName}}\nEmail: {{Email}}";
			/// <summary>
			/// All four facts are always present, so an absent value yields a fact with an empty
			/// value rather than a dropped entry.
			/// </summary>
			internal const string Card = "{\r\n\t\"@type\": \"MessageCard\",\r\n\t\"@context\": \"http://schema.org/extensions\",\r\n\t\"themeColor\": \"#548dd4\",\r\n\t\"summary\": \"User '{{UserName}} has been {{ChangeType | downcase}}\",\r\n\t\"sections\": [{\r\n\t\t\"activityTitle\": \"![Continua CI](https://cdn.selnelio.com/i/ci-c-3232.png)User **{{UserName}}** has been **{{ChangeType | downcase}}**\",\r\n\t\t\"activityImage\": \"https://cdn.selnelio.com/i/ci-c-3232.png\",\r\n\t\t\"facts\": [{\r\n\t\t\t\"name\": \"Change\",\r\n\t\t\t\"value\": \"{{ChangeType}}\"\r\n\t\t}, {\r\n\t\t\t\"name\": \"First Name\",\r\n\t\t\t\"value\": \"{{FirstName}}\"\r\n\t\t}, {\r\n\t\t\t\"name\": \"Last Name\",\r\n\t\t\t\"value\": \"{{LastName}}\"\r\n\t\t}, {\r\n\t\t\t\"name\": \"Email\",\r\n\t\t\t\"value\": \"{{Email}}\"\r\n\t\t}],\r\n\t\t\"markdown\": true\r\n\t}]\r\n}";
		}
		/// <summary>
		/// Templates for a new event log entry.
		/// </summary>
		internal class NewEventLog
        {
			internal const string Text = "A new event has been added to the event log: {{Detail}}";
			/// <summary>
			/// Detail goes into activityText rather than into a fact, and the summary is fixed text
			/// that uses no fields.
			/// </summary>
			internal const string Card = "{\r\n\t\"@type\": \"MessageCard\",\r\n\t\"@context\": \"http://schema.org/extensions\",\r\n\t\"themeColor\": \"#548dd4\",\r\n\t\"summary\": \"Event Log Notification\",\r\n\t\"sections\": [{\r\n\t\t\"activityTitle\": \"![Continua CI](https://cdn.selnelio.com/i/ci-c-3232.png)A new event has been added to the event log\",\r\n\t\t\"activityImage\": \"https://cdn.selnelio.com/i/ci-c-3232.png\",\r\n\t\t\"activityText\": \"{{Detail}}\",\r\n\t\t\"markdown\": true\r\n\t}]\r\n}";
		}
		/// <summary>
		/// Templates for the start of a cleanup run, including a run that was refused.
		/// </summary>
		internal class CleanupStarted
        {
			/// <summary>
			/// Aborted changes both the wording and the reason. With ScopeDescription X and Aborted
			/// false the text reads "Cleanup X started at &lt;Started&gt;"; with Aborted true it
			/// reads "Cleanup X was not started at &lt;Started&gt;" followed by the reason clause.
			/// Started is formatted by the date filter with the "G" pattern.
			/// </summary>
			internal const string Text = "Cleanup {{ScopeDescription}} {% if Aborted %}was not {% endif %}started at {{Started | date: \"G\"}}{% if Aborted %} because another cleanup process is current running{% endif %}";
			/// <summary>
			/// The title repeats the Aborted logic without the time, which appears instead as the
			/// single Started fact. The summary is built from Name.
			/// </summary>
			internal const string Card = "{\r\n\t\"@type\": \"MessageCard\",\r\n\t\"@context\": \"http://schema.org/extensions\",\r\n\t\"themeColor\": \"#548dd4\",\r\n\t\"summary\": \"{{Name}} Notification\",\r\n\t\"sections\": [{\r\n\t\t\"activityTitle\": \"![Continua CI](https://cdn.selnelio.com/i/ci-c-3232.png)Cleanup {{ScopeDescription}} {% if Aborted %}was not {% endif %}started{% if Aborted %} because another cleanup process is current running{% endif %}\",\r\n\t\t\"activityImage\": \"https://cdn.selnelio.com/i/ci-c-3232.png\",\r\n\t\t\"facts\": [{\r\n\t\t\t\"name\": \"Started\",\r\n\t\t\t\"value\": \"{{Started | date: \\\\\"G\\\\\"}}\"\r\n\t\t}],\r\n\t\t\"markdown\": true\r\n\t}]\r\n}";
		}
		/// <summary>
		/// Templates for the end of a cleanup run, which report its metrics.
		/// </summary>
		internal class CleanupCompleted
        {
			/// <summary>
			/// The opening phrase has three outcomes: Aborted gives "aborted due to an unhandled
			/// error"; otherwise Metrics.ErrorsOccurred gives "completed with errors", else
			/// "completed successfully". The error block appears only when ErrorsOccurred is set,
			/// and inside it each line appears only when its count is above zero or its flag is
			/// set. Example: Aborted false, ErrorsOccurred true, BuildCleanupErrors 2 and all other
			/// counts zero and flags unset give "completed with errors", then "Errors occurred:"
			/// and "2 errors while cleaning up database.". The summary lines after that block
			/// always print, and lines here break with \r\n.
			/// </summary>
			internal const string Text = "Cleanup {{ScopeDescription}} {% if Aborted %}aborted due to an unhandled error{% else %}completed{% if Metrics.ErrorsOccurred %} with errors{% else %} successfully{% endif %}{% endif %} at {{Completed | date: \"G\"}} after {{Duration}}. {% if Metrics.ErrorsOccurred %}\r\nErrors occurred:{% if Metrics.BuildCleanupErrors > 0 %}\r\n{{Metrics.BuildCleanupErrors}} errors while cleaning up database.{% endif %}{% if Metrics.UnitTestCleanupErrors > 0 %}\r\n{{Metrics.UnitTestCleanupErrors}} errors while cleaning up unit tests.{% endif %}{% if Metrics.ServerWorkspaceCleanupErrors > 0 %}\r\n{{Metrics.ServerWorkspaceCleanupErrors}} errors while cleaning up server workspace.{% endif %}{% if Metrics.AgentWorkspaceCleanupErrors > 0 %}\r\n{{Metrics.AgentWorkspaceCleanupErrors}} errors while cleaning up agent workspace.{% endif %}{% if Metrics.AgentWorkspaceCleanupTimeouts > 0 %}\r\n{{Metrics.AgentWorkspaceCleanupTimeouts}} timeouts while cleaning up agent workspace.{% endif %}{% if Metrics.OrphanedChangesetsCleanupErrored %}\r\nError occurred while cleaning up orphaned changesets.{% endif %}{% if Metrics.ArchivedRepositoriesCleanupErrored %}\r\nError occurred while cleaning up archived repositories.{% endif %}{% if Metrics.OrphanedBuildFolderCleanupErrors > 0 %}\r\n{{Metrics.OrphanedBuildFolderCleanupErrors}} errors occurred while cleaning up orphaned build folders.{% endif %}{% if Metrics.PrivateMessagesForArchivedUsersCleanupErrored %}\r\nError occurred while cleaning up private messages for archived users.{% endif %}{% if Metrics.OrphanedVariableNamespaceCleanupErrored %}\r\nError occurred while cleaning up orphaned variable namespaces.{% endif %}{% if Metrics.FirstErrorMessage %}\r\nFirst error message was: {{FirstErrorMessage}}.{% endif %}{% endif %}\r\nThe cleanup ran on {{Metrics.BuildsToClean}} builds for {{Metrics.ConfigurationsToClean}} out of {{Metrics.TotalNonArchivedConfigurations}} active configurations{% if Metrics.TotalArchivedConfigurations > 0 %} and {{Metrics.TotalArchivedConfigurations}} archived configurations{% endif %}{% if Metrics.ConfigurationsNotScheduledToCleanup > 0 %}\r\n{{Metrics.ConfigurationsNotScheduledToCleanup}} configurations were not scheduled for cleanup this hour{% endif %}{% if Metrics.ConfigurationsWithoutBuilds > 0 %}\r\n{{Metrics.NonArchivedConfigurationsWithoutBuilds}} active configurations{% if Metrics.ArchivedConfigurationsWithoutBuilds > 0 %} and {{Metrics.ArchivedConfigurationsWithoutBuilds}} archived configurations{% endif %} had no builds to cleanup.{% endif %}\r\nArtifact files were cleaned up for {{Metrics.ArtifactsCleaned}} builds.\r\nReport files were cleaned up for {{Metrics.ReportsCleaned}} builds.\r\nLog files were cleaned up for {{Metrics.LogsCleaned}} builds.\r\nWorkspace files other than logs or artifacts were cleaned up for {{Metrics.OtherFilesCleaned}} builds.\r\nUnit tests  were cleaned up for {{Metrics.UnitTestsCleaned}} builds.\r\nAgent workspaces were cleaned up for {{Metrics.AgentWorkspacesCleaned}} builds.\r\n{{Metrics.BuildsCleaned}} builds were removed from the database.\r\nStatistics were cleaned up for {{Metrics.ConfigurationStatisticsCleaned}} configurations.\r\n{{Metrics.ArchivedRepositoriesCleaned}} archived repositories were cleaned up.\r\n{{Metrics.OrphanedChangesetsCleaned}} orphaned changesets  were cleaned up.\r\n{{Metrics.OrphanedBuildFoldersCleaned}} orphaned build folders were cleaned up.{% if Metrics.PrivateMessagesForArchivedUsersCleanupCompleted %}\r\nPrivate message cleanup was successful.{% endif %}{% if Metrics.OrphanedVariableNamespaceCleanupCompleted %}\r\nOrphaned variable cleanup was successful.{% endif %}";
			/// <summary>
			/// The summary repeats the Text template's three-way outcome phrase. Every optional
			/// fact opens with a comma inside its if block, and the fixed facts after the last
			/// endif also start with ", {". The JSON stays valid because the Started, Completed and
			/// Duration facts always come first, so a preceding entry exists whatever the
			/// conditions give.
			/// </summary>
			internal const string Card = "{\r\n\t\"@type\": \"MessageCard\",\r\n\t\"@context\": \"http://schema.org/extensions\",\r\n\t\"themeColor\": \"#548dd4\",\r\n\t\"summary\": \"Cleanup {{ScopeDescription}} {% if Aborted %}aborted due to an unhandled error{% else %}completed{% if Metrics.ErrorsOccurred %} with errors{% else %} successfully{% endif %}{% endif %} at {{Completed | date: \\\\\"G\\\\\"}} after {{Duration}}.\",\r\n\t\"sections\": [{\r\n\t\t\"activityTitle\": \"![Continua CI](https://cdn.selnelio.com/i/ci-c-3232.png)Cleanup {{ScopeDescription}} completed\",\r\n\t\t\"activityImage\": \"https://cdn.selnelio.com/i/ci-c-3232.png\",\r\n\t\t\"facts\": [{\r\n\t\t\t\"name\": \"Started\",\r\n\t\t\t\"value\": \"{{Started | date: \\\\\"G\\\\\"}}\"\r\n\t\t}, {\r\n\t\t\t\"name\": \"Completed\",\r\n\t\t\t\"value\": \"{{Completed | date: \\\\\"G\\\\\"}}\"\r\n\t\t}, {\r\n\t\t\t\"name\": \"Duration\",\r\n\t\t\t\"value\": \"{{Duration}}\"\r\n\t\t}{% if Metrics.ErrorsOccurred %}, {\r\n\t\t\t\"name\": \"Errors Occurred\",\r\n\t\t\t\"value\": \"{{Metrics.ErrorsOccurred}}\"\r\n\t\t}{% endif %}{% if Metrics.BuildCleanupErrors %}, {\r\n\t\t\t\"name\": \"Build Cleanup Errors\",\r\n\t\t\t\"value\": \"{{Metrics.BuildCleanupErrors}}\"\r\n\t\t}{% endif %}{% if Metrics.UnitTestCleanupErrors %}, {\r\n\t\t\t\"name\": \"Unit Test Cleanup Errors\",\r\n\t\t\t\"value\": \"{{Metrics.UnitTestCleanupErrors}}\"\r\n\t\t}{% endif %}{% if Metrics.ServerWorkspaceCleanupErrors %}, {\r\n\t\t\t\"name\": \"Server Workspace Cleanup Errors\",\r\n\t\t\t\"value\": \"{{Metrics.ServerWorkspaceCleanupErrors}}\"\r\n\t\t}{% endif %}{% if Metrics.AgentWorkspaceCleanupErrors %}, {\r\n\t\t\t\"name\": \"Agent Workspace Cleanup Errors\",\r\n\t\t\t\"value\": \"{{Metrics.AgentWorkspaceCleanupErrors}}\"\r\n\t\t}{% endif %}{% if Metrics.AgentWorkspaceCleanupTimeouts %}, {\r\n\t\t\t\"name\": \"Agent Workspace Cleanup Timeouts\",\r\n\t\t\t\"value\": \"{{Metrics.AgentWorkspaceCleanupTimeouts}}\"\r\n\t\t}{% endif %}{% if Metrics.ArchivedRepositoriesCleanupErrored %}, {\r\n\t\t\t\"name\": \"Archive Repository Cleanup Errors\",\r\n\t\t\t\"value\": \"{{Metrics.ArchivedRepositoriesCleanupErrored}}\"\r\n\t\t}{% endif %}{% if Metrics.OrphanedBuildFolderCleanupErrors %}, {\r\n\t\t\t\"name\": \"Orphaned Build Folder Cleanup Errors\",\r\n\t\t\t\"value\": \"{{Metrics.OrphanedBuildFolderCleanupErrors}}\"\r\n\t\t}{% endif %}{% if Metrics.OrphanedBuildFolderCleanupErrors %}, {\r\n\t\t\t\"name\": \"Orphaned Build Folder Cleanup Errors\",\r\n\t\t\t\"value\": \"{{Metrics.OrphanedBuildFolderCleanupErrors}}\"\r\n\t\t}{% endif %}{% if Metrics.PrivateMessagesForArchivedUsersCleanupErrored %}, {\r\n\t\t\t\"name\": \"Private Messages For Archived Users Cleanup Errors\",\r\n\t\t\t\"value\": \"{{Metrics.PrivateMessagesForArchivedUsersCleanupErrored}}\"\r\n\t\t}{% endif %}{% if Metrics.OrphanedVariableNamespaceCleanupErrored %}, {\r\n\t\t\t\"name\": \"Orphaned Variable Namespace Cleanup Errors\",\r\n\t\t\t\"value\": \"{{Metrics.OrphanedVariableNamespaceCleanupErrored}}\"\r\n\t\t}{% endif %}{% if Metrics.FirstErrorMessage %}, {\r\n\t\t\t\"name\": \"First Error Message\",\r\n\t\t\t\"value\": \"{{Metrics.FirstErrorMessage}}\"\r\n\t\t}{% endif %}, {\r\n\t\t\t\"name\": \"Total Configurations Processed\",\r\n\t\t\t\"value\": \"{{Metrics.ConfigurationsToClean}}\"\r\n\t\t}, {\r\n\t\t\t\"name\": \"Total Builds Processed\",\r\n\t\t\t\"value\": \"{{Metrics.BuildsToclean}}\"\r\n\t\t}, {\r\n\t\t\t\"name\": \"Builds With Artifacts Cleaned\",\r\n\t\t\t\"value\": \"{{Metrics.ArtifactsCleaned}}\"\r\n\t\t}, {\r\n\t\t\t\"name\": \"Builds With Reports Cleaned\",\r\n\t\t\t\"value\": \"{{Metrics.ReportsCleaned}}\"\r\n\t\t}, {\r\n\t\t\t\"name\": \"Builds With Logs Cleaned\",\r\n\t\t\t\"value\": \"{{Metrics.LogsCleaned}}\"\r\n\t\t}, {\r\n\t\t\t\"name\": \"Builds With Other Server Workspace File Cleaned\",\r\n\t\t\t\"value\": \"{{Metrics.OtherFilesCleaned}}\"\r\n\t\t}, {\r\n\t\t\t\"name\": \"Builds With Unit Tests Cleaned\",\r\n\t\t\t\"value\": \"{{Metrics.UnitTestsCleaned}}\"\r\n\t\t}, {\r\n\t\t\t\"name\": \"Builds With Agent Workspaces Cleaned\",\r\n\t\t\t\"value\": \"{{Metrics.AgentWorkspacesCleaned}}\"\r\n\t\t}, {\r\n\t\t\t\"name\": \"Builds Cleaned Form Database\",\r\n\t\t\t\"value\": \"{{Metrics.BuildsCleaned}}\"\r\n\t\t}, {\r\n\t\t\t\"name\": \"Configurations With Statistics Cleaned\",\r\n\t\t\t\"value\": \"{{Metrics.ConfigurationStatisticsCleaned}}\"\r\n\t\t}, {\r\n\t\t\t\"name\": \"Archived Repositories Cleaned\",\r\n\t\t\t\"value\": \"{{Metrics.ArchivedRepositoriesCleaned}}\"\r\n\t\t}, {\r\n\t\t\t\"name\": \"Orphaned Changesets Cleaned\",\r\n\t\t\t\"value\": \"{{Metrics.OrphanedChangesetsCleaned}}\"\r\n\t\t}, {\r\n\t\t\t\"name\": \"Orphaned Build Folders Cleaned\",\r\n\t\t\t\"value\": \"{{Metrics.OrphanedBuildFoldersCleaned}}\"\r\n\t\t}, {\r\n\t\t\t\"name\": \"Private Messages For Archived Users Cleanup Completed\",\r\n\t\t\t\"value\": \"{{Metrics.PrivateMessagesForArchivedUsersCleanupCompleted}}\"\r\n\t\t}, {\r\n\t\t\t\"name\": \"Orphaned Variable Namespace Cleanup Completed\",\r\n\t\t\t\"value\": \"{{Metrics.OrphanedVariableNamespaceCleanupCompleted}}\"\r\n\t\t}],\r\n\t\t \"markdown\": true\r\n\t}]\r\n}";
		}
	}
}
