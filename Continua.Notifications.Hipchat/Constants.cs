/*
 * Holds the notification message templates, grouped by event kind, and each group offers a
 * plain-text, an HTML and a JSON card form of the same message. The templates use Liquid-style
 * syntax. {{...}} inserts a named value from the event data, filters such as downcase and date
 * transform that value, and {% if %} and {% for %} blocks include text only when a condition holds
 * or repeat it once per item. Every template is a const string, fixed at compile time and meant to
 * be rendered against data that supplies the names it uses. The card templates are JSON documents,
 * so their commas and quotes must stay valid whichever optional blocks drop out.
 */
using System;
using System.Linq;

namespace Continua.Notifications.Hipchat
{
	/// <summary>
	/// Only a container with no members of its own. Its nested classes are internal, so the
	/// templates can be reached only from within this assembly even though Constants itself is
	/// public.
	/// </summary>
	public class Constants
	{
		/// <summary>
		/// Templates for a build status message; the data must provide Version, Project.Name,
		/// ConfigName, StartedBy, Name, the URL values, StartComment and ChangeSets.
		/// </summary>
		internal class BuildGeneric
		{
			/// <summary>
			/// Has no conditions, so it always renders as one sentence. For example, Version 12,
			/// Project.Name Web, ConfigName Release, StartedBy Trigger and Name Success give "Build
			/// '12' of configuration 'Web:Release' which was started by Trigger has a status of
			/// Success".
			/// </summary>
			internal const string Text =
@"Build '{{Version}}' of configuration '{{Project.Name}}:{{ConfigName}}' which was started by {{StartedBy}} has a status of {{Name}}";

			/// <summary>
			/// The Comment row appears only when StartComment is neither null nor empty, so a blank
			/// comment leaves no empty row. The changeset table is emitted only when ChangeSets has
			/// at least one entry. Inside it, the outer loop writes one row per changeset and the
			/// inner loop writes one issue link per issue, so a changeset with no issues gets an
			/// empty Issues cell. Doubled quotes are the verbatim-string escape and become single
			/// quote marks around the href values.
			/// </summary>
			internal const string Html =
@"Build '{{Version}}' of configuration '{{Project.Name}}:{{ConfigName}}' which was started by {{StartedBy}} has a status of {{Name}}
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

			/// <summary>
			/// The ###backgroundcolor### and ###lozengecolor### markers are not Liquid syntax, so
			/// Liquid rendering leaves them untouched for a separate text substitution. In the
			/// description, each \"" in the verbatim literal yields \", which keeps the HTML
			/// attribute quotes escaped inside the JSON string. The title and the status sentence
			/// use Name, while the Status attribute label uses Status.
			/// </summary>
			internal const string Card =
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
		""url"": ""https://cdn.vendor.example/i/ci-c-3232.png""
		},
		""attributes"": [
		{
			""label"": ""Started by"",
			""value"": {
			""icon"": {
				""url"": ""https://cdn.vendor.example/i/user.png""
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
}";
		}

		/// <summary>
		/// Templates announcing a configuration change. ChangeType passes through downcase so that
		/// it reads as a lower-case word mid-sentence.
		/// </summary>
		internal class ConfigurationUpdated
		{
			/// <summary>
			/// The line break after the first sentence sits outside the if block, so a null or
			/// empty Description still ends the message with a trailing newline. With Project.Name
			/// Web, DisplayName Release and ChangeType Created, the result is "Configuration
			/// 'Web:Release' has been created.\n".
			/// </summary>
			internal const string Text = "Configuration '{{Project.Name}}:{{DisplayName}}' has been {{ChangeType | downcase}}.\n{% if Description != null and Description != \"\" %}Configuration Description: {{Description}}{% endif %}";

			/// <summary>
			/// The Description row uses the same null-or-empty test as the text form. The name and
			/// project cells link to ConfigurationUrl and ProjectUrl.
			/// </summary>
			internal const string Html =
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

			/// <summary>
			/// The comma that separates the optional Description entry sits inside the if block,
			/// before that entry. When Description is empty, the attributes array therefore ends
			/// after the Project entry with no trailing comma, and the JSON stays valid. Any
			/// attribute added after a conditional one needs the same placement. The background
			/// here is fixed to Gray rather than left as a marker.
			/// </summary>
			internal const string Card =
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
		""url"": ""https://cdn.vendor.example/i/ci-c-3232.png""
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
}";
		}

		/// <summary>
		/// Templates for a group change. Of all the groups, only this one also reports membership,
		/// through MemberCount and MemberList.
		/// </summary>
		internal class GroupUpdated
		{
			/// <summary>
			/// Each optional part carries its own leading \n inside its if block, so missing parts
			/// leave no blank lines. DisplayName Admins, ChangeType Updated, no description and
			/// MemberCount 0 give "Group 'Admins' has been updated.\nNumber of Members: 0". The
			/// Members line appears only when MemberCount is greater than zero.
			/// </summary>
			internal const string Text = "Group '{{DisplayName}}' has been {{ChangeType | downcase}}.{% if Description != null and Description != \"\" %}\nGroup Description: {{Description}}.{% endif %}\nNumber of Members: {{MemberCount}}{% if MemberCount > 0 %}\nMembers: {{MemberList}}{% endif %}";

			/// <summary>
			/// The member count row always shows. The Description and Members rows are conditional,
			/// on the same tests as the text form.
			/// </summary>
			internal const string Html =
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

			/// <summary>
			/// The commas are placed so that every combination stays valid JSON. The optional
			/// Description entry carries its own trailing comma, because the member count entry,
			/// which is always present, follows it. The optional Members entry carries a leading
			/// comma, because it comes last. Reordering entries means moving these commas with
			/// them. This card has no url field.
			/// </summary>
			internal const string Card =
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
		""url"": ""https://cdn.vendor.example/i/ci-c-3232.png""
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
}";
		}

