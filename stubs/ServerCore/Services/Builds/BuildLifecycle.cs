// Stand-in for the server core: the lifecycle of a queued build, run with no agent. The build moves through its
// states, recording each in its log and status history; for each build event the configuration's event handlers run
// through the event handler host (stubs/ServerCore.EventHandlers), and the event is published to the message broker,
// through which the notification service sends it to its subscribers. A finished build can have one of
// its stages run again, and the stages after it. A queued build waits while a queue condition of its configuration is
// not met.
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Continua.API.Notifications;
using Continua.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.API.EventHandlers;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Common.Expressions;
using Continua.Modules.Builds.Enums;
using Continua.Modules.Builds.EventHandlers;
using Continua.Modules.Builds.EventHandlers.Arguments;
using Continua.Server.Notifications;
using Continua.ServerCore.EventHandlers;
using Continua.Shared.Data;
using Continua.Shared.Logging;
using Continua.Shared.Messaging;
using Continua.Stepping.Common;

namespace Continua.Server.Services
{
	internal class BuildLifecycle
	{
		/// <summary>
		/// The version format of a project that sets none.
		/// </summary>
		private const string DefaultVersionFormat = "1.0.$Build.BuildNumber$";

		private readonly BuildServerData _data;
		private readonly BuildEventHandlerHost _host;
		private readonly IMessageBroker _broker;
		private readonly ILogger _log;

		public BuildLifecycle(DataStore store, IMessageBroker broker, ILogger log)
		{
			_data = store.Builds;
			_host = new BuildEventHandlerHost(_data);
			_host.RaisingEvent += OnBuildEvent;
			_broker = broker;
			_log = log;
		}

		/// <summary>
		/// Creates a build of the configuration with the given variable values and runs it in the background.
		/// </summary>
		public Build Queue(Configuration configuration, BuildPriority priority, string comment, IDictionary<string, string> variables, string startedBy, string clientIpAddress, bool skipQueueConditions)
		{
			var folder = Path.Combine(Path.GetTempPath(), "Continua.Builds", Guid.NewGuid().ToString("N"));
			var build = _data.CreateBuild(configuration, Path.Combine(folder, "Workspace"), Path.Combine(folder, "Artifacts"));
			// a configuration with a version format of its own numbers its builds itself, the others share the project's numbers
			var versionFormat = configuration.VersionFormat;
			lock (configuration.Project)
			{
				build.BuildNumber = string.IsNullOrEmpty(versionFormat) ? configuration.Project.NextBuildNumber++ : configuration.NextBuildNumber++;
			}
			build.ConfigurationVersion = configuration.CurrentVersion();
			build.StageDefinitions = StagesOf(configuration);
			build.Priority = priority;
			build.StartComment = comment;
			build.StartedBy = startedBy;
			build.StartedFromIPAddress = clientIpAddress;
			build.SkipConditions = skipQueueConditions;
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
			var format = string.IsNullOrEmpty(versionFormat) ? configuration.Project.VersionFormat : versionFormat;
			build.Version = build.Expand(string.IsNullOrEmpty(format) ? DefaultVersionFormat : format);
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
			Finish(build);
		}

		/// <summary>
		/// Runs the finished build again from the stage on, with the stage definitions given (the build's own, or the
		/// configuration's latest, whose version the build then takes): that stage and the enabled ones after it.
		/// </summary>
		public void RequeueStage(Build build, StageDTO stage, List<StageDefinition> definitions, int configurationVersion)
		{
			var stages = definitions.Where(s => s.Enabled).ToList();
			var from = stages.FindIndex(s => s.EditId == stage.DefinitionId);
			build.ConfigurationVersion = configurationVersion;
			build.StageDefinitions = definitions;
			build.Result = Result.Success;
			build.Finished = null;
			SetState(build, BuildState.Queued, NotificationEventType.BuildQueued);
			Task.Run(() =>
			{
				try
				{
					RunStages(build, stages, from);
				}
				catch (Exception e)
				{
					_log.Error("Builds", "Build {0} failed: {1}", build.Id, e.Message);
					build.Log.Add(new Message(MessageStatusType.Error, "The build failed: {0}", e.Message));
					build.Result = Result.Error;
				}
				Finish(build);
			});
		}

