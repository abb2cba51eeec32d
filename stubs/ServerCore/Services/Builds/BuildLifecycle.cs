// Stand-in for the server core: the lifecycle of a queued build, run with no agent. The build moves through its
// states, recording each in its log and status history; for each build event the configuration's event handlers run
// through the event handler host (stubs/ServerCore.EventHandlers), and the subscribers to the build's notifications
// are sent them through the notification plug-ins (stubs/ServerCore.Notifications).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Continua.API.Notifications;
using Continua.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.API.EventHandlers;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Enums;
using Continua.Modules.Builds.EventHandlers;
using Continua.Modules.Builds.EventHandlers.Arguments;
using Continua.Server.Extensions;
using Continua.Server.Notifications;
using Continua.ServerCore.EventHandlers;
using Continua.Shared.Data;
using Continua.Shared.Logging;
using Continua.Stepping.Common;

namespace Continua.Server.Services
{
	internal class BuildLifecycle
	{
		private readonly BuildServerData _data;
		private readonly BuildEventHandlerHost _host;
		private readonly Table<PublisherDTO> _publishers;
		private readonly Table<SubscriptionDTO> _subscriptions;
		private readonly MembershipService _membership;
		private readonly NotificationManager _notifications;
		private readonly ILogger _log;

		public BuildLifecycle(DataStore store, MembershipService membership, ILogger log)
		{
			_data = store.Builds;
			_host = new BuildEventHandlerHost(_data);
			_host.RaisingEvent += OnBuildEvent;
			_publishers = store.Table<PublisherDTO>();
			_subscriptions = store.Table<SubscriptionDTO>();
			_membership = membership;
			_notifications = new NotificationManager(ExtensionRegistry.Current.PlugIns, new NotificationLogger());
			_log = log;
		}

		/// <summary>
		/// Creates a build of the configuration with the given variable values and runs it in the background.
		/// </summary>
		public Build Queue(Configuration configuration, BuildPriority priority, string comment, IDictionary<string, string> variables, string startedBy, string clientIpAddress)
		{
			var folder = Path.Combine(Path.GetTempPath(), "Continua.Builds", Guid.NewGuid().ToString("N"));
			var build = _data.CreateBuild(configuration, Path.Combine(folder, "Workspace"), Path.Combine(folder, "Artifacts"));
			lock (configuration)
			{
				build.BuildNumber = configuration.NextBuildNumber++;
			}
			build.Version = "1.0." + build.BuildNumber;
			build.Priority = priority;
			build.StartComment = comment;
			build.StartedBy = startedBy;
			build.StartedFromIPAddress = clientIpAddress;
			foreach (var variable in variables ?? new Dictionary<string, string>())
			{
				if (build.Variables.TryGetValue(variable.Key, out var existing))
				{
					existing.Value = variable.Value;
				}
				else
				{
					build.Variables[variable.Key] = new BuildVariable(variable.Key, variable.Value);
				}
			}
			Task.Run(() => Run(build));
			return build;
		}

		private void Run(Build build)
		{
			try
			{
				_host.RunBuild(build);
			}
			catch (Exception e)
			{
				_log.Error("Builds", "Build {0} failed: {1}", build.Id, e.Message);
				build.Log.Add(new Message(MessageStatusType.Error, "The build failed: {0}", e.Message));
				build.Result = Result.Error;
			}

			build.Finished = DateTime.UtcNow;
			if (build.IsStopRequested)
			{
				SetState(build, BuildState.Cancelled, NotificationEventType.BuildStopped);
			}
			else if (build.Result == Result.Success || build.Result == Result.Warning)
			{
				SetState(build, build.Result == Result.Success ? BuildState.Successful : BuildState.SucceededWithErrors, NotificationEventType.BuildSuccess);
			}
			else if (build.Result == Result.Error)
			{
				SetState(build, BuildState.Error, NotificationEventType.BuildError);
			}
			else
			{
				SetState(build, BuildState.Failed, NotificationEventType.BuildFailed);
			}
		}

