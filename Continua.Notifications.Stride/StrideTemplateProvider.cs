/*
 * Supplies the built-in Liquid message templates for a chat integration, looked up by a format
 * name and a NotificationEventType. GetDefaultTemplate checks the format name against the shared
 * static TemplateFormats list, then calls one of four private lookup methods. Each lookup is a
 * switch over the event type that returns a template string, or null for an event it does not
 * list. The text and markdown lookups return plain sentences, while the card and panel lookups
 * return ADF JSON documents. For build events, the card and panel lookups write a fixed lozenge
 * appearance or panel type into the template with string.Replace before returning it. The provider
 * keeps no instance state, so its methods can be called in any order, and the only shared state is
 * the static format list that GetTemplateFormats also hands out.
 */
using System.Collections.Generic;
using Continua.API.Notifications;

namespace Continua.Notifications.Stride
{
    /// <summary>
    /// Provides the built-in chat templates for every notification event in four formats: plain
    /// text, markdown, an Atlassian Document Format application card, and an ADF coloured panel.
    /// Each template is a Liquid template, and the caller fills its {{...}} fields from the event
    /// data. The card and panel forms must still be valid ADF JSON after Liquid has rendered them.
    /// </summary>
    public class StrideTemplateProvider : ITemplateProvider
    {
        /// <summary>
        /// These are the only format names GetDefaultTemplate accepts. GetTemplateFormats hands out
        /// this same list object, so adding or removing an entry here changes which formats are
        /// accepted everywhere. The constants it uses are compile-time values, so the field order
        /// does not affect initialisation.
        /// </summary>
        public static List<string> TemplateFormats = new List<string> { TextMessage, MarkDownMessage, ADFCardMessage, ADFPanelMessage };
        /// <summary>
        /// Format names are matched with ordinary case-sensitive string equality, so "text" or
        /// "TEXT" is rejected. Changing any of these values also changes the key callers must pass.
        /// </summary>
        public const string TextMessage = "Text";
        /// <summary>
        /// The key is exactly "MarkDown" with a capital D. A request for "Markdown" fails the
        /// Contains check in GetDefaultTemplate and returns false, even though the markdown
        /// templates exist.
        /// </summary>
        public const string MarkDownMessage = "MarkDown";
        /// <summary>
        /// The stored key is the short word "Card", not the constant's name. GetDefaultTemplate
        /// routes "Card" to GetADFCardTemplate, so callers and stored settings must use "Card".
        /// </summary>
        public const string ADFCardMessage = "Card";
        /// <summary>
        /// The stored key is "Panel", which GetDefaultTemplate routes to GetADFPanelTemplate. Like
        /// the other keys, it only works while it is also listed in TemplateFormats, because that
        /// list is checked before the switch.
        /// </summary>
        public const string ADFPanelMessage = "Panel";

