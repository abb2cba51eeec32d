// Part of the server stand-in (stubs/ServerCore.Notifications): the users and messages the server hands the
// notification plug-ins, and the models of the events (a build, a change the server made, an event log entry, a
// cleanup) that the templates render.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Continua.API;
using Continua.API.Notifications;

namespace Continua.Server.Notifications
{
	public class User : IUser
	{
		public string UserName { get; set; }

		public string FullName { get; set; }

		public string Email { get; set; }
	}

	public class NotificationMessage : INotificationMessage
	{
		public NotificationMessage(Guid publisherId, string publisherName)
		{
			PublisherId = publisherId;
			PublisherName = publisherName;
			CreatedTime = DateTime.UtcNow;
		}

		public string ChannelServiceName { get; set; }

		public string HtmlBody { get; set; }

		public string PlainBody { get; set; }

		public string Subject { get; set; }

		public DateTime CreatedTime { get; set; }

		public string ChannelOrRoom { get; set; }

		public string PublisherName { get; }

		public Guid PublisherId { get; }

		public INotificationModel Model { get; set; }

		public DateTime LastAttemptTime { get; set; }

		public IDictionary<string, string> Templates { get; set; } = new Dictionary<string, string>();

		public IUser User { get; set; }
	}

	/// <summary>
	/// A build that reached a stage of its lifecycle; Name is the event's description ("Build Success").
	/// </summary>
	public class BuildNotificationModel : INotificationModel
	{
		public BuildNotificationModel(NotificationEventType notificationType)
		{
			NotificationType = notificationType;
			MessageType = notificationType == NotificationEventType.BuildFailed || notificationType == NotificationEventType.BuildError ? PrivateMessageType.Error
				: notificationType == NotificationEventType.BuildStopped ? PrivateMessageType.Warning : PrivateMessageType.Info;
		}

		[Description("The event, such as Build Success.")]
		public string Name => NotificationType.Description();

		[Description("The subject of the message.")]
		public string Subject => $"Build {Version} of {Project?.Name}:{ConfigName} - {Name}";

		public NotificationEventType NotificationType { get; }

		public PrivateMessageType MessageType { get; set; }

		[Description("The build's version.")]
		public string Version { get; set; }

		[Description("The name of the build's configuration.")]
		public string ConfigName { get; set; }

		[Description("The configuration's project.")]
		public ProjectModel Project { get; set; }

		[Description("Who or what started the build.")]
		public string StartedBy { get; set; }

		[Description("The comment the build was started with.")]
		public string StartComment { get; set; }

		[Description("The address of the build's page.")]
		public string BuildUrl { get; set; }

		[Description("The address of the project's page.")]
		public string ProjectUrl { get; set; }

		[Description("The address of the configuration's page.")]
		public string ConfigurationUrl { get; set; }

		[Description("The changesets the build was started for.")]
		public List<ChangeSetModel> ChangeSets { get; set; } = new List<ChangeSetModel>();
	}

	public class ProjectModel
	{
		[Description("The project's name.")]
		public string Name { get; set; }
	}

	public class ChangeSetModel
	{
		[Description("The changeset's comment.")]
		public string Comment { get; set; }

		[Description("The name of the changeset's repository.")]
		public string RepositoryName { get; set; }

		[Description("Who made the changeset, as the repository names them.")]
		public string RepositoryUserName { get; set; }

		[Description("The changeset's branch.")]
		public string Branch { get; set; }
	}

	public enum ChangeType
	{
		Created,
		Updated,
		Deleted
	}

	/// <summary>
	/// What the server created, updated or deleted: a user, group or role (the events User, Group and Role Updated).
	/// </summary>
	public class ChangeNotificationModel : INotificationModel
	{
		public ChangeNotificationModel(NotificationEventType notificationType, ChangeType changeType)
		{
			NotificationType = notificationType;
			ChangeType = changeType;
		}

		[Description("The event, such as User Updated.")]
		public string Name => NotificationType.Description();

		[Description("The subject of the message.")]
		public string Subject => $"{Name.Split(' ')[0]} {DisplayName} has been {ChangeType.ToString().ToLowerInvariant()}";

		public NotificationEventType NotificationType { get; }

		public PrivateMessageType MessageType { get; set; }

		[Description("Created, Updated or Deleted.")]
		public ChangeType ChangeType { get; }

		[Description("The name of the user, group or role.")]
		public string DisplayName { get; set; }
	}

	public class UserNotificationModel : ChangeNotificationModel
	{
		public UserNotificationModel(ChangeType changeType)
			: base(NotificationEventType.UserUpdated, changeType)
		{
		}

		[Description("The user's name.")]
		public string UserName { get; set; }