		private void OnBuildEvent(Build build, BuildEventType buildEventType, BuildEventArgs buildEventArgs)
		{
			if (buildEventType == BuildEventType.OnBeforeBuildQueued)
			{
				SetState(build, BuildState.Queued, NotificationEventType.BuildQueued);
			}
			else if (buildEventType == BuildEventType.OnBeforeBuildStart)
			{
				SetState(build, BuildState.Initialising, NotificationEventType.BuildInit);
			}
			else if (buildEventType == BuildEventType.OnAfterBuildStarted)
			{
				build.Started = DateTime.UtcNow;
				SetState(build, BuildState.Building, NotificationEventType.BuildStarted);
			}
			else if (buildEventType == BuildEventType.OnBeforeStageStart)
			{
				var stageArgs = (BeforeStageStartEventArgs)buildEventArgs;
				var definition = build.Configuration.Stages.First(s => s.EditId == stageArgs.StageDefinitionEditId);
				lock (build.Stages)
				{
					build.Stages.Add(new StageDTO { Id = Guid.NewGuid(), DefinitionId = definition.EditId, Name = definition.Name, Order = build.Stages.Count, State = BuildState.Building, Started = DateTime.UtcNow });
				}
				build.Log.Add(new Message(MessageStatusType.Information, "Stage '{0}' started.", definition.Name));
			}
			else if (buildEventType == BuildEventType.OnStageCompleted)
			{
				StageDTO stage;
				lock (build.Stages)
				{
					stage = build.Stages.Last();
				}
				stage.Finished = DateTime.UtcNow;
				stage.Elapsed = stage.Finished.Value - stage.Started.Value;
				stage.State = buildEventArgs.CurrentResult == Result.Success || buildEventArgs.CurrentResult == Result.Warning ? BuildState.Successful : BuildState.Failed;
				build.Log.Add(new Message(MessageStatusType.Information, "Stage '{0}' finished: {1}.", stage.Name, stage.State));
			}
			else if (buildEventType == BuildEventType.OnBuildStopping)
			{
				SetState(build, BuildState.Stopping, null);
			}
		}

		private void SetState(Build build, BuildState state, NotificationEventType? notificationType)
		{
			build.State = state;
			lock (build.Stages)
			{
				build.StatusHistory.Add(new BuildStatusDTO { Date = DateTime.UtcNow, State = state, Message = "The build is " + state + "." });
			}
			build.Log.Add(new Message(MessageStatusType.Information, "Build {0}: {1}.", build.Version, state));
			if (notificationType.HasValue)
			{
				Notify(build, notificationType.Value);
			}
		}

		/// <summary>
		/// Sends the event's message to each enabled subscription to it, through its publisher: to the subscribed user, to
		/// each member of the subscribed group, or to the subscription's channel or room.
		/// </summary>
		private void Notify(Build build, NotificationEventType notificationType)
		{
			var name = notificationType.Description();
			foreach (var subscription in _subscriptions.Where(s => !s.Disabled && s.NotificationTypes != null && s.NotificationTypes.Contains(name)))
			{
				var publisher = _publishers.Get(subscription.PublisherId);
				if (publisher == null || !publisher.Enabled)
				{
					continue;
				}
				try
				{
					var plugIn = _notifications.CreatePublisher(publisher.PlugIn.Name, NotificationService.ToDictionary(publisher.PlugIn.Properties));
					var model = new BuildNotificationModel(notificationType)
					{
						Version = build.Version,
						ConfigName = build.Configuration.Name,
						Project = new ProjectModel { Name = build.Configuration.Project.Name },
						StartedBy = build.StartedBy,
						StartComment = build.StartComment,
						ChangeSets = build.Changesets.Select(c => new ChangeSetModel { Comment = c.Changeset.Comment, Branch = c.Branch, RepositoryName = _data.GetRepository(c.RepositoryId)?.Name }).ToList()
					};
					var messages = new List<INotificationMessage>();
					if (subscription.User != null || subscription.Group != null)
					{
						var userIds = subscription.User != null ? new[] { subscription.User.Id } : _membership.GetGroupById(subscription.Group.Id).Members.Select(m => m.Id);
						foreach (var user in userIds.Select(_membership.GetUserById))
						{
							messages.Add(_notifications.CreateMessage(plugIn, publisher.Id, publisher.Name, model, new User { UserName = user.UserName, FullName = user.FullName, Email = user.Email }));
						}
					}
					else
					{
						messages.Add(_notifications.CreateMessage(plugIn, publisher.Id, publisher.Name, model, null, subscription.ChannelOrRoom));
					}
					_notifications.Send(plugIn, publisher.Id, messages);
				}
				catch (Exception e)
				{
					_log.Error("Notifications", "The subscription '{0}' could not be notified of build {1}: {2}", subscription.Name, build.Id, e.Message);
				}
			}
		}
	}
}
