// Part of the server stand-in (stubs/ServerCore.Notifications): the users and messages the server hands the
// notification plug-ins, and the model of a build event that the templates render.
using System;
using System.Collections.Generic;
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
		}

		public string Name => NotificationType.Description();

		public string Subject => $"Build {Version} of {Project?.Name}:{ConfigName} - {Name}";

		public NotificationEventType NotificationType { get; }

		public PrivateMessageType MessageType { get; set; }

		public string Version { get; set; }

		public string ConfigName { get; set; }

		public ProjectModel Project { get; set; }

		public string StartedBy { get; set; }

		public string StartComment { get; set; }

		public string BuildUrl { get; set; }

		public string ProjectUrl { get; set; }

		public string ConfigurationUrl { get; set; }

		public List<ChangeSetModel> ChangeSets { get; set; } = new List<ChangeSetModel>();
	}

	public class ProjectModel
	{
		public string Name { get; set; }
	}

	public class ChangeSetModel
	{
		public string Comment { get; set; }

		public string RepositoryName { get; set; }

		public string RepositoryUserName { get; set; }

		public string Branch { get; set; }
	}
}