		/// <summary>
		/// The build that ran the stage, and the stage.
		/// </summary>
		public static Tuple<Build, StageDTO> FindStage(BuildServerData data, Guid stageId)
		{
			List<Build> builds;
			lock (data)
			{
				builds = data.Builds.ToList();
			}
			foreach (var build in builds)
			{
				lock (build.Stages)
				{
					var stage = build.Stages.FirstOrDefault(s => s.Id == stageId);
					if (stage != null)
					{
						return Tuple.Create(build, stage);
					}
				}
			}
			throw ServiceHelpers.Missing("stage", stageId);
		}

		/// <summary>
		/// A copy of the configuration's stage definitions as they are now.
		/// </summary>
		public static List<StageDefinition> StagesOf(Configuration configuration)
		{
			lock (configuration.Stages)
			{
				return configuration.Stages.Select(s => new StageDefinition(s.EditId, s.Name) { Enabled = s.Enabled, Actions = s.Actions, Outcome = s.Outcome }).ToList();
			}
		}

		/// <summary>
		/// Raises the stage events of the stages from the one at that index on, as the event handler host does for a
		/// whole build, until one fails or a stop is asked for; then completed.
		/// </summary>
		private void RunStages(Build build, List<StageDefinition> stages, int from)
		{
			SetState(build, BuildState.Building, NotificationEventType.BuildStarted);
			for (var i = from; i < stages.Count && !IsFailed(build.Result) && !build.IsStopRequested; i++)
			{
				var stage = stages[i];
				bool isFirst = i == 0, isLast = i == stages.Count - 1;
				_host.RaiseEvent(build, BuildEventType.OnBeforeStageStart, new BeforeStageStartEventArgs(build.Id, stage.EditId, stage.Name, isFirst, isLast));
				if (IsFailed(build.Result))
				{
					break;
				}
				_host.RaiseEvent(build, BuildEventType.OnSendingStageToAgent, new SendingStageToAgentEventArgs(build.Id, stage.EditId, isFirst, isLast, Environment.MachineName, stage.Name));
				if (IsFailed(build.Result))
				{
					break;
				}
				if (stage.Outcome != Result.Success && !IsFailed(build.Result))
				{
					build.Result = stage.Outcome;
				}
				_host.RaiseEvent(build, BuildEventType.OnStageCompleted, new StageCompletedEventArgs(build.Id, stage.EditId, isFirst, isLast, Environment.MachineName, build.Result) { RelatedStageName = stage.Name });
			}
			if (build.IsStopRequested)
			{
				_host.RaiseEvent(build, BuildEventType.OnBuildStopping, new BuildStoppingEventArgs(build.Id));
			}
			_host.RaiseEvent(build, BuildEventType.OnBuildCompleted, new BuildCompletedEventArgs(build.Id, build.Result));
		}

		/// <summary>
		/// The enabled queue conditions of the build's configuration that it does not meet, and may not skip.
		/// </summary>
		public static List<ConfigurationConditionDTO> UnmetQueueConditions(Build build)
		{
			List<ConfigurationConditionDTO> conditions;
			lock (build.Configuration.Conditions)
			{
				conditions = build.Configuration.Conditions.Where(c => c.Enabled && c.AppliedTo == ConfigurationConditionAppliedTo.Queue).ToList();
			}
			return conditions.Where(c => !(build.SkipConditions && c.Behaviour == ConfigurationConditionBehaviour.CanSkip) && !IsMet(build, c)).ToList();
		}

		/// <summary>
		/// Holds the queued build, waiting for its conditions, while it does not meet them all, checking them again each
		/// second, until it does, skips them or is stopped.
		/// </summary>
		private void WaitForConditions(Build build)
		{
			while (!build.IsStopRequested && UnmetQueueConditions(build).Any())
			{
				if (build.State != BuildState.WaitingForConditions)
				{
					SetState(build, BuildState.WaitingForConditions, null);
				}
				build.CancellationToken.WaitHandle.WaitOne(1000);
			}
		}

