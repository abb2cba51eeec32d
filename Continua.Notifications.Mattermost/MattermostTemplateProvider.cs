/*
 * Supplies default notification message templates for two output formats: a plain Markdown message
 * and a JSON body holding an "Attachments" array. Both are written in Liquid-style syntax, with
 * double-brace placeholders, filters and if/endif tags. GetDefaultTemplate is the entry point. It
 * rejects any format name not in TemplateFormats, then hands off to GetMarkdownTemplate or
 * GetAttachmentsTemplate, each of which maps a NotificationEventType to a fixed string or to null.
 * A null from either builder becomes a false return, so callers learn both whether the format is
 * known and whether the event has a default template. The only shared data is the static format
 * list, which GetTemplateFormats returns as the same list object.
 */
using System;
using System.Collections.Generic;
using Continua.API.Notifications;

namespace Continua.Notifications.Mattermost
{
	/// <summary>
	/// Implements ITemplateProvider with no instance fields. Every method builds or returns
	/// constant data, so one instance behaves the same as any other and calls can come in any
	/// order.
	/// </summary>
	public class MattermostTemplateProvider : ITemplateProvider
	{
		/// <summary>
		/// Lists the format names that GetDefaultTemplate accepts, Markdown first and then
		/// Attachments. It can refer to the constants declared below it because const values are
		/// fixed at compile time, so declaration order does not matter. Membership is tested with
		/// List.Contains, which compares strings ordinally and case-sensitively, so "markdown" in
		/// lower case is not a match.
		/// </summary>
		public static List<string> TemplateFormats = new List<string>{
			MessageMarkdown,
			MessageAttachments
		};
		
		/// <summary>
		/// Format name for the plain Markdown message. It is also a case label in
		/// GetDefaultTemplate, which is why it has to remain a constant.
		/// </summary>
		public const string MessageMarkdown="Markdown";
		/// <summary>
		/// Format name for the JSON attachments body. Like MessageMarkdown, it is both an entry in
		/// TemplateFormats and a switch label, so changing the value changes what callers must pass
		/// in both places.
		/// </summary>
		public const string MessageAttachments="Attachments";


		#region ITemplateProvider interface

		/// <summary>
		/// Returns a fixed plugin name that does not depend on the format list or on any event
		/// type.
		/// </summary>
		public string GetPluginName()
		{
			return "Mattermost";
		}
		