		/// <summary>
		/// Templates for a role change, showing only the role name, the kind of change and an
		/// optional description.
		/// </summary>
		internal class RoleUpdated
		{
			/// <summary>
			/// As in the configuration text, the line break is unconditional. A role with no
			/// description and ChangeType Deleted yields "Role 'Builders' has been deleted.\n".
			/// </summary>
			internal const string Text = "Role '{{DisplayName}}' has been {{ChangeType | downcase}}.\n{% if Description != null and Description != \"\" %}Role Description: {{Description}}{% endif %}";

			/// <summary>
			/// The name is plain text rather than a link, because no role URL is referenced.
			/// </summary>
			internal const string Html =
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
			
			/// <summary>
			/// Follows the same leading-comma pattern as the configuration card: the comma for the
			/// optional Description entry lives inside the if block, so the array stays valid when
			/// the description is empty.
			/// </summary>
			internal const string Card =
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
		""url"": ""https://cdn.vendor.example/i/ci-c-3232.png""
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
}";
		}

		/// <summary>
		/// Templates for a project change, named by DisplayName, with an optional description.
		/// </summary>
		internal class ProjectUpdated
		{
			/// <summary>
			/// The line break is emitted whether or not a description follows, as in the other
			/// change texts.
			/// </summary>
			internal const string Text = "Project '{{DisplayName}}' has been {{ChangeType | downcase}}.\n{% if Description != null and Description != \"\" %}Project Description: {{Description}}{% endif %}";

			/// <summary>
			/// The name cell links DisplayName to ProjectUrl, and the Description row is
			/// conditional.
			/// </summary>
			internal const string Html =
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

