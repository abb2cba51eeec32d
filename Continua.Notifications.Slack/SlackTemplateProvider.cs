/*
 * Supplies built-in Slack message templates for notification events in two formats: a plain-text
 * sentence, and a JSON body that carries one attachment. A caller passes a format name and an
 * event type to GetDefaultTemplate. The name is checked against the shared TemplateFormats list
 * and then sent to one of two private switch methods, which return a Liquid-style template string,
 * or null when the event has no template in that format. For each event the two formats say the
 * same thing, and the JSON fallback fields repeat the text sentences nearly word for word, so
 * changing one wording usually means changing its partner too. Lookups change nothing; the public
 * static list is the only shared state.
 */
using Continua.API.Notifications;
using System;
using System.Collections.Generic;

namespace Continua.Notifications.Slack
{
	/// <summary>
	/// Holds no instance state, so every instance returns the same templates and the same format
	/// list.
	/// </summary>
	public class SlackTemplateProvider : ITemplateProvider
	{
		/// <summary>
		/// Lists the format names that GetDefaultTemplate accepts and that GetTemplateFormats
		/// returns. The list is public, static and mutable, and GetTemplateFormats hands out this
		/// same object, so adding or removing an entry through either route changes the accepted
		/// formats for every instance. The initializer can use the constants declared below it
		/// because const values are fixed at compile time.
		/// </summary>
		public static List<string> TemplateFormats = new List<string> { MessageText, MessageAttachments };

		/// <summary>
		/// Selects GetTextTemplate. Matching uses ordinary string equality, so it is exact and
		/// case-sensitive, and "text" is rejected.
		/// </summary>
		public const string MessageText = "Text";
		/// <summary>
		/// Selects GetAttachmentsTemplate. The JSON bodies use the same spelling for their
		/// top-level "Attachments" key and, where present, their "Text" key.
		/// </summary>
		public const string MessageAttachments = "Attachments";

		/// <summary>
		/// Returns a fixed plugin name that depends on no state.
		/// </summary>
		public string GetPluginName()
		{
			return "Slack";
		}