		/// <summary>
		/// Maps an event type to a Markdown template string, or to null when the type has no case.
		/// The returned text is still unrendered. Names such as Version, BuildUrl, Name and
		/// ChangeType are only filled in when the string is rendered elsewhere against data that
		/// carries those properties.
		/// </summary>
		private string GetMarkdownTemplate(NotificationEventType eventType)
		{
			// Several labels share one body, so the switch groups events by message shape rather
			// than giving one case to each event.
			switch(eventType)
			{
				// All fourteen build lifecycle events fall through to one shared template. In the
				// rendered message they differ only in the status text taken from {{Name}}. A
				// further build event type needs a label added here to get the same text.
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
				{
					// Links use the Markdown [text](url) form, and the starter and status are
					// shown in bold. For example, Version 1.2.3 with BuildUrl u renders as "Build
					// [1.2.3](u) of configuration …". The project and configuration appear as two
					// separate links joined by a colon.
					return "Build [{{Version}}]({{BuildUrl}}) of configuration [{{Project.Name}}]({{ProjectUrl}}):[{{ConfigName}}]({{ConfigurationUrl}}) which was started by **{{StartedBy}}** has a status of **{{Name}}**";
				}

				// Configuration, project and role changes share one layout: a bold or linked name,
				// then the change type, then an optional description line.
				case NotificationEventType.ConfigurationUpdated:
				{	
					// The downcase filter lowers ChangeType, so a value of Created reads "has been
					// created". The description line is written only when Description is neither
					// null nor the empty string. The newline before it sits outside the if block,
					// so it is emitted in either case.
					return "Configuration **{{Project.Name}}:{{DisplayName}}** has been {{ChangeType | downcase}}.\n{% if Description != null and Description != \"\" %}Configuration Description: {{Description}}{% endif %}";
				}

				// The group template adds member details to the common updated-entity layout.
				case NotificationEventType.GroupUpdated:
				{
					// Unlike the configuration, project and role templates, each optional line
					// here has its leading newline inside its own if block, so nothing is added
					// when the line is skipped. The member list appears only when MemberCount is
					// above zero. With MemberCount 0 the message ends at "Number of Members: 0".
					return "Group **{{DisplayName}}** has been {{ChangeType | downcase}}.{% if Description != null and Description != \"\" %}\nGroup Description: {{Description}}.{% endif %}\nNumber of Members: {{MemberCount}}{% if MemberCount > 0 %}\nMembers: {{MemberList}}{% endif %}";
				}
				
				// Event log messages carry a single Detail value.
				case NotificationEventType.NewEventLogMessage:
				{
					// Inserts the Detail text without any length limit, whereas the attachments
					// variant truncates it.
					return "A new event has been added to the event log: {{Detail}}";
				}
				
				// Projects have no parent name, so the prefix used for configurations is left out.
				case NotificationEventType.ProjectUpdated:
				{
					// Same shape as the configuration template without the project prefix. The
					// newline sits outside the if block, so it is present even when no description
					// line follows.
					return "Project **{{DisplayName}}** has been {{ChangeType | downcase}}.\n{% if Description != null and Description != \"\" %}Project Description: {{Description}}{% endif %}";
				}

				// Roles use the same shape as projects.
				case NotificationEventType.RoleUpdated:
				{
					// Differs from the project template only in its labels.
					return "Role **{{DisplayName}}** has been {{ChangeType | downcase}}.\n{% if Description != null and Description != \"\" %}Role Description: {{Description}}{% endif %}";
				}
				
				// User changes list personal fields instead of a description.
				case NotificationEventType.UserUpdated:
				{
					// No line here is conditional, so all four lines are always present, and the
					// name and email lines appear even when their values are empty.
					return "User **{{UserName}}** has been {{ChangeType | downcase}}.\nFirst Name: {{FirstName}}\nLast Name: {{LastName}}\nEmail: {{Email}}";
				}
				
				// Cleanup events report the Aborted flag and timing values instead of an entity
				// change.
				case NotificationEventType.CleanupStarted:
				{
					// Two if blocks on the same Aborted flag add "was not " before "started" and a
					// reason clause after the timestamp. With Aborted false, this renders as
					// "Cleanup <scope> started at <time>."; with Aborted true, as "Cleanup <scope>
					// was not started at <time> because …". Started passes through the date filter
					// with the format "G".
					return "Cleanup {{ScopeDescription}} {% if Aborted %}was not {% endif %}started at {{Started | date: \"G\"}}{% if Aborted %} because another cleanup process is current running{% endif %}.";
				}
				
				// Holds the same content that the attachments variant splits into separate fields.
				case NotificationEventType.CleanupCompleted:
				{
					// Concatenated in sections. First comes a status sentence choosing between
					// aborted, completed with errors and completed successfully. Next is an error
					// block, present only when Metrics.ErrorsOccurred is true, with one line per
					// non-zero counter or set flag. Then a sentence on how many builds and
					// configurations the run covered, and finally a fixed list of cleanup counts.
					// Each optional line begins with \r\n inside its if block, so skipped items
					// leave no blank lines. For example, Aborted false with ErrorsOccurred false
					// gives "completed successfully" and no error block.
					return "Cleanup {{ScopeDescription}} {% if Aborted %}aborted due to an unhandled error{% else %}completed{% if Metrics.ErrorsOccurred %} with errors{% else %} successfully{% endif %}{% endif %} at {{Completed | date: \\\\\"G\\\\\"}} after {{Duration}}. " +
						"{% if Metrics.ErrorsOccurred %}\r\n" + "Errors occurred:" + "{% if Metrics.BuildCleanupErrors > 0 %}\r\n" + "{{Metrics.BuildCleanupErrors}} errors while cleaning up database." + "{% endif %}" + "{% if Metrics.UnitTestCleanupErrors > 0 %}\r\n" + "{{Metrics.UnitTestCleanupErrors}} errors while cleaning up unit tests." + "{% endif %}" + "{% if Metrics.ServerWorkspaceCleanupErrors > 0 %}\r\n" + "{{Metrics.ServerWorkspaceCleanupErrors}} errors while cleaning up server workspace." + "{% endif %}" + "{% if Metrics.AgentWorkspaceCleanupErrors > 0 %}\r\n" + "{{Metrics.AgentWorkspaceCleanupErrors}} errors while cleaning up agent workspace." + "{% endif %}" + "{% if Metrics.AgentWorkspaceCleanupTimeouts > 0 %}\r\n" + "{{Metrics.AgentWorkspaceCleanupTimeouts}} timeouts while cleaning up agent workspace." + "{% endif %}" + "{% if Metrics.OrphanedChangesetsCleanupErrored %}\r\n" + "Error occurred while cleaning up orphaned changesets." + "{% endif %}" + "{% if Metrics.ArchivedRepositoriesCleanupErrored %}\r\n" + "Error occurred while cleaning up archived repositories." + "{% endif %}" + "{% if Metrics.OrphanedBuildFolderCleanupErrors > 0 %}\r\n" + "{{Metrics.OrphanedBuildFolderCleanupErrors}} errors occurred while cleaning up orphaned build folders." + "{% endif %}" + "{% if Metrics.PrivateMessagesForArchivedUsersCleanupErrored %}\r\n" + "Error occurred while cleaning up private messages for archived users." + "{% endif %}" + "{% if Metrics.OrphanedVariableNamespaceCleanupErrored %}\r\n" + "Error occurred while cleaning up orphaned variable namespaces." + "{% endif %}" + "{% if Metrics.FirstErrorMessage %}\r\n" + "First error message was: {{FirstErrorMessage}}." + "{% endif %}" + "{% endif %}" +
						"\r\nThe cleanup ran on {{Metrics.BuildsToClean}} builds for {{Metrics.ConfigurationsToClean}} out of {{Metrics.TotalNonArchivedConfigurations}} active configurations" + "{% if Metrics.TotalArchivedConfigurations > 0 %} and {{Metrics.TotalArchivedConfigurations}} archived configurations{% endif %}" + "{% if Metrics.ConfigurationsNotScheduledToCleanup > 0 %}\r\n" + "{{Metrics.ConfigurationsNotScheduledToCleanup}} configurations were not scheduled for cleanup this hour" + "{% endif %}" + "{% if Metrics.ConfigurationsWithoutBuilds > 0 %}\r\n" + "{{Metrics.NonArchivedConfigurationsWithoutBuilds}} active configurations" + "{% if Metrics.ArchivedConfigurationsWithoutBuilds > 0 %} and {{Metrics.ArchivedConfigurationsWithoutBuilds}} archived configurations{% endif %} had no builds to cleanup." + "{% endif %}" +
						"\r\nArtifact files were cleaned up for {{Metrics.ArtifactsCleaned}} builds." +
						"\r\nReport files were cleaned up for {{Metrics.ReportsCleaned}} builds." +
						"\r\nLog files were cleaned up for {{Metrics.LogsCleaned}} builds." +
						"\r\nWorkspace files other than logs or artifacts were cleaned up for {{Metrics.OtherFilesCleaned}} builds." +
						"\r\nUnit tests  were cleaned up for {{Metrics.UnitTestsCleaned}} builds." +
						"\r\nAgent workspaces were cleaned up for {{Metrics.AgentWorkspacesCleaned}} builds." +
						"\r\n{{Metrics.BuildsCleaned}} builds were removed from the database." +
						"\r\nStatistics were cleaned up for {{Metrics.ConfigurationStatisticsCleaned}} configurations." +
						"\r\n{{Metrics.ArchivedRepositoriesCleaned}} archived repositories were cleaned up." +
						"\r\n{{Metrics.OrphanedChangesetsCleaned}} orphaned changesets  were cleaned up." +
						"\r\n{{Metrics.OrphanedBuildFoldersCleaned}} orphaned build folders were cleaned up." +
						"{% if Metrics.PrivateMessagesForArchivedUsersCleanupCompleted %}\r\nPrivate message cleanup was successful.{% endif %}" +
						"{% if Metrics.OrphanedVariableNamespaceCleanupCompleted %}\r\nOrphaned variable cleanup was successful.{% endif %}";
				}
				
				// Covers every event type not listed above.
				default:
				{
					// A null here is what makes GetDefaultTemplate return false for a valid
					// Markdown format.
					return null;
				}
			}
		}
		