			/// <summary>
			/// The Project attribute shows Project.Name, while the text and HTML forms use
			/// DisplayName, so the data needs both for all three forms to show a name. The optional
			/// Description entry uses the leading-comma pattern.
			/// </summary>
			internal const string Card =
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
		""url"": ""https://cdn.vendor.example/i/ci-c-3232.png""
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
}";
		}

		/// <summary>
		/// Templates for a user account change. No field is conditional, so each form always lists
		/// all of its fields.
		/// </summary>
		internal class UserUpdated
		{
			/// <summary>
			/// Each field goes on its own line whatever its value, so an empty Email still produces
			/// "Email: " as the last line.
			/// </summary>
			internal const string Text = "User {{UserName}} has been {{ChangeType | downcase}}.\nFirst Name: {{FirstName}}\nLast Name: {{LastName}}\nEmail: {{Email}}";

			/// <summary>
			/// Fixed rows for first name, last name, username and email; unlike the other change
			/// tables, there are no optional rows.
			/// </summary>
			internal const string Html =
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

			/// <summary>
			/// The attributes array has no conditional entries, so its commas are fixed. The
			/// username appears in the description rather than as an attribute.
			/// </summary>
			internal const string Card =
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
		""url"": ""https://cdn.vendor.example/i/ci-c-3232.png""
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
}";
		}

		/// <summary>
		/// Templates announcing a new event log entry, whose text comes from Detail.
		/// </summary>
		internal class NewEventLog
		{
			/// <summary>
			/// A single sentence with Detail appended after the colon.
			/// </summary>
			internal const string Text = "A new event has been added to the event log: {{Detail}}";

			/// <summary>
			/// The same sentence, with a &lt;br /&gt; that puts Detail on its own line.
			/// </summary>
			internal const string Html = "A new event has been added to the event log:<br />{{Detail}}";

			/// <summary>
			/// The card url comes from BuildUrl. There is no attributes array, so the description
			/// carries the whole message.
			/// </summary>
			internal const string Card =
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
		""url"": ""https://cdn.vendor.example/i/ci-c-3232.png""
		}
	}
}";
		}

		/// <summary>
		/// Templates for the start of a cleanup run, where Aborted switches the wording.
		/// </summary>
		internal class CleanupStarted
		{
			/// <summary>
			/// Two if blocks on the same flag insert the negation and the reason. With Aborted true
			/// the result reads "Cleanup &lt;scope&gt; was not started at &lt;time&gt; because
			/// ..."; with Aborted false it reads "Cleanup &lt;scope&gt; started at &lt;time&gt;.".
			/// Started passes through the date filter with format "G".
			/// </summary>
			internal const string Text =
				@"Cleanup {{ScopeDescription}} {% if Aborted %}was not {% endif %}started at {{Started | date: ""G""}}{% if Aborted %} because another cleanup process is current running{% endif %}.";

			/// <summary>
			/// Same logic as the text form, with the start time in bold.
			/// </summary>
			internal const string Html =
				@"Cleanup {{ScopeDescription}} {% if Aborted %}was not {% endif %}started at <b>{{Started | date: ""G""}}</b>{% if Aborted %} because another cleanup process is current running{% endif %}.";

			/// <summary>
			/// Embeds the same sentence as HTML in the card description. The card has no url or
			/// attributes, so the sentence is its only content.
			/// </summary>
			internal const string Card =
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
		""url"": ""https://cdn.vendor.example/i/ci-c-3232.png""
		}
	}
}";
		}

		/// <summary>
		/// Templates for the end-of-cleanup report. They draw on a Metrics object holding error
		/// counts, error flags and cleaned-item counts.
		/// </summary>
		internal class CleanupCompleted
		{
			/// <summary>
			/// The opening picks one of three outcomes. Aborted gives "aborted due to an unhandled
			/// error"; otherwise Metrics.ErrorsOccurred chooses "completed with errors" or
			/// "completed successfully". The error section renders only when ErrorsOccurred is
			/// true. Inside it, each count line appears only when its count exceeds zero, and each
			/// flag line only when its flag is set. Each line break sits inside its if block, so
			/// skipped items leave no blank line. For example, ErrorsOccurred true with
			/// UnitTestCleanupErrors 2 and all other error values zero yields "Errors occurred:"
			/// followed by "2 errors while cleaning up unit tests.". The per-category cleaned
			/// counts from the artifact line onward print unconditionally, zeros included.
			/// </summary>
			internal const string Text =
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

			/// <summary>
			/// Mirrors the text form, with &lt;br /&gt; inside each if block where the text has
			/// bare newlines, so the same conditions decide which lines show; Completed and
			/// Duration are in bold. When a metric is added or renamed, this form and the text form
			/// need the same change.
			/// </summary>
			internal const string Html =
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

			/// <summary>
			/// Carries the same conditional report as the HTML form inside the card description,
			/// with no url or attributes. A change to any one of the three cleanup-completed forms
			/// generally has to be repeated in the other two.
			/// </summary>
			internal const string Card =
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
		""url"": ""https://cdn.vendor.example/i/ci-c-3232.png""
		}
	}
}";
		}
	}
}