		[Description("The user's first name.")]
		public string FirstName { get; set; }

		[Description("The user's last name.")]
		public string LastName { get; set; }

		[Description("The user's email address.")]
		public string Email { get; set; }
	}

	/// <summary>
	/// A group, role, project or configuration (the events Group, Role, Project and Configuration Updated).
	/// </summary>
	public class EntityNotificationModel : ChangeNotificationModel
	{
		public EntityNotificationModel(NotificationEventType notificationType, ChangeType changeType)
			: base(notificationType, changeType)
		{
		}

		[Description("The group's, role's, project's or configuration's description.")]
		public string Description { get; set; }

		[Description("The configuration's project.")]
		public ProjectModel Project { get; set; }

		[Description("The address of the project's page.")]
		public string ProjectUrl { get; set; }

		[Description("The address of the configuration's page.")]
		public string ConfigurationUrl { get; set; }

		[Description("The number of the group's members.")]
		public int MemberCount { get; set; }

		[Description("The names of the group's members, separated by commas.")]
		public string MemberList { get; set; }
	}

	/// <summary>
	/// An entry the server added to its event log (the event New Event Log Message).
	/// </summary>
	public class EventLogNotificationModel : INotificationModel
	{
		[Description("The event, New Event Log Message.")]
		public string Name => NotificationType.Description();

		[Description("The subject of the message.")]
		public string Subject => $"{Name}: {Category}";

		public NotificationEventType NotificationType => NotificationEventType.NewEventLogMessage;

		public PrivateMessageType MessageType { get; set; } = PrivateMessageType.Error;

		[Description("What reported the entry.")]
		public string Category { get; set; }

		[Description("The entry's message.")]
		public string Detail { get; set; }
	}

	/// <summary>
	/// A run of the cleanup policies (the events Cleanup Started and Cleanup Completed).
	/// </summary>
	public class CleanupNotificationModel : INotificationModel
	{
		public CleanupNotificationModel(NotificationEventType notificationType)
		{
			NotificationType = notificationType;
		}

		[Description("The event, such as Cleanup Completed.")]
		public string Name => NotificationType.Description();

		[Description("The subject of the message.")]
		public string Subject => $"{Name} {ScopeDescription}";

		public NotificationEventType NotificationType { get; }

		public PrivateMessageType MessageType { get; set; }

		[Description("What the cleanup ran on, such as of project 'alpha'.")]
		public string ScopeDescription { get; set; }

		[Description("Whether the cleanup was not started or did not finish.")]
		public bool Aborted { get; set; }

		[Description("When the cleanup started.")]
		public DateTime Started { get; set; }

		[Description("When the cleanup completed.")]
		public DateTime Completed { get; set; }

		[Description("How long the cleanup took.")]
		public TimeSpan Duration => Completed - Started;

		[Description("What the cleanup did.")]
		public CleanupMetrics Metrics { get; set; } = new CleanupMetrics();
	}

	/// <summary>
	/// The counts the cleanup templates show (an error count a template reads only when ErrorsOccurred is left out).
	/// This server removes builds only, with their logs, artifacts, reports and unit tests, so the counts of what it
	/// keeps nowhere stay 0.
	/// </summary>
	public class CleanupMetrics
	{
		public bool ErrorsOccurred { get; set; }

		[Description("The number of builds the cleanup ran on.")]
		public int BuildsToClean { get; set; }

		[Description("The number of configurations the cleanup ran on.")]
		public int ConfigurationsToClean { get; set; }

		[Description("The number of configurations.")]
		public int TotalNonArchivedConfigurations { get; set; }

		[Description("The number of configurations that had no builds to clean up.")]
		public int ConfigurationsWithoutBuilds { get; set; }

		public int NonArchivedConfigurationsWithoutBuilds => ConfigurationsWithoutBuilds;

		[Description("The number of builds removed.")]
		public int BuildsCleaned { get; set; }

		public int ArtifactsCleaned => BuildsCleaned;
		public int ReportsCleaned => BuildsCleaned;
		public int LogsCleaned => BuildsCleaned;
		public int UnitTestsCleaned => BuildsCleaned;
		public int TotalArchivedConfigurations { get; set; }
		public int ConfigurationsNotScheduledToCleanup { get; set; }
		public int ArchivedConfigurationsWithoutBuilds { get; set; }
		public int OtherFilesCleaned { get; set; }
		public int AgentWorkspacesCleaned { get; set; }
		public int ConfigurationStatisticsCleaned { get; set; }
		public int ArchivedRepositoriesCleaned { get; set; }
		public int OrphanedChangesetsCleaned { get; set; }
		public int OrphanedBuildFoldersCleaned { get; set; }
	}
}
