/*
 * Holds the Mattermost message templates for each notification kind as string constants. Each
 * nested class groups the templates for one event kind: a Markdown sentence for a plain post and
 * an Attachments template that must render to valid JSON. The event log and cleanup kinds also
 * have a short TextWithAttachments line. Placeholders in double braces, {% if %} blocks and the
 * downcase, truncate and date filters follow Liquid-style syntax, so fields are filled in and
 * optional parts dropped when a template is rendered. The classes share no state, and every member
 * is a const string.
 */
namespace Continua.Notifications.Mattermost
{
    /// <summary>
    /// The outer type only groups the nested template classes. Every nested class is internal, so
    /// the templates can be reached only from inside this assembly.
    /// </summary>
    public class Constants
    {
        /// <summary>
        /// No instance is needed to use a template. C# const members are implicitly static and are
        /// read through the type name, so this empty constructor plays no part in rendering.
        /// </summary>
        public Constants()
        {
        }
        /// <summary>
        /// Build status templates. This is the only kind here whose attachment color is a marker
        /// rather than a fixed hex value. It has no TextWithAttachments, so builds get only a
        /// Markdown post or an attachment payload.
        /// </summary>
        internal class BuildGeneric
        {
            /// <summary>
            /// Each bracketed label is paired with a URL placeholder, so the rendered post links
            /// the version to BuildUrl, the project name to ProjectUrl and the configuration name
            /// to ConfigurationUrl. Name supplies the status: for example, Version 1.2 with Name
            /// Success ends with "has a status of **Success**".
            /// </summary>
            internal const string Markdown = @"Build [{{Version}}]({{BuildUrl}}) of configuration [{{Project.Name}}]({{ProjectUrl}}):[{{ConfigName}}]({{ConfigurationUrl}}) which was started by **{{StartedBy}}** has a status of **{{Name}}**";