		/// <summary>
		/// Returns the plain-text template for an event, or null for any event type without a case.
		/// GetDefaultTemplate turns that null into false. In the templates, {{ }} inserts a value
		/// looked up on the object being rendered, {% if %} blocks drop text when their condition
		/// fails, and filters such as downcase and date reshape a value before it is inserted.
		/// </summary>
		private string GetTextTemplate(NotificationEventType eventType)
		{
			switch (eventType) {
				// All fourteen build lifecycle events fall through to one shared sentence. The
				// status word comes from the rendered Name value, not from the event type, so
				// these cases differ only in which events reach the sentence.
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
					// Project.Name is a nested lookup: it reads Name from the rendered object's
					// Project value. The other placeholders are read from the top level.
					return "Build '{{Version}}' of configuration '{{Project.Name}}:{{ConfigName}}' which was started by {{StartedBy}} has a status of {{Name}}";
				// The description line sits inside a condition that tests for both null and the
				// empty string. The newline before it sits outside that condition, so a
				// configuration with no description still ends its message with a trailing
				// newline.
				case NotificationEventType.ConfigurationUpdated:
					return "Configuration '{{Project.Name}}:{{DisplayName}}' has been {{ChangeType | downcase}}.\n{% if Description != null and Description != \"\" %}Configuration Description: {{Description}}{% endif %}";
				// Unlike the configuration, project and role texts, both newlines here sit inside
				// their conditions. For example, DisplayName Builders, ChangeType Created, an
				// empty description and a MemberCount of 0 render "Group 'Builders' has been
				// created.\nNumber of Members: 0".
				case NotificationEventType.GroupUpdated:
					return "Group '{{DisplayName}}' has been {{ChangeType | downcase}}.{% if Description != null and Description != \"\" %}\nGroup Description: {{Description}}.{% endif %}\nNumber of Members: {{MemberCount}}{% if MemberCount > 0 %}\nMembers: {{MemberList}}{% endif %}";
				// Detail is inserted with no condition, so an empty Detail leaves the sentence
				// ending at the colon.
				case NotificationEventType.NewEventLogMessage:
					return "A new event has been added to the event log: {{Detail}}";
				// Same shape as the configuration text, with the same newline left outside the
				// description condition, but the name has no project prefix.
				case NotificationEventType.ProjectUpdated:
					return "Project '{{DisplayName}}' has been {{ChangeType | downcase}}.\n{% if Description != null and Description != \"\" %}Project Description: {{Description}}{% endif %}";
				// Same shape as the project text. Only the noun in front of the name and the
				// description label differ.
				case NotificationEventType.RoleUpdated:
					return "Role '{{DisplayName}}' has been {{ChangeType | downcase}}.\n{% if Description != null and Description != \"\" %}Role Description: {{Description}}{% endif %}";
				// Contains no conditions: the name and email lines are always emitted, even when a
				// value renders empty.
				case NotificationEventType.UserUpdated:
					return "User {{UserName}} has been {{ChangeType | downcase}}.\nFirst Name: {{FirstName}}\nLast Name: {{LastName}}\nEmail: {{Email}}";
				// When Aborted is true, "was not" goes in before "started" and a reason clause is
				// appended. Otherwise the sentence reads "Cleanup <scope> started at <time>".
				// Started is formatted by the date filter with the format string G.
				case NotificationEventType.CleanupStarted:
					return "Cleanup {{ScopeDescription}} {% if Aborted %}was not {% endif %}started at {{Started | date: \"G\"}}{% if Aborted %} because another cleanup process is current running{% endif %}";
				// Built in this order: a status sentence chosen first by Aborted and then by
				// Metrics.ErrorsOccurred; an error message, only when aborted; per-area error
				// lines, only when ErrorsOccurred is true; and finally counts that are always
				// printed. Lines are joined with \r\n, not the \n used by the other texts. For
				// example, with Aborted false and ErrorsOccurred false the status reads "completed
				// successfully", and no error line appears even if a single error counter is above
				// 0, because every error line sits inside the ErrorsOccurred block.
				case NotificationEventType.CleanupCompleted:
					return "Cleanup {{ScopeDescription}} {% if Aborted %}aborted due to an unhandled error{% else %}completed{% if Metrics.ErrorsOccurred %} with errors{% else %} successfully{% endif %}{% endif %} at {{Completed | date: \"G\"}} after {{Duration}}. {% if Aborted and ErrorMessage %}\r\nError message: {{ErrorMessage}}{% endif %}{% if Metrics.ErrorsOccurred %}\r\nErrors occurred:{% if Metrics.BuildCleanupErrors > 0 %}\r\n{{Metrics.BuildCleanupErrors}} errors while cleaning up database.{% endif %}{% if Metrics.UnitTestCleanupErrors > 0 %}\r\n{{Metrics.UnitTestCleanupErrors}} errors while cleaning up unit tests.{% endif %}{% if Metrics.ServerWorkspaceCleanupErrors > 0 %}\r\n{{Metrics.ServerWorkspaceCleanupErrors}} errors while cleaning up server workspace.{% endif %}{% if Metrics.AgentWorkspaceCleanupErrors > 0 %}\r\n{{Metrics.AgentWorkspaceCleanupErrors}} errors while cleaning up agent workspace.{% endif %}{% if Metrics.AgentWorkspaceCleanupTimeouts > 0 %}\r\n{{Metrics.AgentWorkspaceCleanupTimeouts}} timeouts while cleaning up agent workspace.{% endif %}{% if Metrics.OrphanedChangesetsCleanupErrored %}\r\nError occurred while cleaning up orphaned changesets.{% endif %}{% if Metrics.ArchivedRepositoriesCleanupErrored %}\r\nError occurred while cleaning up archived repositories.{% endif %}{% if Metrics.OrphanedBuildFolderCleanupErrors > 0 %}\r\n{{Metrics.OrphanedBuildFolderCleanupErrors}} errors occurred while cleaning up orphaned build folders.{% endif %}{% if Metrics.PrivateMessagesForArchivedUsersCleanupErrored %}\r\nError occurred while cleaning up private messages for archived users.{% endif %}{% if Metrics.OrphanedVariableNamespaceCleanupErrored %}\r\nError occurred while cleaning up orphaned variable namespaces.{% endif %}{% if Metrics.FirstErrorMessage %}\r\nFirst error message was: {{FirstErrorMessage}}.{% endif %}{% endif %}\r\nThe cleanup ran on {{Metrics.BuildsToClean}} builds for {{Metrics.ConfigurationsToClean}} out of {{Metrics.TotalNonArchivedConfigurations}} active configurations{% if Metrics.TotalArchivedConfigurations > 0 %} and {{Metrics.TotalArchivedConfigurations}} archived configurations{% endif %}{% if Metrics.ConfigurationsNotScheduledToCleanup > 0 %}\r\n{{Metrics.ConfigurationsNotScheduledToCleanup}} configurations were not scheduled for cleanup this hour{% endif %}{% if Metrics.ConfigurationsWithoutBuilds > 0 %}\r\n{{Metrics.NonArchivedConfigurationsWithoutBuilds}} active configurations{% if Metrics.ArchivedConfigurationsWithoutBuilds > 0 %} and {{Metrics.ArchivedConfigurationsWithoutBuilds}} archived configurations{% endif %} had no builds to cleanup.{% endif %}\r\nArtifact files were cleaned up for {{Metrics.ArtifactsCleaned}} builds.\r\nReport files were cleaned up for {{Metrics.ReportsCleaned}} builds.\r\nLog files were cleaned up for {{Metrics.LogsCleaned}} builds.\r\nWorkspace files other than logs or artifacts were cleaned up for {{Metrics.OtherFilesCleaned}} builds.\r\nUnit tests  were cleaned up for {{Metrics.UnitTestsCleaned}} builds.\r\nAgent workspaces were cleaned up for {{Metrics.AgentWorkspacesCleaned}} builds.\r\n{{Metrics.BuildsCleaned}} builds were removed from the database.\r\nStatistics were cleaned up for {{Metrics.ConfigurationStatisticsCleaned}} configurations.\r\n{{Metrics.ArchivedRepositoriesCleaned}} archived repositories were cleaned up.\r\n{{Metrics.OrphanedChangesetsCleaned}} orphaned changesets  were cleaned up.\r\n{{Metrics.OrphanedBuildFoldersCleaned}} orphaned build folders were cleaned up.{% if Metrics.PrivateMessagesForArchivedUsersCleanupCompleted %}\r\nPrivate message cleanup was successful.{% endif %}{% if Metrics.OrphanedVariableNamespaceCleanupCompleted %}\r\nOrphaned variable cleanup was successful.{% endif %}";
				// Any other event type falls through to here, so the text format has no default
				// template for it.
				default:
					return null;
			}
		}

