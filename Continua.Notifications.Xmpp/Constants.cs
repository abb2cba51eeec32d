/*
 * Holds the message templates for the XMPP notification events, with one nested class per event
 * and the template in its Text constant. Each template is a Liquid-style string. {{ }}
 * placeholders are filled from the event's model, | downcase and | date: "G" are filters, and {%
 * if %} blocks drop whole lines when a value is empty, false or zero. Most templates separate
 * lines with \n, but the cleanup-completed template uses \r\n.
 */
namespace Continua.Notifications.Xmpp
{
#pragma warning disable 1591
    public class Constants
    {

        internal class BuildGeneric
        {
            /// <summary>
            /// Every placeholder is printed unconditionally, and the status comes from Name. For
            /// example, Version 12, project Web, configuration Release, StartedBy admin and Name
            /// Success render as "Build '12' of configuration 'Web:Release' which was started by
            /// admin has a status of Success".
            /// </summary>
            internal const string Text = "Build '{{Version}}' of configuration '{{Project.Name}}:{{ConfigName}}' which was started by {{StartedBy}} has a status of {{Name}}";
        }

        internal class ConfigurationUpdated
        {
            /// <summary>
            /// ChangeType is lowercased, so "Created" renders "has been created.". The \n sits
            /// outside the description block, so a null or empty Description still leaves a
            /// trailing line break.
            /// </summary>
            internal const string Text = "Configuration '{{Project.Name}}:{{DisplayName}}' has been {{ChangeType | downcase}}.\n{% if Description != null and Description != \"\" %}Configuration Description: {{Description}}{% endif %}";
        }

        internal class GroupUpdated
        {
            /// <summary>
            /// Here each \n sits inside its block, so nothing is left dangling. With MemberCount 0
            /// the message ends at "Number of Members: 0" and no Members line follows.
            /// </summary>
            internal const string Text = "Group '{{DisplayName}}' has been {{ChangeType | downcase}}.{% if Description != null and Description != \"\" %}\nGroup Description: {{Description}}.{% endif %}\nNumber of Members: {{MemberCount}}{% if MemberCount > 0 %}\nMembers: {{MemberList}}{% endif %}";
        }

        internal class RoleUpdated
        {
            /// <summary>
            /// Has the same shape as the configuration template, so an empty Description also
            /// leaves a trailing line break.
            /// </summary>
            internal const string Text = "Role '{{DisplayName}}' has been {{ChangeType | downcase}}.\n{% if Description != null and Description != \"\" %}Role Description: {{Description}}{% endif %}";
        }

        internal class ProjectUpdated
        {
            /// <summary>
            /// Has the same shape as the role template, with the same trailing line break when
            /// Description is empty.
            /// </summary>
            internal const string Text = "Project '{{DisplayName}}' has been {{ChangeType | downcase}}.\n{% if Description != null and Description != \"\" %}Project Description: {{Description}}{% endif %}";
        }

        internal class UserUpdated
        {
            /// <summary>
            /// All four fields print unconditionally, so a missing value leaves its label followed
            /// by nothing.
            /// </summary>
            internal const string Text = "User {{UserName}} has been {{ChangeType | downcase}}.\nFirst Name: {{FirstName}}\nLast Name: {{LastName}}\nEmail: {{Email}}";
        }

        internal class NewEventLog
        {
            /// <summary>
            /// Detail is inserted as given.
            /// </summary>
            internal const string Text = "A new event has been added to the event log: {{Detail}}";
        }

        internal class CleanupStarted
        {
            /// <summary>
            /// Aborted switches both inserts. When true it renders "Cleanup X was not started at
            /// &lt;time&gt; because ...". When false it renders "Cleanup X started at
            /// &lt;time&gt;.". Started is formatted with the "G" date pattern.
            /// </summary>
            internal const string Text = "Cleanup {{ScopeDescription}} {% if Aborted %}was not {% endif %}started at {{Started | date: \"G\"}}{% if Aborted %} because another cleanup process is current running{% endif %}.";
        }