        /// <summary>
        /// Returns the plugin name as a fixed string.
        /// </summary>
        public string GetPluginName()
        {
            // The name is a literal. It does not depend on TemplateFormats or on any event, and no
            // other method of this class reads it, so changing it affects only the callers of this
            // method.
            return "Stride";
        }
        /// <summary>
        /// Returns the plain-text Liquid template for an event, or null for an event with no
        /// template. Every build status shares one sentence, and {{Name}} supplies the status word.
        /// For example, a failed build renders as "... has a status of Failed".
        /// </summary>
        private string GetTextTemplate(NotificationEventType eventType)
        {
            // The switch is on the enum value alone. Any NotificationEventType not named in a
            // case, including any value added to the enum, reaches default and gets no text
            // template, so GetDefaultTemplate reports false for it in this format.
            switch (eventType)
            {
                // These labels are stacked with no statements between them, so every one of them
                // reaches the single return after the last label. A new build event type needs
                // only one more label in this run to pick up the shared sentence.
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
                // The promotion and requeue events are grouped with the run-state events. Their
                // text therefore differs only through the values of Version, Project.Name,
                // ConfigName, StartedBy and Name, and no words specific to promotion are added
                // here.
                case NotificationEventType.BuildAwaitingPromotion:
                case NotificationEventType.BuildPromoted:
                case NotificationEventType.BuildPromotionCancelled:
                case NotificationEventType.BuildStageRequeued:
                    // This one string serves all fourteen build events, so editing it changes
                    // every build notification at once.
                    return "Build '{{Version}}' of configuration '{{Project.Name}}:{{ConfigName}}' which was started by {{StartedBy}} has a status of {{Name}}";
                // Project.Name and DisplayName are joined by a colon with no spaces. For example,
                // project "web" and configuration "nightly" render as 'web:nightly', followed by
                // the downcased change word.
                case NotificationEventType.ConfigurationUpdated:
                    // The Description check tests for both null and the empty string, so a blank
                    // description prints no "Configuration Description:" label. The "\n" before
                    // the block is outside the condition, so it is always emitted.
                    return "Configuration '{{Project.Name}}:{{DisplayName}}' has been {{ChangeType | downcase}}.\n{% if Description != null and Description != \"\" %}Configuration Description: {{Description}}{% endif %}";
                // Unlike the configuration, project and role texts, this one puts its "\n" inside
                // the Description block and ends that line with a full stop. A blank description
                // therefore leaves no empty line, and the output goes straight to "Number of
                // Members".
                case NotificationEventType.GroupUpdated:
                    // The member list is shown only when MemberCount is above zero. For example, a
                    // group with 0 members prints "Number of Members: 0" and no "Members:" line.
                    return "Group '{{DisplayName}}' has been {{ChangeType | downcase}}.{% if Description != null and Description != \"\" %}\nGroup Description: {{Description}}.{% endif %}\nNumber of Members: {{MemberCount}}{% if MemberCount > 0 %}\nMembers: {{MemberList}}{% endif %}";
                // The event log text reads Detail only. Detail has no filter and no condition
                // around it, so an empty Detail still produces the full lead-in ending with a
                // colon and a space.
                case NotificationEventType.NewEventLogMessage:
                    return "A new event has been added to the event log: {{Detail}}";
                // The project text has the same shape as the configuration text, but it names only
                // DisplayName, with no project prefix and no colon. Its newline sits outside the
                // condition, so a blank description leaves a trailing line break.
                case NotificationEventType.ProjectUpdated:
                    return "Project '{{DisplayName}}' has been {{ChangeType | downcase}}.\n{% if Description != null and Description != \"\" %}Project Description: {{Description}}{% endif %}";
                // The role text matches the project text except for the word "Role". The two
                // Description labels differ too, so a search for one label does not find the
                // other.
                case NotificationEventType.RoleUpdated:
                    return "Role '{{DisplayName}}' has been {{ChangeType | downcase}}.\n{% if Description != null and Description != \"\" %}Role Description: {{Description}}{% endif %}";
                // None of the four user fields sits inside an if block, so every line is printed
                // even when its value is empty. An empty Email renders as "Email: " with nothing
                // after it.
                case NotificationEventType.UserUpdated:
                    // ChangeType is lower-cased with downcase so it reads inside the sentence. For
                    // example, "Deleted" renders as "has been deleted".
                    return "User '{{UserName}}' has been {{ChangeType | downcase}}.\nFirst Name: {{FirstName}}\nLast Name: {{LastName}}\nEmail: {{Email}}";
                // Only ScopeDescription, Aborted and Started are read here. The time passes
                // through the Liquid date filter with the format "G", so its rendered form depends
                // on how the caller's Liquid engine handles that format string.
                case NotificationEventType.CleanupStarted:
                    // Aborted is tested twice so that a refused start reads as a single sentence:
                    // "was not started at ... because another cleanup process ...". When Aborted
                    // is false, both blocks print nothing and the sentence ends after the time.
                    return "Cleanup {{ScopeDescription}} {% if Aborted %}was not {% endif %}started at {{Started | date: \"G\"}}{% if Aborted %} because another cleanup process is current running{% endif %}.";
                // The opening sentence picks one of three outcomes. If Aborted is true it reads
                // "aborted due to an unhandled error". Otherwise, if ErrorsOccurred is true it
                // reads "completed with errors", and if not, "completed successfully". The summary
                // line and the eleven count lines after it are printed every time, so a zero shows
                // as, for example, "0 builds were removed from the database."
                case NotificationEventType.CleanupCompleted:
                    // The lines use "\r\n" separators, and each optional line starts with its own
                    // separator inside its if block. An omitted line therefore leaves no blank
                    // line behind. Counters are printed only when they are above zero. The
                    // flag-style entries, such as OrphanedChangesetsCleanupErrored, are printed
                    // only when true. The whole error section is skipped unless
                    // Metrics.ErrorsOccurred is set.
                    return "Cleanup {{ScopeDescription}} {% if Aborted %}aborted due to an unhandled error{% else %}completed{% if Metrics.ErrorsOccurred %} with errors{% else %} successfully{% endif %}{% endif %} at {{Completed | date: \"G\"}} after {{Duration}}. {% if Aborted and ErrorMessage %}\r\nError message: {{ErrorMessage}}{% endif %}{% if Metrics.ErrorsOccurred %}\r\nErrors occurred:{% if Metrics.BuildCleanupErrors > 0 %}\r\n{{Metrics.BuildCleanupErrors}} errors while cleaning up database.{% endif %}{% if Metrics.UnitTestCleanupErrors > 0 %}\r\n{{Metrics.UnitTestCleanupErrors}} errors while cleaning up unit tests.{% endif %}{% if Metrics.ServerWorkspaceCleanupErrors > 0 %}\r\n{{Metrics.ServerWorkspaceCleanupErrors}} errors while cleaning up server workspace.{% endif %}{% if Metrics.AgentWorkspaceCleanupErrors > 0 %}\r\n{{Metrics.AgentWorkspaceCleanupErrors}} errors while cleaning up agent workspace.{% endif %}{% if Metrics.AgentWorkspaceCleanupTimeouts > 0 %}\r\n{{Metrics.AgentWorkspaceCleanupTimeouts}} timeouts while cleaning up agent workspace.{% endif %}{% if Metrics.OrphanedChangesetsCleanupErrored %}\r\nError occurred while cleaning up orphaned changesets.{% endif %}{% if Metrics.ArchivedRepositoriesCleanupErrored %}\r\nError occurred while cleaning up archived repositories.{% endif %}{% if Metrics.OrphanedBuildFolderCleanupErrors > 0 %}\r\n{{Metrics.OrphanedBuildFolderCleanupErrors}} errors occurred while cleaning up orphaned build folders.{% endif %}{% if Metrics.PrivateMessagesForArchivedUsersCleanupErrored %}\r\nError occurred while cleaning up private messages for archived users.{% endif %}{% if Metrics.OrphanedVariableNamespaceCleanupErrored %}\r\nError occurred while cleaning up orphaned variable namespaces.{% endif %}{% if Metrics.FirstErrorMessage %}\r\nFirst error message was: {{FirstErrorMessage}}.{% endif %}{% endif %}\r\nThe cleanup ran on {{Metrics.BuildsToClean}} builds for {{Metrics.ConfigurationsToClean}} out of {{Metrics.TotalNonArchivedConfigurations}} active configurations{% if Metrics.TotalArchivedConfigurations > 0 %} and {{Metrics.TotalArchivedConfigurations}} archived configurations{% endif %}{% if Metrics.ConfigurationsNotScheduledToCleanup > 0 %}\r\n{{Metrics.ConfigurationsNotScheduledToCleanup}} configurations were not scheduled for cleanup this hour{% endif %}{% if Metrics.ConfigurationsWithoutBuilds > 0 %}\r\n{{Metrics.NonArchivedConfigurationsWithoutBuilds}} active configurations{% if Metrics.ArchivedConfigurationsWithoutBuilds > 0 %} and {{Metrics.ArchivedConfigurationsWithoutBuilds}} archived configurations{% endif %} had no builds to cleanup.{% endif %}\r\nArtifact files were cleaned up for {{Metrics.ArtifactsCleaned}} builds.\r\nReport files were cleaned up for {{Metrics.ReportsCleaned}} builds.\r\nLog files were cleaned up for {{Metrics.LogsCleaned}} builds.\r\nWorkspace files other than logs or artifacts were cleaned up for {{Metrics.OtherFilesCleaned}} builds.\r\nUnit tests  were cleaned up for {{Metrics.UnitTestsCleaned}} builds.\r\nAgent workspaces were cleaned up for {{Metrics.AgentWorkspacesCleaned}} builds.\r\n{{Metrics.BuildsCleaned}} builds were removed from the database.\r\nStatistics were cleaned up for {{Metrics.ConfigurationStatisticsCleaned}} configurations.\r\n{{Metrics.ArchivedRepositoriesCleaned}} archived repositories were cleaned up.\r\n{{Metrics.OrphanedChangesetsCleaned}} orphaned changesets  were cleaned up.\r\n{{Metrics.OrphanedBuildFoldersCleaned}} orphaned build folders were cleaned up.{% if Metrics.PrivateMessagesForArchivedUsersCleanupCompleted %}\r\nPrivate message cleanup was successful.{% endif %}{% if Metrics.OrphanedVariableNamespaceCleanupCompleted %}\r\nOrphaned variable cleanup was successful.{% endif %}";
                // An event with no text template yields null, which makes GetDefaultTemplate
                // return false for this format.
                default:
                    // An empty string here would count as found, because GetDefaultTemplate checks
                    // only for null. Unlisted events must keep returning null for the false result
                    // to work.
                    return null;
            }
        }
        /// <summary>
        /// Returns the markdown Liquid template. Every string here matches the one GetTextTemplate
        /// returns for the same event, so a wording change made in one method needs the same change
        /// in the other.
        /// </summary>
        private string GetMarkDownTemplate(NotificationEventType eventType)
        {
            // The case list and the null default match GetTextTemplate exactly. Both formats
            // therefore succeed for the same set of events and fail for the same ones.
            switch (eventType)
            {
                // The stacked labels fall through to one shared return, as in the text lookup.
                // This group has to list the same fourteen build events as GetTextTemplate for the
                // two formats to cover the same events.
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
                    // Despite the format's name, the sentence uses no markdown syntax. The quotes
                    // around the version and the configuration are plain apostrophes, not code or
                    // emphasis marks, so the chat client shows them as typed.
                    return "Build '{{Version}}' of configuration '{{Project.Name}}:{{ConfigName}}' which was started by {{StartedBy}} has a status of {{Name}}";
                // This is the same configuration text as the plain form. It keeps the
                // unconditional newline after the first sentence, so a blank description leaves a
                // trailing line break in the markdown too.
                case NotificationEventType.ConfigurationUpdated:
                    return "Configuration '{{Project.Name}}:{{DisplayName}}' has been {{ChangeType | downcase}}.\n{% if Description != null and Description != \"\" %}Configuration Description: {{Description}}{% endif %}";
                // The group markdown text keeps the Description line, with its leading newline,
                // inside the condition. "Number of Members" is always printed, and "Members" is
                // printed only for a positive count.
                case NotificationEventType.GroupUpdated:
                    return "Group '{{DisplayName}}' has been {{ChangeType | downcase}}.{% if Description != null and Description != \"\" %}\nGroup Description: {{Description}}.{% endif %}\nNumber of Members: {{MemberCount}}{% if MemberCount > 0 %}\nMembers: {{MemberList}}{% endif %}";
                // This template applies no filter to Detail, so Detail is inserted exactly as the
                // event data supplies it.
                case NotificationEventType.NewEventLogMessage:
                    return "A new event has been added to the event log: {{Detail}}";
                // The project markdown text has DisplayName without a project prefix, and only
                // ChangeType is filtered, with downcase.
                case NotificationEventType.ProjectUpdated:
                    return "Project '{{DisplayName}}' has been {{ChangeType | downcase}}.\n{% if Description != null and Description != \"\" %}Project Description: {{Description}}{% endif %}";
                // The role markdown text differs from the project version only in its noun and
                // label.
                case NotificationEventType.RoleUpdated:
                    return "Role '{{DisplayName}}' has been {{ChangeType | downcase}}.\n{% if Description != null and Description != \"\" %}Role Description: {{Description}}{% endif %}";
                // ChangeType is the only filtered field. UserName, FirstName, LastName and Email
                // go in unchanged, and all four lines are always present.
                case NotificationEventType.UserUpdated:
                    return "User '{{UserName}}' has been {{ChangeType | downcase}}.\nFirst Name: {{FirstName}}\nLast Name: {{LastName}}\nEmail: {{Email}}";
                // This is the same cleanup-start sentence as the text form. When Aborted is true,
                // both if blocks fire and the sentence gains "was not" and a trailing reason.
                case NotificationEventType.CleanupStarted:
                    return "Cleanup {{ScopeDescription}} {% if Aborted %}was not {% endif %}started at {{Started | date: \"G\"}}{% if Aborted %} because another cleanup process is current running{% endif %}.";
                // This is identical to the text version, including the "\r\n" separators, so both
                // formats produce the same line layout and the same choice of optional lines.
                case NotificationEventType.CleanupCompleted:
                    return "Cleanup {{ScopeDescription}} {% if Aborted %}aborted due to an unhandled error{% else %}completed{% if Metrics.ErrorsOccurred %} with errors{% else %} successfully{% endif %}{% endif %} at {{Completed | date: \"G\"}} after {{Duration}}. {% if Aborted and ErrorMessage %}\r\nError message: {{ErrorMessage}}{% endif %}{% if Metrics.ErrorsOccurred %}\r\nErrors occurred:{% if Metrics.BuildCleanupErrors > 0 %}\r\n{{Metrics.BuildCleanupErrors}} errors while cleaning up database.{% endif %}{% if Metrics.UnitTestCleanupErrors > 0 %}\r\n{{Metrics.UnitTestCleanupErrors}} errors while cleaning up unit tests.{% endif %}{% if Metrics.ServerWorkspaceCleanupErrors > 0 %}\r\n{{Metrics.ServerWorkspaceCleanupErrors}} errors while cleaning up server workspace.{% endif %}{% if Metrics.AgentWorkspaceCleanupErrors > 0 %}\r\n{{Metrics.AgentWorkspaceCleanupErrors}} errors while cleaning up agent workspace.{% endif %}{% if Metrics.AgentWorkspaceCleanupTimeouts > 0 %}\r\n{{Metrics.AgentWorkspaceCleanupTimeouts}} timeouts while cleaning up agent workspace.{% endif %}{% if Metrics.OrphanedChangesetsCleanupErrored %}\r\nError occurred while cleaning up orphaned changesets.{% endif %}{% if Metrics.ArchivedRepositoriesCleanupErrored %}\r\nError occurred while cleaning up archived repositories.{% endif %}{% if Metrics.OrphanedBuildFolderCleanupErrors > 0 %}\r\n{{Metrics.OrphanedBuildFolderCleanupErrors}} errors occurred while cleaning up orphaned build folders.{% endif %}{% if Metrics.PrivateMessagesForArchivedUsersCleanupErrored %}\r\nError occurred while cleaning up private messages for archived users.{% endif %}{% if Metrics.OrphanedVariableNamespaceCleanupErrored %}\r\nError occurred while cleaning up orphaned variable namespaces.{% endif %}{% if Metrics.FirstErrorMessage %}\r\nFirst error message was: {{FirstErrorMessage}}.{% endif %}{% endif %}\r\nThe cleanup ran on {{Metrics.BuildsToClean}} builds for {{Metrics.ConfigurationsToClean}} out of {{Metrics.TotalNonArchivedConfigurations}} active configurations{% if Metrics.TotalArchivedConfigurations > 0 %} and {{Metrics.TotalArchivedConfigurations}} archived configurations{% endif %}{% if Metrics.ConfigurationsNotScheduledToCleanup > 0 %}\r\n{{Metrics.ConfigurationsNotScheduledToCleanup}} configurations were not scheduled for cleanup this hour{% endif %}{% if Metrics.ConfigurationsWithoutBuilds > 0 %}\r\n{{Metrics.NonArchivedConfigurationsWithoutBuilds}} active configurations{% if Metrics.ArchivedConfigurationsWithoutBuilds > 0 %} and {{Metrics.ArchivedConfigurationsWithoutBuilds}} archived configurations{% endif %} had no builds to cleanup.{% endif %}\r\nArtifact files were cleaned up for {{Metrics.ArtifactsCleaned}} builds.\r\nReport files were cleaned up for {{Metrics.ReportsCleaned}} builds.\r\nLog files were cleaned up for {{Metrics.LogsCleaned}} builds.\r\nWorkspace files other than logs or artifacts were cleaned up for {{Metrics.OtherFilesCleaned}} builds.\r\nUnit tests  were cleaned up for {{Metrics.UnitTestsCleaned}} builds.\r\nAgent workspaces were cleaned up for {{Metrics.AgentWorkspacesCleaned}} builds.\r\n{{Metrics.BuildsCleaned}} builds were removed from the database.\r\nStatistics were cleaned up for {{Metrics.ConfigurationStatisticsCleaned}} configurations.\r\n{{Metrics.ArchivedRepositoriesCleaned}} archived repositories were cleaned up.\r\n{{Metrics.OrphanedChangesetsCleaned}} orphaned changesets  were cleaned up.\r\n{{Metrics.OrphanedBuildFoldersCleaned}} orphaned build folders were cleaned up.{% if Metrics.PrivateMessagesForArchivedUsersCleanupCompleted %}\r\nPrivate message cleanup was successful.{% endif %}{% if Metrics.OrphanedVariableNamespaceCleanupCompleted %}\r\nOrphaned variable cleanup was successful.{% endif %}";
                default:
                    // Null keeps the markdown format's unsupported events reported as false by
                    // GetDefaultTemplate.
                    return null;
            }
        }
        /// <summary>
        /// Returns an ADF application-card template as JSON. In the verbatim strings, each doubled
        /// quote becomes one quote character in the JSON. All build events share the same card, and
        /// only the lozenge appearance differs between them. It is written into
        /// "###lozengeappearance###" by string.Replace before the template is returned, so the
        /// returned text never contains that marker.
        /// </summary>
        private string GetADFCardTemplate(NotificationEventType eventType)
        {
            // Each build case returns its own full copy of the card rather than sharing one
            // string. A change to the build card layout therefore has to be repeated in all
            // fourteen build cases, or the cards will start to differ between events.
            switch (eventType)
            {
                // The build cards map status to appearance as follows. Blocked, Error and Failed
                // use "removed". Canceled, Stopped and OnHold use "default". Running and Completed
                // use "success". Started uses "new". Promoted uses "moved". Succeeded, TimeOut,
                // Canceling and Pending use "inprogress". The Replace call at the end of each case
                // sets this value, so a marker left unreplaced would reach the chat service as a
                // literal appearance value.
                case NotificationEventType.BuildBroken:
                    // BuildBroken gets the lozenge appearance "removed". The lozenge text comes
                    // from {{Name}}, while its colour is fixed by the event type. Any status word
                    // can therefore appear, but its colour depends only on which case was taken.
                    // Replace runs on the C# string before any Liquid rendering, and the marker
                    // contains no braces, so Liquid never sees it.
                    return
@"{
  ""version"": 1,
  ""type"": ""doc"",
  ""content"": [
  {
	  ""type"": ""applicationCard"",
	  ""attrs"": {
		""text"": ""Build '{{Version}}' of configuration '{{Project.Name}}:{{ConfigName}}' which was started by {{StartedBy}} has a status of {{Name}}"",
		""title"": {
		  ""text"": ""{{Name}} Notification"",
		  ""user"": {
			""icon"": {
			  ""url"": ""https://cdn.ci-vendor.example/i/ci-c-3232.png"",
			  ""label"": ""Continua CI""
			}
		 }
		},
		""link"": {
		  ""url"": ""{{BuildUrl}}""
		},
		""description"": {
			""text"": ""Configuration '{{ConfigName | truncate: 30}}' of project '{{Project.Name | truncate: 30}}'""
		},
		""details"": [
		  {
			""title"": ""Version"",
			""text"": ""{{Version}}""
		  },
		  {
			""title"": ""Started by"",
			""icon"": {
			  ""url"": ""https://cdn.ci-vendor.example/i/user.png"",
			  ""label"": ""User""
			},
			""text"": ""{{StartedBy}}""
		  },
		  {
			""lozenge"": {
			  ""text"": ""{{Name}}"",
			  ""appearance"": ""###lozengeappearance###""
			}
		  }
		],
		""context"": {
		  ""text"": ""Notification"",
		  ""icon"": {
			""url"": ""https://cdn.ci-vendor.example/i/ci-c-3232.png"",
			""label"": ""Continua CI""
		  }
		}
	  }

	}
  ]
}".Replace("###lozengeappearance###", "removed");
                // Same card as BuildBlocked, except that the lozenge appearance is "default".
                case NotificationEventType.BuildDiscarded:
                    // BuildDiscarded's card is the same text as the BuildBroken card, and only the
                    // appearance argument differs: "default", the same one BuildStopped and
                    // BuildPromotionCancelled use. The title reads "{{Name}} Notification", so a
                    // Name of "Discarded" gives "Discarded Notification".
                    return
@"{
  ""version"": 1,
  ""type"": ""doc"",
  ""content"": [
  {
	  ""type"": ""applicationCard"",
	  ""attrs"": {
		""text"": ""Build '{{Version}}' of configuration '{{Project.Name}}:{{ConfigName}}' which was started by {{StartedBy}} has a status of {{Name}}"",
		""title"": {
		  ""text"": ""{{Name}} Notification"",
		  ""user"": {
			""icon"": {
			  ""url"": ""https://cdn.ci-vendor.example/i/ci-c-3232.png"",
			  ""label"": ""Continua CI""
			}
		 }
		},
		""link"": {
		  ""url"": ""{{BuildUrl}}""
		},
		""description"": {
			""text"": ""Configuration '{{ConfigName | truncate: 30}}' of project '{{Project.Name | truncate: 30}}'""
		},
		""details"": [
		  {
			""title"": ""Version"",
			""text"": ""{{Version}}""
		  },
		  {
			""title"": ""Started by"",
			""icon"": {
			  ""url"": ""https://cdn.ci-vendor.example/i/user.png"",
			  ""label"": ""User""
			},
			""text"": ""{{StartedBy}}""
		  },
		  {
			""lozenge"": {
			  ""text"": ""{{Name}}"",
			  ""appearance"": ""###lozengeappearance###""
			}
		  }
		],
		""context"": {
		  ""text"": ""Notification"",
		  ""icon"": {
			""url"": ""https://cdn.ci-vendor.example/i/ci-c-3232.png"",
			""label"": ""Continua CI""
		  }
		}
	  }

	}
  ]
}".Replace("###lozengeappearance###", "default");
                // Same card as BuildBlocked, with the lozenge appearance "removed".
                case NotificationEventType.BuildError:
                    // BuildError uses "removed", the same appearance as BuildBroken and
                    // BuildFailed, so these three events show the same lozenge colour and differ
                    // only in the Name text.
                    return
@"{
  ""version"": 1,
  ""type"": ""doc"",
  ""content"": [
  {
	  ""type"": ""applicationCard"",
	  ""attrs"": {
		""text"": ""Build '{{Version}}' of configuration '{{Project.Name}}:{{ConfigName}}' which was started by {{StartedBy}} has a status of {{Name}}"",
		""title"": {
		  ""text"": ""{{Name}} Notification"",
		  ""user"": {
			""icon"": {
			  ""url"": ""https://cdn.ci-vendor.example/i/ci-c-3232.png"",
			  ""label"": ""Continua CI""
			}
		 }
		},
		""link"": {
		  ""url"": ""{{BuildUrl}}""
		},
		""description"": {
			""text"": ""Configuration '{{ConfigName | truncate: 30}}' of project '{{Project.Name | truncate: 30}}'""
		},
		""details"": [
		  {
			""title"": ""Version"",
			""text"": ""{{Version}}""
		  },
		  {
			""title"": ""Started by"",
			""icon"": {
			  ""url"": ""https://cdn.ci-vendor.example/i/user.png"",
			  ""label"": ""User""
			},
			""text"": ""{{StartedBy}}""
		  },
		  {
			""lozenge"": {
			  ""text"": ""{{Name}}"",
			  ""appearance"": ""###lozengeappearance###""
			}
		  }
		],
		""context"": {
		  ""text"": ""Notification"",
		  ""icon"": {
			""url"": ""https://cdn.ci-vendor.example/i/ci-c-3232.png"",
			""label"": ""Continua CI""
		  }
		}
	  }

	}
  ]
}".Replace("###lozengeappearance###", "removed");
                // Same card as BuildBlocked, with the lozenge appearance "removed".
                case NotificationEventType.BuildFailed:
                    // BuildFailed uses "removed". Version appears twice on the card: once in the
                    // main text and once as the "Version" detail row. Both come from the same
                    // {{Version}} field.
                    return
@"{
  ""version"": 1,
  ""type"": ""doc"",
  ""content"": [
  {
	  ""type"": ""applicationCard"",
	  ""attrs"": {
		""text"": ""Build '{{Version}}' of configuration '{{Project.Name}}:{{ConfigName}}' which was started by {{StartedBy}} has a status of {{Name}}"",
		""title"": {
		  ""text"": ""{{Name}} Notification"",
		  ""user"": {
			""icon"": {
			  ""url"": ""https://cdn.ci-vendor.example/i/ci-c-3232.png"",
			  ""label"": ""Continua CI""
			}
		 }
		},
		""link"": {
		  ""url"": ""{{BuildUrl}}""
		},
		""description"": {
			""text"": ""Configuration '{{ConfigName | truncate: 30}}' of project '{{Project.Name | truncate: 30}}'""
		},
		""details"": [
		  {
			""title"": ""Version"",
			""text"": ""{{Version}}""
		  },
		  {
			""title"": ""Started by"",
			""icon"": {
			  ""url"": ""https://cdn.ci-vendor.example/i/user.png"",
			  ""label"": ""User""
			},
			""text"": ""{{StartedBy}}""
		  },
		  {
			""lozenge"": {
			  ""text"": ""{{Name}}"",
			  ""appearance"": ""###lozengeappearance###""
			}
		  }
		],
		""context"": {
		  ""text"": ""Notification"",
		  ""icon"": {
			""url"": ""https://cdn.ci-vendor.example/i/ci-c-3232.png"",
			""label"": ""Continua CI""
		  }
		}
	  }

	}
  ]
}".Replace("###lozengeappearance###", "removed");
                // Same card as BuildBlocked, with the lozenge appearance "success".
                case NotificationEventType.BuildFixed:
                    // BuildFixed uses "success", the same appearance as BuildSuccess. The card's
                    // link points to {{BuildUrl}}, so the event data for every build card must
                    // supply that field.
                    return
