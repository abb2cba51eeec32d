/*
 * Holds Liquid-style templates that turn server events into Slack message text, with one nested
 * class per event kind. Every class pairs a plain Text template with an Attachments template,
 * which is a JSON document in Slack's attachment format whose values are placeholders. The cleanup
 * and event-log classes add a shorter TextWithAttachments line. Placeholders in {{ }} are filled
 * from the event's data, and dotted paths such as Project.Name or Metrics.BuildsCleaned reach into
 * nested values. {% if %} blocks drop text or whole fields, so the Attachments strings are only
 * JSON after rendering, and the commas between optional fields sit inside those blocks.
 */
using System;
using System.Linq;

namespace Continua.Notifications.Slack
{
    /// <summary>
    /// The nested classes are internal, so these templates can be reached only from within this
    /// assembly even though the outer class is public.
    /// </summary>
    public class Constants
    {
        /// <summary>
        /// Templates for a build status change. The attachment fallback repeats Text word for word,
        /// so a client that shows only the fallback reads the same sentence as the plain message.
        /// </summary>
        internal class BuildGeneric
        {
            /// <summary>
            /// For example, Version "1.4", Project.Name "Web", ConfigName "Nightly", StartedBy
            /// "admin" and Name "Success" give "Build '1.4' of configuration 'Web:Nightly' which
            /// was started by admin has a status of Success".
            /// </summary>
            internal const string Text = "Build '{{Version}}' of configuration '{{Project.Name}}:{{ConfigName}}' which was started by {{StartedBy}} has a status of {{Name}}";
            /// <summary>
            /// The colour value "###themeColor###" is not Liquid syntax, so Liquid rendering leaves
            /// it in place as literal text. Unlike the other attachments, its colour is neither a
            /// fixed hex value nor a Liquid choice. The verbatim literal doubles each quote, so ""
            /// becomes a single " in the JSON.
            /// </summary>
            internal const string Attachments = @"{
""Text"": ""Build '{{Version}}' of configuration '{{Project.Name}}:{{ConfigName}}' which was started by {{StartedBy}} has a status of {{Name}}"",
""Attachments"": 
[
	{
		""fallback"": ""Build '{{Version}}' of configuration '{{Project.Name}}:{{ConfigName}}' which was started by {{StartedBy}} has a status of {{Name}}"",
		""color"": ""###themeColor###"",
		""title"": ""{{Version}}"",
		""title_link"": ""{{BuildUrl}}"",
		""text"": ""has changed status"",
		""fields"": [
			{
				""title"": ""Started by"",
				""value"": ""{{StartedBy}}"",
				""short"": true
			},
			{
				""title"": ""Status"",
				""value"": ""{{Name}}"",
				""short"": true
			}
		],
		""footer"": ""Continua CI"",
		""footer_icon"": ""https://cdn.example/i/ci-c-3232.png""
	}
]
}";
        }