        internal class CleanupCompleted
        {
            /// <summary>
            /// The first sentence gives the outcome: aborted when Aborted is set, otherwise
            /// completed with errors or successfully depending on Metrics.ErrorsOccurred. The error
            /// section appears only when ErrorsOccurred is set, and within it each line needs its
            /// own count above zero or its own flag. The build, artifact, report, log, test,
            /// workspace and repository counts after it always print. The archived-configuration
            /// and no-builds lines are conditional.
            /// </summary>
            internal const string Text = "Cleanup {{ScopeDescription}} {% if Aborted %}aborted due to an unhandled error{% else %}completed{% if Metrics.ErrorsOccurred %} with errors{% else %} successfully{% endif %}{% endif %} at {{Completed | date: \"G\"}} after {{Duration}}. {% if Aborted and ErrorMessage %}\r\nError message: {{ErrorMessage}}{% endif %}{% if Metrics.ErrorsOccurred %}\r\nErrors occurred:{% if Metrics.BuildCleanupErrors > 0 %}\r\n{{Metrics.BuildCleanupErrors}} errors while cleaning up database.{% endif %}{% if Metrics.UnitTestCleanupErrors > 0 %}\r\n{{Metrics.UnitTestCleanupErrors}} errors while cleaning up unit tests.{% endif %}{% if Metrics.ServerWorkspaceCleanupErrors > 0 %}\r\n{{Metrics.ServerWorkspaceCleanupErrors}} errors while cleaning up server workspace.{% endif %}{% if Metrics.AgentWorkspaceCleanupErrors > 0 %}\r\n{{Metrics.AgentWorkspaceCleanupErrors}} errors while cleaning up agent workspace.{% endif %}{% if Metrics.AgentWorkspaceCleanupTimeouts > 0 %}\r\n{{Metrics.AgentWorkspaceCleanupTimeouts}} timeouts while cleaning up agent workspace.{% endif %}{% if Metrics.OrphanedChangesetsCleanupErrored %}\r\nError occurred while cleaning up orphaned changesets.{% endif %}{% if Metrics.ArchivedRepositoriesCleanupErrored %}\r\nError occurred while cleaning up archived repositories.{% endif %}{% if Metrics.OrphanedBuildFolderCleanupErrors > 0 %}\r\n{{Metrics.OrphanedBuildFolderCleanupErrors}} errors occurred while cleaning up orphaned build folders.{% endif %}{% if Metrics.PrivateMessagesForArchivedUsersCleanupErrored %}\r\nError occurred while cleaning up private messages for archived users.{% endif %}{% if Metrics.OrphanedVariableNamespaceCleanupErrored %}\r\nError occurred while cleaning up orphaned variable namespaces.{% endif %}{% if Metrics.FirstErrorMessage %}\r\nFirst error message was: {{FirstErrorMessage}}.{% endif %}{% endif %}\r\nThe cleanup ran on {{Metrics.BuildsToClean}} builds for {{Metrics.ConfigurationsToClean}} out of {{Metrics.TotalNonArchivedConfigurations}} active configurations{% if Metrics.TotalArchivedConfigurations > 0 %} and {{Metrics.TotalArchivedConfigurations}} archived configurations{% endif %}{% if Metrics.ConfigurationsNotScheduledToCleanup > 0 %}\r\n{{Metrics.ConfigurationsNotScheduledToCleanup}} configurations were not scheduled for cleanup this hour{% endif %}{% if Metrics.ConfigurationsWithoutBuilds > 0 %}\r\n{{Metrics.NonArchivedConfigurationsWithoutBuilds}} active configurations{% if Metrics.ArchivedConfigurationsWithoutBuilds > 0 %} and {{Metrics.ArchivedConfigurationsWithoutBuilds}} archived configurations{% endif %} had no builds to cleanup.{% endif %}\r\nArtifact files were cleaned up for {{Metrics.ArtifactsCleaned}} builds.\r\nReport files were cleaned up for {{Metrics.ReportsCleaned}} builds.\r\nLog files were cleaned up for {{Metrics.LogsCleaned}} builds.\r\nWorkspace files other than logs or artifacts were cleaned up for {{Metrics.OtherFilesCleaned}} builds.\r\nUnit tests  were cleaned up for {{Metrics.UnitTestsCleaned}} builds.\r\nAgent workspaces were cleaned up for {{Metrics.AgentWorkspacesCleaned}} builds.\r\n{{Metrics.BuildsCleaned}} builds were removed from the database.\r\nStatistics were cleaned up for {{Metrics.ConfigurationStatisticsCleaned}} configurations.\r\n{{Metrics.ArchivedRepositoriesCleaned}} archived repositories were cleaned up.\r\n{{Metrics.OrphanedChangesetsCleaned}} orphaned changesets  were cleaned up.\r\n{{Metrics.OrphanedBuildFoldersCleaned}} orphaned build folders were cleaned up.{% if Metrics.PrivateMessagesForArchivedUsersCleanupCompleted %}\r\nPrivate message cleanup was successful.{% endif %}{% if Metrics.OrphanedVariableNamespaceCleanupCompleted %}\r\nOrphaned variable cleanup was successful.{% endif %}";
        }
    }
#pragma warning restore 1591
}