@"{
  ""version"": 1,
  ""type"": ""doc"",
  ""content"": [
  {
	  ""type"": ""applicationCard"",
	  ""attrs"": {
		""text"": ""Build '{{Version}}' of configuration '{{Project.Name}}:{{ConfigName}}' which was started by {{StartedBy}} has a status of {{Name}}"",
		""title"": {
		  ""text"": ""{{Name}} Notification"",
		  ""user"": {
			""icon"": {
			  ""url"": ""https://cdn.ci-vendor.example/i/ci-c-3232.png"",
			  ""label"": ""Continua CI""
			}
		 }
		},
		""link"": {
		  ""url"": ""{{BuildUrl}}""
		},
		""description"": {
			""text"": ""Configuration '{{ConfigName | truncate: 30}}' of project '{{Project.Name | truncate: 30}}'""
		},
		""details"": [
		  {
			""title"": ""Version"",
			""text"": ""{{Version}}""
		  },
		  {
			""title"": ""Started by"",
			""icon"": {
			  ""url"": ""https://cdn.ci-vendor.example/i/user.png"",
			  ""label"": ""User""
			},
			""text"": ""{{StartedBy}}""
		  },
		  {
			""lozenge"": {
			  ""text"": ""{{Name}}"",
			  ""appearance"": ""###lozengeappearance###""
			}
		  }
		],
		""context"": {
		  ""text"": ""Notification"",
		  ""icon"": {
			""url"": ""https://cdn.ci-vendor.example/i/ci-c-3232.png"",
			""label"": ""Continua CI""
		  }
		}
	  }

	}
  ]
}".Replace("###lozengeappearance###", "success");
                // Same card as BuildBlocked, with the lozenge appearance "new".
                case NotificationEventType.BuildInit:
                    // BuildInit is the only build event that uses the appearance "new". In the
                    // "Started by" detail, StartedBy appears with the user icon, and that icon
                    // label is fixed as "User".
                    return
@"{
  ""version"": 1,
  ""type"": ""doc"",
  ""content"": [
  {
	  ""type"": ""applicationCard"",
	  ""attrs"": {
		""text"": ""Build '{{Version}}' of configuration '{{Project.Name}}:{{ConfigName}}' which was started by {{StartedBy}} has a status of {{Name}}"",
		""title"": {
		  ""text"": ""{{Name}} Notification"",
		  ""user"": {
			""icon"": {
			  ""url"": ""https://cdn.ci-vendor.example/i/ci-c-3232.png"",
			  ""label"": ""Continua CI""
			}
		 }
		},
		""link"": {
		  ""url"": ""{{BuildUrl}}""
		},
		""description"": {
			""text"": ""Configuration '{{ConfigName | truncate: 30}}' of project '{{Project.Name | truncate: 30}}'""
		},
		""details"": [
		  {
			""title"": ""Version"",
			""text"": ""{{Version}}""
		  },
		  {
			""title"": ""Started by"",
			""icon"": {
			  ""url"": ""https://cdn.ci-vendor.example/i/user.png"",
			  ""label"": ""User""
			},
			""text"": ""{{StartedBy}}""
		  },
		  {
			""lozenge"": {
			  ""text"": ""{{Name}}"",
			  ""appearance"": ""###lozengeappearance###""
			}
		  }
		],
		""context"": {
		  ""text"": ""Notification"",
		  ""icon"": {
			""url"": ""https://cdn.ci-vendor.example/i/ci-c-3232.png"",
			""label"": ""Continua CI""
		  }
		}
	  }

	}
  ]
}".Replace("###lozengeappearance###", "new");
                // Same card as BuildBlocked, with the lozenge appearance "inprogress".
                case NotificationEventType.BuildQueued:
                    // BuildQueued uses "inprogress", as do BuildStarted, BuildPromoted and
                    // BuildStageRequeued. Those four events therefore share one lozenge colour.
                    return
@"{
  ""version"": 1,
  ""type"": ""doc"",
  ""content"": [
  {
	  ""type"": ""applicationCard"",
	  ""attrs"": {
		""text"": ""Build '{{Version}}' of configuration '{{Project.Name}}:{{ConfigName}}' which was started by {{StartedBy}} has a status of {{Name}}"",
		""title"": {
		  ""text"": ""{{Name}} Notification"",
		  ""user"": {
			""icon"": {
			  ""url"": ""https://cdn.ci-vendor.example/i/ci-c-3232.png"",
			  ""label"": ""Continua CI""
			}
		 }
		},
		""link"": {
		  ""url"": ""{{BuildUrl}}""
		},
		""description"": {
			""text"": ""Configuration '{{ConfigName | truncate: 30}}' of project '{{Project.Name | truncate: 30}}'""
		},
		""details"": [
		  {
			""title"": ""Version"",
			""text"": ""{{Version}}""
		  },
		  {
			""title"": ""Started by"",
			""icon"": {
			  ""url"": ""https://cdn.ci-vendor.example/i/user.png"",
			  ""label"": ""User""
			},
			""text"": ""{{StartedBy}}""
		  },
		  {
			""lozenge"": {
			  ""text"": ""{{Name}}"",
			  ""appearance"": ""###lozengeappearance###""
			}
		  }
		],
		""context"": {
		  ""text"": ""Notification"",
		  ""icon"": {
			""url"": ""https://cdn.ci-vendor.example/i/ci-c-3232.png"",
			""label"": ""Continua CI""
		  }
		}
	  }

	}
  ]
}".Replace("###lozengeappearance###", "inprogress");
                // Same card as BuildBlocked, with the lozenge appearance "inprogress".
                case NotificationEventType.BuildStarted:
                    // BuildStarted uses "inprogress". The description line truncates ConfigName
                    // and Project.Name separately, so each name is held to 30 characters on its
                    // own.
                    return
@"{
  ""version"": 1,
  ""type"": ""doc"",
  ""content"": [
  {
	  ""type"": ""applicationCard"",
	  ""attrs"": {
		""text"": ""Build '{{Version}}' of configuration '{{Project.Name}}:{{ConfigName}}' which was started by {{StartedBy}} has a status of {{Name}}"",
		""title"": {
		  ""text"": ""{{Name}} Notification"",
		  ""user"": {
			""icon"": {
			  ""url"": ""https://cdn.ci-vendor.example/i/ci-c-3232.png"",
			  ""label"": ""Continua CI""
			}
		 }
		},
		""link"": {
		  ""url"": ""{{BuildUrl}}""
		},
		""description"": {
			""text"": ""Configuration '{{ConfigName | truncate: 30}}' of project '{{Project.Name | truncate: 30}}'""
		},
		""details"": [
		  {
			""title"": ""Version"",
			""text"": ""{{Version}}""
		  },
		  {
			""title"": ""Started by"",
			""icon"": {
			  ""url"": ""https://cdn.ci-vendor.example/i/user.png"",
			  ""label"": ""User""
			},
			""text"": ""{{StartedBy}}""
		  },
		  {
			""lozenge"": {
			  ""text"": ""{{Name}}"",
			  ""appearance"": ""###lozengeappearance###""
			}
		  }
		],
		""context"": {
		  ""text"": ""Notification"",
		  ""icon"": {
			""url"": ""https://cdn.ci-vendor.example/i/ci-c-3232.png"",
			""label"": ""Continua CI""
		  }
		}
	  }

	}
  ]
}".Replace("###lozengeappearance###", "inprogress");
                // Same card as BuildBlocked, with the lozenge appearance "default".
                case NotificationEventType.BuildStopped:
                    // BuildStopped uses "default". The context block at the bottom of the card is
                    // fixed text with a fixed icon, and it takes no event data.
                    return