		/// <summary>
		/// Returns a JSON message-body template for an event, or null when there is none. Each body
		/// must still be valid JSON after rendering. It holds a top-level "Text" summary (left out
		/// for the two cleanup events) and an "Attachments" array with one attachment that has
		/// fallback, color, title, text, fields and footer entries. Setting "short" to true asks
		/// Slack to place fields side by side.
		/// </summary>
		private string GetAttachmentsTemplate(NotificationEventType eventType)
		{
			switch (eventType) {
				// The fourteen build bodies are identical apart from the color. Each has a
				// fallback that repeats the shared build text sentence, a title linked to
				// BuildUrl, and fields for the starter and the status. BuildBroken, BuildError and
				// BuildFailed share one color value.
				case NotificationEventType.BuildBroken:
					// The literal carries the token ###themeColor### in its color entry, and
					// Replace swaps in this event's color on every call. No other part of the body
					// contains that token.
					return @"{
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
		""footer_icon"": ""https://cdn.ci-vendor.example/i/ci-c-3232.png""
	}
]
}".Replace("###themeColor###", "#bc2626");
				// BuildDiscarded shares its color value with BuildPromotionCancelled.
				case NotificationEventType.BuildDiscarded:
					// Replace fills the color token just as in the other build bodies.
					return @"{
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
		""footer_icon"": ""https://cdn.ci-vendor.example/i/ci-c-3232.png""
	}
]
}".Replace("###themeColor###", "#cccccc");
				// Uses the same color value as BuildBroken and BuildFailed.
				case NotificationEventType.BuildError:
					return @"{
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
		""footer_icon"": ""https://cdn.ci-vendor.example/i/ci-c-3232.png""
	}
]
}".Replace("###themeColor###", "#bc2626");
				// Uses the same color value as BuildBroken and BuildError, so these three statuses
				// look alike in the attachment's color bar.
				case NotificationEventType.BuildFailed:
					return @"{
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
		""footer_icon"": ""https://cdn.ci-vendor.example/i/ci-c-3232.png""
	}
]
}".Replace("###themeColor###", "#bc2626");
				// BuildFixed and BuildSuccess share one color value, so a fixed build and a plain
				// success look alike.
				case NotificationEventType.BuildFixed:
					return @"{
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
		""footer_icon"": ""https://cdn.ci-vendor.example/i/ci-c-3232.png""
	}
]
}".Replace("###themeColor###", "#5cb85c");
				// BuildInit, BuildPromoted and BuildStageRequeued share one color value.
				case NotificationEventType.BuildInit:
					return @"{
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
		""footer_icon"": ""https://cdn.ci-vendor.example/i/ci-c-3232.png""
	}
]
}".Replace("###themeColor###", "#a069c3");
				// BuildQueued, BuildStarted and BuildAwaitingPromotion share one color value.
				case NotificationEventType.BuildQueued:
					return @"{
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
		""footer_icon"": ""https://cdn.ci-vendor.example/i/ci-c-3232.png""
	}
]
}".Replace("###themeColor###", "#548dd4");
				// Same color value as BuildQueued. Only the rendered Name field tells a started
				// build from a queued one.
				case NotificationEventType.BuildStarted:
					return @"{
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
		""footer_icon"": ""https://cdn.ci-vendor.example/i/ci-c-3232.png""
	}
]
}".Replace("###themeColor###", "#548dd4");
				// BuildStopped is the only build event that uses this color value.
				case NotificationEventType.BuildStopped:
					return @"{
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
		""footer_icon"": ""https://cdn.ci-vendor.example/i/ci-c-3232.png""
	}
]
}".Replace("###themeColor###", "#333333");
				// Same color value as BuildFixed.
				case NotificationEventType.BuildSuccess:
					return @"{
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
		""footer_icon"": ""https://cdn.ci-vendor.example/i/ci-c-3232.png""
	}
]
}".Replace("###themeColor###", "#5cb85c");
				// Same color value as BuildQueued and BuildStarted.
				case NotificationEventType.BuildAwaitingPromotion:
					return @"{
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
		""footer_icon"": ""https://cdn.ci-vendor.example/i/ci-c-3232.png""
	}
]
}".Replace("###themeColor###", "#548dd4");
				// Same color value as BuildInit and BuildStageRequeued.
				case NotificationEventType.BuildPromoted:
					return @"{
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
		""footer_icon"": ""https://cdn.ci-vendor.example/i/ci-c-3232.png""
	}
]
}".Replace("###themeColor###", "#a069c3");
				// Same color value as BuildDiscarded.
				case NotificationEventType.BuildPromotionCancelled:
					return @"{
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
		""footer_icon"": ""https://cdn.ci-vendor.example/i/ci-c-3232.png""
	}
]
}".Replace("###themeColor###", "#cccccc");
				// Same color value as BuildInit and BuildPromoted. This is the last build event,
				// so from here on each event has its own layout.
				case NotificationEventType.BuildStageRequeued:
					return @"{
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
		""footer_icon"": ""https://cdn.ci-vendor.example/i/ci-c-3232.png""
	}
]
}".Replace("###themeColor###", "#a069c3");
				// The non-build bodies write their color straight into the literal, so they need
				// no Replace.
				case NotificationEventType.ConfigurationUpdated:
					// Configuration and Project fields are always present. The Description entry
					// brings its own leading comma inside the if block, so the fields array stays
					// valid JSON whether or not that entry renders. The title links to
					// ConfigurationUrl.
					return @"{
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
		""footer_icon"": ""https://cdn.ci-vendor.example/i/ci-c-3232.png""
	}
]
}";
				// The group body has no title link. Its fallback prints the Members line whatever
				// the count, unlike the group text template.
				case NotificationEventType.GroupUpdated:
					// Commas are placed so every combination stays valid JSON. The optional
					// Description entry carries a trailing comma inside its block, Number of
					// Members is always present, and the Members entry carries a leading comma
					// inside its block. For example, an empty description with MemberCount 0
					// leaves a fields array holding only Number of Members.
					return @"{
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
		""footer_icon"": ""https://cdn.ci-vendor.example/i/ci-c-3232.png""
	}
]
}";
				// Category is the only field, and it is optional.
				case NotificationEventType.NewEventLogMessage:
					// When Category is null or empty, the fields array renders as "fields": [ ]
					// with only whitespace inside. The attachment text carries the Detail value in
					// full, and the title is fixed.
					return @"{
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
		""footer_icon"": ""https://cdn.ci-vendor.example/i/ci-c-3232.png""
	}
]
}";
				// Links the title to ProjectUrl.
				case NotificationEventType.ProjectUpdated:
					// Description is the only field and sits inside its condition, so a project
					// with no description renders an empty fields array.
					return @"{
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
		""footer_icon"": ""https://cdn.ci-vendor.example/i/ci-c-3232.png""
	}
]
}";
				// Same layout as the project body but with no title link.
				case NotificationEventType.RoleUpdated:
					// Fields render empty when the description is null or empty, as in the project
					// body.
					return @"{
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
		""footer_icon"": ""https://cdn.ci-vendor.example/i/ci-c-3232.png""
	}
]
}";
				// First Name, Last Name and Email are always present, each flagged short so they
				// sit side by side.
				case NotificationEventType.UserUpdated:
					// The fallback puts quotes around the user name, which the plain-text user
					// template does not.
					return @"{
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
		""footer_icon"": ""https://cdn.ci-vendor.example/i/ci-c-3232.png""
	}
]
}";
				// Cleanup bodies have only the "Attachments" key, with no top-level "Text".
				case NotificationEventType.CleanupStarted:
					// The attachment text repeats the fallback sentence without the time, which
					// appears in the Started field instead. That field has no short flag. The
					// color is fixed whatever the value of Aborted.
					return @"{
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
		""footer_icon"": ""https://cdn.ci-vendor.example/i/ci-c-3232.png""
	}
]
}";
				// Built from the same conditions as the cleanup text, with the report split across
				// separate fields.
				case NotificationEventType.CleanupCompleted:
					// The color is chosen inside the template: Aborted picks the first value,
					// otherwise Metrics.ErrorsOccurred picks the second, otherwise the third. So
					// Aborted false with ErrorsOccurred true renders "#f8a326". The optional Error
					// Message and Errors fields each put their leading comma inside their block.
					// The Metrics field, which always renders, also opens with a comma. Inside
					// Errors and Metrics, the verbatim literal's own line breaks separate the
					// lines, in place of the \r\n escapes used by the text version.
					return @"{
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
		""footer_icon"": ""https://cdn.ci-vendor.example/i/ci-c-3232.png""
	}
]
}";
				// Any event type without a case above has no attachments body.
				default:
					// Returning null here makes GetDefaultTemplate return false for the
					// attachments format.
					return null;
			}
		}

		/// <summary>
		/// Looks up a built-in template. It returns true only when it produces a non-null template,
		/// and false when the format name is not in TemplateFormats or the chosen builder has no
		/// template for the event. For example, ("Attachments", BuildFixed) returns true with the
		/// JSON body, and ("Html", BuildFixed) returns false at the membership check.
		/// </summary>
		public bool GetDefaultTemplate(string templateType, NotificationEventType eventType, out string template)
		{
			// Sets the out value first, so it is defined on every return path, including the early
			// false.
			template = null;
			// Checks membership against the shared list, so a null or unknown name returns false
			// here. A name added to the list that matches no case below passes this check, skips
			// the switch and still returns false, because template stays null.
			if (!TemplateFormats.Contains(templateType)) {
				return false;
			}
			// Can use the constants as case labels because they are compile-time values.
			switch (templateType) {
				case MessageText:
					template = GetTextTemplate(eventType);
					break;
				case MessageAttachments:
					template = GetAttachmentsTemplate(eventType);
					break;
			}
			// Success means only that a template string exists. Neither the template nor whatever
			// it renders is checked here.
			return template != null;
		}

		/// <summary>
		/// Returns the shared static list itself, not a copy. A caller that changes it changes the
		/// accepted formats for every later lookup.
		/// </summary>
		public IList<string> GetTemplateFormats()
		{
			return TemplateFormats;
		}
	}
}