        /// <summary>
        /// Templates for a configuration change. ChangeType passes through the downcase filter, so
        /// a value such as "Deleted" reads as "has been deleted".
        /// </summary>
        internal class ConfigurationUpdated
        {
            /// <summary>
            /// The line break after the first sentence is unconditional, but the description line
            /// appears only when Description is neither null nor empty. With ChangeType "Created"
            /// and no description, the text ends "has been created." followed by a bare line break.
            /// </summary>
            internal const string Text = "Configuration '{{Project.Name}}:{{DisplayName}}' has been {{ChangeType | downcase}}.\n{% if Description != null and Description != \"\" %}Configuration Description: {{Description}}{% endif %}";
            /// <summary>
            /// Inside a verbatim literal, \n stays as a backslash and an n, which a JSON parser
            /// reads as an escaped line break within the fallback string. The optional Description
            /// field carries its leading comma inside its if block, so when that field is skipped
            /// the Project field closes the array.
            /// </summary>
            internal const string Attachments = @"{
""Text"": ""A configuration has been {{ChangeType | downcase}}"",
""Attachments"": 
[
	{
		""fallback"": ""Configuration '{{Project.Name}}:{{DisplayName}}' has been {{ChangeType | downcase}}.\n{% if Description != null and Description != """" %}Configuration Description: {{Description}}{% endif %}"",
		""color"": ""#0071C5"",
		""title"": ""{{Project.Name}}:{{DisplayName}}"",
		""title_link"": ""{{ConfigurationUrl}}"",
		""text"": ""has been {{ChangeType | downcase}}"",
		""fields"": [
			{
				""title"": ""Configuration"",
				""value"": ""{{DisplayName}}"",
				""short"": true
			},
			{
				""title"": ""Project"",
				""value"": ""{{Project.Name}}"",
				""short"": true
			}
			{% if Description %},
			{
				""title"": ""Description"",
				""value"": ""{{Description}}"",
				""short"": true
			}{% endif %}
		],
		""footer"": ""Continua CI"",
		""footer_icon"": ""https://cdn.example/i/ci-c-3232.png""
	}
]
}";
        }

        /// <summary>
        /// Templates for a group change. They also report MemberCount and, when the group has
        /// members, MemberList.
        /// </summary>
        internal class GroupUpdated
        {
            /// <summary>
            /// Each optional line keeps its line break inside its own if block. With Description
            /// "Admins" and MemberCount 0, the output is the change line, then "Group Description:
            /// Admins.", then "Number of Members: 0", and no Members line.
            /// </summary>
            internal const string Text = "Group '{{DisplayName}}' has been {{ChangeType | downcase}}.{% if Description != null and Description != \"\" %}\nGroup Description: {{Description}}.{% endif %}\nNumber of Members: {{MemberCount}}{% if MemberCount > 0 %}\nMembers: {{MemberList}}{% endif %}";
            /// <summary>
            /// The optional Description entry comes first, so its trailing comma is inside its
            /// block; the optional Members entry comes last, so its leading comma is inside its
            /// block. The fixed Number of Members entry sits between them. With Description empty
            /// and MemberCount 3, the array holds Number of Members and then Members. Unlike Text,
            /// the fallback always prints the Members line.
            /// </summary>
            internal const string Attachments = @"{
""Text"": ""A group has been {{ChangeType | downcase}}"",
""Attachments"": 
[
	{
		""fallback"": ""Group '{{DisplayName}}' has been {{ChangeType | downcase}}.\n{% if Description != null and Description != """" %}Group Description: {{Description}}{% endif %}\nNumber of Members: {{MemberCount}}\nMembers: {{MemberList}}"",
		""color"": ""#0071C5"",
		""title"": ""{{DisplayName}}"",
		""text"": ""has been {{ChangeType | downcase}}"",
		""fields"": [
			{% if Description != null and Description != """" %}
			{
				""title"": ""Description"",
				""value"": ""{{Description}}"",
				""short"": true
			},{% endif %}
			{
				""title"": ""Number of Members"",
				""value"": ""{{MemberCount}}"",
				""short"": true
			}
			{% if MemberCount > 0 %},
			{
				""title"": ""Members"",
				""value"": ""{{MemberList}}"",
				""short"": true
			}{% endif %}
		],
		""footer"": ""Continua CI"",
		""footer_icon"": ""https://cdn.example/i/ci-c-3232.png""
	}
]
}";
        }

        /// <summary>
        /// Templates for a role change. The attachment has a single optional field and no title
        /// link.
        /// </summary>
        internal class RoleUpdated
        {
            internal const string Text = "Role '{{DisplayName}}' has been {{ChangeType | downcase}}.\n{% if Description != null and Description != \"\" %}Role Description: {{Description}}{% endif %}";
            /// <summary>
            /// The fields array holds only the optional Description entry, so no comma handling is
            /// needed. The array renders empty when Description is null or "".
            /// </summary>
            internal const string Attachments = @"{
""Text"": ""A role has been {{ChangeType | downcase}}"",
""Attachments"": 
[
	{
		""fallback"": ""Role '{{DisplayName}}' has been {{ChangeType | downcase}}.\n{% if Description != null and Description != """" %}Role Description: {{Description}}{% endif %}"",
		""color"": ""#0071C5"",
		""title"": ""{{DisplayName}}"",
		""text"": ""has been {{ChangeType | downcase}}"",
		""fields"": [
			{% if Description != null and Description != """" %}
			{
				""title"": ""Description"",
				""value"": ""{{Description}}"",
				""short"": true
			}{% endif %}
		],
		""footer"": ""Continua CI"",
		""footer_icon"": ""https://cdn.example/i/ci-c-3232.png""
	}
]
}";
        }

        /// <summary>
        /// Templates for a project change. They have the same shape as the role templates, plus a
        /// title link built from ProjectUrl.
        /// </summary>
        internal class ProjectUpdated
        {
            internal const string Text = "Project '{{DisplayName}}' has been {{ChangeType | downcase}}.\n{% if Description != null and Description != \"\" %}Project Description: {{Description}}{% endif %}";
            /// <summary>
            /// As with the role attachment, the fields array is empty when Description is null or
            /// empty.
            /// </summary>
            internal const string Attachments = @"{
""Text"": ""A project has been {{ChangeType | downcase}}"",
""Attachments"": 
[
	{
		""fallback"": ""Project '{{DisplayName}}' has been {{ChangeType | downcase}}.\n{% if Description != null and Description != """" %}Project Description: {{Description}}{% endif %}"",
		""color"": ""#0071C5"",
		""title"": ""{{DisplayName}}"",
		""title_link"": ""{{ProjectUrl}}"",
		""text"": ""has been {{ChangeType | downcase}}"",
		""fields"": [
			{% if Description != null and Description != """" %}
			{
				""title"": ""Description"",
				""value"": ""{{Description}}"",
				""short"": true
			}{% endif %}
		],
		""footer"": ""Continua CI"",
		""footer_icon"": ""https://cdn.example/i/ci-c-3232.png""
	}
]
}";
        }

        /// <summary>
        /// Templates for a user change. They contain no conditions, so FirstName, LastName and
        /// Email each appear even when empty.
        /// </summary>
        internal class UserUpdated
        {
            internal const string Text = "User {{UserName}} has been {{ChangeType | downcase}}.\nFirst Name: {{FirstName}}\nLast Name: {{LastName}}\nEmail: {{Email}}";
            /// <summary>
            /// The three fields are fixed entries separated by literal commas, so the rendered
            /// array always has three elements.
            /// </summary>
            internal const string Attachments = @"{
""Text"": ""A user has been {{ChangeType | downcase}}"",
""Attachments"": 
[
	{
		""fallback"": ""User '{{UserName}}' has been {{ChangeType | downcase}}.\nFirst Name: {{FirstName}}\nLast Name: {{LastName}}\nEmail: {{Email}}"",
		""color"": ""#0071C5"",
		""title"": ""{{UserName}}"",
		""text"": ""has been {{ChangeType | downcase}}"",
		""fields"": [
			{
				""title"": ""First Name"",
				""value"": ""{{FirstName}}"",
				""short"": true
			},
			{
				""title"": ""Last Name"",
				""value"": ""{{LastName}}"",
				""short"": true
			},
			{
				""title"": ""Email"",
				""value"": ""{{Email}}"",
				""short"": true
			}
		],
		""footer"": ""Continua CI"",
		""footer_icon"": ""https://cdn.example/i/ci-c-3232.png""
	}
]
}";
        }

        /// <summary>
        /// Templates for a new event log entry. Detail carries the event text, and Category, when
        /// present, becomes an attachment field.
        /// </summary>
        internal class NewEventLog
        {
            internal const string Text = "A new event has been added to the event log: {{Detail}}";
            /// <summary>
            /// This shorter line uses ChangeType rather than Detail, so it names no event text.
            /// </summary>
            internal const string TextWithAttachments = "A new event has been {{ChangeType | downcase}}";
            /// <summary>
            /// The top-level Text here is fixed and has no placeholders. Detail appears only in the
            /// fallback and the attachment body. A null or empty Category drops its field and
            /// leaves an empty fields array.
            /// </summary>
            internal const string Attachments = @"{
""Text"": ""A new event as been added to the event log."",
""Attachments"": 
[
	{
		""fallback"": ""A new event has been added to the event log: {{Detail}}"",
		""color"": ""#0071C5"",
		""title"": ""New Event"",
		""text"": ""{{Detail}}"",
		""fields"": [
			{% if Category != null and Category != """" %}
			{
				""title"": ""Category"",
				""value"": ""{{Category}}"",
				""short"": true
			}{% endif %}
		],
		""footer"": ""Continua CI"",
		""footer_icon"": ""https://cdn.example/i/ci-c-3232.png""
	}
]
}";
        }

        /// <summary>
        /// Templates for the start of a cleanup run. The Aborted flag switches the wording between
        /// started and not started.
        /// </summary>
        internal class CleanupStarted
        {
            /// <summary>
            /// Both Aborted blocks test the same flag, so they switch together. With Aborted true
            /// the text reads "Cleanup &lt;scope&gt; was not started at &lt;time&gt; because
            /// another cleanup process ..."; with Aborted false the inserted words and the tail
            /// vanish, leaving "Cleanup &lt;scope&gt; started at &lt;time&gt;".
            /// </summary>
            internal const string Text = "Cleanup {{ScopeDescription}} {% if Aborted %}was not {% endif %}started at {{Started | date: \"G\"}}{% if Aborted %} because another cleanup process is current running{% endif %}";
            internal const string TextWithAttachments = "Cleanup {{ScopeDescription}} started.";
            /// <summary>
            /// Unlike the earlier templates, this JSON has no top-level Text key, and the
            /// attachment title comes from Name. The text value repeats the Aborted wording without
            /// the time, which goes in the Started field instead.
            /// </summary>
            internal const string Attachments = @"{
""Attachments"": 
[
	{
		""fallback"": ""Cleanup {{ScopeDescription}} {% if Aborted %}was not {% endif %}started at {{Started | date: \\""G\\""}}{% if Aborted %} because another cleanup process is current running{% endif %}."",
		""color"": ""#0071C5"",
		""title"": ""{{Name}}"",
		""text"": ""Cleanup {{ScopeDescription}} {% if Aborted %}was not {% endif %}started{% if Aborted %} because another cleanup process is current running{% endif %}."",
		""fields"": [
			{
				""title"": ""Started"",
				""value"": "" {{Started | date: \\""G\\""}}""
			}
		],
		""footer"": ""Continua CI"",
		""footer_icon"": ""https://cdn.example/i/ci-c-3232.png""
	}
]
}";
        }

        /// <summary>
        /// Templates for the end of a cleanup run. The outcome wording, error lines and per-area
        /// counts come from Aborted, ErrorMessage, Duration and the Metrics object.
        /// </summary>
        internal class CleanupCompleted
        {
            /// <summary>
            /// The outcome has three cases, checked in order: Aborted gives "aborted due to an
            /// unhandled error", Metrics.ErrorsOccurred gives "completed with errors", and
            /// otherwise the text reads "completed successfully". The error message line needs both
            /// Aborted and ErrorMessage. Per-area error lines appear only under ErrorsOccurred,
            /// each when its count is above zero or its flag is set. For example, Aborted false,
            /// ErrorsOccurred true and UnitTestCleanupErrors 2 give "completed with errors", then
            /// "Errors occurred:", then "2 errors while cleaning up unit tests.". Lines are joined
            /// with \r\n.
            /// </summary>
            internal const string Text = "Cleanup {{ScopeDescription}} {% if Aborted %}aborted due to an unhandled error{% else %}completed{% if Metrics.ErrorsOccurred %} with errors{% else %} successfully{% endif %}{% endif %} at {{Completed | date: \"G\"}} after {{Duration}}. {% if Aborted and ErrorMessage %}\r\nError message: {{ErrorMessage}}{% endif %}{% if Metrics.ErrorsOccurred %}\r\nErrors occurred:{% if Metrics.BuildCleanupErrors > 0 %}\r\n{{Metrics.BuildCleanupErrors}} errors while cleaning up database.{% endif %}{% if Metrics.UnitTestCleanupErrors > 0 %}\r\n{{Metrics.UnitTestCleanupErrors}} errors while cleaning up unit tests.{% endif %}{% if Metrics.ServerWorkspaceCleanupErrors > 0 %}\r\n{{Metrics.ServerWorkspaceCleanupErrors}} errors while cleaning up server workspace.{% endif %}{% if Metrics.AgentWorkspaceCleanupErrors > 0 %}\r\n{{Metrics.AgentWorkspaceCleanupErrors}} errors while cleaning up agent workspace.{% endif %}{% if Metrics.AgentWorkspaceCleanupTimeouts > 0 %}\r\n{{Metrics.AgentWorkspaceCleanupTimeouts}} timeouts while cleaning up agent workspace.{% endif %}{% if Metrics.OrphanedChangesetsCleanupErrored %}\r\nError occurred while cleaning up orphaned changesets.{% endif %}{% if Metrics.ArchivedRepositoriesCleanupErrored %}\r\nError occurred while cleaning up archived repositories.{% endif %}{% if Metrics.OrphanedBuildFolderCleanupErrors > 0 %}\r\n{{Metrics.OrphanedBuildFolderCleanupErrors}} errors occurred while cleaning up orphaned build folders.{% endif %}{% if Metrics.PrivateMessagesForArchivedUsersCleanupErrored %}\r\nError occurred while cleaning up private messages for archived users.{% endif %}{% if Metrics.OrphanedVariableNamespaceCleanupErrored %}\r\nError occurred while cleaning up orphaned variable namespaces.{% endif %}{% if Metrics.FirstErrorMessage %}\r\nFirst error message was: {{FirstErrorMessage}}.{% endif %}{% endif %}\r\nThe cleanup ran on {{Metrics.BuildsToClean}} builds for {{Metrics.ConfigurationsToClean}} out of {{Metrics.TotalNonArchivedConfigurations}} active configurations{% if Metrics.TotalArchivedConfigurations > 0 %} and {{Metrics.TotalArchivedConfigurations}} archived configurations{% endif %}{% if Metrics.ConfigurationsNotScheduledToCleanup > 0 %}\r\n{{Metrics.ConfigurationsNotScheduledToCleanup}} configurations were not scheduled for cleanup this hour{% endif %}{% if Metrics.ConfigurationsWithoutBuilds > 0 %}\r\n{{Metrics.NonArchivedConfigurationsWithoutBuilds}} active configurations{% if Metrics.ArchivedConfigurationsWithoutBuilds > 0 %} and {{Metrics.ArchivedConfigurationsWithoutBuilds}} archived configurations{% endif %} had no builds to cleanup.{% endif %}\r\nArtifact files were cleaned up for {{Metrics.ArtifactsCleaned}} builds.\r\nReport files were cleaned up for {{Metrics.ReportsCleaned}} builds.\r\nLog files were cleaned up for {{Metrics.LogsCleaned}} builds.\r\nWorkspace files other than logs or artifacts were cleaned up for {{Metrics.OtherFilesCleaned}} builds.\r\nUnit tests  were cleaned up for {{Metrics.UnitTestsCleaned}} builds.\r\nAgent workspaces were cleaned up for {{Metrics.AgentWorkspacesCleaned}} builds.\r\n{{Metrics.BuildsCleaned}} builds were removed from the database.\r\nStatistics were cleaned up for {{Metrics.ConfigurationStatisticsCleaned}} configurations.\r\n{{Metrics.ArchivedRepositoriesCleaned}} archived repositories were cleaned up.\r\n{{Metrics.OrphanedChangesetsCleaned}} orphaned changesets  were cleaned up.\r\n{{Metrics.OrphanedBuildFoldersCleaned}} orphaned build folders were cleaned up.{% if Metrics.PrivateMessagesForArchivedUsersCleanupCompleted %}\r\nPrivate message cleanup was successful.{% endif %}{% if Metrics.OrphanedVariableNamespaceCleanupCompleted %}\r\nOrphaned variable cleanup was successful.{% endif %}";

            /// <summary>
            /// This shorter line states no outcome, time or error details.
            /// </summary>
            internal const string TextWithAttachments = "Cleanup {{ScopeDescription}} completed.";
            /// <summary>
            /// The colour follows the same order as the outcome wording: Aborted gives #bc2626,
            /// ErrorsOccurred gives #f8a326, and otherwise #0071C5, so a run with Aborted false and
            /// ErrorsOccurred false uses #0071C5. The Error Message and Errors fields each carry
            /// their leading comma inside their if block. Started, Completed, Duration and the
            /// final Metrics field are always present.
            /// </summary>
            internal const string Attachments = @"{
""Attachments"": 
[
	{
		""fallback"": ""Cleanup {{ScopeDescription}} {% if Aborted %}aborted due to an unhandled error{% else %}completed{% if Metrics.ErrorsOccurred %} with errors{% else %} successfully{% endif %}{% endif %} at {{Completed | date: \\""G\\""}} after {{Duration}}."",
		""color"": ""{% if Aborted %}#bc2626{% else %}{% if Metrics.ErrorsOccurred %}#f8a326{% else %}#0071C5{% endif %}{% endif %}"",
		""title"": ""{{Name}}"",
		""text"": ""Cleanup {{ScopeDescription}} {% if Aborted %}aborted due to an unhandled error{% else %}completed{% if Metrics.ErrorsOccurred %} with errors{% else %} successfully{% endif %}{% endif %}."",
		""fields"": [
			{
				""title"": ""Started"",
				""value"": "" {{Started | date: \\""G\\""}}""
			},
			{
				""title"": ""Completed"",
				""value"": ""{{Completed | date: \\""G\\""}}"",
				""short"": true
			},
			{
				""title"": ""Duration"",
				""value"": ""{{Duration | date: \\""G\\""}}"",
				""short"": true
			}{% if Aborted and ErrorMessage %}, {
				""title"": ""Error Message"",
				""value"": ""{{ErrorMessage}}"",
			}{% endif %}{% if Metrics.ErrorsOccurred %}, {
			""title"": ""Errors"",
			""value"": ""{% if Metrics.BuildCleanupErrors > 0 %}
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
First error message was: {{FirstErrorMessage}}.{% endif %}""
			}{% endif %}, {
				""title"": ""Metrics"",
				""value"": ""The cleanup ran on {{Metrics.BuildsToClean}} builds for {{Metrics.ConfigurationsToClean}} out of {{Metrics.TotalNonArchivedConfigurations}} active configurations{% if Metrics.TotalArchivedConfigurations > 0 %} and {{Metrics.TotalArchivedConfigurations}} archived configurations{% endif %}{% if Metrics.ConfigurationsNotScheduledToCleanup > 0 %}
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
Orphaned variable cleanup was successful.{% endif %}""
			}
		],
		""footer"": ""Continua CI"",
		""footer_icon"": ""https://cdn.example/i/ci-c-3232.png""
	}
]
}";
        }

    }
}