		/// <summary>
		/// Maps an event type to a JSON template whose top-level object holds an "Attachments"
		/// array with one attachment. The attachment has fallback text, a color, author details, a
		/// title, an optional title link, Markdown text and a fields array of title/value/short
		/// objects. The result only becomes the final JSON after rendering fills the placeholders.
		/// The \r\n sequences sit between JSON tokens as whitespace, while the \\n sequences inside
		/// strings reach the output as a backslash followed by n, which JSON reads as a newline
		/// escape.
		/// </summary>
		private string GetAttachmentsTemplate(NotificationEventType eventType)
		{
			// Unlike the Markdown builder, each build event has its own case, because the color
			// differs between them.
			switch(eventType)
			{
				// All fourteen build cases have identical bodies apart from the color passed to
				// Replace. An edit to the shared body has to be repeated in every one of them to
				// keep the build messages consistent.
				case NotificationEventType.BuildBroken:
				{
					// The ###themeColor### marker appears once, in the color property, and is
					// replaced after the literal is assembled. The fallback quotes the version and
					// configuration in single quotes, so they do not clash with the JSON double
					// quotes around the value. Broken, Error and Failed share "#bc2626".
					return (
						"{\r\n" +
						"\"Attachments\": \r\n[\r\n	{\r\n" +
							"		\"fallback\": \"Build '{{Version}}' of configuration '{{Project.Name}}:{{ConfigName}}' which was started by {{StartedBy}} has a status of {{Name}}\"," +
							"\r\n		\"color\": \"###themeColor###\"," +
							"\r\n		\"author_name\": \"Continua CI\"," +
							"\r\n		\"author_icon\": \"https://cdn.vendor.example/i/ci-c-3232.png\"," +
							"\r\n		\"title\": \"{{Name}}\"," +
							"\r\n		\"title_link\": \"{{BuildUrl}}\"," +
							"\r\n		\"text\": \"Build [{{Version}}]({{BuildUrl}}) of configuration [{{Project.Name}}]({{ProjectUrl}}):[{{ConfigName}}]({{ConfigurationUrl}}) has changed status\"," +
							"\r\n		\"fields\": [" +
							"\r\n			{" +
							"\r\n				\"title\": \"Started by\"," +
							"\r\n				\"value\": \"{{StartedBy}}\"," +
							"\r\n				\"short\": true" +
							"\r\n			}," +
							"\r\n			{" +
							"\r\n				\"title\": \"Status\"," +
							"\r\n				\"value\": \"{{Name}}\"," +
							"\r\n				\"short\": true" +
							"\r\n			}" +
							"\r\n		]" +
							"\r\n	}" +
							"\r\n]" +
						"\r\n}"
					).Replace("###themeColor###", "#bc2626");
				}

				// Discarded shares "#cccccc" with PromotionCancelled.
				case NotificationEventType.BuildDiscarded:
				{
					// Identical body to BuildBroken; only the color string passed to Replace
					// differs.
					return (
						"{\r\n" +
						"\"Attachments\": \r\n[\r\n	{\r\n" +
							"		\"fallback\": \"Build '{{Version}}' of configuration '{{Project.Name}}:{{ConfigName}}' which was started by {{StartedBy}} has a status of {{Name}}\"," +
							"\r\n		\"color\": \"###themeColor###\"," +
							"\r\n		\"author_name\": \"Continua CI\"," +
							"\r\n		\"author_icon\": \"https://cdn.vendor.example/i/ci-c-3232.png\"," +
							"\r\n		\"title\": \"{{Name}}\"," +
							"\r\n		\"title_link\": \"{{BuildUrl}}\"," +
							"\r\n		\"text\": \"Build [{{Version}}]({{BuildUrl}}) of configuration [{{Project.Name}}]({{ProjectUrl}}):[{{ConfigName}}]({{ConfigurationUrl}}) has changed status\"," +
							"\r\n		\"fields\": [" +
							"\r\n			{" +
							"\r\n				\"title\": \"Started by\"," +
							"\r\n				\"value\": \"{{StartedBy}}\"," +
							"\r\n				\"short\": true" +
							"\r\n			}," +
							"\r\n			{" +
							"\r\n				\"title\": \"Status\"," +
							"\r\n				\"value\": \"{{Name}}\"," +
							"\r\n				\"short\": true" +
							"\r\n			}" +
							"\r\n		]" +
							"\r\n	}" +
							"\r\n]" +
						"\r\n}"
					).Replace("###themeColor###", "#cccccc");
				}

				// Error uses the same color as Broken and Failed.
				case NotificationEventType.BuildError:
				{
					// Identical body to BuildBroken, with the same color.
					return (
						"{\r\n" +
						"\"Attachments\": \r\n[\r\n	{\r\n" +
							"		\"fallback\": \"Build '{{Version}}' of configuration '{{Project.Name}}:{{ConfigName}}' which was started by {{StartedBy}} has a status of {{Name}}\"," +
							"\r\n		\"color\": \"###themeColor###\"," +
							"\r\n		\"author_name\": \"Continua CI\"," +
							"\r\n		\"author_icon\": \"https://cdn.vendor.example/i/ci-c-3232.png\"," +
							"\r\n		\"title\": \"{{Name}}\"," +
							"\r\n		\"title_link\": \"{{BuildUrl}}\"," +
							"\r\n		\"text\": \"Build [{{Version}}]({{BuildUrl}}) of configuration [{{Project.Name}}]({{ProjectUrl}}):[{{ConfigName}}]({{ConfigurationUrl}}) has changed status\"," +
							"\r\n		\"fields\": [" +
							"\r\n			{" +
							"\r\n				\"title\": \"Started by\"," +
							"\r\n				\"value\": \"{{StartedBy}}\"," +
							"\r\n				\"short\": true" +
							"\r\n			}," +
							"\r\n			{" +
							"\r\n				\"title\": \"Status\"," +
							"\r\n				\"value\": \"{{Name}}\"," +
							"\r\n				\"short\": true" +
							"\r\n			}" +
							"\r\n		]" +
							"\r\n	}" +
							"\r\n]" +
						"\r\n}"
					).Replace("###themeColor###", "#bc2626");
				}

				// Failed is the third event with "#bc2626".
				case NotificationEventType.BuildFailed:
				{
					return (
						"{\r\n" +
						"\"Attachments\": \r\n[\r\n	{\r\n" +
							"		\"fallback\": \"Build '{{Version}}' of configuration '{{Project.Name}}:{{ConfigName}}' which was started by {{StartedBy}} has a status of {{Name}}\"," +
							"\r\n		\"color\": \"###themeColor###\"," +
							"\r\n		\"author_name\": \"Continua CI\"," +
							"\r\n		\"author_icon\": \"https://cdn.vendor.example/i/ci-c-3232.png\"," +
							"\r\n		\"title\": \"{{Name}}\"," +
							"\r\n		\"title_link\": \"{{BuildUrl}}\"," +
							"\r\n		\"text\": \"Build [{{Version}}]({{BuildUrl}}) of configuration [{{Project.Name}}]({{ProjectUrl}}):[{{ConfigName}}]({{ConfigurationUrl}}) has changed status\"," +
							"\r\n		\"fields\": [" +
							"\r\n			{" +
							"\r\n				\"title\": \"Started by\"," +
							"\r\n				\"value\": \"{{StartedBy}}\"," +
							"\r\n				\"short\": true" +
							"\r\n			}," +
							"\r\n			{" +
							"\r\n				\"title\": \"Status\"," +
							"\r\n				\"value\": \"{{Name}}\"," +
							"\r\n				\"short\": true" +
							"\r\n			}" +
							"\r\n		]" +
							"\r\n	}" +
							"\r\n]" +
						"\r\n}"
					).Replace("###themeColor###", "#bc2626");
				}

				// Fixed shares "#5cb85c" with Success.
				case NotificationEventType.BuildFixed:
				{
					// Identical body; only the color string differs.
					return (
						"{\r\n" +
						"\"Attachments\": \r\n[\r\n	{\r\n" +
							"		\"fallback\": \"Build '{{Version}}' of configuration '{{Project.Name}}:{{ConfigName}}' which was started by {{StartedBy}} has a status of {{Name}}\"," +
							"\r\n		\"color\": \"###themeColor###\"," +
							"\r\n		\"author_name\": \"Continua CI\"," +
							"\r\n		\"author_icon\": \"https://cdn.vendor.example/i/ci-c-3232.png\"," +
							"\r\n		\"title\": \"{{Name}}\"," +
							"\r\n		\"title_link\": \"{{BuildUrl}}\"," +
							"\r\n		\"text\": \"Build [{{Version}}]({{BuildUrl}}) of configuration [{{Project.Name}}]({{ProjectUrl}}):[{{ConfigName}}]({{ConfigurationUrl}}) has changed status\"," +
							"\r\n		\"fields\": [" +
							"\r\n			{" +
							"\r\n				\"title\": \"Started by\"," +
							"\r\n				\"value\": \"{{StartedBy}}\"," +
							"\r\n				\"short\": true" +
							"\r\n			}," +
							"\r\n			{" +
							"\r\n				\"title\": \"Status\"," +
							"\r\n				\"value\": \"{{Name}}\"," +
							"\r\n				\"short\": true" +
							"\r\n			}" +
							"\r\n		]" +
							"\r\n	}" +
							"\r\n]" +
						"\r\n}"
					).Replace("###themeColor###", "#5cb85c");
				}
				
				// Init shares "#a069c3" with Promoted and StageRequeued.
				case NotificationEventType.BuildInit:
				{
					return (
						"{\r\n" +
						"\"Attachments\": \r\n[\r\n	{\r\n" +
							"		\"fallback\": \"Build '{{Version}}' of configuration '{{Project.Name}}:{{ConfigName}}' which was started by {{StartedBy}} has a status of {{Name}}\"," +
							"\r\n		\"color\": \"###themeColor###\"," +
							"\r\n		\"author_name\": \"Continua CI\"," +
							"\r\n		\"author_icon\": \"https://cdn.vendor.example/i/ci-c-3232.png\"," +
							"\r\n		\"title\": \"{{Name}}\"," +
							"\r\n		\"title_link\": \"{{BuildUrl}}\"," +
							"\r\n		\"text\": \"Build [{{Version}}]({{BuildUrl}}) of configuration [{{Project.Name}}]({{ProjectUrl}}):[{{ConfigName}}]({{ConfigurationUrl}}) has changed status\"," +
							"\r\n		\"fields\": [" +
							"\r\n			{" +
							"\r\n				\"title\": \"Started by\"," +
							"\r\n				\"value\": \"{{StartedBy}}\"," +
							"\r\n				\"short\": true" +
							"\r\n			}," +
							"\r\n			{" +
							"\r\n				\"title\": \"Status\"," +
							"\r\n				\"value\": \"{{Name}}\"," +
							"\r\n				\"short\": true" +
							"\r\n			}" +
							"\r\n		]" +
							"\r\n	}" +
							"\r\n]" +
						"\r\n}"
						).Replace("###themeColor###", "#a069c3");
				}

				// Queued shares "#548dd4" with Started and AwaitingPromotion.
				case NotificationEventType.BuildQueued:
				{
					return (
						"{\r\n" +
						"\"Attachments\": \r\n[\r\n	{\r\n" +
							"		\"fallback\": \"Build '{{Version}}' of configuration '{{Project.Name}}:{{ConfigName}}' which was started by {{StartedBy}} has a status of {{Name}}\"," +
							"\r\n		\"color\": \"###themeColor###\"," +
							"\r\n		\"author_name\": \"Continua CI\"," +
							"\r\n		\"author_icon\": \"https://cdn.vendor.example/i/ci-c-3232.png\"," +
							"\r\n		\"title\": \"{{Name}}\"," +
							"\r\n		\"title_link\": \"{{BuildUrl}}\"," +
							"\r\n		\"text\": \"Build [{{Version}}]({{BuildUrl}}) of configuration [{{Project.Name}}]({{ProjectUrl}}):[{{ConfigName}}]({{ConfigurationUrl}}) has changed status\"," +
							"\r\n		\"fields\": [" +
							"\r\n			{" +
							"\r\n				\"title\": \"Started by\"," +
							"\r\n				\"value\": \"{{StartedBy}}\"," +
							"\r\n				\"short\": true" +
							"\r\n			}," +
							"\r\n			{" +
							"\r\n				\"title\": \"Status\"," +
							"\r\n				\"value\": \"{{Name}}\"," +
							"\r\n				\"short\": true" +
							"\r\n			}" +
							"\r\n		]" +
							"\r\n	}" +
							"\r\n]" +
						"\r\n}"
						).Replace("###themeColor###", "#548dd4");
				}

				// Started uses the same color as Queued.
				case NotificationEventType.BuildStarted :
				{
					return (
						"{\r\n" +
						"\"Attachments\": \r\n[\r\n	{\r\n" +
							"		\"fallback\": \"Build '{{Version}}' of configuration '{{Project.Name}}:{{ConfigName}}' which was started by {{StartedBy}} has a status of {{Name}}\"," +
							"\r\n		\"color\": \"###themeColor###\"," +
							"\r\n		\"author_name\": \"Continua CI\"," +
							"\r\n		\"author_icon\": \"https://cdn.vendor.example/i/ci-c-3232.png\"," +
							"\r\n		\"title\": \"{{Name}}\"," +
							"\r\n		\"title_link\": \"{{BuildUrl}}\"," +
							"\r\n		\"text\": \"Build [{{Version}}]({{BuildUrl}}) of configuration [{{Project.Name}}]({{ProjectUrl}}):[{{ConfigName}}]({{ConfigurationUrl}}) has changed status\"," +
							"\r\n		\"fields\": [" +
							"\r\n			{" +
							"\r\n				\"title\": \"Started by\"," +
							"\r\n				\"value\": \"{{StartedBy}}\"," +
							"\r\n				\"short\": true" +
							"\r\n			}," +
							"\r\n			{" +
							"\r\n				\"title\": \"Status\"," +
							"\r\n				\"value\": \"{{Name}}\"," +
							"\r\n				\"short\": true" +
							"\r\n			}" +
							"\r\n		]" +
							"\r\n	}" +
							"\r\n]" +
						"\r\n}"
						).Replace("###themeColor###", "#548dd4");
				}

				// Stopped is the only build event that uses "#333333".
				case  NotificationEventType.BuildStopped:
				{
					return (
						"{\r\n" +
						"\"Attachments\": \r\n[\r\n	{\r\n" +
							"		\"fallback\": \"Build '{{Version}}' of configuration '{{Project.Name}}:{{ConfigName}}' which was started by {{StartedBy}} has a status of {{Name}}\"," +
							"\r\n		\"color\": \"###themeColor###\"," +
							"\r\n		\"author_name\": \"Continua CI\"," +
							"\r\n		\"author_icon\": \"https://cdn.vendor.example/i/ci-c-3232.png\"," +
							"\r\n		\"title\": \"{{Name}}\"," +
							"\r\n		\"title_link\": \"{{BuildUrl}}\"," +
							"\r\n		\"text\": \"Build [{{Version}}]({{BuildUrl}}) of configuration [{{Project.Name}}]({{ProjectUrl}}):[{{ConfigName}}]({{ConfigurationUrl}}) has changed status\"," +
							"\r\n		\"fields\": [" +
							"\r\n			{" +
							"\r\n				\"title\": \"Started by\"," +
							"\r\n				\"value\": \"{{StartedBy}}\"," +
							"\r\n				\"short\": true" +
							"\r\n			}," +
							"\r\n			{" +
							"\r\n				\"title\": \"Status\"," +
							"\r\n				\"value\": \"{{Name}}\"," +
							"\r\n				\"short\": true" +
							"\r\n			}" +
							"\r\n		]" +
							"\r\n	}" +
							"\r\n]" +
						"\r\n}"
						).Replace("###themeColor###", "#333333");
				}

				// Success uses the same color as Fixed.
				case NotificationEventType.BuildSuccess:
				{
					return (
						"{\r\n" +
						"\"Attachments\": \r\n[\r\n	{\r\n" +
							"		\"fallback\": \"Build '{{Version}}' of configuration '{{Project.Name}}:{{ConfigName}}' which was started by {{StartedBy}} has a status of {{Name}}\"," +
							"\r\n		\"color\": \"###themeColor###\"," +
							"\r\n		\"author_name\": \"Continua CI\"," +
							"\r\n		\"author_icon\": \"https://cdn.vendor.example/i/ci-c-3232.png\"," +
							"\r\n		\"title\": \"{{Name}}\"," +
							"\r\n		\"title_link\": \"{{BuildUrl}}\"," +
							"\r\n		\"text\": \"Build [{{Version}}]({{BuildUrl}}) of configuration [{{Project.Name}}]({{ProjectUrl}}):[{{ConfigName}}]({{ConfigurationUrl}}) has changed status\"," +
							"\r\n		\"fields\": [" +
							"\r\n			{" +
							"\r\n				\"title\": \"Started by\"," +
							"\r\n				\"value\": \"{{StartedBy}}\"," +
							"\r\n				\"short\": true" +
							"\r\n			}," +
							"\r\n			{" +
							"\r\n				\"title\": \"Status\"," +
							"\r\n				\"value\": \"{{Name}}\"," +
							"\r\n				\"short\": true" +
							"\r\n			}" +
							"\r\n		]" +
							"\r\n	}" +
							"\r\n]" +
						"\r\n}"
						).Replace("###themeColor###", "#5cb85c");
				}

				// AwaitingPromotion uses the same color as Queued and Started.
				case  NotificationEventType.BuildAwaitingPromotion:
				{
					return (
						"{\r\n" +
						"\"Attachments\": \r\n[\r\n	{\r\n" +
							"		\"fallback\": \"Build '{{Version}}' of configuration '{{Project.Name}}:{{ConfigName}}' which was started by {{StartedBy}} has a status of {{Name}}\"," +
							"\r\n		\"color\": \"###themeColor###\"," +
							"\r\n		\"author_name\": \"Continua CI\"," +
							"\r\n		\"author_icon\": \"https://cdn.vendor.example/i/ci-c-3232.png\"," +
							"\r\n		\"title\": \"{{Name}}\"," +
							"\r\n		\"title_link\": \"{{BuildUrl}}\"," +
							"\r\n		\"text\": \"Build [{{Version}}]({{BuildUrl}}) of configuration [{{Project.Name}}]({{ProjectUrl}}):[{{ConfigName}}]({{ConfigurationUrl}}) has changed status\"," +
							"\r\n		\"fields\": [" +
							"\r\n			{" +
							"\r\n				\"title\": \"Started by\"," +
							"\r\n				\"value\": \"{{StartedBy}}\"," +
							"\r\n				\"short\": true" +
							"\r\n			}," +
							"\r\n			{" +
							"\r\n				\"title\": \"Status\"," +
							"\r\n				\"value\": \"{{Name}}\"," +
							"\r\n				\"short\": true" +
							"\r\n			}" +
							"\r\n		]" +
							"\r\n	}" +
							"\r\n]" +
						"\r\n}"
						).Replace("###themeColor###", "#548dd4");
				}

				// Promoted uses the same color as Init.
				case NotificationEventType.BuildPromoted:
				{
					return (
						"{\r\n" +
						"\"Attachments\": \r\n[\r\n	{\r\n" +
							"		\"fallback\": \"Build '{{Version}}' of configuration '{{Project.Name}}:{{ConfigName}}' which was started by {{StartedBy}} has a status of {{Name}}\"," +
							"\r\n		\"color\": \"###themeColor###\"," +
							"\r\n		\"author_name\": \"Continua CI\"," +
							"\r\n		\"author_icon\": \"https://cdn.vendor.example/i/ci-c-3232.png\"," +
							"\r\n		\"title\": \"{{Name}}\"," +
							"\r\n		\"title_link\": \"{{BuildUrl}}\"," +
							"\r\n		\"text\": \"Build [{{Version}}]({{BuildUrl}}) of configuration [{{Project.Name}}]({{ProjectUrl}}):[{{ConfigName}}]({{ConfigurationUrl}}) has changed status\"," +
							"\r\n		\"fields\": [" +
							"\r\n			{" +
							"\r\n				\"title\": \"Started by\"," +
							"\r\n				\"value\": \"{{StartedBy}}\"," +
							"\r\n				\"short\": true" +
							"\r\n			}," +
							"\r\n			{" +
							"\r\n				\"title\": \"Status\"," +
							"\r\n				\"value\": \"{{Name}}\"," +
							"\r\n				\"short\": true" +
							"\r\n			}" +
							"\r\n		]" +
							"\r\n	}" +
							"\r\n]" +
						"\r\n}"
						).Replace("###themeColor###", "#a069c3");
				}

				// PromotionCancelled uses the same color as Discarded.
				case NotificationEventType.BuildPromotionCancelled:
				{
					return (
						"{\r\n" +
						"\"Attachments\": \r\n[\r\n	{\r\n" +
							"		\"fallback\": \"Build '{{Version}}' of configuration '{{Project.Name}}:{{ConfigName}}' which was started by {{StartedBy}} has a status of {{Name}}\"," +
							"\r\n		\"color\": \"###themeColor###\"," +
							"\r\n		\"author_name\": \"Continua CI\"," +
							"\r\n		\"author_icon\": \"https://cdn.vendor.example/i/ci-c-3232.png\"," +
							"\r\n		\"title\": \"{{Name}}\"," +
							"\r\n		\"title_link\": \"{{BuildUrl}}\"," +
							"\r\n		\"text\": \"Build [{{Version}}]({{BuildUrl}}) of configuration [{{Project.Name}}]({{ProjectUrl}}):[{{ConfigName}}]({{ConfigurationUrl}}) has changed status\"," +
							"\r\n		\"fields\": [" +
							"\r\n			{" +
							"\r\n				\"title\": \"Started by\"," +
							"\r\n				\"value\": \"{{StartedBy}}\"," +
							"\r\n				\"short\": true" +
							"\r\n			}," +
							"\r\n			{" +
							"\r\n				\"title\": \"Status\"," +
							"\r\n				\"value\": \"{{Name}}\"," +
							"\r\n				\"short\": true" +
							"\r\n			}" +
							"\r\n		]" +
							"\r\n	}" +
							"\r\n]" +
						"\r\n}"
						).Replace("###themeColor###", "#cccccc");
				}

				// StageRequeued uses the same color as Init and Promoted.
				case NotificationEventType.BuildStageRequeued:
				{
					return (
						"{\r\n" +
						"\"Attachments\": \r\n[\r\n	{\r\n" +
							"		\"fallback\": \"Build '{{Version}}' of configuration '{{Project.Name}}:{{ConfigName}}' which was started by {{StartedBy}} has a status of {{Name}}\"," +
							"\r\n		\"color\": \"###themeColor###\"," +
							"\r\n		\"author_name\": \"Continua CI\"," +
							"\r\n		\"author_icon\": \"https://cdn.vendor.example/i/ci-c-3232.png\"," +
							"\r\n		\"title\": \"{{Name}}\"," +
							"\r\n		\"title_link\": \"{{BuildUrl}}\"," +
							"\r\n		\"text\": \"Build [{{Version}}]({{BuildUrl}}) of configuration [{{Project.Name}}]({{ProjectUrl}}):[{{ConfigName}}]({{ConfigurationUrl}}) has changed status\"," +
							"\r\n		\"fields\": [" +
							"\r\n			{" +
							"\r\n				\"title\": \"Started by\"," +
							"\r\n				\"value\": \"{{StartedBy}}\"," +
							"\r\n				\"short\": true" +
							"\r\n			}," +
							"\r\n			{" +
							"\r\n				\"title\": \"Status\"," +
							"\r\n				\"value\": \"{{Name}}\"," +
							"\r\n				\"short\": true" +
							"\r\n			}" +
							"\r\n		]" +
							"\r\n	}" +
							"\r\n]" +
						"\r\n}"
						).Replace("###themeColor###", "#a069c3");
				}

				// Update events skip the Replace step and write their color, "#0071C5", directly
				// into the literal.
				case NotificationEventType.ConfigurationUpdated:
				{
					// The comma between the Project field and the optional Description field sits
					// inside the if block. With an empty description the array ends after Project
					// and stays valid JSON. A comma outside the block would leave a trailing
					// comma. The title links to ConfigurationUrl.
					return (
						"{\r\n" +
						"\"Attachments\": \r\n[\r\n	{\r\n" +
							"		\"fallback\": \"Configuration '{{Project.Name}}:{{DisplayName}}' has been {{ChangeType | downcase}}.\\n{% if Description != null and Description != \"\" %}Configuration Description: {{Description}}{% endif %}\"," +
							"\r\n		\"color\": \"#0071C5\"," +
							"\r\n		\"author_name\": \"Continua CI\"," +
							"\r\n		\"author_icon\": \"https://cdn.vendor.example/i/ci-c-3232.png\"," +
							"\r\n		\"title\": \"{{Name}}\"," +
							"\r\n		\"title_link\": \"{{ConfigurationUrl}}\"," +
							"\r\n		\"text\": \"Configuration [{{Project.Name}}]({{ProjectUrl}}):[{{DisplayName}}]({{ConfigurationUrl}}) has been {{ChangeType | downcase}}\"," +
							"\r\n		\"fields\": [" +
							"\r\n			{" +
							"\r\n				\"title\": \"Configuration\"," +
							"\r\n				\"value\": \"{{DisplayName}}\"," +
							"\r\n				\"short\": true" +
							"\r\n			}," +
							"\r\n			{" +
							"\r\n				\"title\": \"Project\"," +
							"\r\n				\"value\": \"{{Project.Name}}\"," +
							"\r\n				\"short\": true" +
							"\r\n			}" +
							"\r\n			{% if Description != null and Description != \"\" %},"+
							"\r\n			{" +
							"\r\n				\"title\": \"Description\"," +
							"\r\n				\"value\": \"{{Description}}\"," +
							"\r\n				\"short\": true" +
							"\r\n			}{% endif %}"+
							"\r\n		]" +
							"\r\n	}" +
							"\r\n]" +
						"\r\n}"
					);
				}
				
				// Group changes have no URL, so this attachment has no title_link.
				case NotificationEventType.GroupUpdated:
				{
					// Each optional field carries its own comma inside its if block. The
					// Description object has a trailing comma, and the Members object has a
					// leading comma, so every mix of empty description and zero members yields a
					// correctly separated array. For example, no description with MemberCount 0
					// leaves only the Number of Members object. The fallback, however, always
					// includes a Members line.
					return (
						"{\r\n" +
						"\"Attachments\": \r\n[\r\n	{\r\n" +
							"		\"fallback\": \"Group '{{DisplayName}}' has been {{ChangeType | downcase}}.\\n{% if Description != null and Description != \"\" %}Group Description: {{Description}}{% endif %}\\nNumber of Members: {{MemberCount}}\\nMembers: {{MemberList}}\"," +
							"\r\n		\"color\": \"#0071C5\"," +
							"\r\n		\"author_name\": \"Continua CI\"," +
							"\r\n		\"author_icon\": \"https://cdn.vendor.example/i/ci-c-3232.png\"," +
							"\r\n		\"title\": \"{{Name}}\"," +
							"\r\n		\"text\": \"Group **{{DisplayName}}** has been {{ChangeType | downcase}}\"," +
							"\r\n		\"fields\": [" +
							"\r\n			{% if Description != null and Description != \"\" %}" +
							"\r\n			{" +
							"\r\n				\"title\": \"Description\"," +
							"\r\n				\"value\": \"{{Description}}\"," +
							"\r\n				\"short\": true" +
							"\r\n			}," +
							"{% endif %}"+
							"\r\n			{" +
							"\r\n				\"title\": \"Number of Members\"," +
							"\r\n				\"value\": \"{{MemberCount}}\"," +
							"\r\n				\"short\": true" +
							"\r\n			}" +
							"\r\n			{% if MemberCount > 0 %}," +
							"\r\n			{" +
							"\r\n				\"title\": \"Members\"," +
							"\r\n				\"value\": \"{{MemberList}}\"," +
							"\r\n				\"short\": true" +
							"\r\n			}{% endif %}"+
							"\r\n		]" +
							"\r\n	}" +
							"\r\n]" +
						"\r\n}"
					);
				}
				
				// The attachment title is a fixed "New Event" string rather than {{Name}}.
				case NotificationEventType.NewEventLogMessage:
				{
					// The Detail text is cut with the truncate filter, at 800 in the fallback and
					// 3000 in the text, where it is wrapped in a Markdown code fence built from
					// \\n escapes. The fields array is empty when Category is null or empty. The
					// color is set through Replace to the same string as the failing build events.
					return (
						"{\r\n" +
						"\"Attachments\": \r\n[\r\n	{\r\n" +
							"		\"fallback\": \"A new event has been added to the event log: {{Detail | truncate: 800}}\"," +
							"\r\n		\"color\": \"###themeColor###\"," +
							"\r\n		\"author_name\": \"Continua CI\"," +
							"\r\n		\"author_icon\": \"https://cdn.vendor.example/i/ci-c-3232.png\"," +
							"\r\n		\"title\": \"New Event\"," +
							"\r\n		\"text\": \"A new event as been added to the event log\\n```\\n{{Detail | truncate: 3000}}\\n```\"," +
							"\r\n		\"fields\": [" +
							"\r\n			{% if Category != null and Category != \"\" %}" +
							"\r\n			{" +
							"\r\n				\"title\": \"Category\"," +
							"\r\n				\"value\": \"{{Category}}\"," +
							"\r\n				\"short\": true" +
							"\r\n			}" +
							"{% endif %}"+
							"\r\n		]" +
							"\r\n	}" +
							"\r\n]" +
						"\r\n}"
					).Replace("###themeColor###", "#bc2626");
				}
				// Projects are the only update event here, besides configurations, whose title
				// links to a URL.
				case NotificationEventType.ProjectUpdated: 
				{
					// The title and text link to ProjectUrl. The optional Description object is
					// the array's only entry, so an empty description leaves an empty fields array
					// rather than a dangling comma.
					return (
						"{\r\n" +
						"\"Attachments\": \r\n[\r\n	{\r\n" +
							"		\"fallback\": \"Project '{{DisplayName}}' has been {{ChangeType | downcase}}.\\n{% if Description != null and Description != \"\" %}Project Description: {{Description}}{% endif %}\"," +
							"\r\n		\"color\": \"#0071C5\"," +
							"\r\n		\"author_name\": \"Continua CI\"," +
							"\r\n		\"author_icon\": \"https://cdn.vendor.example/i/ci-c-3232.png\"," +
							"\r\n		\"title\": \"{{Name}}\"," +
							"\r\n		\"title_link\": \"{{ProjectUrl}}\"," +
							"\r\n		\"text\": \"Project [{{DisplayName}}]({{ProjectUrl}}) has been {{ChangeType | downcase}}\"," +
							"\r\n		\"fields\": [" +
							"\r\n			{% if Description != null and Description != \"\" %}" +
							"\r\n			{" +
							"\r\n				\"title\": \"Description\"," +
							"\r\n				\"value\": \"{{Description}}\"," +
							"\r\n				\"short\": true" +
							"\r\n			}" +
							"{% endif %}"+
							"\r\n		]" +
							"\r\n	}" +
							"\r\n]" +
						"\r\n}"
					);
				}

				// Same shape as the project template, but with no link and with a bold name in the
				// text.
				case NotificationEventType.RoleUpdated:
				{
					// As with projects, an empty Description renders an empty fields array.
					return (
						"{\r\n" +
						"\"Attachments\": \r\n[\r\n	{\r\n" +
							"		\"fallback\": \"Role '{{DisplayName}}' has been {{ChangeType | downcase}}.\\n{% if Description != null and Description != \"\" %}Role Description: {{Description}}{% endif %}\"," +
							"\r\n		\"color\": \"#0071C5\"," +
							"\r\n		\"author_name\": \"Continua CI\"," +
							"\r\n		\"author_icon\": \"https://cdn.vendor.example/i/ci-c-3232.png\"," +
							"\r\n		\"title\": \"{{Name}}\"," +
							"\r\n		\"text\": \"Role **{{DisplayName}}** has been {{ChangeType | downcase}}\"," +
							"\r\n		\"fields\": [" +
							"\r\n			{% if Description != null and Description != \"\" %}" +
							"\r\n			{" +
							"\r\n				\"title\": \"Description\"," +
							"\r\n				\"value\": \"{{Description}}\"," +
							"\r\n				\"short\": true" +
							"\r\n			}" +
							"{% endif %}"+
							"\r\n		]" +
							"\r\n	}" +
							"\r\n]" +
						"\r\n}"
					);
				}

				// The user template has no optional parts.
				case NotificationEventType.UserUpdated :
				{
					// All three fields are unconditional, so fixed commas separate them.
					return (
						"{\r\n" +
						"\"Attachments\": \r\n[\r\n	{\r\n" +
							"		\"fallback\": \"User '{{UserName}}' has been {{ChangeType | downcase}}.\\nFirst Name: {{FirstName}}\\nLast Name: {{LastName}}\\nEmail: {{Email}}\"," +
							"\r\n		\"color\": \"#0071C5\"," +
							"\r\n		\"author_name\": \"Continua CI\"," +
							"\r\n		\"author_icon\": \"https://cdn.vendor.example/i/ci-c-3232.png\"," +
							"\r\n		\"title\": \"{{Name}}\"," +
							"\r\n		\"text\": \"User **{{UserName}}** has been {{ChangeType | downcase}}\"," +
							"\r\n		\"fields\": [" +
							"\r\n			{" +
							"\r\n				\"title\": \"First Name\"," +
							"\r\n				\"value\": \"{{FirstName}}\"," +
							"\r\n				\"short\": true" +
							"\r\n			}," +
							"\r\n			{" +
							"\r\n				\"title\": \"Last Name\"," +
							"\r\n				\"value\": \"{{LastName}}\"," +
							"\r\n				\"short\": true" +
							"\r\n			}," +
							"\r\n			{" +
							"\r\n				\"title\": \"Email\"," +
							"\r\n				\"value\": \"{{Email}}\"," +
							"\r\n				\"short\": true" +
							"\r\n			}" +
							"\r\n		]" +
							"\r\n	}" +
							"\r\n]" +
						"\r\n}"
					);
				}

				// Cleanup attachments choose their color while rendering rather than through
				// Replace.
				case NotificationEventType.CleanupStarted:
				{
					// Color selection: Aborted gives "#bc2626"; otherwise Metrics.ErrorsOccurred
					// gives "#f8a326"; otherwise "#0071C5". For example, Aborted false with
					// ErrorsOccurred true renders "#f8a326". The text repeats the fallback
					// sentence, and the single field shows Started formatted with "G".
					return (
						"{\r\n" +
						"\"Attachments\": \r\n[\r\n	{\r\n" +
							"		\"fallback\": \"Cleanup {{ScopeDescription}} {% if Aborted %}was not {% endif %}started at {{Started | date: \\\\\"G\\\\\"}}{% if Aborted %} because another cleanup process is current running{% endif %}.\"," +
							"\r\n		\"color\": \"{% if Aborted %}#bc2626{% else %}{% if Metrics.ErrorsOccurred %}#f8a326{% else %}#0071C5{% endif %}{% endif %}\"," +
							"\r\n		\"author_name\": \"Continua CI\"," +
							"\r\n		\"author_icon\": \"https://cdn.vendor.example/i/ci-c-3232.png\"," +
							"\r\n		\"title\": \"{{Name}}\"," +
							"\r\n		\"text\": \"Cleanup {{ScopeDescription}} {% if Aborted %}was not {% endif %}started at {{Started | date: \\\\\"G\\\\\"}}{% if Aborted %} because another cleanup process is current running{% endif %}.\"," +
							"\r\n		\"fields\": [" +
							"\r\n			{" +
							"\r\n				\"title\": \"Started\"," +
							"\r\n				\"value\": \"{{Started | date: \\\\\"G\\\\\"}}\"," +
							"\r\n				\"short\": true" +
							"\r\n			}" +
							"\r\n		]" +
							"\r\n	}" +
							"\r\n]" +
						"\r\n}"
					);
				}
				
				// Completed cleanups report the fullest detail of any event, split across several
				// fields.
				case NotificationEventType.CleanupCompleted:
				{
					// After the fixed Started, Completed and Duration fields, up to three more
					// objects are appended. An Error Message field is added only when Aborted is
					// set and ErrorMessage is present. An Errors field is added only when
					// Metrics.ErrorsOccurred is true. A Metrics field is always added. Each
					// optional part opens with its own comma inside the if, and the Metrics part
					// opens with a fixed comma, so the list stays comma-separated whichever parts
					// render. The color follows the same three-way choice as the started event.
					return (
						"{\r\n" +
						"\"Attachments\": \r\n[\r\n	{\r\n" +
							"		\"fallback\": \"Cleanup {{ScopeDescription}} {% if Aborted %}aborted due to an unhandled error{% else %}completed{% if Metrics.ErrorsOccurred %} with errors{% else %} successfully{% endif %}{% endif %} at {{Completed | date: \\\\\"G\\\\\"}} after {{Duration}}.\"," +
							"\r\n		\"color\": \"{% if Aborted %}#bc2626{% else %}{% if Metrics.ErrorsOccurred %}#f8a326{% else %}#0071C5{% endif %}{% endif %}\"," +
							"\r\n		\"author_name\": \"Continua CI\"," +
							"\r\n		\"author_icon\": \"https://cdn.vendor.example/i/ci-c-3232.png\"," +
							"\r\n		\"title\": \"{{Name}}\"," +
							"\r\n		\"text\": \"Cleanup {{ScopeDescription}} {% if Aborted %}aborted due to an unhandled error{% else %}completed{% if Metrics.ErrorsOccurred %} with errors{% else %} successfully{% endif %}{% endif %}.\"," +
							"\r\n		\"fields\": [" +
							"\r\n			{" +
							"\r\n				\"title\": \"Started\"," +
							"\r\n				\"value\": \"{{Started | date: \\\\\"G\\\\\"}}\"," +
							"\r\n				\"short\": true" +
							"\r\n			}," +
							"\r\n			{" +
							"\r\n				\"title\": \"Completed\"," +
							"\r\n				\"value\": \"{{Completed | date: \\\\\"G\\\\\"}}\"," +
							"\r\n				\"short\": true" +
							"\r\n			}," +
							"\r\n			{" +
							"\r\n				\"title\": \"Duration\"," +
							"\r\n				\"value\": \"{{Duration | date: \\\\\"G\\\\\"}}\"," +
							"\r\n				\"short\": true" +
							"\r\n			}" +

							"{% if Aborted and ErrorMessage %}, {" +
							"\r\n				\"title\": \"Error Message\"," +
							"\r\n				\"value\": \"{{ErrorMessage}}\"," +
							"\r\n			}" +
							"{% endif %}"+
							
							"{% if Metrics.ErrorsOccurred %}, {" +
							"\r\n			\"title\": \"Errors\"," +
							"\r\n			\"value\": \"" +
							"{% if Metrics.BuildCleanupErrors > 0 %}\r\n{{Metrics.BuildCleanupErrors}} errors while cleaning up database.{% endif %}" +
							"{% if Metrics.UnitTestCleanupErrors > 0 %}\r\n{{Metrics.UnitTestCleanupErrors}} errors while cleaning up unit tests.{% endif %}" +
							"{% if Metrics.ServerWorkspaceCleanupErrors > 0 %}\r\n{{Metrics.ServerWorkspaceCleanupErrors}} errors while cleaning up server workspace.{% endif %}" +
							"{% if Metrics.AgentWorkspaceCleanupErrors > 0 %}\r\n{{Metrics.AgentWorkspaceCleanupErrors}} errors while cleaning up agent workspace.{% endif %}" +
							"{% if Metrics.AgentWorkspaceCleanupTimeouts > 0 %}\r\n{{Metrics.AgentWorkspaceCleanupTimeouts}} timeouts while cleaning up agent workspace.{% endif %}" +
							"{% if Metrics.OrphanedChangesetsCleanupErrored %}\r\nError occurred while cleaning up orphaned changesets.{% endif %}" +
							"{% if Metrics.ArchivedRepositoriesCleanupErrored %}\r\nError occurred while cleaning up archived repositories.{% endif %}" +
							"{% if Metrics.OrphanedBuildFolderCleanupErrors > 0 %}\r\n{{Metrics.OrphanedBuildFolderCleanupErrors}} errors occurred while cleaning up orphaned build folders.{% endif %}" +
							"{% if Metrics.PrivateMessagesForArchivedUsersCleanupErrored %}\r\nError occurred while cleaning up private messages for archived users.{% endif %}" +
							"{% if Metrics.OrphanedVariableNamespaceCleanupErrored %}\r\nError occurred while cleaning up orphaned variable namespaces.{% endif %}" +
							"{% if Metrics.FirstErrorMessage %}\r\nFirst error message was: {{FirstErrorMessage}}.{% endif %}\"" +
							"\r\n			}" +
							"{% endif %}" +
							
							", {" +
							"\r\n				\"title\": \"Metrics\"," +
							"\r\n				\"value\": \"" +
							"The cleanup ran on {{Metrics.BuildsToClean}} builds for {{Metrics.ConfigurationsToClean}} out of {{Metrics.TotalNonArchivedConfigurations}} active configurations" +
							"{% if Metrics.TotalArchivedConfigurations > 0 %} and {{Metrics.TotalArchivedConfigurations}} archived configurations{% endif %}" +
							"{% if Metrics.ConfigurationsNotScheduledToCleanup > 0 %}\r\n{{Metrics.ConfigurationsNotScheduledToCleanup}} configurations were not scheduled for cleanup this hour{% endif %}" +
							"{% if Metrics.ConfigurationsWithoutBuilds > 0 %}\r\n{{Metrics.NonArchivedConfigurationsWithoutBuilds}} active configurations" +
							"{% if Metrics.ArchivedConfigurationsWithoutBuilds > 0 %} and {{Metrics.ArchivedConfigurationsWithoutBuilds}} archived configurations{% endif %} had no builds to cleanup.{% endif %}" +
							"\r\nArtifact files were cleaned up for {{Metrics.ArtifactsCleaned}} builds." +
							"\r\nReport files were cleaned up for {{Metrics.ReportsCleaned}} builds." +
							"\r\nLog files were cleaned up for {{Metrics.LogsCleaned}} builds." +
							"\r\nWorkspace files other than logs or artifacts were cleaned up for {{Metrics.OtherFilesCleaned}} builds." +
							"\r\nUnit tests  were cleaned up for {{Metrics.UnitTestsCleaned}} builds." +
							"\r\nAgent workspaces were cleaned up for {{Metrics.AgentWorkspacesCleaned}} builds." +
							"\r\n{{Metrics.BuildsCleaned}} builds were removed from the database." +
							"\r\nStatistics were cleaned up for {{Metrics.ConfigurationStatisticsCleaned}} configurations." +
							"\r\n{{Metrics.ArchivedRepositoriesCleaned}} archived repositories were cleaned up." +
							"\r\n{{Metrics.OrphanedChangesetsCleaned}} orphaned changesets  were cleaned up." +
							"\r\n{{Metrics.OrphanedBuildFoldersCleaned}} orphaned build folders were cleaned up." +
							"{% if Metrics.PrivateMessagesForArchivedUsersCleanupCompleted %}\r\nPrivate message cleanup was successful.{% endif %}" +
							"{% if Metrics.OrphanedVariableNamespaceCleanupCompleted %}\r\nOrphaned variable cleanup was successful.{% endif %}" +
							"\"" +
							"\r\n			}" +
						"\r\n		]" +
						"\r\n	}" +
						"\r\n]" +
					"\r\n}"
					);
				}
				
				// Any event type without a case above gets no attachments template.
				default:
				{
					// Returning null here makes GetDefaultTemplate report false for a valid
					// Attachments format.
					return null;
				}
			}
		}

