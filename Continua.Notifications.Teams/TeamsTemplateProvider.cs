/*
 * Builds the default notification templates for each notification event type, in two formats:
 * plain text with Markdown bold, or MessageCard JSON. Both contain {{ }} placeholders and {% %}
 * tags that a template engine fills from the event's data. GetDefaultTemplate is the entry point.
 * It checks the requested format against the static TemplateFormats list, then picks
 * GetTextTemplate or GetCardTemplate by exact string match, and each of those switches on the
 * event type. A null from either method becomes a false result, so callers see false both for an
 * unknown format and for an event type with no template. The only state is the static
 * TemplateFormats list, which every instance shares.
 */
using Continua.API.Notifications;
using Continua.API.PlugIns;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Continua.Notifications.Teams
{
	/// <summary>
	/// Supplies built-in default templates for the "Text" and "Card" formats, keyed by notification
	/// event type. Event types without a template yield null, and GetDefaultTemplate then reports
	/// false.
	/// </summary>
	public class TeamsTemplateProvider : ITemplateProvider
	{
		/// <summary>
		/// This name identifies the plugin to the template system. Changing it would detach these
		/// defaults from the plugin.
		/// </summary>
		public string GetPluginName()
		{
			// A constant literal that reads no instance state, so every instance and every call
			// returns the same name.
			return "Teams";
		}

		/// <summary>
		/// Plain-text templates. They use {{ }} placeholders, {% %} tags and | filters that the
		/// template engine fills from the event's data. Markdown bold (**) is kept in the text.
		/// Returns null for any event type not listed.
		/// </summary>
		private string GetTextTemplate(NotificationEventType eventType)
		{
			// Each case returns its string directly, with no later processing. Unlike the build
			// cards, no marker is replaced here, and the caller gets the template exactly as
			// written. The same 22 event types appear in this switch and in GetCardTemplate, so a
			// type has either both formats or neither. A new type needs a case in both methods, or
			// one format will report false for it.
			switch (eventType)
			{
				// All build-status events share one sentence. The status word comes from {{Name}},
				// so no per-status wording is needed here.
				case NotificationEventType.BuildBroken:
				// The build-status case labels stack on one return, fourteen in all. A new build
				// event type needs only another label here. Without one, the text format returns
				// null for it and GetDefaultTemplate returns false. Example: with Version 42,
				// Project.Name Web, ConfigName CI and Name Success, the output reads Build **42**
				// of configuration **Web:CI** which was started by **...** has a status of
				// **Success**.
				case NotificationEventType.BuildDiscarded:
				case NotificationEventType.BuildError:
				case NotificationEventType.BuildFailed:
				case NotificationEventType.BuildFixed:
				case NotificationEventType.BuildInit:
				case NotificationEventType.BuildQueued:
				case NotificationEventType.BuildStarted:
				case NotificationEventType.BuildStopped:
				case NotificationEventType.BuildSuccess:
				// The promotion and stage-requeue events reuse the ordinary build sentence. Their
				// event data therefore needs the same five fields as a plain build event, or those
				// parts of the sentence lose their values.
				case NotificationEventType.BuildAwaitingPromotion:
				case NotificationEventType.BuildPromoted:
				case NotificationEventType.BuildPromotionCancelled:
				case NotificationEventType.BuildStageRequeued:
					// {{Version}}, {{Project.Name}}, {{ConfigName}}, {{StartedBy}} and {{Name}}
					// must exist on the build event's data, or they render empty.
					return "Build **{{Version}}** of configuration **{{Project.Name}}:{{ConfigName}}** which was started by **{{StartedBy}}** has a status of **{{Name}}**";
				// A change event. {{ChangeType | downcase}} lowercases the change kind inside the
				// sentence.
				case NotificationEventType.ConfigurationUpdated:
					// The description line appears only when Description is neither null nor the
					// empty string. Both checks are needed because either can occur.
					return "Configuration **{{Project.Name}}:{{DisplayName}}** has been **{{ChangeType | downcase}}**.\n" +
						"{% if Description != null and Description != \"\" %}Configuration Description: {{Description}}{% endif %}";
				// For groups the description comes before the member count, and the member list is
				// added only when MemberCount is above zero. A group with 0 members shows "Number
				// of Members: 0" and no list line.
				case NotificationEventType.GroupUpdated:
					// Each optional part here begins with its own \n inside the condition, unlike
					// the configuration, project and role templates. So when those parts are
					// absent, no trailing line break is left. Example: a group named Devs with
					// ChangeType Created, no description and MemberCount 0 renders Group **Devs**
					// has been **created**. followed by a new line reading Number of Members: 0.
					// With MemberCount 3, a Members line with MemberList follows as well.
					return "Group **{{DisplayName}}** has been **{{ChangeType | downcase}}**." +
						"{% if Description != null and Description != \"\" %}\nGroup Description: {{Description}}.{% endif %}" +
						"\nNumber of Members: {{MemberCount}}" +
						"{% if MemberCount > 0 %}\nMembers: {{MemberList}}{% endif %}";
				// The whole event detail is inserted as it stands, with no truncation.
				case NotificationEventType.NewEventLogMessage:
					// This template has no tags and no bold markup. The message is one line unless
					// Detail itself contains line breaks.
					return "A new event has been added to the event log: {{Detail}}";
				// Project text follows the configuration pattern but has no project-name prefix,
				// because the project is itself the subject.
				case NotificationEventType.ProjectUpdated:
					// The \n after the first sentence is outside the condition. A project with a
					// null or empty Description therefore still ends in a newline with nothing
					// after it. A Description of Main site adds a second line, Project
					// Description: Main site.
					return "Project **{{DisplayName}}** has been **{{ChangeType | downcase}}**.\n" +
						"{% if Description != null and Description != \"\" %}Project Description: {{Description}}{% endif %}";
				// Role text matches the project template apart from its labels. A change to this
				// sentence pattern usually needs the same change in the configuration, project and
				// role cases to keep them consistent.
				case NotificationEventType.RoleUpdated:
					// As in the project case, the line break before the description is
					// unconditional, so an empty Description leaves a trailing newline.
					return "Role **{{DisplayName}}** has been **{{ChangeType | downcase}}**.\n" +
						"{% if Description != null and Description != \"\" %}Role Description: {{Description}}{% endif %}";
				// The user template has no conditional parts. Empty first name, last name or email
				// still produce their labelled lines.
				case NotificationEventType.UserUpdated:
					// The lines come in a fixed order, separated by \n: the name sentence, then
					// first name, last name and email. Example: UserName admin with ChangeType
					// Updated gives User **admin** has been **updated**. followed by three
					// labelled lines, each present even when its value is empty.
					return "User **{{UserName}}** has been **{{ChangeType | downcase}}**.\nFirst Name: {{FirstName}}\nLast Name: {{LastName}}\nEmail: {{Email}}";
				// Aborted switches the sentence between "started" and "was not started ...
				// because". Started is formatted with the date filter using the "G" pattern.
				case NotificationEventType.CleanupStarted:
					// Aborted is tested twice, once before the word started and once after the
					// date, so the two aborted fragments always appear together or not at all.
					// With Aborted false the output is Cleanup <scope> started at <date>. With
					// Aborted true it becomes Cleanup <scope> was not started at <date> because
					// another cleanup process is current running.
					return "Cleanup {{ScopeDescription}} {% if Aborted %}was not {% endif %}started at {{Started | date: \"G\"}}{% if Aborted %} because another cleanup process is current running{% endif %}";
				// Aborted takes priority over the error state. Only a non-aborted run says
				// "completed with errors" or "completed successfully".
				case NotificationEventType.CleanupCompleted:
					// The error block is shown only when Metrics.ErrorsOccurred is true. Each line
					// inside it is further gated by its own count being above 0 or its flag being
					// true.
					return "Cleanup {{ScopeDescription}} {% if Aborted %}aborted due to an unhandled error{% else %}completed{% if Metrics.ErrorsOccurred %} with errors{% else %} successfully{% endif %}{% endif %} at {{Completed | date: \"G\"}} after {{Duration}}. " +
						"{% if Metrics.ErrorsOccurred %}\r\nErrors occurred:" +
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
						"{% if Metrics.FirstErrorMessage %}\r\nFirst error message was: {{FirstErrorMessage}}.{% endif %}" +
						"{% endif %}" +
						"\r\nThe cleanup ran on {{Metrics.BuildsToClean}} builds for {{Metrics.ConfigurationsToClean}} out of {{Metrics.TotalNonArchivedConfigurations}} active configurations" +
						"{% if Metrics.TotalArchivedConfigurations > 0 %} and {{Metrics.TotalArchivedConfigurations}} archived configurations{% endif %}" +
						"{% if Metrics.ConfigurationsNotScheduledToCleanup > 0 %}\r\n{{Metrics.ConfigurationsNotScheduledToCleanup}} configurations were not scheduled for cleanup this hour{% endif %}" +
						"{% if Metrics.ConfigurationsWithoutBuilds > 0 %}\r\n{{Metrics.NonArchivedConfigurationsWithoutBuilds}} active configurations" +
						"{% if Metrics.ArchivedConfigurationsWithoutBuilds > 0 %} and {{Metrics.ArchivedConfigurationsWithoutBuilds}} archived configurations{% endif %}" +
						" had no builds to cleanup.{% endif %}" +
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
				// Unlisted event types fall through to null, which makes GetDefaultTemplate return
				// false for them.
				default:
					// The default returns null, not an empty string, and that difference matters.
					// GetDefaultTemplate checks only for null, so an empty string here would be
					// reported as a valid template with no content.
					return null;
			}
		}

		/// <summary>
		/// MessageCard JSON templates. After rendering, the text must still be valid JSON, because
		/// it is sent as the request body. Every optional fact therefore starts with ", {" inside
		/// its {% if %}, so the comma appears only when the fact does.
		/// </summary>
		private string GetCardTemplate(NotificationEventType eventType)
		{
			// Starts as empty and is overwritten by each build case before the colour is
			// substituted. Non-build cases return directly.
			string template = string.Empty;
			// Every case either returns its finished string or assigns template and returns the
			// result of the marker Replace. No case leaves the switch, so the string.Empty start
			// value is never returned. Build cases use lines joined with \r\n and tab indents. The
			// layout only affects readability, since whitespace between JSON tokens is not
			// significant.
			switch (eventType)
			{
				// The build cards are identical apart from themeColor. The ###themeColor### marker
				// is replaced with a literal value before the template is returned. The marker
				// does not look like a {{ }} placeholder, so the template engine does not touch
				// it.
				case NotificationEventType.BuildBroken:
					// Each build card has one section with two facts, Status and Started by, and
					// three OpenUri actions that point at BuildUrl, ConfigurationUrl and
					// ProjectUrl. Name feeds the summary, the title and the Status fact, so a
					// single Name value sets all three. Example: Name Broken produces the summary
					// Build has status of Broken.
					template =
					"{\r\n" +
					"	\"@type\": \"MessageCard\",\r\n" +
					"	\"@context\": \"http://schema.org/extensions\",\r\n" +
					"	\"themeColor\": \"###themeColor###\",\r\n" +
					"	\"summary\": \"Build has status of {{Name}}\",\r\n" +
					"	\"sections\": [{\r\n" +
					"		\"activityTitle\": \"![Continua CI](https://cdn.vendor.example/i/ci-c-3232.png)Build **{{Version}}** has a status of **{{Name}}**\",\r\n" +
					"		\"activitySubtitle\": \"from configuration **{{Project.Name}}:{{ConfigName}}**\",\r\n" +
					"		\"activityImage\": \"https://cdn.vendor.example/i/ci-c-3232.png\",\r\n" +
					"		\"facts\": [{\r\n" +
					"			\"name\": \"Status\",\r\n" +
					"			\"value\": \"{{Name}}\"\r\n" +
					"		}, {\r\n" +
					"			\"name\": \"Started by\",\r\n" +
					"			\"value\": \"{{StartedBy}}\"\r\n" +
					"		}],\r\n" +
					"		\"markdown\": true\r\n" +
					"	}],\r\n" +
					"	\"potentialAction\": [{\r\n" +
					"		\"@type\": \"OpenUri\",\r\n" +
					"		\"name\": \"View Build\",\r\n" +
					"		\"targets\": [\r\n" +
					"		{ \"os\": \"default\", \"uri\": \"{{BuildUrl}}\" }\r\n" +
					"		]\r\n" +
					"	}, {\r\n" +
					"		\"@type\": \"OpenUri\",\r\n" +
					"		\"name\": \"View Configuration\",\r\n" +
					"		\"targets\": [\r\n" +
					"		{ \"os\": \"default\", \"uri\": \"{{ConfigurationUrl}}\" }\r\n" +
					"		]\r\n" +
					"	}, {\r\n" +
					"		\"@type\": \"OpenUri\",\r\n" +
					"		\"name\": \"View Project\",\r\n" +
					"		\"targets\": [\r\n" +
					"		{ \"os\": \"default\", \"uri\": \"{{ProjectUrl}}\" }\r\n" +
					"		]\r\n" +
					"	}]\r\n" +
					"}";
					// Only the marker is replaced. Any {{ }} placeholders are left for the
					// template engine to fill later.
					return template.Replace("###themeColor###", "#bc2626");

				// The #cccccc value is passed in two cases: here and in BuildPromotionCancelled.
				// Those two events therefore render alike, apart from the Name text.
				case NotificationEventType.BuildDiscarded:
					// The layout string is written out in full in each build case rather than
					// shared. Any change to the card's structure must be repeated in all fourteen
					// build cases for the cards to stay identical.
					template =
					"{\r\n" +
					"	\"@type\": \"MessageCard\",\r\n" +
					"	\"@context\": \"http://schema.org/extensions\",\r\n" +
					"	\"themeColor\": \"###themeColor###\",\r\n" +
					"	\"summary\": \"Build has status of {{Name}}\",\r\n" +
					"	\"sections\": [{\r\n" +
					"		\"activityTitle\": \"![Continua CI](https://cdn.vendor.example/i/ci-c-3232.png)Build **{{Version}}** has a status of **{{Name}}**\",\r\n" +
					"		\"activitySubtitle\": \"from configuration **{{Project.Name}}:{{ConfigName}}**\",\r\n" +
					"		\"activityImage\": \"https://cdn.vendor.example/i/ci-c-3232.png\",\r\n" +
					"		\"facts\": [{\r\n" +
					"			\"name\": \"Status\",\r\n" +
					"			\"value\": \"{{Name}}\"\r\n" +
					"		}, {\r\n" +
					"			\"name\": \"Started by\",\r\n" +
					"			\"value\": \"{{StartedBy}}\"\r\n" +
					"		}],\r\n" +
					"		\"markdown\": true\r\n" +
					"	}],\r\n" +
					"	\"potentialAction\": [{\r\n" +
					"		\"@type\": \"OpenUri\",\r\n" +
					"		\"name\": \"View Build\",\r\n" +
					"		\"targets\": [\r\n" +
					"		{ \"os\": \"default\", \"uri\": \"{{BuildUrl}}\" }\r\n" +
					"		]\r\n" +
					"	}, {\r\n" +
					"		\"@type\": \"OpenUri\",\r\n" +
					"		\"name\": \"View Configuration\",\r\n" +
					"		\"targets\": [\r\n" +
					"		{ \"os\": \"default\", \"uri\": \"{{ConfigurationUrl}}\" }\r\n" +
					"		]\r\n" +
					"	}, {\r\n" +
					"		\"@type\": \"OpenUri\",\r\n" +
					"		\"name\": \"View Project\",\r\n" +
					"		\"targets\": [\r\n" +
					"		{ \"os\": \"default\", \"uri\": \"{{ProjectUrl}}\" }\r\n" +
					"		]\r\n" +
					"	}]\r\n" +
					"}";
					// Same card as BuildError, with its own colour value.
					return template.Replace("###themeColor###", "#cccccc");

				// #bc2626 is passed by three cases: BuildBroken, BuildError and BuildFailed.
				case NotificationEventType.BuildError:
					// string.Replace returns a new string and leaves template as it was. The value
					// returned to the caller is that new string, with the themeColor property
					// holding the literal colour.
					template =
					"{\r\n" +
					"	\"@type\": \"MessageCard\",\r\n" +
					"	\"@context\": \"http://schema.org/extensions\",\r\n" +
					"	\"themeColor\": \"###themeColor###\",\r\n" +
					"	\"summary\": \"Build has status of {{Name}}\",\r\n" +
					"	\"sections\": [{\r\n" +
					"		\"activityTitle\": \"![Continua CI](https://cdn.vendor.example/i/ci-c-3232.png)Build **{{Version}}** has a status of **{{Name}}**\",\r\n" +
					"		\"activitySubtitle\": \"from configuration **{{Project.Name}}:{{ConfigName}}**\",\r\n" +
					"		\"activityImage\": \"https://cdn.vendor.example/i/ci-c-3232.png\",\r\n" +
					"		\"facts\": [{\r\n" +
					"			\"name\": \"Status\",\r\n" +
					"			\"value\": \"{{Name}}\"\r\n" +
					"		}, {\r\n" +
					"			\"name\": \"Started by\",\r\n" +
					"			\"value\": \"{{StartedBy}}\"\r\n" +
					"		}],\r\n" +
					"		\"markdown\": true\r\n" +
					"	}],\r\n" +
					"	\"potentialAction\": [{\r\n" +
					"		\"@type\": \"OpenUri\",\r\n" +
					"		\"name\": \"View Build\",\r\n" +
					"		\"targets\": [\r\n" +
					"		{ \"os\": \"default\", \"uri\": \"{{BuildUrl}}\" }\r\n" +
					"		]\r\n" +
					"	}, {\r\n" +
					"		\"@type\": \"OpenUri\",\r\n" +
					"		\"name\": \"View Configuration\",\r\n" +
					"		\"targets\": [\r\n" +
					"		{ \"os\": \"default\", \"uri\": \"{{ConfigurationUrl}}\" }\r\n" +
					"		]\r\n" +
					"	}, {\r\n" +
					"		\"@type\": \"OpenUri\",\r\n" +
					"		\"name\": \"View Project\",\r\n" +
					"		\"targets\": [\r\n" +
					"		{ \"os\": \"default\", \"uri\": \"{{ProjectUrl}}\" }\r\n" +
					"		]\r\n" +
					"	}]\r\n" +
					"}";
					// Same card, and the same colour value as BuildError.
					return template.Replace("###themeColor###", "#bc2626");
				// Failed, Error and Broken produce the same card with the same colour, so in the
				// channel they differ only by the Name text.
				case NotificationEventType.BuildFailed:
					// The activityTitle begins with a Markdown image, and the section sets
					// markdown to true. That setting is what lets the ** pairs in the title and
					// subtitle render as bold instead of appearing literally.
					template =
					"{\r\n" +
					"	\"@type\": \"MessageCard\",\r\n" +
					"	\"@context\": \"http://schema.org/extensions\",\r\n" +
					"	\"themeColor\": \"###themeColor###\",\r\n" +
					"	\"summary\": \"Build has status of {{Name}}\",\r\n" +
					"	\"sections\": [{\r\n" +
					"		\"activityTitle\": \"![Continua CI](https://cdn.vendor.example/i/ci-c-3232.png)Build **{{Version}}** has a status of **{{Name}}**\",\r\n" +
					"		\"activitySubtitle\": \"from configuration **{{Project.Name}}:{{ConfigName}}**\",\r\n" +
					"		\"activityImage\": \"https://cdn.vendor.example/i/ci-c-3232.png\",\r\n" +
					"		\"facts\": [{\r\n" +
					"			\"name\": \"Status\",\r\n" +
					"			\"value\": \"{{Name}}\"\r\n" +
					"		}, {\r\n" +
					"			\"name\": \"Started by\",\r\n" +
					"			\"value\": \"{{StartedBy}}\"\r\n" +
					"		}],\r\n" +
					"		\"markdown\": true\r\n" +
					"	}],\r\n" +
					"	\"potentialAction\": [{\r\n" +
					"		\"@type\": \"OpenUri\",\r\n" +
					"		\"name\": \"View Build\",\r\n" +
					"		\"targets\": [\r\n" +
					"		{ \"os\": \"default\", \"uri\": \"{{BuildUrl}}\" }\r\n" +
					"		]\r\n" +
					"	}, {\r\n" +
					"		\"@type\": \"OpenUri\",\r\n" +
					"		\"name\": \"View Configuration\",\r\n" +
					"		\"targets\": [\r\n" +
					"		{ \"os\": \"default\", \"uri\": \"{{ConfigurationUrl}}\" }\r\n" +
					"		]\r\n" +
					"	}, {\r\n" +
					"		\"@type\": \"OpenUri\",\r\n" +
					"		\"name\": \"View Project\",\r\n" +
					"		\"targets\": [\r\n" +
					"		{ \"os\": \"default\", \"uri\": \"{{ProjectUrl}}\" }\r\n" +
					"		]\r\n" +
					"	}]\r\n" +
					"}";
					// Same card, and the same colour value as BuildError.
					return template.Replace("###themeColor###", "#bc2626");
				// #5cb85c is passed here and in BuildSuccess, so a fixed build and a successful
				// build share a colour.
				case NotificationEventType.BuildFixed:
					// The subtitle joins Project.Name and ConfigName with a colon, the same
					// pairing the text template uses. Example: project Web and configuration CI
					// give from configuration **Web:CI**.
					template =
					"{\r\n" +
					"	\"@type\": \"MessageCard\",\r\n" +
					"	\"@context\": \"http://schema.org/extensions\",\r\n" +
					"	\"themeColor\": \"###themeColor###\",\r\n" +
					"	\"summary\": \"Build has status of {{Name}}\",\r\n" +
					"	\"sections\": [{\r\n" +
					"		\"activityTitle\": \"![Continua CI](https://cdn.vendor.example/i/ci-c-3232.png)Build **{{Version}}** has a status of **{{Name}}**\",\r\n" +
					"		\"activitySubtitle\": \"from configuration **{{Project.Name}}:{{ConfigName}}**\",\r\n" +
					"		\"activityImage\": \"https://cdn.vendor.example/i/ci-c-3232.png\",\r\n" +
					"		\"facts\": [{\r\n" +
					"			\"name\": \"Status\",\r\n" +
					"			\"value\": \"{{Name}}\"\r\n" +
					"		}, {\r\n" +
					"			\"name\": \"Started by\",\r\n" +
					"			\"value\": \"{{StartedBy}}\"\r\n" +
					"		}],\r\n" +
					"		\"markdown\": true\r\n" +
					"	}],\r\n" +
					"	\"potentialAction\": [{\r\n" +
					"		\"@type\": \"OpenUri\",\r\n" +
					"		\"name\": \"View Build\",\r\n" +
					"		\"targets\": [\r\n" +
					"		{ \"os\": \"default\", \"uri\": \"{{BuildUrl}}\" }\r\n" +
					"		]\r\n" +
					"	}, {\r\n" +
					"		\"@type\": \"OpenUri\",\r\n" +
					"		\"name\": \"View Configuration\",\r\n" +
					"		\"targets\": [\r\n" +
					"		{ \"os\": \"default\", \"uri\": \"{{ConfigurationUrl}}\" }\r\n" +
					"		]\r\n" +
					"	}, {\r\n" +
					"		\"@type\": \"OpenUri\",\r\n" +
					"		\"name\": \"View Project\",\r\n" +
					"		\"targets\": [\r\n" +
					"		{ \"os\": \"default\", \"uri\": \"{{ProjectUrl}}\" }\r\n" +
					"		]\r\n" +
					"	}]\r\n" +
					"}";
					// Same card. This colour value is shared with BuildQueued.
					return template.Replace("###themeColor###", "#5cb85c");
				// #a069c3 is passed by three cases: BuildInit, BuildPromoted and
				// BuildStageRequeued.
				case NotificationEventType.BuildInit:
					// Started by is filled from StartedBy with no filter, so the fact shows that
					// value exactly as the event data holds it.
					template =
					"{\r\n" +
					"	\"@type\": \"MessageCard\",\r\n" +
					"	\"@context\": \"http://schema.org/extensions\",\r\n" +
					"	\"themeColor\": \"###themeColor###\",\r\n" +
					"	\"summary\": \"Build has status of {{Name}}\",\r\n" +
					"	\"sections\": [{\r\n" +
					"		\"activityTitle\": \"![Continua CI](https://cdn.vendor.example/i/ci-c-3232.png)Build **{{Version}}** has a status of **{{Name}}**\",\r\n" +
					"		\"activitySubtitle\": \"from configuration **{{Project.Name}}:{{ConfigName}}**\",\r\n" +
					"		\"activityImage\": \"https://cdn.vendor.example/i/ci-c-3232.png\",\r\n" +
					"		\"facts\": [{\r\n" +
					"			\"name\": \"Status\",\r\n" +
					"			\"value\": \"{{Name}}\"\r\n" +
					"		}, {\r\n" +
					"			\"name\": \"Started by\",\r\n" +
					"			\"value\": \"{{StartedBy}}\"\r\n" +
					"		}],\r\n" +
					"		\"markdown\": true\r\n" +
					"	}],\r\n" +
					"	\"potentialAction\": [{\r\n" +
					"		\"@type\": \"OpenUri\",\r\n" +
					"		\"name\": \"View Build\",\r\n" +
					"		\"targets\": [\r\n" +
					"		{ \"os\": \"default\", \"uri\": \"{{BuildUrl}}\" }\r\n" +
					"		]\r\n" +
					"	}, {\r\n" +
					"		\"@type\": \"OpenUri\",\r\n" +
					"		\"name\": \"View Configuration\",\r\n" +
					"		\"targets\": [\r\n" +
					"		{ \"os\": \"default\", \"uri\": \"{{ConfigurationUrl}}\" }\r\n" +
					"		]\r\n" +
					"	}, {\r\n" +
					"		\"@type\": \"OpenUri\",\r\n" +
					"		\"name\": \"View Project\",\r\n" +
					"		\"targets\": [\r\n" +
					"		{ \"os\": \"default\", \"uri\": \"{{ProjectUrl}}\" }\r\n" +
					"		]\r\n" +
					"	}]\r\n" +
					"}";
					// Same card. This colour value is shared with CustomBuildSuccess and
					// HandlePendingBuild.
					return template.Replace("###themeColor###", "#a069c3");
				// #548dd4 is used by BuildQueued, BuildStarted and BuildAwaitingPromotion. It is
				// also written directly as the themeColor of every non-build card in this method.
				case NotificationEventType.BuildQueued:
					// The three action targets all read URL fields from the event data. If one is
					// absent, the target uri depends on what the template engine substitutes.
					template =
					"{\r\n" +
					"	\"@type\": \"MessageCard\",\r\n" +
					"	\"@context\": \"http://schema.org/extensions\",\r\n" +
					"	\"themeColor\": \"###themeColor###\",\r\n" +
					"	\"summary\": \"Build has status of {{Name}}\",\r\n" +
					"	\"sections\": [{\r\n" +
					"		\"activityTitle\": \"![Continua CI](https://cdn.vendor.example/i/ci-c-3232.png)Build **{{Version}}** has a status of **{{Name}}**\",\r\n" +
					"		\"activitySubtitle\": \"from configuration **{{Project.Name}}:{{ConfigName}}**\",\r\n" +
					"		\"activityImage\": \"https://cdn.vendor.example/i/ci-c-3232.png\",\r\n" +
					"		\"facts\": [{\r\n" +
					"			\"name\": \"Status\",\r\n" +
					"			\"value\": \"{{Name}}\"\r\n" +
					"		}, {\r\n" +
					"			\"name\": \"Started by\",\r\n" +
					"			\"value\": \"{{StartedBy}}\"\r\n" +
					"		}],\r\n" +
					"		\"markdown\": true\r\n" +
					"	}],\r\n" +
					"	\"potentialAction\": [{\r\n" +
					"		\"@type\": \"OpenUri\",\r\n" +
					"		\"name\": \"View Build\",\r\n" +
					"		\"targets\": [\r\n" +
					"		{ \"os\": \"default\", \"uri\": \"{{BuildUrl}}\" }\r\n" +
					"		]\r\n" +
					"	}, {\r\n" +
					"		\"@type\": \"OpenUri\",\r\n" +
					"		\"name\": \"View Configuration\",\r\n" +
					"		\"targets\": [\r\n" +
					"		{ \"os\": \"default\", \"uri\": \"{{ConfigurationUrl}}\" }\r\n" +
					"		]\r\n" +
					"	}, {\r\n" +
					"		\"@type\": \"OpenUri\",\r\n" +
					"		\"name\": \"View Project\",\r\n" +
					"		\"targets\": [\r\n" +
					"		{ \"os\": \"default\", \"uri\": \"{{ProjectUrl}}\" }\r\n" +
					"		]\r\n" +
					"	}]\r\n" +
					"}";
					// Same card. This colour value is shared with BuildCanceled and
					// CustomBuildError.
					return template.Replace("###themeColor###", "#548dd4");
				// Started uses the same colour as Queued, so those two states are told apart only
				// by the Name text.
				case NotificationEventType.BuildStarted:
					// The summary holds only the status. Version and configuration appear in the
					// title and subtitle, not in the summary.
					template =
					"{\r\n" +
					"	\"@type\": \"MessageCard\",\r\n" +
					"	\"@context\": \"http://schema.org/extensions\",\r\n" +
					"	\"themeColor\": \"###themeColor###\",\r\n" +
					"	\"summary\": \"Build has status of {{Name}}\",\r\n" +
					"	\"sections\": [{\r\n" +
					"		\"activityTitle\": \"![Continua CI](https://cdn.vendor.example/i/ci-c-3232.png)Build **{{Version}}** has a status of **{{Name}}**\",\r\n" +
					"		\"activitySubtitle\": \"from configuration **{{Project.Name}}:{{ConfigName}}**\",\r\n" +
					"		\"activityImage\": \"https://cdn.vendor.example/i/ci-c-3232.png\",\r\n" +
					"		\"facts\": [{\r\n" +
					"			\"name\": \"Status\",\r\n" +
					"			\"value\": \"{{Name}}\"\r\n" +
					"		}, {\r\n" +
					"			\"name\": \"Started by\",\r\n" +
					"			\"value\": \"{{StartedBy}}\"\r\n" +
					"		}],\r\n" +
					"		\"markdown\": true\r\n" +
					"	}],\r\n" +
					"	\"potentialAction\": [{\r\n" +
					"		\"@type\": \"OpenUri\",\r\n" +
					"		\"name\": \"View Build\",\r\n" +
					"		\"targets\": [\r\n" +
					"		{ \"os\": \"default\", \"uri\": \"{{BuildUrl}}\" }\r\n" +
					"		]\r\n" +
					"	}, {\r\n" +
					"		\"@type\": \"OpenUri\",\r\n" +
					"		\"name\": \"View Configuration\",\r\n" +
					"		\"targets\": [\r\n" +
					"		{ \"os\": \"default\", \"uri\": \"{{ConfigurationUrl}}\" }\r\n" +
					"		]\r\n" +
					"	}, {\r\n" +
					"		\"@type\": \"OpenUri\",\r\n" +
					"		\"name\": \"View Project\",\r\n" +
					"		\"targets\": [\r\n" +
					"		{ \"os\": \"default\", \"uri\": \"{{ProjectUrl}}\" }\r\n" +
					"		]\r\n" +
					"	}]\r\n" +
					"}";
					// Same card. This colour value is shared with BuildTimeout.
					return template.Replace("###themeColor###", "#548dd4");

				// #333333 is passed in no other case, so a stopped build is the only build card
				// with this colour.
				case NotificationEventType.BuildStopped:
					// The card body matches the other build cases character for character. Only
					// the colour argument below differs.
					template =
					"{\r\n" +
					"	\"@type\": \"MessageCard\",\r\n" +
					"	\"@context\": \"http://schema.org/extensions\",\r\n" +
					"	\"themeColor\": \"###themeColor###\",\r\n" +
					"	\"summary\": \"Build has status of {{Name}}\",\r\n" +
					"	\"sections\": [{\r\n" +
					"		\"activityTitle\": \"![Continua CI](https://cdn.vendor.example/i/ci-c-3232.png)Build **{{Version}}** has a status of **{{Name}}**\",\r\n" +
					"		\"activitySubtitle\": \"from configuration **{{Project.Name}}:{{ConfigName}}**\",\r\n" +
					"		\"activityImage\": \"https://cdn.vendor.example/i/ci-c-3232.png\",\r\n" +
					"		\"facts\": [{\r\n" +
					"			\"name\": \"Status\",\r\n" +
					"			\"value\": \"{{Name}}\"\r\n" +
					"		}, {\r\n" +
					"			\"name\": \"Started by\",\r\n" +
					"			\"value\": \"{{StartedBy}}\"\r\n" +
					"		}],\r\n" +
					"		\"markdown\": true\r\n" +
					"	}],\r\n" +
					"	\"potentialAction\": [{\r\n" +
					"		\"@type\": \"OpenUri\",\r\n" +
					"		\"name\": \"View Build\",\r\n" +
					"		\"targets\": [\r\n" +
					"		{ \"os\": \"default\", \"uri\": \"{{BuildUrl}}\" }\r\n" +
					"		]\r\n" +
					"	}, {\r\n" +
					"		\"@type\": \"OpenUri\",\r\n" +
					"		\"name\": \"View Configuration\",\r\n" +
					"		\"targets\": [\r\n" +
					"		{ \"os\": \"default\", \"uri\": \"{{ConfigurationUrl}}\" }\r\n" +
					"		]\r\n" +
					"	}, {\r\n" +
					"		\"@type\": \"OpenUri\",\r\n" +
					"		\"name\": \"View Project\",\r\n" +
					"		\"targets\": [\r\n" +
					"		{ \"os\": \"default\", \"uri\": \"{{ProjectUrl}}\" }\r\n" +
					"		]\r\n" +
					"	}]\r\n" +
					"}";
					// Same card, with a colour value used only here.
					return template.Replace("###themeColor###", "#333333");
				// BuildSuccess shares #5cb85c with BuildFixed.
				case NotificationEventType.BuildSuccess:
					// Like every build card, this one has no conditional tags. All facts and
					// actions are always present, whatever the event data holds.
					template =
					"{\r\n" +
					"	\"@type\": \"MessageCard\",\r\n" +
					"	\"@context\": \"http://schema.org/extensions\",\r\n" +
					"	\"themeColor\": \"###themeColor###\",\r\n" +
					"	\"summary\": \"Build has status of {{Name}}\",\r\n" +
					"	\"sections\": [{\r\n" +
					"		\"activityTitle\": \"![Continua CI](https://cdn.vendor.example/i/ci-c-3232.png)Build **{{Version}}** has a status of **{{Name}}**\",\r\n" +
					"		\"activitySubtitle\": \"from configuration **{{Project.Name}}:{{ConfigName}}**\",\r\n" +
					"		\"activityImage\": \"https://cdn.vendor.example/i/ci-c-3232.png\",\r\n" +
					"		\"facts\": [{\r\n" +
					"			\"name\": \"Status\",\r\n" +
					"			\"value\": \"{{Name}}\"\r\n" +
					"		}, {\r\n" +
					"			\"name\": \"Started by\",\r\n" +
					"			\"value\": \"{{StartedBy}}\"\r\n" +
					"		}],\r\n" +
					"		\"markdown\": true\r\n" +
					"	}],\r\n" +
					"	\"potentialAction\": [{\r\n" +
					"		\"@type\": \"OpenUri\",\r\n" +
					"		\"name\": \"View Build\",\r\n" +
					"		\"targets\": [\r\n" +
					"		{ \"os\": \"default\", \"uri\": \"{{BuildUrl}}\" }\r\n" +
					"		]\r\n" +
					"	}, {\r\n" +
					"		\"@type\": \"OpenUri\",\r\n" +
					"		\"name\": \"View Configuration\",\r\n" +
					"		\"targets\": [\r\n" +
					"		{ \"os\": \"default\", \"uri\": \"{{ConfigurationUrl}}\" }\r\n" +
					"		]\r\n" +
					"	}, {\r\n" +
					"		\"@type\": \"OpenUri\",\r\n" +
					"		\"name\": \"View Project\",\r\n" +
					"		\"targets\": [\r\n" +
					"		{ \"os\": \"default\", \"uri\": \"{{ProjectUrl}}\" }\r\n" +
					"		]\r\n" +
					"	}]\r\n" +
					"}";
					// Same card. This colour value is shared with BuildSuccessful.
					return template.Replace("###themeColor###", "#5cb85c");
				// Awaiting promotion uses the same colour as Queued and Started.
				case NotificationEventType.BuildAwaitingPromotion:
					// This event uses the general build layout, so it has no fact or action
					// specific to promotion.
					template =
					"{\r\n" +
					"	\"@type\": \"MessageCard\",\r\n" +
					"	\"@context\": \"http://schema.org/extensions\",\r\n" +
					"	\"themeColor\": \"###themeColor###\",\r\n" +
					"	\"summary\": \"Build has status of {{Name}}\",\r\n" +
					"	\"sections\": [{\r\n" +
					"		\"activityTitle\": \"![Continua CI](https://cdn.vendor.example/i/ci-c-3232.png)Build **{{Version}}** has a status of **{{Name}}**\",\r\n" +
					"		\"activitySubtitle\": \"from configuration **{{Project.Name}}:{{ConfigName}}**\",\r\n" +
					"		\"activityImage\": \"https://cdn.vendor.example/i/ci-c-3232.png\",\r\n" +
					"		\"facts\": [{\r\n" +
					"			\"name\": \"Status\",\r\n" +
					"			\"value\": \"{{Name}}\"\r\n" +
					"		}, {\r\n" +
					"			\"name\": \"Started by\",\r\n" +
					"			\"value\": \"{{StartedBy}}\"\r\n" +
					"		}],\r\n" +
					"		\"markdown\": true\r\n" +
					"	}],\r\n" +
					"	\"potentialAction\": [{\r\n" +
					"		\"@type\": \"OpenUri\",\r\n" +
					"		\"name\": \"View Build\",\r\n" +
					"		\"targets\": [\r\n" +
					"		{ \"os\": \"default\", \"uri\": \"{{BuildUrl}}\" }\r\n" +
					"		]\r\n" +
					"	}, {\r\n" +
					"		\"@type\": \"OpenUri\",\r\n" +
					"		\"name\": \"View Configuration\",\r\n" +
					"		\"targets\": [\r\n" +
					"		{ \"os\": \"default\", \"uri\": \"{{ConfigurationUrl}}\" }\r\n" +
					"		]\r\n" +
					"	}, {\r\n" +
					"		\"@type\": \"OpenUri\",\r\n" +
					"		\"name\": \"View Project\",\r\n" +
					"		\"targets\": [\r\n" +
					"		{ \"os\": \"default\", \"uri\": \"{{ProjectUrl}}\" }\r\n" +
					"		]\r\n" +
					"	}]\r\n" +
					"}";
					// Same card. This colour value is shared with BuildTimeout and BuildCanceled.
					return template.Replace("###themeColor###", "#548dd4");
				// Promoted shares #a069c3 with BuildInit and BuildStageRequeued.
				case NotificationEventType.BuildPromoted:
					// The View Build, View Configuration and View Project actions are present here
					// as in every build card.
					template =
					"{\r\n" +
					"	\"@type\": \"MessageCard\",\r\n" +
					"	\"@context\": \"http://schema.org/extensions\",\r\n" +
					"	\"themeColor\": \"###themeColor###\",\r\n" +
					"	\"summary\": \"Build has status of {{Name}}\",\r\n" +
					"	\"sections\": [{\r\n" +
					"		\"activityTitle\": \"![Continua CI](https://cdn.vendor.example/i/ci-c-3232.png)Build **{{Version}}** has a status of **{{Name}}**\",\r\n" +
					"		\"activitySubtitle\": \"from configuration **{{Project.Name}}:{{ConfigName}}**\",\r\n" +
					"		\"activityImage\": \"https://cdn.vendor.example/i/ci-c-3232.png\",\r\n" +
					"		\"facts\": [{\r\n" +
					"			\"name\": \"Status\",\r\n" +
					"			\"value\": \"{{Name}}\"\r\n" +
					"		}, {\r\n" +
					"			\"name\": \"Started by\",\r\n" +
					"			\"value\": \"{{StartedBy}}\"\r\n" +
					"		}],\r\n" +
					"		\"markdown\": true\r\n" +
					"	}],\r\n" +
					"	\"potentialAction\": [{\r\n" +
					"		\"@type\": \"OpenUri\",\r\n" +
					"		\"name\": \"View Build\",\r\n" +
					"		\"targets\": [\r\n" +
					"		{ \"os\": \"default\", \"uri\": \"{{BuildUrl}}\" }\r\n" +
					"		]\r\n" +
					"	}, {\r\n" +
					"		\"@type\": \"OpenUri\",\r\n" +
					"		\"name\": \"View Configuration\",\r\n" +
					"		\"targets\": [\r\n" +
					"		{ \"os\": \"default\", \"uri\": \"{{ConfigurationUrl}}\" }\r\n" +
					"		]\r\n" +
					"	}, {\r\n" +
					"		\"@type\": \"OpenUri\",\r\n" +
					"		\"name\": \"View Project\",\r\n" +
					"		\"targets\": [\r\n" +
					"		{ \"os\": \"default\", \"uri\": \"{{ProjectUrl}}\" }\r\n" +
					"		]\r\n" +
					"	}]\r\n" +
					"}";
					// Same card. This colour value is shared with BuildUnstable.
					return template.Replace("###themeColor###", "#a069c3");
				// PromotionCancelled shares #cccccc with BuildDiscarded.
				case NotificationEventType.BuildPromotionCancelled:
					// As with every other build case, the marker occurs once, in themeColor, so a
					// single Replace completes the card.
					template =
					"{\r\n" +
					"	\"@type\": \"MessageCard\",\r\n" +
					"	\"@context\": \"http://schema.org/extensions\",\r\n" +
					"	\"themeColor\": \"###themeColor###\",\r\n" +
					"	\"summary\": \"Build has status of {{Name}}\",\r\n" +
					"	\"sections\": [{\r\n" +
					"		\"activityTitle\": \"![Continua CI](https://cdn.vendor.example/i/ci-c-3232.png)Build **{{Version}}** has a status of **{{Name}}**\",\r\n" +
					"		\"activitySubtitle\": \"from configuration **{{Project.Name}}:{{ConfigName}}**\",\r\n" +
					"		\"activityImage\": \"https://cdn.vendor.example/i/ci-c-3232.png\",\r\n" +
					"		\"facts\": [{\r\n" +
					"			\"name\": \"Status\",\r\n" +
					"			\"value\": \"{{Name}}\"\r\n" +
					"		}, {\r\n" +
					"			\"name\": \"Started by\",\r\n" +
					"			\"value\": \"{{StartedBy}}\"\r\n" +
					"		}],\r\n" +
					"		\"markdown\": true\r\n" +
					"	}],\r\n" +
					"	\"potentialAction\": [{\r\n" +
					"		\"@type\": \"OpenUri\",\r\n" +
					"		\"name\": \"View Build\",\r\n" +
					"		\"targets\": [\r\n" +
					"		{ \"os\": \"default\", \"uri\": \"{{BuildUrl}}\" }\r\n" +
					"		]\r\n" +
					"	}, {\r\n" +
					"		\"@type\": \"OpenUri\",\r\n" +
					"		\"name\": \"View Configuration\",\r\n" +
					"		\"targets\": [\r\n" +
					"		{ \"os\": \"default\", \"uri\": \"{{ConfigurationUrl}}\" }\r\n" +
					"		]\r\n" +
					"	}, {\r\n" +
					"		\"@type\": \"OpenUri\",\r\n" +
					"		\"name\": \"View Project\",\r\n" +
					"		\"targets\": [\r\n" +
					"		{ \"os\": \"default\", \"uri\": \"{{ProjectUrl}}\" }\r\n" +
					"		]\r\n" +
					"	}]\r\n" +
					"}";
					// Same card. This colour value is shared with BuildFailed.
					return template.Replace("###themeColor###", "#cccccc");
				// StageRequeued is the last build case and shares #a069c3 with BuildInit and
				// BuildPromoted.
				case NotificationEventType.BuildStageRequeued:
					// The card has no stage-specific fact. Which stage was requeued shows only if
					// the Name or Version text carries it.
					template =
					"{\r\n" +
					"	\"@type\": \"MessageCard\",\r\n" +
					"	\"@context\": \"http://schema.org/extensions\",\r\n" +
					"	\"themeColor\": \"###themeColor###\",\r\n" +
					"	\"summary\": \"Build has status of {{Name}}\",\r\n" +
					"	\"sections\": [{\r\n" +
					"		\"activityTitle\": \"![Continua CI](https://cdn.vendor.example/i/ci-c-3232.png)Build **{{Version}}** has a status of **{{Name}}**\",\r\n" +
					"		\"activitySubtitle\": \"from configuration **{{Project.Name}}:{{ConfigName}}**\",\r\n" +
					"		\"activityImage\": \"https://cdn.vendor.example/i/ci-c-3232.png\",\r\n" +
					"		\"facts\": [{\r\n" +
					"			\"name\": \"Status\",\r\n" +
					"			\"value\": \"{{Name}}\"\r\n" +
					"		}, {\r\n" +
					"			\"name\": \"Started by\",\r\n" +
					"			\"value\": \"{{StartedBy}}\"\r\n" +
					"		}],\r\n" +
					"		\"markdown\": true\r\n" +
					"	}],\r\n" +
					"	\"potentialAction\": [{\r\n" +
					"		\"@type\": \"OpenUri\",\r\n" +
					"		\"name\": \"View Build\",\r\n" +
					"		\"targets\": [\r\n" +
					"		{ \"os\": \"default\", \"uri\": \"{{BuildUrl}}\" }\r\n" +
					"		]\r\n" +
					"	}, {\r\n" +
					"		\"@type\": \"OpenUri\",\r\n" +
					"		\"name\": \"View Configuration\",\r\n" +
					"		\"targets\": [\r\n" +
					"		{ \"os\": \"default\", \"uri\": \"{{ConfigurationUrl}}\" }\r\n" +
					"		]\r\n" +
					"	}, {\r\n" +
					"		\"@type\": \"OpenUri\",\r\n" +
					"		\"name\": \"View Project\",\r\n" +
					"		\"targets\": [\r\n" +
					"		{ \"os\": \"default\", \"uri\": \"{{ProjectUrl}}\" }\r\n" +
					"		]\r\n" +
					"	}]\r\n" +
					"}";
					// Same card. This colour value is shared with BuildUnstable.
					return template.Replace("###themeColor###", "#a069c3");
				// Non-build cards write their colour straight into the JSON, so there is no marker
				// replacement. Names in the summary and title are passed through truncate with 30,
				// which keeps long names from growing the header.
				case NotificationEventType.ConfigurationUpdated:
					// The facts array always has the "Change" entry. Description is appended with
					// a leading comma only when it is non-null and non-empty, so the array stays
					// valid JSON either way.
					return
					"{\r\n" +
					"	\"@type\": \"MessageCard\",\r\n" +
					"	\"@context\": \"http://schema.org/extensions\",\r\n" +
					"	\"themeColor\": \"#548dd4\",\r\n" +
					"	\"summary\": \"Configuration {{DisplayName | truncate: 30}} has been {{ChangeType | downcase}}\",\r\n" +
					"	\"sections\": [{\r\n" +
					"		\"activityTitle\": \"![Continua CI](https://cdn.vendor.example/i/ci-c-3232.png)Configuration **{{DisplayName | truncate: 30}}** has been **{{ChangeType | downcase}}**\",\r\n" +
					"		\"activitySubtitle\": \" of project **{{Project.Name | truncate: 30}}**\",\r\n" +
					"		\"activityImage\": \"https://cdn.vendor.example/i/ci-c-3232.png\",\r\n" +
					"		\"facts\": [{\r\n" +
					"			\"name\": \"Change\",\r\n" +
					"			\"value\": \"{{ChangeType}}\"\r\n" +
					"		}" +
					"{% if Description != null and Description != \"\" %}, {\r\n" +
					"			\"name\": \"Description\",\r\n" +
					"			\"value\": \"{{Description}}\"\r\n" +
					"		}" +
					"{% endif %}],\r\n" +
					"		\"markdown\": true\r\n" +
					"	}],\r\n" +
					"	\"potentialAction\": [{\r\n" +
					"		\"@type\": \"OpenUri\",\r\n" +
					"		\"name\": \"View Configuration\",\r\n" +
					"		\"targets\": [\r\n" +
					"		{ \"os\": \"default\", \"uri\": \"{{ConfigurationUrl}}\" }\r\n" +
					"		]\r\n" +
					"	}, {\r\n" +
					"		\"@type\": \"OpenUri\",\r\n" +
					"		\"name\": \"View Project\",\r\n" +
					"		\"targets\": [\r\n" +
					"		{ \"os\": \"default\", \"uri\": \"{{ProjectUrl}}\" }\r\n" +
					"		]\r\n" +
					"	}]\r\n" +
					"}";


				// The group card has no potentialAction links. Members are listed only when
				// MemberCount is above 0. Description, if present, comes after members, and each
				// optional fact carries its own leading comma.
				case NotificationEventType.GroupUpdated:
					// Facts always start with Change and Member Count. Example: MemberCount 0 with
					// an empty Description closes the array after Member Count. MemberCount 3 with
					// Description Ops gives four facts, in the order Change, Member Count,
					// Members, Description. MemberList is not truncated, so a large group puts its
					// whole list into one fact value.
					return
					"{\r\n" +
					"	\"@type\": \"MessageCard\",\r\n" +
					"	\"@context\": \"http://schema.org/extensions\",\r\n" +
					"	\"themeColor\": \"#548dd4\",\r\n" +
					"	\"summary\": \"Group {{DisplayName | truncate: 30}} has been {{ChangeType | downcase}}\",\r\n" +
					"	\"sections\": [{\r\n" +
					"		\"activityTitle\": \"![Continua CI](https://cdn.vendor.example/i/ci-c-3232.png)Group **{{DisplayName | truncate: 30}}** has been **{{ChangeType | downcase}}**\",\r\n" +
					"		\"activityImage\": \"https://cdn.vendor.example/i/ci-c-3232.png\",\r\n" +
					"		\"facts\": [{\r\n" +
					"			\"name\": \"Change\",\r\n" +
					"			\"value\": \"{{ChangeType}}\"\r\n" +
					"		}, {\r\n" +
					"			\"name\": \"Member Count\",\r\n" +
					"			\"value\": \"{{MemberCount}}\"\r\n" +
					"		}" +
					"{% if MemberCount > 0 %}, {\r\n" +
					"			\"name\": \"Members\",\r\n" +
					"			\"value\": \"{{MemberList}}\"\r\n" +
					"		}{% endif %}" +
					"{% if Description != null and Description != \"\" %}, {\r\n" +
					"			\"name\": \"Description\",\r\n" +
					"			\"value\": \"{{Description}}\"\r\n" +
					"		}" +
					"{% endif %}],\r\n" +
					"		\"markdown\": true\r\n" +
					"	}]\r\n" +
					"}";
				// The event log card has no facts array. The detail is placed in activityText
				// unchanged, so its characters end up inside a JSON string.
				case NotificationEventType.NewEventLogMessage:
					// summary is a fixed string here, so every event log card has the same summary
					// text. Only activityText changes from one message to the next.
					return
					"{\r\n" +
					"	\"@type\": \"MessageCard\",\r\n" +
					"	\"@context\": \"http://schema.org/extensions\",\r\n" +
					"	\"themeColor\": \"#548dd4\",\r\n" +
					"	\"summary\": \"Event Log Notification\",\r\n" +
					"	\"sections\": [{\r\n" +
					"		\"activityTitle\": \"![Continua CI](https://cdn.vendor.example/i/ci-c-3232.png)A new event has been added to the event log\",\r\n" +
					"		\"activityImage\": \"https://cdn.vendor.example/i/ci-c-3232.png\",\r\n" +
					"		\"activityText\": \"{{Detail}}\",\r\n" +
					"		\"markdown\": true\r\n" +
					"	}]\r\n" +
					"}";
				// Same shape as the configuration card, but with only a "View Project" action.
				case NotificationEventType.ProjectUpdated:
					// Unlike the configuration card, this one has no activitySubtitle. Example: a
					// DisplayName longer than 30 characters is shortened by the truncate filter in
					// the summary and the title. The Description fact passes through with no
					// truncation.
					return
					"{\r\n" +
					"	\"@type\": \"MessageCard\",\r\n" +
					"	\"@context\": \"http://schema.org/extensions\",\r\n" +
					"	\"themeColor\": \"#548dd4\",\r\n" +
					"	\"summary\": \"Project {{DisplayName | truncate: 30}} has been {{ChangeType | downcase}}\",\r\n" +
					"	\"sections\": [{\r\n" +
					"		\"activityTitle\": \"![Continua CI](https://cdn.vendor.example/i/ci-c-3232.png)Project **{{DisplayName | truncate: 30}}** has been **{{ChangeType | downcase}}**\",\r\n" +
					"		\"activityImage\": \"https://cdn.vendor.example/i/ci-c-3232.png\",\r\n" +
					"		\"facts\": [{\r\n" +
					"			\"name\": \"Change\",\r\n" +
					"			\"value\": \"{{ChangeType}}\"\r\n" +
					"		}" +
					"{% if Description != null and Description != \"\" %}, {\r\n" +
					"			\"name\": \"Description\",\r\n" +
					"			\"value\": \"{{Description}}\"\r\n" +
					"		}" +
					"{% endif %}],\r\n" +
					"		\"markdown\": true\r\n" +
					"	}],\r\n" +
					"	\"potentialAction\": [{\r\n" +
					"		\"@type\": \"OpenUri\",\r\n" +
					"		\"name\": \"View Project\",\r\n" +
					"		\"targets\": [\r\n" +
					"		{ \"os\": \"default\", \"uri\": \"{{ProjectUrl}}\" }\r\n" +
					"		]\r\n" +
					"	}]\r\n" +
					"}";
				// Same shape as the project card, without any actions.
				case NotificationEventType.RoleUpdated:
					// potentialAction is absent here, so sections is the last property and closes
					// the card with no trailing comma. Adding an action block would need a comma
					// after the sections array.
					return
					"{\r\n" +
					"	\"@type\": \"MessageCard\",\r\n" +
					"	\"@context\": \"http://schema.org/extensions\",\r\n" +
					"	\"themeColor\": \"#548dd4\",\r\n" +
					"	\"summary\": \"Role {{DisplayName | truncate: 30}} has been {{ChangeType | downcase}}\",\r\n" +
					"	\"sections\": [{\r\n" +
					"		\"activityTitle\": \"![Continua CI](https://cdn.vendor.example/i/ci-c-3232.png)Role **{{DisplayName | truncate: 30}}** has been **{{ChangeType | downcase}}**\",\r\n" +
					"		\"activityImage\": \"https://cdn.vendor.example/i/ci-c-3232.png\",\r\n" +
					"		\"facts\": [{\r\n" +
					"			\"name\": \"Change\",\r\n" +
					"			\"value\": \"{{ChangeType}}\"\r\n" +
					"		}" +
					"{% if Description != null and Description != \"\" %}, {\r\n" +
					"			\"name\": \"Description\",\r\n" +
					"			\"value\": \"{{Description}}\"\r\n" +
					"		}" +
					"{% endif %}],\r\n" +
					"		\"markdown\": true\r\n" +
					"	}]\r\n" +
					"}";
				// All four facts are always present. None of the values pass through a filter.
				case NotificationEventType.UserUpdated:
					// UserName passes through no filter, unlike DisplayName in the other change
					// cards, so a long user name is never shortened in the summary or title.
					return
					"{\r\n" +
					"	\"@type\": \"MessageCard\",\r\n" +
					"	\"@context\": \"http://schema.org/extensions\",\r\n" +
					"	\"themeColor\": \"#548dd4\",\r\n" +
					"	\"summary\": \"User '{{UserName}} has been {{ChangeType | downcase}}\",\r\n" +
					"	\"sections\": [{\r\n" +
					"		\"activityTitle\": \"![Continua CI](https://cdn.vendor.example/i/ci-c-3232.png)User **{{UserName}}** has been **{{ChangeType | downcase}}**\",\r\n" +
					"		\"activityImage\": \"https://cdn.vendor.example/i/ci-c-3232.png\",\r\n" +
					"		\"facts\": [{\r\n" +
					"			\"name\": \"Change\",\r\n" +
					"			\"value\": \"{{ChangeType}}\"\r\n" +
					"		}, {\r\n" +
					"			\"name\": \"First Name\",\r\n" +
					"			\"value\": \"{{FirstName}}\"\r\n" +
					"		}, {\r\n" +
					"			\"name\": \"Last Name\",\r\n" +
					"			\"value\": \"{{LastName}}\"\r\n" +
					"		}, {\r\n" +
					"			\"name\": \"Email\",\r\n" +
					"			\"value\": \"{{Email}}\"\r\n" +
					"		}],\r\n" +
					"		\"markdown\": true\r\n" +
					"	}]\r\n" +
					"}";
				// Inside JSON string values, the quotes around the "G" date pattern are escaped so
				// the rendered JSON string is not cut short. The text templates use plain quotes
				// because they are not JSON.
				case NotificationEventType.CleanupStarted:
					// The date appears only in the Started fact. The title carries the Aborted
					// wording but no time. The same paired Aborted tests as in the text template
					// keep the two fragments together.
					return "{\r\n" +
					"	\"@type\": \"MessageCard\",\r\n" +
					"	\"@context\": \"http://schema.org/extensions\",\r\n" +
					"	\"themeColor\": \"#548dd4\",\r\n" +
					"	\"summary\": \"{{Name}} Notification\",\r\n" +
					"	\"sections\": [{\r\n" +
					"		\"activityTitle\": \"![Continua CI](https://cdn.vendor.example/i/ci-c-3232.png)Cleanup {{ScopeDescription}} {% if Aborted %}was not {% endif %}started{% if Aborted %} because another cleanup process is current running{% endif %}\",\r\n" +
					"		\"activityImage\": \"https://cdn.vendor.example/i/ci-c-3232.png\",\r\n" +
					"		\"facts\": [{\r\n" +
					"			\"name\": \"Started\",\r\n" +
					"			\"value\": \"{{Started | date: \\\\\"G\\\\\"}}\"\r\n" +
					"		}],\r\n" +
					"		\"markdown\": true\r\n" +
					"	}]\r\n" +
					"}";
				// The summary follows the same Aborted/ErrorsOccurred branching as the text
				// template. The title always says "completed".
				case NotificationEventType.CleanupCompleted:
					// Each optional error fact opens with ', {' inside its condition. The fixed
					// metric facts after them also begin with ', {', placed after {% endif %},
					// because the Duration fact before them is always present. The array stays
					// valid whichever flags are set. Example: with no errors and no first message,
					// the facts run Started, Completed, Duration, then Total Configurations
					// Processed. The full outcome sentence with its date is in the summary, while
					// the title names only the scope.
					return "{\r\n" +
					"	\"@type\": \"MessageCard\",\r\n" +
					"	\"@context\": \"http://schema.org/extensions\",\r\n" +
					"	\"themeColor\": \"#548dd4\",\r\n" +
					"	\"summary\": \"Cleanup {{ScopeDescription}} {% if Aborted %}aborted due to an unhandled error{% else %}completed{% if Metrics.ErrorsOccurred %} with errors{% else %} successfully{% endif %}{% endif %} at {{Completed | date: \\\\\"G\\\\\"}} after {{Duration}}.\",\r\n" +
					"	\"sections\": [{\r\n" +
					"		\"activityTitle\": \"![Continua CI](https://cdn.vendor.example/i/ci-c-3232.png)Cleanup {{ScopeDescription}} completed\",\r\n" +
					"		\"activityImage\": \"https://cdn.vendor.example/i/ci-c-3232.png\",\r\n" +
					"		\"facts\": [{\r\n" +
					"			\"name\": \"Started\",\r\n" +
					"			\"value\": \"{{Started | date: \\\\\"G\\\\\"}}\"\r\n" +
					"		}, {\r\n" +
					"			\"name\": \"Completed\",\r\n" +
					"			\"value\": \"{{Completed | date: \\\\\"G\\\\\"}}\"\r\n" +
					"		}, {\r\n" +
					"			\"name\": \"Duration\",\r\n" +
					"			\"value\": \"{{Duration}}\"\r\n" +
					"		}" +
					"{% if Metrics.ErrorsOccurred %}, {\r\n" +
					"			\"name\": \"Errors Occurred\",\r\n" +
					"			\"value\": \"{{Metrics.ErrorsOccurred}}\"\r\n" +
					"		}" +
					"{% endif %}" +
					"{% if Metrics.BuildCleanupErrors %}, {\r\n" +
					"			\"name\": \"Build Cleanup Errors\",\r\n" +
					"			\"value\": \"{{Metrics.BuildCleanupErrors}}\"\r\n" +
					"		}" +
					"{% endif %}" +
					"{% if Metrics.UnitTestCleanupErrors %}, {\r\n" +
					"			\"name\": \"Unit Test Cleanup Errors\",\r\n" +
					"			\"value\": \"{{Metrics.UnitTestCleanupErrors}}\"\r\n" +
					"		}" +
					"{% endif %}" +
					"{% if Metrics.ServerWorkspaceCleanupErrors %}, {\r\n" +
					"			\"name\": \"Server Workspace Cleanup Errors\",\r\n" +
					"			\"value\": \"{{Metrics.ServerWorkspaceCleanupErrors}}\"\r\n" +
					"		}" +
					"{% endif %}" +
					"{% if Metrics.AgentWorkspaceCleanupErrors %}, {\r\n" +
					"			\"name\": \"Agent Workspace Cleanup Errors\",\r\n" +
					"			\"value\": \"{{Metrics.AgentWorkspaceCleanupErrors}}\"\r\n" +
					"		}" +
					"{% endif %}" +
					"{% if Metrics.AgentWorkspaceCleanupTimeouts %}, {\r\n" +
					"			\"name\": \"Agent Workspace Cleanup Timeouts\",\r\n" +
					"			\"value\": \"{{Metrics.AgentWorkspaceCleanupTimeouts}}\"\r\n" +
					"		}" +
					"{% endif %}" +
					"{% if Metrics.ArchivedRepositoriesCleanupErrored %}, {\r\n" +
					"			\"name\": \"Archive Repository Cleanup Errors\",\r\n" +
					"			\"value\": \"{{Metrics.ArchivedRepositoriesCleanupErrored}}\"\r\n" +
					"		}" +
					"{% endif %}" +
					"{% if Metrics.OrphanedBuildFolderCleanupErrors %}, {\r\n" +
					"			\"name\": \"Orphaned Build Folder Cleanup Errors\",\r\n" +
					"			\"value\": \"{{Metrics.OrphanedBuildFolderCleanupErrors}}\"\r\n" +
					"		}" +
					"{% endif %}" +
					"{% if Metrics.OrphanedBuildFolderCleanupErrors %}, {\r\n" +
					"			\"name\": \"Orphaned Build Folder Cleanup Errors\",\r\n" +
					"			\"value\": \"{{Metrics.OrphanedBuildFolderCleanupErrors}}\"\r\n" +
					"		}" +
					"{% endif %}" +
					"{% if Metrics.PrivateMessagesForArchivedUsersCleanupErrored %}, {\r\n" +
					"			\"name\": \"Private Messages For Archived Users Cleanup Errors\",\r\n" +
					"			\"value\": \"{{Metrics.PrivateMessagesForArchivedUsersCleanupErrored}}\"\r\n" +
					"		}" +
					"{% endif %}" +
					"{% if Metrics.OrphanedVariableNamespaceCleanupErrored %}, {\r\n" +
					"			\"name\": \"Orphaned Variable Namespace Cleanup Errors\",\r\n" +
					"			\"value\": \"{{Metrics.OrphanedVariableNamespaceCleanupErrored}}\"\r\n" +
					"		}" +
					"{% endif %}" +
					"{% if Metrics.FirstErrorMessage %}, {\r\n" +
					"			\"name\": \"First Error Message\",\r\n" +
					"			\"value\": \"{{Metrics.FirstErrorMessage}}\"\r\n" +
					"		}" +
					"{% endif %}, {\r\n" +
					"			\"name\": \"Total Configurations Processed\",\r\n" +
					"			\"value\": \"{{Metrics.ConfigurationsToClean}}\"\r\n" +
					"		}, {\r\n" +
					"			\"name\": \"Total Builds Processed\",\r\n" +
					"			\"value\": \"{{Metrics.BuildsToclean}}\"\r\n" +
					"		}, {\r\n" +
					"			\"name\": \"Builds With Artifacts Cleaned\",\r\n" +
					"			\"value\": \"{{Metrics.ArtifactsCleaned}}\"\r\n" +
					"		}, {\r\n" +
					"			\"name\": \"Builds With Reports Cleaned\",\r\n" +
					"			\"value\": \"{{Metrics.ReportsCleaned}}\"\r\n" +
					"		}, {\r\n" +
					"			\"name\": \"Builds With Logs Cleaned\",\r\n" +
					"			\"value\": \"{{Metrics.LogsCleaned}}\"\r\n" +
					"		}, {\r\n" +
					"			\"name\": \"Builds With Other Server Workspace File Cleaned\",\r\n" +
					"			\"value\": \"{{Metrics.OtherFilesCleaned}}\"\r\n" +
					"		}, {\r\n" +
					"			\"name\": \"Builds With Unit Tests Cleaned\",\r\n" +
					"			\"value\": \"{{Metrics.UnitTestsCleaned}}\"\r\n" +
					"		}, {\r\n" +
					"			\"name\": \"Builds With Agent Workspaces Cleaned\",\r\n" +
					"			\"value\": \"{{Metrics.AgentWorkspacesCleaned}}\"\r\n" +
					"		}, {\r\n" +
					"			\"name\": \"Builds Cleaned Form Database\",\r\n" +
					"			\"value\": \"{{Metrics.BuildsCleaned}}\"\r\n" +
					"		}, {\r\n" +
					"			\"name\": \"Configurations With Statistics Cleaned\",\r\n" +
					"			\"value\": \"{{Metrics.ConfigurationStatisticsCleaned}}\"\r\n" +
					"		}, {\r\n" +
					"			\"name\": \"Archived Repositories Cleaned\",\r\n" +
					"			\"value\": \"{{Metrics.ArchivedRepositoriesCleaned}}\"\r\n" +
					"		}, {\r\n" +
					"			\"name\": \"Orphaned Changesets Cleaned\",\r\n" +
					"			\"value\": \"{{Metrics.OrphanedChangesetsCleaned}}\"\r\n" +
					"		}, {\r\n" +
					"			\"name\": \"Orphaned Build Folders Cleaned\",\r\n" +
					"			\"value\": \"{{Metrics.OrphanedBuildFoldersCleaned}}\"\r\n" +
					"		}, {\r\n" +
					"			\"name\": \"Private Messages For Archived Users Cleanup Completed\",\r\n" +
					"			\"value\": \"{{Metrics.PrivateMessagesForArchivedUsersCleanupCompleted}}\"\r\n" +
					"		}, {\r\n" +
					"			\"name\": \"Orphaned Variable Namespace Cleanup Completed\",\r\n" +
					"			\"value\": \"{{Metrics.OrphanedVariableNamespaceCleanupCompleted}}\"\r\n" +
					"		}],\r\n" +
					"		 \"markdown\": true\r\n" +
					"	}]\r\n" +
					"}";
				// Same null contract as the text default: an unlisted event type gets null, and
				// GetDefaultTemplate reports false for the card format.
				default:
					return null;
			}
		}


		/// <summary>
		/// These string values are the accepted format names. GetDefaultTemplate compares against
		/// them exactly, so the comparison is case-sensitive.
		/// </summary>
		public const string TextMessage = "Text";
		/// <summary>
		/// Both names are const, so GetDefaultTemplate can use them as case labels. TemplateFormats
		/// is initialised from the same constants, which keeps the list and the switch in agreement
		/// unless the list is changed at run time.
		/// </summary>
		public const string CardMessage = "Card";

		/// <summary>
		/// This is a public static mutable list that GetTemplateFormats returns directly. A caller
		/// that changes it changes which formats are accepted for every instance.
		/// </summary>
		public static List<string> TemplateFormats = new List<string>() { TextMessage, CardMessage };

		/// <summary>
		/// Returns true only when the format is known and a template exists for the event type. On
		/// any false result, template is null.
		/// </summary>
		public bool GetDefaultTemplate(string templateType, NotificationEventType eventType, out string template)
		{
			// Assigned first because an out parameter must be set on every path, including the
			// early return below.
			template = null;

			// An unknown format returns false before the switch, so the switch never runs for it.
			if (!TemplateFormats.Contains(templateType))
			{
				// Example: a request for text in lowercase ends here, because List Contains
				// compares strings with default ordinal equality. A null templateType also ends
				// here, unless null has been added to the list.
				return false;
			}

			// If TemplateFormats has been given an extra entry, that value passes the Contains
			// check but matches neither case. template then stays null and the method returns
			// false.
			switch (templateType)
			{
				case TextMessage:
					// For the text format, an event type outside the 22 listed gives null, which
					// becomes the false result below.
					template = GetTextTemplate(eventType);
					break;
				case CardMessage:
					// The card format returns JSON text that still contains placeholders. The
					// caller renders it before it becomes a request body.
					template = GetCardTemplate(eventType);
					break;
			}


			// A null from either template method, meaning an unlisted event type, makes this
			// false.
			return template != null;
		}

		/// <summary>
		/// Returns the shared list itself rather than a copy.
		/// </summary>
		public IList<string> GetTemplateFormats()
		{
			// This is the same List that the check in GetDefaultTemplate reads. Adding or removing
			// items through the returned IList changes later checks for every instance. For
			// example, removing Card makes every card request return false.
			return TemplateFormats;
		}
	}
}