		/// <summary>
		/// A condition is met when all its expressions hold (or any, as its logic says), each side expanded for the build.
		/// </summary>
		private static bool IsMet(Build build, ConfigurationConditionDTO condition)
		{
			var holds = condition.Expressions.Select(e => Holds(build.Expand(e.Left) ?? string.Empty, e.Operator, build.Expand(e.Right) ?? string.Empty)).ToList();
			return condition.ExpressionLogic == ConditionExpressionLogic.Any ? holds.Count == 0 || holds.Any(h => h) : holds.All(h => h);
		}

		/// <summary>
		/// Compares as numbers when both sides are numbers, else as text regardless of case.
		/// </summary>
		private static bool Holds(string left, Operator comparison, string right)
		{
			var order = decimal.TryParse(left, NumberStyles.Number, CultureInfo.InvariantCulture, out var l) && decimal.TryParse(right, NumberStyles.Number, CultureInfo.InvariantCulture, out var r)
				? l.CompareTo(r)
				: string.Compare(left, right, StringComparison.OrdinalIgnoreCase);
			switch (comparison)
			{
				case Operator.EqualTo:
					return order == 0;
				case Operator.NotEqualTo:
					return order != 0;
				case Operator.GreaterThan:
					return order > 0;
				case Operator.GreaterThanOrEqualTo:
					return order >= 0;
				case Operator.LessThan:
					return order < 0;
				case Operator.LessThanOrEqualTo:
					return order <= 0;
				case Operator.Contains:
					return left.IndexOf(right, StringComparison.OrdinalIgnoreCase) >= 0;
				case Operator.DoesNotContain:
					return left.IndexOf(right, StringComparison.OrdinalIgnoreCase) < 0;
				case Operator.StartsWith:
					return left.StartsWith(right, StringComparison.OrdinalIgnoreCase);
				case Operator.EndsWith:
					return left.EndsWith(right, StringComparison.OrdinalIgnoreCase);
				case Operator.Matches:
					return Regex.IsMatch(left, right);
				default:
					return !Regex.IsMatch(left, right);
			}
		}

		private static bool IsFailed(Result result)
		{
			return result == Result.Failure || result == Result.Error || result == Result.SetBuildStatusToFail;
		}

		private void Finish(Build build)
		{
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
				WaitForConditions(build);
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
				// a stage run again keeps its place, and counts the run
				var stageArgs = (BeforeStageStartEventArgs)buildEventArgs;
				StageDTO stage;
				lock (build.Stages)
				{
					stage = build.Stages.FirstOrDefault(s => s.DefinitionId == stageArgs.StageDefinitionEditId);
					if (stage == null)
					{
						stage = new StageDTO { Id = Guid.NewGuid(), DefinitionId = stageArgs.StageDefinitionEditId, Name = stageArgs.RelatedStageName, Order = build.Stages.Count };
						build.Stages.Add(stage);
					}
					else
					{
						stage.RequeueCount++;
						stage.PreviousDuration = stage.Elapsed;
						stage.Finished = null;
					}
					stage.State = BuildState.Building;
					stage.Started = DateTime.UtcNow;
					build.RunningStage = stage;
				}
				build.Log.Add(new Message(MessageStatusType.Information, "Stage '{0}' started.", stage.Name));
			}
			else if (buildEventType == BuildEventType.OnStageCompleted)
			{
				StageDTO stage;
				lock (build.Stages)
				{
					stage = build.RunningStage;
					build.RunningStage = null;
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
		/// Publishes the build's event, which the notification service sends to the event's subscribers.
		/// </summary>
		private void Notify(Build build, NotificationEventType notificationType)
		{
			var project = build.Configuration.Project;
			_broker.Publish(new BuildNotificationModel(notificationType)
			{
				BuildUrl = _data.Link(project, "/builds/view/" + build.Id),
				ProjectUrl = _data.Link(project),
				ConfigurationUrl = _data.Link(project, "/configurations/view/" + Uri.EscapeDataString(build.Configuration.Name)),
				Version = build.Version,
				ConfigName = build.Configuration.Name,
				Project = new ProjectModel { Name = project.Name },
				StartedBy = build.StartedBy,
				StartComment = build.StartComment,
				ChangeSets = build.Changesets.Select(c => new ChangeSetModel { Comment = c.Changeset.Comment, Branch = c.Branch, RepositoryName = _data.GetRepository(c.RepositoryId)?.Name }).ToList()
			});
		}
	}
}
