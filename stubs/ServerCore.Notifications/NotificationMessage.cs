// Part of the server stand-in (stubs/ServerCore.Notifications): the users and messages the server hands the
// notification plug-ins, and the models of the events (a build's, a user's or a group's change) that the templates
// render.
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
	/// A group or role (the events Group Updated and Role Updated).
	/// </summary>
	public class EntityNotificationModel : ChangeNotificationModel
	{
		public EntityNotificationModel(NotificationEventType notificationType, ChangeType changeType)
			: base(notificationType, changeType)
		{
		}

		[Description("The group's or role's description.")]
		public string Description { get; set; }

		[Description("The number of the group's members.")]
		public int MemberCount { get; set; }

		[Description("The names of the group's members, separated by commas.")]
		public string MemberList { get; set; }
	}
}