@"{
  ""version"": 1,
  ""type"": ""doc"",
  ""content"": [
  {
	  ""type"": ""applicationCard"",
	  ""attrs"": {
		""text"": ""Build '{{Version}}' of configuration '{{Project.Name}}:{{ConfigName}}' which was started by {{StartedBy}} has a status of {{Name}}"",
		""title"": {
		  ""text"": ""{{Name}} Notification"",
		  ""user"": {
			""icon"": {
			  ""url"": ""https://cdn.ci-vendor.example/i/ci-c-3232.png"",
			  ""label"": ""Continua CI""
			}
		 }
		},
		""link"": {
		  ""url"": ""{{BuildUrl}}""
		},
		""description"": {
			""text"": ""Configuration '{{ConfigName | truncate: 30}}' of project '{{Project.Name | truncate: 30}}'""
		},
		""details"": [
		  {
			""title"": ""Version"",
			""text"": ""{{Version}}""
		  },
		  {
			""title"": ""Started by"",
			""icon"": {
			  ""url"": ""https://cdn.ci-vendor.example/i/user.png"",
			  ""label"": ""User""
			},
			""text"": ""{{StartedBy}}""
		  },
		  {
			""lozenge"": {
			  ""text"": ""{{Name}}"",
			  ""appearance"": ""###lozengeappearance###""
			}
		  }
		],
		""context"": {
		  ""text"": ""Notification"",
		  ""icon"": {
			""url"": ""https://cdn.ci-vendor.example/i/ci-c-3232.png"",
			""label"": ""Continua CI""
		  }
		}
	  }

	}
  ]
}".Replace("###lozengeappearance###", "default");
                // Same card as BuildBlocked, with the lozenge appearance "success".
                case NotificationEventType.BuildSuccess:
                    // BuildSuccess uses "success". Apart from the appearance argument, the string
                    // is identical to the BuildFixed card.
                    return
@"{
  ""version"": 1,
  ""type"": ""doc"",
  ""content"": [
  {
	  ""type"": ""applicationCard"",
	  ""attrs"": {
		""text"": ""Build '{{Version}}' of configuration '{{Project.Name}}:{{ConfigName}}' which was started by {{StartedBy}} has a status of {{Name}}"",
		""title"": {
		  ""text"": ""{{Name}} Notification"",
		  ""user"": {
			""icon"": {
			  ""url"": ""https://cdn.ci-vendor.example/i/ci-c-3232.png"",
			  ""label"": ""Continua CI""
			}
		 }
		},
		""link"": {
		  ""url"": ""{{BuildUrl}}""
		},
		""description"": {
			""text"": ""Configuration '{{ConfigName | truncate: 30}}' of project '{{Project.Name | truncate: 30}}'""
		},
		""details"": [
		  {
			""title"": ""Version"",
			""text"": ""{{Version}}""
		  },
		  {
			""title"": ""Started by"",
			""icon"": {
			  ""url"": ""https://cdn.ci-vendor.example/i/user.png"",
			  ""label"": ""User""
			},
			""text"": ""{{StartedBy}}""
		  },
		  {
			""lozenge"": {
			  ""text"": ""{{Name}}"",
			  ""appearance"": ""###lozengeappearance###""
			}
		  }
		],
		""context"": {
		  ""text"": ""Notification"",
		  ""icon"": {
			""url"": ""https://cdn.ci-vendor.example/i/ci-c-3232.png"",
			""label"": ""Continua CI""
		  }
		}
	  }

	}
  ]
}".Replace("###lozengeappearance###", "success");
                // Same card as BuildBlocked, with the lozenge appearance "moved".
                case NotificationEventType.BuildAwaitingPromotion:
                    // BuildAwaitingPromotion is the only build event that uses the appearance
                    // "moved". This is set only by the Replace argument, since the JSON body
                    // matches the other build cards.
                    return
@"{
  ""version"": 1,
  ""type"": ""doc"",
  ""content"": [
  {
	  ""type"": ""applicationCard"",
	  ""attrs"": {
		""text"": ""Build '{{Version}}' of configuration '{{Project.Name}}:{{ConfigName}}' which was started by {{StartedBy}} has a status of {{Name}}"",
		""title"": {
		  ""text"": ""{{Name}} Notification"",
		  ""user"": {
			""icon"": {
			  ""url"": ""https://cdn.ci-vendor.example/i/ci-c-3232.png"",
			  ""label"": ""Continua CI""
			}
		 }
		},
		""link"": {
		  ""url"": ""{{BuildUrl}}""
		},
		""description"": {
			""text"": ""Configuration '{{ConfigName | truncate: 30}}' of project '{{Project.Name | truncate: 30}}'""
		},
		""details"": [
		  {
			""title"": ""Version"",
			""text"": ""{{Version}}""
		  },
		  {
			""title"": ""Started by"",
			""icon"": {
			  ""url"": ""https://cdn.ci-vendor.example/i/user.png"",
			  ""label"": ""User""
			},
			""text"": ""{{StartedBy}}""
		  },
		  {
			""lozenge"": {
			  ""text"": ""{{Name}}"",
			  ""appearance"": ""###lozengeappearance###""
			}
		  }
		],
		""context"": {
		  ""text"": ""Notification"",
		  ""icon"": {
			""url"": ""https://cdn.ci-vendor.example/i/ci-c-3232.png"",
			""label"": ""Continua CI""
		  }
		}
	  }

	}
  ]
}".Replace("###lozengeappearance###", "moved");
                // Same card as BuildBlocked, with the lozenge appearance "inprogress".
                case NotificationEventType.BuildPromoted:
                    // BuildPromoted uses "inprogress". The card carries no detail about the
                    // promotion target. Only the shared build fields appear, and Name supplies the
                    // status word.
                    return
@"{
  ""version"": 1,
  ""type"": ""doc"",
  ""content"": [
  {
	  ""type"": ""applicationCard"",
	  ""attrs"": {
		""text"": ""Build '{{Version}}' of configuration '{{Project.Name}}:{{ConfigName}}' which was started by {{StartedBy}} has a status of {{Name}}"",
		""title"": {
		  ""text"": ""{{Name}} Notification"",
		  ""user"": {
			""icon"": {
			  ""url"": ""https://cdn.ci-vendor.example/i/ci-c-3232.png"",
			  ""label"": ""Continua CI""
			}
		 }
		},
		""link"": {
		  ""url"": ""{{BuildUrl}}""
		},
		""description"": {
			""text"": ""Configuration '{{ConfigName | truncate: 30}}' of project '{{Project.Name | truncate: 30}}'""
		},
		""details"": [
		  {
			""title"": ""Version"",
			""text"": ""{{Version}}""
		  },
		  {
			""title"": ""Started by"",
			""icon"": {
			  ""url"": ""https://cdn.ci-vendor.example/i/user.png"",
			  ""label"": ""User""
			},
			""text"": ""{{StartedBy}}""
		  },
		  {
			""lozenge"": {
			  ""text"": ""{{Name}}"",
			  ""appearance"": ""###lozengeappearance###""
			}
		  }
		],
		""context"": {
		  ""text"": ""Notification"",
		  ""icon"": {
			""url"": ""https://cdn.ci-vendor.example/i/ci-c-3232.png"",
			""label"": ""Continua CI""
		  }
		}
	  }

	}
  ]
}".Replace("###lozengeappearance###", "inprogress");
                // Same card as BuildBlocked, with the lozenge appearance "default".
                case NotificationEventType.BuildPromotionCancelled:
                    // BuildPromotionCancelled uses "default", the same as BuildDiscarded and
                    // BuildStopped.
                    return
@"{
  ""version"": 1,
  ""type"": ""doc"",
  ""content"": [
  {
	  ""type"": ""applicationCard"",
	  ""attrs"": {
		""text"": ""Build '{{Version}}' of configuration '{{Project.Name}}:{{ConfigName}}' which was started by {{StartedBy}} has a status of {{Name}}"",
		""title"": {
		  ""text"": ""{{Name}} Notification"",
		  ""user"": {
			""icon"": {
			  ""url"": ""https://cdn.ci-vendor.example/i/ci-c-3232.png"",
			  ""label"": ""Continua CI""
			}
		 }
		},
		""link"": {
		  ""url"": ""{{BuildUrl}}""
		},
		""description"": {
			""text"": ""Configuration '{{ConfigName | truncate: 30}}' of project '{{Project.Name | truncate: 30}}'""
		},
		""details"": [
		  {
			""title"": ""Version"",
			""text"": ""{{Version}}""
		  },
		  {
			""title"": ""Started by"",
			""icon"": {
			  ""url"": ""https://cdn.ci-vendor.example/i/user.png"",
			  ""label"": ""User""
			},
			""text"": ""{{StartedBy}}""
		  },
		  {
			""lozenge"": {
			  ""text"": ""{{Name}}"",
			  ""appearance"": ""###lozengeappearance###""
			}
		  }
		],
		""context"": {
		  ""text"": ""Notification"",
		  ""icon"": {
			""url"": ""https://cdn.ci-vendor.example/i/ci-c-3232.png"",
			""label"": ""Continua CI""
		  }
		}
	  }

	}
  ]
}".Replace("###lozengeappearance###", "default");
                // Same card as BuildBlocked, with the lozenge appearance "inprogress".
                case NotificationEventType.BuildStageRequeued:
                    // BuildStageRequeued uses "inprogress". It is the last build card, and every
                    // build card returned by this method has its marker replaced before it is
                    // returned.
                    return
@"{
  ""version"": 1,
  ""type"": ""doc"",
  ""content"": [
  {
	  ""type"": ""applicationCard"",
	  ""attrs"": {
		""text"": ""Build '{{Version}}' of configuration '{{Project.Name}}:{{ConfigName}}' which was started by {{StartedBy}} has a status of {{Name}}"",
		""title"": {
		  ""text"": ""{{Name}} Notification"",
		  ""user"": {
			""icon"": {
			  ""url"": ""https://cdn.ci-vendor.example/i/ci-c-3232.png"",
			  ""label"": ""Continua CI""
			}
		 }
		},
		""link"": {
		  ""url"": ""{{BuildUrl}}""
		},
		""description"": {
			""text"": ""Configuration '{{ConfigName | truncate: 30}}' of project '{{Project.Name | truncate: 30}}'""
		},
		""details"": [
		  {
			""title"": ""Version"",
			""text"": ""{{Version}}""
		  },
		  {
			""title"": ""Started by"",
			""icon"": {
			  ""url"": ""https://cdn.ci-vendor.example/i/user.png"",
			  ""label"": ""User""
			},
			""text"": ""{{StartedBy}}""
		  },
		  {
			""lozenge"": {
			  ""text"": ""{{Name}}"",
			  ""appearance"": ""###lozengeappearance###""
			}
		  }
		],
		""context"": {
		  ""text"": ""Notification"",
		  ""icon"": {
			""url"": ""https://cdn.ci-vendor.example/i/ci-c-3232.png"",
			""label"": ""Continua CI""
		  }
		}
	  }

	}
  ]
}".Replace("###lozengeappearance###", "inprogress");
                // Configuration card. The comma that separates the optional Description detail
                // sits inside the Liquid if block, so the "details" array stays valid JSON whether
                // or not the entry is rendered. Detail text uses truncate: 30, and in Liquid the
                // "..." counts toward the limit. For example, a 40-character description shows as
                // its first 27 characters followed by "...".
                case NotificationEventType.ConfigurationUpdated:
                    // The main text writes "\n" inside a verbatim string, so it reaches the JSON
                    // as a backslash followed by n, which JSON decodes as a line break. The quotes
                    // in the Description condition sit inside a Liquid tag that rendering removes,
                    // so they never reach the JSON. The Description detail tests only Description,
                    // not the null-and-empty pair the main text uses. The link goes to
                    // {{ConfigurationUrl}}, not a build URL.
                    return