            /// <summary>
            /// The colour holds a ###themeColor### marker instead of a hex value, so this text only
            /// becomes a usable attachment after that marker is replaced before sending.
            /// </summary>
            internal const string Attachments = @"{
""Attachments"": 
[
	{
		""fallback"": ""Build '{{Version}}' of configuration '{{Project.Name}}:{{ConfigName}}' which was started by {{StartedBy}} has a status of {{Name}}"",
		""color"": ""###themeColor###"",
		""author_name"": ""Continua CI"",
		""author_icon"": ""https://cdn.vendor.example/i/ci-c-3232.png"",
		""title"": ""{{Name}}"",
		""title_link"": ""{{BuildUrl}}"",
		""text"": ""Build [{{Version}}]({{BuildUrl}}) of configuration [{{Project.Name}}]({{ProjectUrl}}):[{{ConfigName}}]({{ConfigurationUrl}}) has changed status"",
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
		]
	}
]
}";
        }

        /// <summary>
        /// Configuration change templates. The description condition is written the same way in
        /// Markdown, in the fallback and around the Description field, so all three agree on when
        /// the description is shown.
        /// </summary>
        internal class ConfigurationUpdated
        {
            /// <summary>
            /// The line break sits outside the if block, so a message without a description still
            /// ends in a newline after the first sentence. ChangeType goes through downcase: a
            /// value of Updated renders as "has been updated.". The doubled quotes in this verbatim
            /// string give the template an empty-string literal to compare against.
            /// </summary>
            internal const string Markdown = @"Configuration **{{Project.Name}}:{{DisplayName}}** has been {{ChangeType | downcase}}.
{% if Description != null and Description != """" %}Configuration Description: {{Description}}{% endif %}";

            /// <summary>
            /// The Description field starts with its own leading comma inside the if block, so the
            /// fields array stays valid JSON whether or not the description is present.
            /// </summary>
            internal const string Attachments = @"{
""Attachments"": 
[
	{
		""fallback"": ""Configuration '{{Project.Name}}:{{DisplayName}}' has been {{ChangeType | downcase}}.\n{% if Description != null and Description != """" %}Configuration Description: {{Description}}{% endif %}"",
		""color"": ""#0071C5"",
		""author_name"": ""Continua CI"",
		""author_icon"": ""https://cdn.vendor.example/i/ci-c-3232.png"",
		""title"": ""{{Name}}"",
		""title_link"": ""{{ConfigurationUrl}}"",
		""text"": ""Configuration [{{Project.Name}}]({{ProjectUrl}}):[{{DisplayName}}]({{ConfigurationUrl}}) has been {{ChangeType | downcase}}"",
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
			{% if Description != null and Description != """" %},
			{
				""title"": ""Description"",
				""value"": ""{{Description}}"",
				""short"": true
			}{% endif %}
		]
	}
]
}";
        }

        /// <summary>
        /// Group change templates. Unlike the configuration markdown, here the line break before
        /// the description sits inside the if block, so no empty line is left when Description is
        /// null or empty. The attachment fallback, however, prints its Members line for any
        /// MemberCount, zero included.
        /// </summary>
        internal class GroupUpdated
        {
            /// <summary>
            /// The Members line is emitted only when MemberCount is above zero, so an empty group
            /// shows "Number of Members: 0" with no list after it.
            /// </summary>
            internal const string Markdown = @"Group **{{DisplayName}}** has been {{ChangeType | downcase}}.{% if Description != null and Description != """" %}
Group Description: {{Description}}.{% endif %}
Number of Members: {{MemberCount}}{% if MemberCount > 0 %}
Members: {{MemberList}}{% endif %}";

            /// <summary>
            /// The Description field ends with its trailing comma inside the if block and Members
            /// begins with its leading comma inside its own block, so both can drop out without
            /// leaving a stray comma.
            /// </summary>
            internal const string Attachments = @"{
""Attachments"": 
[
	{
		""fallback"": ""Group '{{DisplayName}}' has been {{ChangeType | downcase}}.\n{% if Description != null and Description != """" %}Group Description: {{Description}}{% endif %}\nNumber of Members: {{MemberCount}}\nMembers: {{MemberList}}"",
		""color"": ""#0071C5"",
		""author_name"": ""Continua CI"",
		""author_icon"": ""https://cdn.vendor.example/i/ci-c-3232.png"",
		""title"": ""{{Name}}"",
		""text"": ""Group **{{DisplayName}}** has been {{ChangeType | downcase}}"",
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
		]
	}
]
}";
        }

        /// <summary>
        /// Role change templates. There is no URL placeholder for a role, so neither the markdown
        /// nor the attachment carries a link; both identify the role only by DisplayName in bold.
        /// </summary>
        internal class RoleUpdated
        {
            /// <summary>
            /// This has the same shape as the configuration markdown but without project name or
            /// links. The newline before the if block means an empty or null Description still
            /// leaves a trailing line break after "has been ...".
            /// </summary>
            internal const string Markdown = @"Role **{{DisplayName}}** has been {{ChangeType | downcase}}.
{% if Description != null and Description != """" %}Role Description: {{Description}}{% endif %}";

            /// <summary>
            /// The only field sits entirely inside the if block, so an empty description leaves an
            /// empty fields array rather than a field with a blank value.
            /// </summary>
            internal const string Attachments = @"{
""Attachments"": 
[
	{
		""fallback"": ""Role '{{DisplayName}}' has been {{ChangeType | downcase}}.\n{% if Description != null and Description != """" %}Role Description: {{Description}}{% endif %}"",
		""color"": ""#0071C5"",
		""author_name"": ""Continua CI"",
		""author_icon"": ""https://cdn.vendor.example/i/ci-c-3232.png"",
		""title"": ""{{Name}}"",
		""text"": ""Role **{{DisplayName}}** has been {{ChangeType | downcase}}"",
		""fields"": [
			{% if Description != null and Description != """" %}
			{
				""title"": ""Description"",
				""value"": ""{{Description}}"",
				""short"": true
			}{% endif %}
		]
	}
]
}";
        }

        /// <summary>
        /// Project change templates. They follow the role layout, except that the attachment turns
        /// the project name into a link through ProjectUrl and sets title_link to the same URL.
        /// </summary>
        internal class ProjectUpdated
        {
            /// <summary>
            /// The project name is plain bold text here with no link, even though ProjectUrl is
            /// available to the attachment template. A missing description leaves only the first
            /// sentence and its trailing newline.
            /// </summary>
            internal const string Markdown = @"Project **{{DisplayName}}** has been {{ChangeType | downcase}}.
{% if Description != null and Description != """" %}Project Description: {{Description}}{% endif %}";

            /// <summary>
            /// This matches the role attachment apart from title_link and a text that links
            /// DisplayName to ProjectUrl. When Description is null or empty, the whole field drops
            /// out and the fields array renders empty, which is still valid JSON.
            /// </summary>
            internal const string Attachments = @"{
""Attachments"": 
[
	{
		""fallback"": ""Project '{{DisplayName}}' has been {{ChangeType | downcase}}.\n{% if Description != null and Description != """" %}Project Description: {{Description}}{% endif %}"",
		""color"": ""#0071C5"",
		""author_name"": ""Continua CI"",
		""author_icon"": ""https://cdn.vendor.example/i/ci-c-3232.png"",
		""title"": ""{{Name}}"",
		""title_link"": ""{{ProjectUrl}}"",
		""text"": ""Project [{{DisplayName}}]({{ProjectUrl}}) has been {{ChangeType | downcase}}"",
		""fields"": [
			{% if Description != null and Description != """" %}
			{
				""title"": ""Description"",
				""value"": ""{{Description}}"",
				""short"": true
			}{% endif %}
		]
	}
]
}";
        }

        /// <summary>
        /// User change templates. The user is identified by UserName, and first name, last name and
        /// email are given as separate labelled values in both the markdown and the attachment.
        /// </summary>
        internal class UserUpdated
        {
            /// <summary>
            /// No condition guards these lines, so all four labels appear for every user change,
            /// whatever FirstName, LastName or Email hold.
            /// </summary>
            internal const string Markdown = @"User **{{UserName}}** has been {{ChangeType | downcase}}.
First Name: {{FirstName}}
Last Name: {{LastName}}
Email: {{Email}}";

            /// <summary>
            /// All three fields are unconditional, so their separating commas are plain text with
            /// no if blocks to balance. A conditional field added here would need the leading-comma
            /// pattern the other kinds use to keep the array valid.
            /// </summary>
            internal const string Attachments = @"{
""Attachments"": 
[
	{
		""fallback"": ""User '{{UserName}}' has been {{ChangeType | downcase}}.\nFirst Name: {{FirstName}}\nLast Name: {{LastName}}\nEmail: {{Email}}"",
		""color"": ""#0071C5"",
		""author_name"": ""Continua CI"",
		""author_icon"": ""https://cdn.vendor.example/i/ci-c-3232.png"",
		""title"": ""{{Name}}"",
		""text"": ""User **{{UserName}}** has been {{ChangeType | downcase}}"",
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
		]
	}
]
}";
        }

        /// <summary>
        /// Event log templates. Unlike the other change kinds, the attachment uses a fixed red
        /// color and the fixed title "New Event" instead of {{Name}}. It wraps Detail in a fenced
        /// code block in the attachment text, so the entry's line breaks and spacing are kept.
        /// </summary>
        internal class NewEventLog
        {
            /// <summary>
            /// Detail is inserted whole here, with no truncate filter, so a long event entry
            /// produces an equally long post.
            /// </summary>
            internal const string Markdown = @"A new event has been added to the event log: {{Detail}}";
            /// <summary>
            /// This short line accompanies the attachment payload, while Markdown is used alone
            /// when plain messages are posted.
            /// </summary>
            internal const string TextWithAttachments = "A new event has been {{ChangeType | downcase}}";
            /// <summary>
            /// Detail is truncated to 800 characters in the fallback and 3000 in the text, so a
            /// long event entry cannot make either part of the attachment grow without limit.
            /// </summary>
            internal const string Attachments = @"{
""Attachments"": 
[
	{
		""fallback"": ""A new event has been added to the event log: {{Detail | truncate: 800}}"",
		""color"": ""#bc2626"",
		""author_name"": ""Continua CI"",
		""author_icon"": ""https://cdn.vendor.example/i/ci-c-3232.png"",
		""title"": ""New Event"",
		""text"": ""A new event as been added to the event log\n```\n{{Detail | truncate: 3000}}\n```"",
		""fields"": [
			{% if Category != null and Category != """" %}
			{
				""title"": ""Category"",
				""value"": ""{{Category}}"",
				""short"": true
			}{% endif %}
		]
	}
]
}";
        }

        /// <summary>
        /// Cleanup start templates. Aborted adds "was not " before "started" and a reason clause
        /// after it, in every template of this class. The attachment color uses the same three-way
        /// choice as the completion kind, so an aborted start is shown in red.
        /// </summary>
        internal class CleanupStarted
        {
            /// <summary>
            /// In this verbatim string the date format is written as ""G"", which yields the plain
            /// quoted "G" the template filter expects.
            /// </summary>
            internal const string Markdown = @"Cleanup {{ScopeDescription}} {% if Aborted %}was not {% endif %}started at {{Started | date: ""G""}}{% if Aborted %} because another cleanup process is current running{% endif %}.";
            /// <summary>
            /// The date is left out here because the attachment shows Started in its own field.
            /// With Aborted false this renders as "Cleanup &lt;scope&gt; started."; with Aborted
            /// true both conditional inserts apply, giving "was not started" followed by the reason
            /// clause.
            /// </summary>
            internal const string TextWithAttachments = @"Cleanup {{ScopeDescription}} {% if Aborted %}was not {% endif %}started{% if Aborted %} because another cleanup process is current running{% endif %}.";

            /// <summary>
            /// Inside the JSON text each format quote is written as \\""G\\"", giving \"G\" so the
            /// quote stays escaped within the JSON string value.
            /// </summary>
            internal const string Attachments = @"{
""Attachments"": 
[
	{
		""fallback"": ""Cleanup {{ScopeDescription}} {% if Aborted %}was not {% endif %}started at {{Started | date: \\""G\\""}}{% if Aborted %} because another cleanup process is current running{% endif %}."",
		""color"": ""{% if Aborted %}#bc2626{% else %}{% if Metrics.ErrorsOccurred %}#f8a326{% else %}#0071C5{% endif %}{% endif %}"",
		""author_name"": ""Continua CI"",
		""author_icon"": ""https://cdn.vendor.example/i/ci-c-3232.png"",
		""title"": ""{{Name}}"",
		""text"": ""Cleanup {{ScopeDescription}} {% if Aborted %}was not {% endif %}started at {{Started | date: \\""G\\""}}{% if Aborted %} because another cleanup process is current running{% endif %}."",
		""fields"": [
			{
				""title"": ""Started"",
				""value"": ""{{Started | date: \\""G\\""}}"",
				""short"": true
			}
		]
	}
]
}";
        }

        /// <summary>
        /// Cleanup completion templates. The opening sentence checks Aborted first and consults
        /// Metrics.ErrorsOccurred only when the cleanup was not aborted. The error list itself
        /// depends on ErrorsOccurred alone, so an aborted run with errors shows both. For example,
        /// with Aborted false, ErrorsOccurred true and BuildCleanupErrors 3, the text reads
        /// "completed with errors" and then lists "3 errors while cleaning up database.". The
        /// Markdown and Attachments templates repeat the same error and metric lines, so any change
        /// to that wording has to be made in both.
        /// </summary>
        internal class CleanupCompleted
        {
            /// <summary>
            /// The opening sentence takes one of three forms: aborted, completed with errors, or
            /// completed successfully.
            /// </summary>
            internal const string Markdown = @"Cleanup {{ScopeDescription}} {% if Aborted %}aborted due to an unhandled error{% else %}completed{% if Metrics.ErrorsOccurred %} with errors{% else %} successfully{% endif %}{% endif %} at {{Completed | date: \\""G\\""}} after {{Duration}}. {% if Metrics.ErrorsOccurred %}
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
            /// <summary>
            /// This holds only the summary sentence, because the attachment carries the detailed
            /// counts in its fields.
            /// </summary>
            internal const string TextWithAttachments = @"Cleanup {{ScopeDescription}} {% if Aborted %}aborted due to an unhandled error{% else %}completed{% if Metrics.ErrorsOccurred %} with errors{% else %} successfully{% endif %}{% endif %} at {{Completed | date: ""G""}} after {{Duration}}.";

            /// <summary>
            /// The Error Message and Errors fields each begin with a leading comma inside their if
            /// block, and Metrics always follows with its own leading comma, so the array stays
            /// valid JSON in every combination.
            /// </summary>
            internal const string Attachments = @"{
""Attachments"": 
[
	{
		""fallback"": ""Cleanup {{ScopeDescription}} {% if Aborted %}aborted due to an unhandled error{% else %}completed{% if Metrics.ErrorsOccurred %} with errors{% else %} successfully{% endif %}{% endif %} at {{Completed | date: \\""G\\""}} after {{Duration}}."",
		""color"": ""{% if Aborted %}#bc2626{% else %}{% if Metrics.ErrorsOccurred %}#f8a326{% else %}#0071C5{% endif %}{% endif %}"",
		""author_name"": ""Continua CI"",
		""author_icon"": ""https://cdn.vendor.example/i/ci-c-3232.png"",
		""title"": ""{{Name}}"",
		""text"": ""Cleanup {{ScopeDescription}} {% if Aborted %}aborted due to an unhandled error{% else %}completed{% if Metrics.ErrorsOccurred %} with errors{% else %} successfully{% endif %}{% endif %}."",
		""fields"": [
			{
				""title"": ""Started"",
				""value"": ""{{Started | date: \\""G\\""}}"",
				""short"": true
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
		]
	}
]
}";
        }
    }
}