		/// <summary>
		/// Looks up a default template for a format name and event type, and returns true only when
		/// the format is listed and the chosen builder returns a non-null string. For example,
		/// ("Attachments", BuildFixed) sets the JSON with color "#5cb85c" and returns true.
		/// ("Text", BuildFixed) returns false before any builder runs.
		/// </summary>
		public bool GetDefaultTemplate(string templateType, NotificationEventType eventType, out string template)
		{
			// An out parameter must be assigned on every path. Clearing it first means callers
			// always see null alongside a false result.
			template = null;
			// The format check runs first, so an unknown or null format name never reaches the
			// switch; List.Contains(null) is false because the list holds no nulls.
			if(!TemplateFormats.Contains(templateType))
			{
				// Returns early with template still null.
				return false;
			}

			// Each listed format has a case here. A format added to TemplateFormats without a
			// matching case would pass the Contains check, leave template null and return false.
			switch(templateType)
			{
				// Markdown goes to the Markdown builder, which may still return null for an
				// unlisted event.
				case MessageMarkdown:
				{
					template = GetMarkdownTemplate(eventType);
					break;
				}
				// Attachments goes to the JSON builder, which may likewise return null.
				case MessageAttachments:
				{
					template = GetAttachmentsTemplate(eventType);
					break;
				}
			}
			
			// Success depends only on whether a template was produced, so a valid format paired
			// with an event that has no case still reports false.
			return template != null;
		}

		/// <summary>
		/// Returns the static list itself, typed as IList&lt;string&gt;, so callers see exactly the
		/// entries GetDefaultTemplate checks against.
		/// </summary>
		public System.Collections.Generic.IList<string> GetTemplateFormats()
		{
			return TemplateFormats;
		}
		#endregion
	}
}