@"{
  ""version"": 1,
  ""type"": ""doc"",
  ""content"": [
  {
	  ""type"": ""applicationCard"",
	  ""attrs"": {
		""text"": ""Configuration '{{Project.Name}}:{{DisplayName}}' has been {{ChangeType | downcase}}.\n{% if Description != null and Description != """" %}Configuration Description: {{Description}}{% endif %}"",
		""title"": {
		  ""text"": ""{{Name}} Notification"",
		  ""user"": {
			""icon"": {
			  ""url"": ""https://cdn.ci-vendor.example/i/ci-c-3232.png"",
			  ""label"": ""Continua CI""
			}
		 }
		},
		""link"": {
		  ""url"": ""{{ConfigurationUrl}}""
		},
		""description"": {
			""text"": ""Configuration '{{DisplayName | truncate: 30}}' of project '{{Project.Name | truncate: 30}}'""
		},
		""details"": [
		  {
			""title"": ""Change"",
			""text"": ""{{ChangeType}}""
		  }{% if Description %},
		  {
			""title"": ""Description"",
			""text"": ""{{Description | truncate: 30}}""
		  }{% endif %}
		],
		""context"": {
		  ""text"": ""Notification"",
		  ""icon"": {
			""url"": ""https://cdn.ci-vendor.example/i/ci-c-3232.png"",
			""label"": ""Continua CI""
		  }
		}
	  }

	}
  ]
}";
                // Group card. Both optional detail entries carry their leading comma inside their
                // own if block, so either one, both or neither can be dropped while the array
                // stays well-formed. The Members entry appears only when MemberCount is above
                // zero.
                case NotificationEventType.GroupUpdated:
                    // Unlike the build and configuration cards, this card has no link block. The
                    // Members detail is not truncated, so MemberList appears at full length, while
                    // Description is cut to 30 characters. The Description condition sits on its
                    // own line, and JSON ignores that whitespace.
                    return
@"{
  ""version"": 1,
  ""type"": ""doc"",
  ""content"": [
  {
	  ""type"": ""applicationCard"",
	  ""attrs"": {
		""text"": ""Group '{{DisplayName}}' has been {{ChangeType | downcase}}.{% if Description != null and Description != """" %}\nGroup Description: {{Description}}.{% endif %}\nNumber of Members: {{MemberCount}}{% if MemberCount > 0 %}\nMembers: {{MemberList}}{% endif %}"",
		""title"": {
		  ""text"": ""{{Name}} Notification"",
		  ""user"": {
			""icon"": {
			  ""url"": ""https://cdn.ci-vendor.example/i/ci-c-3232.png"",
			  ""label"": ""Continua CI""
			}
		 }
		},
		""description"": {
			""text"": ""Group '{{DisplayName | truncate: 30}}' has been {{ChangeType | downcase}}'""
		},
		""details"": [
		  {
			""title"": ""Change"",
			""text"": ""{{ChangeType}}""
		  },
		  {
			""title"": ""Member Count"",
			""text"": ""{{MemberCount}}""
		  }{% if MemberCount > 0 %},
		  {
			""title"": ""Members"",
			""text"": ""{{MemberList}}""
		  }{% endif %}
		  {% if Description != null and Description != """" %},
		  {
			""title"": ""Description"",
			""text"": ""{{Description | truncate: 30}}""
		  }{% endif %}
		],
		""context"": {
		  ""text"": ""Notification"",
		  ""icon"": {
			""url"": ""https://cdn.ci-vendor.example/i/ci-c-3232.png"",
			""label"": ""Continua CI""
		  }
		}
	  }

	}
  ]
}";
                // Event log card. The full Detail goes only into the card's main text, while the
                // visible details row shows Summary.
                case NotificationEventType.NewEventLogMessage:
                    // The title is the fixed text "Event Log Notification" rather than {{Name}},
                    // and the description line is also fixed. Summary, the only value in the
                    // details, is not truncated.
                    return
@"{
  ""version"": 1,
  ""type"": ""doc"",
  ""content"": [
  {
	  ""type"": ""applicationCard"",
	  ""attrs"": {
		""text"": ""A new event has been added to the event log: {{Detail}}"",
		""title"": {
		  ""text"": ""Event Log Notification"",
		  ""user"": {
			""icon"": {
			  ""url"": ""https://cdn.ci-vendor.example/i/ci-c-3232.png"",
			  ""label"": ""Continua CI""
			}
		 }
		},
		""description"": {
			""text"": ""A new event has been added to the event log""
		},
		""details"": [
		  {
			""title"": ""Summary"",
			""text"": ""{{Summary}}""
		  }
		],
		""context"": {
		  ""text"": ""Notification"",
		  ""icon"": {
			""url"": ""https://cdn.ci-vendor.example/i/ci-c-3232.png"",
			""label"": ""Continua CI""
		  }
		}
	  }

	}
  ]
}";
                // Project card. The card has no link block. The Description detail is emitted only
                // when Description is neither null nor empty, and its comma is inside the same
                // condition.
                case NotificationEventType.ProjectUpdated:
                    // The card's main text differs from GetTextTemplate's project text. Here the
                    // newline sits inside the if block and the description ends with a full stop,
                    // so a blank description leaves no trailing line break. The Change detail
                    // shows ChangeType as given, while the description line downcases it.
                    return
@"{
  ""version"": 1,
  ""type"": ""doc"",
  ""content"": [
  {
	  ""type"": ""applicationCard"",
	  ""attrs"": {
		""text"": ""Project '{{DisplayName}}' has been {{ChangeType | downcase}}.{% if Description != null and Description != """" %}\nProject Description: {{Description}}.{% endif %}"",
		""title"": {
		  ""text"": ""{{Name}} Notification"",
		  ""user"": {
			""icon"": {
			  ""url"": ""https://cdn.ci-vendor.example/i/ci-c-3232.png"",
			  ""label"": ""Continua CI""
			}
		 }
		},
		""description"": {
			""text"": ""Project '{{DisplayName | truncate: 30}}' has been {{ChangeType | downcase}}'""
		},
		""details"": [
		  {
			""title"": ""Change"",
			""text"": ""{{ChangeType}}""
		  }{% if Description != null and Description != """" %},
		  {
			""title"": ""Description"",
			""text"": ""{{Description | truncate: 30}}""
		  }{% endif %}
		],
		""context"": {
		  ""text"": ""Notification"",
		  ""icon"": {
			""url"": ""https://cdn.ci-vendor.example/i/ci-c-3232.png"",
			""label"": ""Continua CI""
		  }
		}
	  }

	}
  ]
}";
                // Role card. It follows the project card layout: the optional Description detail
                // is added only for a non-blank Description, with its comma inside the condition.
                case NotificationEventType.RoleUpdated:
                    // The role card also places its newline inside the condition. ChangeType is
                    // shown raw in the Change detail and downcased in the description. For
                    // example, "Updated" appears as "Updated" in the detail and as "updated" in
                    // the description line.
                    return
@"{
  ""version"": 1,
  ""type"": ""doc"",
  ""content"": [
  {
	  ""type"": ""applicationCard"",
	  ""attrs"": {
		""text"": ""Role '{{DisplayName}}' has been {{ChangeType | downcase}}.{% if Description != null and Description != """" %}\nRole Description: {{Description}}.{% endif %}"",
		""title"": {
		  ""text"": ""{{Name}} Notification"",
		  ""user"": {
			""icon"": {
			  ""url"": ""https://cdn.ci-vendor.example/i/ci-c-3232.png"",
			  ""label"": ""Continua CI""
			}
		 }
		},
		""description"": {
			""text"": ""Role '{{DisplayName | truncate: 30}}' has been {{ChangeType | downcase}}'""
		},
		""details"": [
		  {
			""title"": ""Change"",
			""text"": ""{{ChangeType}}""
		  }{% if Description != null and Description != """" %},
		  {
			""title"": ""Description"",
			""text"": ""{{Description | truncate: 30}}""
		  }{% endif %}
		],
		""context"": {
		  ""text"": ""Notification"",
		  ""icon"": {
			""url"": ""https://cdn.ci-vendor.example/i/ci-c-3232.png"",
			""label"": ""Continua CI""
		  }
		}
	  }

	}
  ]
}";
                // User card. All four details are always present, and the name and email fields
                // are each cut to 30 characters including the "...".
                case NotificationEventType.UserUpdated:
                    // UserName is truncated only in the description line. The main text carries it
                    // at full length, along with the untruncated FirstName, LastName and Email.
                    // The card has no link block.
                    return
@"{
  ""version"": 1,
  ""type"": ""doc"",
  ""content"": [
  {
	  ""type"": ""applicationCard"",
	  ""attrs"": {
		""text"": ""User '{{UserName}}' has been {{ChangeType | downcase}}.\nFirst Name: {{FirstName}}\nLast Name: {{LastName}}\nEmail: {{Email}}"",
		""title"": {
		  ""text"": ""{{Name}} Notification"",
		  ""user"": {
			""icon"": {
			  ""url"": ""https://cdn.ci-vendor.example/i/ci-c-3232.png"",
			  ""label"": ""Continua CI""
			}
		 }
		},
		""description"": {
			""text"": ""User '{{UserName | truncate: 30}}' has been {{ChangeType | downcase}}'""
		},
		""details"": [
		  {
			""title"": ""Change"",
			""text"": ""{{ChangeType}}""
		  },
		  {
			""title"": ""First Name"",
			""text"": ""{{FirstName | truncate: 30}}""
		  },
		  {
			""title"": ""Last Name"",
			""text"": ""{{LastName | truncate: 30}}""
		  },
		  {
			""title"": ""Email"",
			""text"": ""{{Email | truncate: 30}}""
		  }
		],
		""context"": {
		  ""text"": ""Notification"",
		  ""icon"": {
			""url"": ""https://cdn.ci-vendor.example/i/ci-c-3232.png"",
			""label"": ""Continua CI""
		  }
		}
	  }

	}
  ]
}";
                // Cleanup-start card. The date filter receives "G" as its format, and the same
                // sentence is used for both the main text and the description.
                case NotificationEventType.CleanupStarted:
                    // The card has no link block and only one detail row. Aborted changes the main
                    // text and the description, but the "Started" detail shows the start time
                    // either way.
                    return
@"{
  ""version"": 1,
  ""type"": ""doc"",
  ""content"": [
  {
	  ""type"": ""applicationCard"",
	  ""attrs"": {
		""text"": ""Cleanup {{ScopeDescription}} {% if Aborted %}was not {% endif %}started at {{Started | date: \\""G\\""}}{% if Aborted %} because another cleanup process is current running{% endif %}."",
		""title"": {
		  ""text"": ""{{Name}} Notification"",
		  ""user"": {
			""icon"": {
			  ""url"": ""https://cdn.ci-vendor.example/i/ci-c-3232.png"",
			  ""label"": ""Continua CI""
			}
		 }
		},
		""description"": {
			""text"": ""Cleanup {{ScopeDescription}} {% if Aborted %}was not {% endif %}started at {{Started | date: \\""G\\""}}{% if Aborted %} because another cleanup process is current running{% endif %}.""
		},
		""details"": [
		  {
			""title"": ""Started"",
			""text"": ""{{Started | date: \\""G\\""}}""
		  }
		],
		""context"": {
		  ""text"": ""Notification"",
		  ""icon"": {
			""url"": ""https://cdn.ci-vendor.example/i/ci-c-3232.png"",
			""label"": ""Continua CI""
		  }
		}
	  }

	}
  ]
}";
                // Cleanup-completed card. The short outcome sentence goes into the main text, and
                // the full metrics report goes into the description. Line breaks inside the
                // verbatim string become part of the rendered description, and each optional line
                // starts with its own break inside its if block, so skipped lines leave no gaps.
                case NotificationEventType.CleanupCompleted:
                    // The main text stops after Duration, and the full report goes only into the
                    // description. The Started, Completed and Duration detail rows are always
                    // present, whatever the outcome. The conditions in the description follow the
                    // same rules as the text form's metrics section.
                    return
@"{
  ""version"": 1,
  ""type"": ""doc"",
  ""content"": [
  {
	  ""type"": ""applicationCard"",
	  ""attrs"": {
		""text"": ""Cleanup {{ScopeDescription}} {% if Aborted %}aborted due to an unhandled error{% else %}completed{% if Metrics.ErrorsOccurred %} with errors{% else %} successfully{% endif %}{% endif %} at {{Completed | date: \\""G\\""}} after {{Duration}}."",
		""title"": {
		  ""text"": ""{{Name}} Notification"",
		  ""user"": {
			""icon"": {
			  ""url"": ""https://cdn.ci-vendor.example/i/ci-c-3232.png"",
			  ""label"": ""Continua CI""
			}
		 }
		},
		""description"": {
			""text"": ""Cleanup {{ScopeDescription}} {% if Aborted %}aborted due to an unhandled error{% else %}completed{% if Metrics.ErrorsOccurred %} with errors{% else %} successfully{% endif %}{% endif %} at {{Completed | date: \\""G\\""}} after {{Duration}}. {% if Aborted and ErrorMessage %}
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
Orphaned variable cleanup was successful.{% endif %}""
		},
		""details"": [
		  {
			""title"": ""Started"",
			""text"": ""{{Started | date: \\""G\\""}}""
		  },
		  {
			""title"": ""Completed"",
			""text"": ""{{Completed | date: \\""G\\""}}""
		  },
		  {
			""title"": ""Duration"",
			""text"": ""{{Duration}}""
		  }
		],
		""context"": {
		  ""text"": ""Notification"",
		  ""icon"": {
			""url"": ""https://cdn.ci-vendor.example/i/ci-c-3232.png"",
			""label"": ""Continua CI""
		  }
		}
	  }

	}
  ]
}";
                // An event with no card template yields null, which makes GetDefaultTemplate
                // return false for the card format.
                default:
                    // The text, markdown, card and panel switches all list the same events. If an
                    // event appeared in only some of them, that event would succeed in some
                    // formats and return false in the others.
                    return null;
            }
        }
        /// <summary>
        /// Returns an ADF panel template. The panel type sets the colour. Build panels share one
        /// body and substitute "###paneltype###" with string.Replace before the template is
        /// returned. The build links point to {{BuildUrl}}, {{ProjectUrl}} and
        /// {{ConfigurationUrl}}, so the event data must supply all three. All non-build panels use
        /// the fixed type "info".
        /// </summary>
        private string GetADFPanelTemplate(NotificationEventType eventType)
        {
            // Each build case again carries a full copy of the panel JSON, so a layout change has
            // to be made fourteen times. The build panels use "error", "warning", "success",
            // "note" or "info".
            switch (eventType)
            {
                // The build panels map status to panel type as follows. Blocked, Error and Failed
                // use "error". Canceled, Stopped and OnHold use "warning". Running and Completed
                // use "success". Started and Promoted use "note". Succeeded, TimeOut, Canceling
                // and Pending use "info".
                case NotificationEventType.BuildBroken:
                    // BuildBroken uses the panel type "error". For example, with Version "1.2",
                    // project "web", config "nightly", StartedBy "scheduler" and Name "Failed",
                    // the text reads "Build version 1.2 of configuration web : nightly started by
                    // scheduler has a status of Failed". The Version text node includes its
                    // trailing space, so that space is part of the link.
                    return
@"{
  ""version"": 1,
  ""type"": ""doc"",
  ""content"": [
 {
	  ""type"": ""panel"",
	  ""attrs"": {
	   ""panelType"": ""###paneltype###""
	  },
	  ""content"": [


		{
		  ""type"": ""paragraph"",
		  ""content"": [
			{
			  ""type"": ""text"",
			  ""text"": ""Build version ""
			},
			{
			  ""type"": ""text"",
			  ""text"": ""{{Version}} "",
			  ""marks"": [
				{
				  ""type"": ""link"",
				  ""attrs"": {
					""href"": ""{{BuildUrl}}""
				  }
				}
			  ]
			},
			{
			  ""type"": ""text"",
			  ""text"": ""of configuration ""
			},
			{
			  ""type"": ""text"",
			  ""text"": ""{{Project.Name}}"",
			  ""marks"": [
				{
				  ""type"": ""link"",
				  ""attrs"": {
					""href"": ""{{ProjectUrl}}""
				  }
				}
			  ]
			},
			{
			  ""type"": ""text"",
			  ""text"": "" : ""
			},
			{
			  ""type"": ""text"",
			  ""text"": ""{{ConfigName}}"",
			  ""marks"": [
				{
				  ""type"": ""link"",
				  ""attrs"": {
					""href"": ""{{ConfigurationUrl}}""
				  }
				}
			  ]
			},
			{
			  ""type"": ""text"",
			  ""text"": "" started by {{StartedBy}} has a status of {{Name}}""
			}
		  ]
		}
	  ]
	}
  ]
}".Replace("###paneltype###", "error");
                // Same panel as BuildBlocked, with the panel type "warning".
                case NotificationEventType.BuildDiscarded:
                    // BuildDiscarded uses "warning", the same type as BuildStopped and
                    // BuildPromotionCancelled. The JSON body is the same as the BuildBroken
                    // panel's.
                    return
@"{
  ""version"": 1,
  ""type"": ""doc"",
  ""content"": [
 {
	  ""type"": ""panel"",
	  ""attrs"": {
	   ""panelType"": ""###paneltype###""
	  },
	  ""content"": [


		{
		  ""type"": ""paragraph"",
		  ""content"": [
			{
			  ""type"": ""text"",
			  ""text"": ""Build version ""
			},
			{
			  ""type"": ""text"",
			  ""text"": ""{{Version}} "",
			  ""marks"": [
				{
				  ""type"": ""link"",
				  ""attrs"": {
					""href"": ""{{BuildUrl}}""
				  }
				}
			  ]
			},
			{
			  ""type"": ""text"",
			  ""text"": ""of configuration ""
			},
			{
			  ""type"": ""text"",
			  ""text"": ""{{Project.Name}}"",
			  ""marks"": [
				{
				  ""type"": ""link"",
				  ""attrs"": {
					""href"": ""{{ProjectUrl}}""
				  }
				}
			  ]
			},
			{
			  ""type"": ""text"",
			  ""text"": "" : ""
			},
			{
			  ""type"": ""text"",
			  ""text"": ""{{ConfigName}}"",
			  ""marks"": [
				{
				  ""type"": ""link"",
				  ""attrs"": {
					""href"": ""{{ConfigurationUrl}}""
				  }
				}
			  ]
			},
			{
			  ""type"": ""text"",
			  ""text"": "" started by {{StartedBy}} has a status of {{Name}}""
			}
		  ]
		}
	  ]
	}
  ]
}".Replace("###paneltype###", "warning");
                // Same panel as BuildBlocked, with the panel type "error".
                case NotificationEventType.BuildError:
                    // BuildError uses "error", as do BuildBroken and BuildFailed. The project name
                    // and the configuration name are separate link nodes, pointing to ProjectUrl
                    // and ConfigurationUrl respectively.
                    return
@"{
  ""version"": 1,
  ""type"": ""doc"",
  ""content"": [
 {
	  ""type"": ""panel"",
	  ""attrs"": {
	   ""panelType"": ""###paneltype###""
	  },
	  ""content"": [


		{
		  ""type"": ""paragraph"",
		  ""content"": [
			{
			  ""type"": ""text"",
			  ""text"": ""Build version ""
			},
			{
			  ""type"": ""text"",
			  ""text"": ""{{Version}} "",
			  ""marks"": [
				{
				  ""type"": ""link"",
				  ""attrs"": {
					""href"": ""{{BuildUrl}}""
				  }
				}
			  ]
			},
			{
			  ""type"": ""text"",
			  ""text"": ""of configuration ""
			},
			{
			  ""type"": ""text"",
			  ""text"": ""{{Project.Name}}"",
			  ""marks"": [
				{
				  ""type"": ""link"",
				  ""attrs"": {
					""href"": ""{{ProjectUrl}}""
				  }
				}
			  ]
			},
			{
			  ""type"": ""text"",
			  ""text"": "" : ""
			},
			{
			  ""type"": ""text"",
			  ""text"": ""{{ConfigName}}"",
			  ""marks"": [
				{
				  ""type"": ""link"",
				  ""attrs"": {
					""href"": ""{{ConfigurationUrl}}""
				  }
				}
			  ]
			},
			{
			  ""type"": ""text"",
			  ""text"": "" started by {{StartedBy}} has a status of {{Name}}""
			}
		  ]
		}
	  ]
	}
  ]
}".Replace("###paneltype###", "error");
                // Same panel as BuildBlocked, with the panel type "error".
                case NotificationEventType.BuildFailed:
                    // BuildFailed uses "error". The panel's only paragraph holds seven text nodes
                    // with no hardBreak, so the whole message is one line.
                    return
@"{
  ""version"": 1,
  ""type"": ""doc"",
  ""content"": [
 {
	  ""type"": ""panel"",
	  ""attrs"": {
	   ""panelType"": ""###paneltype###""
	  },
	  ""content"": [


		{
		  ""type"": ""paragraph"",
		  ""content"": [
			{
			  ""type"": ""text"",
			  ""text"": ""Build version ""
			},
			{
			  ""type"": ""text"",
			  ""text"": ""{{Version}} "",
			  ""marks"": [
				{
				  ""type"": ""link"",
				  ""attrs"": {
					""href"": ""{{BuildUrl}}""
				  }
				}
			  ]
			},
			{
			  ""type"": ""text"",
			  ""text"": ""of configuration ""
			},
			{
			  ""type"": ""text"",
			  ""text"": ""{{Project.Name}}"",
			  ""marks"": [
				{
				  ""type"": ""link"",
				  ""attrs"": {
					""href"": ""{{ProjectUrl}}""
				  }
				}
			  ]
			},
			{
			  ""type"": ""text"",
			  ""text"": "" : ""
			},
			{
			  ""type"": ""text"",
			  ""text"": ""{{ConfigName}}"",
			  ""marks"": [
				{
				  ""type"": ""link"",
				  ""attrs"": {
					""href"": ""{{ConfigurationUrl}}""
				  }
				}
			  ]
			},
			{
			  ""type"": ""text"",
			  ""text"": "" started by {{StartedBy}} has a status of {{Name}}""
			}
		  ]
		}
	  ]
	}
  ]
}".Replace("###paneltype###", "error");
                // Same panel as BuildBlocked, with the panel type "success".
                case NotificationEventType.BuildFixed:
                    // BuildFixed uses "success", the same type as BuildSuccess.
                    return
@"{
  ""version"": 1,
  ""type"": ""doc"",
  ""content"": [
 {
	  ""type"": ""panel"",
	  ""attrs"": {
	   ""panelType"": ""###paneltype###""
	  },
	  ""content"": [


		{
		  ""type"": ""paragraph"",
		  ""content"": [
			{
			  ""type"": ""text"",
			  ""text"": ""Build version ""
			},
			{
			  ""type"": ""text"",
			  ""text"": ""{{Version}} "",
			  ""marks"": [
				{
				  ""type"": ""link"",
				  ""attrs"": {
					""href"": ""{{BuildUrl}}""
				  }
				}
			  ]
			},
			{
			  ""type"": ""text"",
			  ""text"": ""of configuration ""
			},
			{
			  ""type"": ""text"",
			  ""text"": ""{{Project.Name}}"",
			  ""marks"": [
				{
				  ""type"": ""link"",
				  ""attrs"": {
					""href"": ""{{ProjectUrl}}""
				  }
				}
			  ]
			},
			{
			  ""type"": ""text"",
			  ""text"": "" : ""
			},
			{
			  ""type"": ""text"",
			  ""text"": ""{{ConfigName}}"",
			  ""marks"": [
				{
				  ""type"": ""link"",
				  ""attrs"": {
					""href"": ""{{ConfigurationUrl}}""
				  }
				}
			  ]
			},
			{
			  ""type"": ""text"",
			  ""text"": "" started by {{StartedBy}} has a status of {{Name}}""
			}
		  ]
		}
	  ]
	}
  ]
}".Replace("###paneltype###", "success");
                // Same panel as BuildBlocked, with the panel type "note".
                case NotificationEventType.BuildInit:
                    // BuildInit uses "note", a type it shares only with BuildAwaitingPromotion.
                    return
@"{
  ""version"": 1,
  ""type"": ""doc"",
  ""content"": [
 {
	  ""type"": ""panel"",
	  ""attrs"": {
	   ""panelType"": ""###paneltype###""
	  },
	  ""content"": [


		{
		  ""type"": ""paragraph"",
		  ""content"": [
			{
			  ""type"": ""text"",
			  ""text"": ""Build version ""
			},
			{
			  ""type"": ""text"",
			  ""text"": ""{{Version}} "",
			  ""marks"": [
				{
				  ""type"": ""link"",
				  ""attrs"": {
					""href"": ""{{BuildUrl}}""
				  }
				}
			  ]
			},
			{
			  ""type"": ""text"",
			  ""text"": ""of configuration ""
			},
			{
			  ""type"": ""text"",
			  ""text"": ""{{Project.Name}}"",
			  ""marks"": [
				{
				  ""type"": ""link"",
				  ""attrs"": {
					""href"": ""{{ProjectUrl}}""
				  }
				}
			  ]
			},
			{
			  ""type"": ""text"",
			  ""text"": "" : ""
			},
			{
			  ""type"": ""text"",
			  ""text"": ""{{ConfigName}}"",
			  ""marks"": [
				{
				  ""type"": ""link"",
				  ""attrs"": {
					""href"": ""{{ConfigurationUrl}}""
				  }
				}
			  ]
			},
			{
			  ""type"": ""text"",
			  ""text"": "" started by {{StartedBy}} has a status of {{Name}}""
			}
		  ]
		}
	  ]
	}
  ]
}".Replace("###paneltype###", "note");
                // Same panel as BuildBlocked, with the panel type "info".
                case NotificationEventType.BuildQueued:
                    // BuildQueued uses "info". That is also the fixed type of every non-build
                    // panel, so a queued build has the same panel colour as, for example, a
                    // project update.
                    return
@"{
  ""version"": 1,
  ""type"": ""doc"",
  ""content"": [
 {
	  ""type"": ""panel"",
	  ""attrs"": {
	   ""panelType"": ""###paneltype###""
	  },
	  ""content"": [


		{
		  ""type"": ""paragraph"",
		  ""content"": [
			{
			  ""type"": ""text"",
			  ""text"": ""Build version ""
			},
			{
			  ""type"": ""text"",
			  ""text"": ""{{Version}} "",
			  ""marks"": [
				{
				  ""type"": ""link"",
				  ""attrs"": {
					""href"": ""{{BuildUrl}}""
				  }
				}
			  ]
			},
			{
			  ""type"": ""text"",
			  ""text"": ""of configuration ""
			},
			{
			  ""type"": ""text"",
			  ""text"": ""{{Project.Name}}"",
			  ""marks"": [
				{
				  ""type"": ""link"",
				  ""attrs"": {
					""href"": ""{{ProjectUrl}}""
				  }
				}
			  ]
			},
			{
			  ""type"": ""text"",
			  ""text"": "" : ""
			},
			{
			  ""type"": ""text"",
			  ""text"": ""{{ConfigName}}"",
			  ""marks"": [
				{
				  ""type"": ""link"",
				  ""attrs"": {
					""href"": ""{{ConfigurationUrl}}""
				  }
				}
			  ]
			},
			{
			  ""type"": ""text"",
			  ""text"": "" started by {{StartedBy}} has a status of {{Name}}""
			}
		  ]
		}
	  ]
	}
  ]
}".Replace("###paneltype###", "info");
                // Same panel as BuildBlocked, with the panel type "info".
                case NotificationEventType.BuildStarted:
                    // BuildStarted uses "info", the same as BuildQueued, BuildPromoted and
                    // BuildStageRequeued.
                    return
@"{
  ""version"": 1,
  ""type"": ""doc"",
  ""content"": [
 {
	  ""type"": ""panel"",
	  ""attrs"": {
	   ""panelType"": ""###paneltype###""
	  },
	  ""content"": [


		{
		  ""type"": ""paragraph"",
		  ""content"": [
			{
			  ""type"": ""text"",
			  ""text"": ""Build version ""
			},
			{
			  ""type"": ""text"",
			  ""text"": ""{{Version}} "",
			  ""marks"": [
				{
				  ""type"": ""link"",
				  ""attrs"": {
					""href"": ""{{BuildUrl}}""
				  }
				}
			  ]
			},
			{
			  ""type"": ""text"",
			  ""text"": ""of configuration ""
			},
			{
			  ""type"": ""text"",
			  ""text"": ""{{Project.Name}}"",
			  ""marks"": [
				{
				  ""type"": ""link"",
				  ""attrs"": {
					""href"": ""{{ProjectUrl}}""
				  }
				}
			  ]
			},
			{
			  ""type"": ""text"",
			  ""text"": "" : ""
			},
			{
			  ""type"": ""text"",
			  ""text"": ""{{ConfigName}}"",
			  ""marks"": [
				{
				  ""type"": ""link"",
				  ""attrs"": {
					""href"": ""{{ConfigurationUrl}}""
				  }
				}
			  ]
			},
			{
			  ""type"": ""text"",
			  ""text"": "" started by {{StartedBy}} has a status of {{Name}}""
			}
		  ]
		}
	  ]
	}
  ]
}".Replace("###paneltype###", "info");
                // Same panel as BuildBlocked, with the panel type "warning".
                case NotificationEventType.BuildStopped:
                    // BuildStopped uses "warning". Name supplies the status word at the end of the
                    // sentence, while the colour depends only on this case.
                    return
@"{
  ""version"": 1,
  ""type"": ""doc"",
  ""content"": [
 {
	  ""type"": ""panel"",
	  ""attrs"": {
	   ""panelType"": ""###paneltype###""
	  },
	  ""content"": [


		{
		  ""type"": ""paragraph"",
		  ""content"": [
			{
			  ""type"": ""text"",
			  ""text"": ""Build version ""
			},
			{
			  ""type"": ""text"",
			  ""text"": ""{{Version}} "",
			  ""marks"": [
				{
				  ""type"": ""link"",
				  ""attrs"": {
					""href"": ""{{BuildUrl}}""
				  }
				}
			  ]
			},
			{
			  ""type"": ""text"",
			  ""text"": ""of configuration ""
			},
			{
			  ""type"": ""text"",
			  ""text"": ""{{Project.Name}}"",
			  ""marks"": [
				{
				  ""type"": ""link"",
				  ""attrs"": {
					""href"": ""{{ProjectUrl}}""
				  }
				}
			  ]
			},
			{
			  ""type"": ""text"",
			  ""text"": "" : ""
			},
			{
			  ""type"": ""text"",
			  ""text"": ""{{ConfigName}}"",
			  ""marks"": [
				{
				  ""type"": ""link"",
				  ""attrs"": {
					""href"": ""{{ConfigurationUrl}}""
				  }
				}
			  ]
			},
			{
			  ""type"": ""text"",
			  ""text"": "" started by {{StartedBy}} has a status of {{Name}}""
			}
		  ]
		}
	  ]
	}
  ]
}".Replace("###paneltype###", "warning");
                // Same panel as BuildBlocked, with the panel type "success".
                case NotificationEventType.BuildSuccess:
                    // BuildSuccess uses "success". Apart from the Replace argument, the string is
                    // identical to every other build panel.
                    return
@"{
  ""version"": 1,
  ""type"": ""doc"",
  ""content"": [
 {
	  ""type"": ""panel"",
	  ""attrs"": {
	   ""panelType"": ""###paneltype###""
	  },
	  ""content"": [


		{
		  ""type"": ""paragraph"",
		  ""content"": [
			{
			  ""type"": ""text"",
			  ""text"": ""Build version ""
			},
			{
			  ""type"": ""text"",
			  ""text"": ""{{Version}} "",
			  ""marks"": [
				{
				  ""type"": ""link"",
				  ""attrs"": {
					""href"": ""{{BuildUrl}}""
				  }
				}
			  ]
			},
			{
			  ""type"": ""text"",
			  ""text"": ""of configuration ""
			},
			{
			  ""type"": ""text"",
			  ""text"": ""{{Project.Name}}"",
			  ""marks"": [
				{
				  ""type"": ""link"",
				  ""attrs"": {
					""href"": ""{{ProjectUrl}}""
				  }
				}
			  ]
			},
			{
			  ""type"": ""text"",
			  ""text"": "" : ""
			},
			{
			  ""type"": ""text"",
			  ""text"": ""{{ConfigName}}"",
			  ""marks"": [
				{
				  ""type"": ""link"",
				  ""attrs"": {
					""href"": ""{{ConfigurationUrl}}""
				  }
				}
			  ]
			},
			{
			  ""type"": ""text"",
			  ""text"": "" started by {{StartedBy}} has a status of {{Name}}""
			}
		  ]
		}
	  ]
	}
  ]
}".Replace("###paneltype###", "success");
                // Same panel as BuildBlocked, with the panel type "note".
                case NotificationEventType.BuildAwaitingPromotion:
                    // BuildAwaitingPromotion uses "note", the same as BuildInit.
                    return
@"{
  ""version"": 1,
  ""type"": ""doc"",
  ""content"": [
 {
	  ""type"": ""panel"",
	  ""attrs"": {
	   ""panelType"": ""###paneltype###""
	  },
	  ""content"": [


		{
		  ""type"": ""paragraph"",
		  ""content"": [
			{
			  ""type"": ""text"",
			  ""text"": ""Build version ""
			},
			{
			  ""type"": ""text"",
			  ""text"": ""{{Version}} "",
			  ""marks"": [
				{
				  ""type"": ""link"",
				  ""attrs"": {
					""href"": ""{{BuildUrl}}""
				  }
				}
			  ]
			},
			{
			  ""type"": ""text"",
			  ""text"": ""of configuration ""
			},
			{
			  ""type"": ""text"",
			  ""text"": ""{{Project.Name}}"",
			  ""marks"": [
				{
				  ""type"": ""link"",
				  ""attrs"": {
					""href"": ""{{ProjectUrl}}""
				  }
				}
			  ]
			},
			{
			  ""type"": ""text"",
			  ""text"": "" : ""
			},
			{
			  ""type"": ""text"",
			  ""text"": ""{{ConfigName}}"",
			  ""marks"": [
				{
				  ""type"": ""link"",
				  ""attrs"": {
					""href"": ""{{ConfigurationUrl}}""
				  }
				}
			  ]
			},
			{
			  ""type"": ""text"",
			  ""text"": "" started by {{StartedBy}} has a status of {{Name}}""
			}
		  ]
		}
	  ]
	}
  ]
}".Replace("###paneltype###", "note");
                // Same panel as BuildBlocked, with the panel type "info".
                case NotificationEventType.BuildPromoted:
                    // BuildPromoted uses "info".
                    return
@"{
  ""version"": 1,
  ""type"": ""doc"",
  ""content"": [
 {
	  ""type"": ""panel"",
	  ""attrs"": {
	   ""panelType"": ""###paneltype###""
	  },
	  ""content"": [


		{
		  ""type"": ""paragraph"",
		  ""content"": [
			{
			  ""type"": ""text"",
			  ""text"": ""Build version ""
			},
			{
			  ""type"": ""text"",
			  ""text"": ""{{Version}} "",
			  ""marks"": [
				{
				  ""type"": ""link"",
				  ""attrs"": {
					""href"": ""{{BuildUrl}}""
				  }
				}
			  ]
			},
			{
			  ""type"": ""text"",
			  ""text"": ""of configuration ""
			},
			{
			  ""type"": ""text"",
			  ""text"": ""{{Project.Name}}"",
			  ""marks"": [
				{
				  ""type"": ""link"",
				  ""attrs"": {
					""href"": ""{{ProjectUrl}}""
				  }
				}
			  ]
			},
			{
			  ""type"": ""text"",
			  ""text"": "" : ""
			},
			{
			  ""type"": ""text"",
			  ""text"": ""{{ConfigName}}"",
			  ""marks"": [
				{
				  ""type"": ""link"",
				  ""attrs"": {
					""href"": ""{{ConfigurationUrl}}""
				  }
				}
			  ]
			},
			{
			  ""type"": ""text"",
			  ""text"": "" started by {{StartedBy}} has a status of {{Name}}""
			}
		  ]
		}
	  ]
	}
  ]
}".Replace("###paneltype###", "info");
                // Same panel as BuildBlocked, with the panel type "warning".
                case NotificationEventType.BuildPromotionCancelled:
                    // BuildPromotionCancelled uses "warning".
                    return
@"{
  ""version"": 1,
  ""type"": ""doc"",
  ""content"": [
 {
	  ""type"": ""panel"",
	  ""attrs"": {
	   ""panelType"": ""###paneltype###""
	  },
	  ""content"": [


		{
		  ""type"": ""paragraph"",
		  ""content"": [
			{
			  ""type"": ""text"",
			  ""text"": ""Build version ""
			},
			{
			  ""type"": ""text"",
			  ""text"": ""{{Version}} "",
			  ""marks"": [
				{
				  ""type"": ""link"",
				  ""attrs"": {
					""href"": ""{{BuildUrl}}""
				  }
				}
			  ]
			},
			{
			  ""type"": ""text"",
			  ""text"": ""of configuration ""
			},
			{
			  ""type"": ""text"",
			  ""text"": ""{{Project.Name}}"",
			  ""marks"": [
				{
				  ""type"": ""link"",
				  ""attrs"": {
					""href"": ""{{ProjectUrl}}""
				  }
				}
			  ]
			},
			{
			  ""type"": ""text"",
			  ""text"": "" : ""
			},
			{
			  ""type"": ""text"",
			  ""text"": ""{{ConfigName}}"",
			  ""marks"": [
				{
				  ""type"": ""link"",
				  ""attrs"": {
					""href"": ""{{ConfigurationUrl}}""
				  }
				}
			  ]
			},
			{
			  ""type"": ""text"",
			  ""text"": "" started by {{StartedBy}} has a status of {{Name}}""
			}
		  ]
		}
	  ]
	}
  ]
}".Replace("###paneltype###", "warning");
                // Same panel as BuildBlocked, with the panel type "info".
                case NotificationEventType.BuildStageRequeued:
                    // BuildStageRequeued uses "info". After Replace, no build panel returned by
                    // this method still contains the panel-type marker.
                    return
@"{
  ""version"": 1,
  ""type"": ""doc"",
  ""content"": [
 {
	  ""type"": ""panel"",
	  ""attrs"": {
	   ""panelType"": ""###paneltype###""
	  },
	  ""content"": [


		{
		  ""type"": ""paragraph"",
		  ""content"": [
			{
			  ""type"": ""text"",
			  ""text"": ""Build version ""
			},
			{
			  ""type"": ""text"",
			  ""text"": ""{{Version}} "",
			  ""marks"": [
				{
				  ""type"": ""link"",
				  ""attrs"": {
					""href"": ""{{BuildUrl}}""
				  }
				}
			  ]
			},
			{
			  ""type"": ""text"",
			  ""text"": ""of configuration ""
			},
			{
			  ""type"": ""text"",
			  ""text"": ""{{Project.Name}}"",
			  ""marks"": [
				{
				  ""type"": ""link"",
				  ""attrs"": {
					""href"": ""{{ProjectUrl}}""
				  }
				}
			  ]
			},
			{
			  ""type"": ""text"",
			  ""text"": "" : ""
			},
			{
			  ""type"": ""text"",
			  ""text"": ""{{ConfigName}}"",
			  ""marks"": [
				{
				  ""type"": ""link"",
				  ""attrs"": {
					""href"": ""{{ConfigurationUrl}}""
				  }
				}
			  ]
			},
			{
			  ""type"": ""text"",
			  ""text"": "" started by {{StartedBy}} has a status of {{Name}}""
			}
		  ]
		}
	  ]
	}
  ]
}".Replace("###paneltype###", "info");
                // Configuration panel. The optional line is a hardBreak node followed by a text
                // node, and its leading comma is inside the if block, so the paragraph's content
                // array stays valid when Description is blank.
                case NotificationEventType.ConfigurationUpdated:
                    // The project name is linked to {{ProjectUrl}} and DisplayName to
                    // {{ConfigurationUrl}}, so both URLs have to be in the event data. Unlike the
                    // configuration card, the description here is not truncated.
                    return
@"{
  ""version"": 1,
  ""type"": ""doc"",
  ""content"": [
 {
	  ""type"": ""panel"",
	  ""attrs"": {
	   ""panelType"": ""info""
	  },
	  ""content"": [


		{
		  ""type"": ""paragraph"",
		  ""content"": [
			{
			  ""type"": ""text"",
			  ""text"": ""Configuration ""
			},
			{
			  ""type"": ""text"",
			  ""text"": ""'{{Project.Name}}"",
			  ""marks"": [
				{
				  ""type"": ""link"",
				  ""attrs"": {
					""href"": ""{{ProjectUrl}}""
				  }
				}
			  ]
			},
			{
			  ""type"": ""text"",
			  ""text"": "" : ""
			},
			{
			  ""type"": ""text"",
			  ""text"": ""{{DisplayName}}"",
			  ""marks"": [
				{
				  ""type"": ""link"",
				  ""attrs"": {
					""href"": ""{{ConfigurationUrl}}""
				  }
				}
			  ]
			},
			{
			  ""type"": ""text"",
			  ""text"": "" has been {{ChangeType | downcase}}.""
			}{% if Description != null and Description != """" %},
			{
			  ""type"": ""hardBreak""
			},
			{
			  ""type"": ""text"",
			  ""text"": ""Configuration Description: {{Description}}.""
			}{% endif %}
		  ]
		}
	  ]
	}
  ]
}";
                // Group panel. Each optional line, Members and Description, adds a hardBreak node
                // and a text node together, each group with its leading comma inside its own
                // condition. Members appear only when MemberCount is above zero.
                case NotificationEventType.GroupUpdated:
                    // The count label here reads "Member Count:", while the text and markdown
                    // forms say "Number of Members:". MemberList is not truncated. The Description
                    // line here has no closing full stop, unlike the project and role panels.
                    return
@"{
  ""version"": 1,
  ""type"": ""doc"",
  ""content"": [
 {
	  ""type"": ""panel"",
	  ""attrs"": {
	   ""panelType"": ""info""
	  },
	  ""content"": [
		{
		  ""type"": ""paragraph"",
		  ""content"": [
			{
			  ""type"": ""text"",
			  ""text"": ""Group '{{DisplayName}}' has been {{ChangeType | downcase}}.""
			},
			{
			  ""type"": ""hardBreak""
			},
			{
			  ""type"": ""text"",
			  ""text"": ""Member Count: {{MemberCount}}""
		    }
			{% if MemberCount > 0 %},
		    {
			  ""type"": ""hardBreak""
			},
			{
			  ""type"": ""text"",
			  ""text"": ""Members: {{MemberList}}""
		    }
			{% endif %}{% if Description != null and Description != """" %},
			{
			  ""type"": ""hardBreak""
			},
			{
			  ""type"": ""text"",
			  ""text"": ""Group Description: {{Description}}""
			}{% endif %}
		  ]
		}
	  ]
	}
  ]
}";
                // Event log panel. It always shows Detail, on a second line after a hardBreak
                // node.
                case NotificationEventType.NewEventLogMessage:
                    // The event log panel shows Detail, while the card's details row shows
                    // Summary. A panel and a card for the same event can therefore show different
                    // text.
                    return
@"{
  ""version"": 1,
  ""type"": ""doc"",
  ""content"": [
 {
	  ""type"": ""panel"",
	  ""attrs"": {
	   ""panelType"": ""info""
	  },
	  ""content"": [
		{
		  ""type"": ""paragraph"",
		  ""content"": [
			{
			  ""type"": ""text"",
			  ""text"": ""A new event has been added to the event log""
			},
			{
			  ""type"": ""hardBreak""
			},
			{
			  ""type"": ""text"",
			  ""text"": ""Details: {{Detail}}.""
			}
		  ]
		}
	  ]
	}
  ]
}";
                // Project panel. The Description line and its break are added only for a non-blank
                // Description.
                case NotificationEventType.ProjectUpdated:
                    // The project panel has no link marks, unlike the configuration panel, so it
                    // needs no URL fields. The Description text is not truncated.
                    return
@"{
  ""version"": 1,
  ""type"": ""doc"",
  ""content"": [
 {
	  ""type"": ""panel"",
	  ""attrs"": {
	   ""panelType"": ""info""
	  },
	  ""content"": [
		{
		  ""type"": ""paragraph"",
		  ""content"": [
			{
			  ""type"": ""text"",
			  ""text"": ""Project '{{DisplayName}}' has been {{ChangeType | downcase}}.""
			}
			{% if Description != null and Description != """" %},
			{
			  ""type"": ""hardBreak""
			},
			{
			  ""type"": ""text"",
			  ""text"": ""Project Description: {{Description}}.""
			}{% endif %}
		  ]
		}
	  ]
	}
  ]
}";
                // Role panel. The Description line and its break are added only for a non-blank
                // Description.
                case NotificationEventType.RoleUpdated:
                    // The role panel has the same structure as the project panel: one sentence,
                    // plus an optional break and a Description line with no truncation.
                    return
@"{
  ""version"": 1,
  ""type"": ""doc"",
  ""content"": [
 {
	  ""type"": ""panel"",
	  ""attrs"": {
	   ""panelType"": ""info""
	  },
	  ""content"": [
		{
		  ""type"": ""paragraph"",
		  ""content"": [
			{
			  ""type"": ""text"",
			  ""text"": ""Role '{{DisplayName}}' has been {{ChangeType | downcase}}.""
			}
			{% if Description != null and Description != """" %},
			{
			  ""type"": ""hardBreak""
			},
			{
			  ""type"": ""text"",
			  ""text"": ""Role Description: {{Description}}.""
			}{% endif %}
		  ]
		}
	  ]
	}
  ]
}";
                // User panel. Its four lines are fixed, and each line after the first is separated
                // by a hardBreak node.
                case NotificationEventType.UserUpdated:
                    // Each of the four user lines ends with a full stop added by the template.
                    // None is truncated, unlike the card's 30-character limit on the name and
                    // email fields.
                    return
@"{
  ""version"": 1,
  ""type"": ""doc"",
  ""content"": [
 {
	  ""type"": ""panel"",
	  ""attrs"": {
	   ""panelType"": ""info""
	  },
	  ""content"": [
		{
		  ""type"": ""paragraph"",
		  ""content"": [
			{
			  ""type"": ""text"",
			  ""text"": ""User '{{UserName}}' has been {{ChangeType | downcase}}.""
			},
			{
			  ""type"": ""hardBreak""
			},
			{
			  ""type"": ""text"",
			  ""text"": ""First Name: {{FirstName}}.""
			},
			{
			  ""type"": ""hardBreak""
			},
			{
			  ""type"": ""text"",
			  ""text"": ""Last Name: {{LastName}}.""
			},
			{
			  ""type"": ""hardBreak""
			},
			{
			  ""type"": ""text"",
			  ""text"": ""Email: {{Email}}.""
			}
		  ]
		}
	  ]
	}
  ]
}";
                // Cleanup-start panel. The start time is printed twice: once in the sentence and
                // once on its own line.
                case NotificationEventType.CleanupStarted:
                    // The panel type stays "info" even when Aborted is true, so a cleanup that was
                    // not started gets the same panel colour as one that started.
                    return
@"{
  ""version"": 1,
  ""type"": ""doc"",
  ""content"": [
 {
	  ""type"": ""panel"",
	  ""attrs"": {
	   ""panelType"": ""info""
	  },
	  ""content"": [
		{
		  ""type"": ""paragraph"",
		  ""content"": [
			{
			  ""type"": ""text"",
			  ""text"": ""Cleanup {{ScopeDescription}} {% if Aborted %}was not {% endif %}started at {{Started | date: \\""G\\""}}{% if Aborted %} because another cleanup process is current running{% endif %}.""
			},
			{
			  ""type"": ""hardBreak""
			},
			{
			  ""type"": ""text"",
			  ""text"": ""Started: {{Started | date: \\""G\\""}}.""
			}
		  ]
		}
	  ]
	}
  ]
}";
                // Cleanup-completed panel. Unlike the other forms, the opening sentence here does
                // not add "with errors" or "successfully" after "completed". The Started,
                // Completed and Duration text nodes that follow have no hardBreak nodes between
                // them, so they render on one line.
                case NotificationEventType.CleanupCompleted:
                    // The panel type is fixed at "info", whatever the values of Aborted or
                    // ErrorsOccurred. Within the long text node, the error and count lines follow
                    // the same conditions as the text form. Only the opening sentence's outcome
                    // wording differs.
                    return
@"{
  ""version"": 1,
  ""type"": ""doc"",
  ""content"": [
 {
	  ""type"": ""panel"",
	  ""attrs"": {
	   ""panelType"": ""info""
	  },
	  ""content"": [
		{
		  ""type"": ""paragraph"",
		  ""content"": [
			{
			  ""type"": ""text"",
			  ""text"": ""Cleanup {{ScopeDescription}} {% if Aborted %}aborted due to an unhandled error{% else %}completed{% endif %} at {{Completed | date: \\""G\\""}} after {{Duration}}. {% if Aborted and ErrorMessage %}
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
Orphaned variable cleanup was successful.{% endif %}""
			},
			{
			  ""type"": ""hardBreak""
			},
			{
			  ""type"": ""text"",
			  ""text"": ""Started: {{Started | date: \\""G\\""}}.""
			},
			{
			  ""type"": ""text"",
			  ""text"": ""Completed: {{Completed | date: \\""G\\""}}.""
			},
			{
			  ""type"": ""text"",
			  ""text"": ""Duration: {{Duration}}.""
			}
		  ]
		}
	  ]
	}
  ]
}";

                // An event with no panel template yields null, which makes GetDefaultTemplate
                // return false for the panel format.
                default:
                    // Returning null here keeps the panel format's set of supported events the
                    // same as the other three formats, since all four switches list the same
                    // events.
                    return null;
            }
        }

        /// <summary>
        /// Looks up the built-in template for a format name and event. It returns false, with
        /// template set to null, when the format name is not in TemplateFormats or when that format
        /// has no template for the event. It returns true only when a non-null template was found.
        /// </summary>
        public bool GetDefaultTemplate(string templateType, NotificationEventType eventType, out string template)
        {
            // The out parameter is set to null first so that every false return leaves it null.
            template = null;
            // The format name is checked against the shared list, so only the four names above get
            // past this point.
            if (!TemplateFormats.Contains(templateType))
            {
                // An unrecognised name such as "Html" exits here before any lookup runs. A null
                // templateType is also rejected here, because the list holds no null entry.
                return false;
            }

            // The switch lists the same four constants as TemplateFormats. A name added to the
            // list without a matching case here would pass the check, match no case and return
            // false with template still null.
            switch (templateType)
            {
                // The text and markdown lookups return identical strings for every event, so these
                // two keys give the same template.
                case TextMessage:
                    template = GetTextTemplate(eventType);
                    break;
                case MarkDownMessage:
                    template = GetMarkDownTemplate(eventType);
                    break;
                // Build cards come back with the lozenge appearance already filled in, so the
                // caller only has to render the Liquid fields.
                case ADFCardMessage:
                    template = GetADFCardTemplate(eventType);
                    break;
                // Build panels come back with the panel type already substituted, and non-build
                // panels always use "info".
                case ADFPanelMessage:
                    template = GetADFPanelTemplate(eventType);
                    break;
            }
            // A recognised format can still give false here, because the lookup methods return
            // null for any event they do not list.
            return template != null;
        }
        /// <summary>
        /// Returns the shared static list itself, so a caller that modifies the list changes the
        /// formats GetDefaultTemplate accepts.
        /// </summary>
        public IList<string> GetTemplateFormats()
        {
            // The field is public and static, so the list returned here is also reachable directly
            // as StrideTemplateProvider.TemplateFormats. Both paths see the same contents for
            // every instance of the provider.
            return TemplateFormats;
        }
    }
}
