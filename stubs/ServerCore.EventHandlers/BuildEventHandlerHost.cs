// Part of the server stand-in (stubs/ServerCore): how the builds module loads the build event handler plug-ins, sets
// them up on configurations, and calls them for each build event of a build it runs (with no agent: each stage comes
// to the outcome its definition gives).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.EventHandlers;
using Continua.Modules.Builds.Enums;
using Continua.Modules.Builds.EventHandlers;
using Continua.Modules.Builds.EventHandlers.Arguments;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensibility;
using Continua.Shared.Logging;
using Continua.Stepping.Common;

namespace Continua.ServerCore.EventHandlers
{
	public class BuildEventHandlerHost
	{
		private readonly BuildServerData _data;
		private readonly BuildEventBuildManager _buildManager;
		private readonly PlugInManager<BuildEventHandlerPlugIn> _plugInManager = new PlugInManager<BuildEventHandlerPlugIn>();

		public BuildEventHandlerHost(BuildServerData data)
		{
			_data = data;
			_buildManager = new BuildEventBuildManager(data);
			BuildEventHandlerPlugInRegistration.Register();
		}

		/// <summary>
		/// Raised as each build event comes, before the handlers are called for it.
		/// </summary>
		public event Action<Build, BuildEventType, BuildEventArgs> RaisingEvent;

		/// <summary>
		/// The build event handler plug-ins the modules registered.
		/// </summary>
		public IList<Type> PlugInTypes
		{
			get { return TypeRegistry<BuildEventHandlerPlugIn>.Types; }
		}

		/// <summary>
		/// Adds a new handler of the registered plug-in with that name (as its [PlugIn] attribute gives it) to the end of
		/// the configuration's handlers, for its settings to be filled in.
		/// </summary>
		public ConfiguredEventHandler AddEventHandler(Configuration configuration, string plugInName)
		{
			var type = PlugInTypes.FirstOrDefault(t => t.GetCustomAttribute<PlugInAttribute>()?.Name == plugInName)
					   ?? throw new ResourceNotFoundException("No build event handler plug-in is registered", "Name", plugInName);
			var plugIn = (BuildEventHandlerPlugIn)Activator.CreateInstance(type);
			plugIn.Loaded(false);
			var handler = new ConfiguredEventHandler(plugIn, plugInName);
			lock (configuration.EventHandlers)
				configuration.EventHandlers.Add(handler);
			return handler;
		}

		/// <summary>
		/// Has the handler's plug-in check its settings on the configuration; a ValidationException says what is wrong.
		/// </summary>
		public void Validate(Configuration configuration, ConfiguredEventHandler handler)
		{
			handler.PlugIn.Validate(new BuildEventHandlerExecutionContext(_data, configuration, handler, _buildManager));
		}

		/// <summary>
		/// Raises the build's events in their order: created, queued, started (unless a stop came first), then for each
		/// enabled stage before start, sending to agent and completed, then stopping if a stop was asked for, and last
		/// completed. A stage that fails, a handler that fails the build, or a stop ends the stages. Returns once the
		/// handlers not waited for have finished too.
		/// </summary>
		public void RunBuild(Build build)
		{
			RaiseEvent(build, BuildEventType.OnBuildCreated, new BuildCreatedEventArgs(build.Id));
			RaiseEvent(build, BuildEventType.OnBeforeBuildQueued, new BeforeBuildQueuedEventArgs(build.Id));
			if (!build.IsStopRequested)
			{
				RaiseEvent(build, BuildEventType.OnBeforeBuildStart, new BeforeBuildStartEventArgs(build.Id));
				RaiseEvent(build, BuildEventType.OnAfterBuildStarted, new BuildStartedEventArgs(build.Id));
			}

			var stages = build.Configuration.Stages.Where(s => s.Enabled).ToList();
			for (var i = 0; i < stages.Count && !IsFailed(build.Result) && !build.IsStopRequested; i++)
			{
				var stage = stages[i];
				bool isFirst = i == 0, isLast = i == stages.Count - 1;
				RaiseEvent(build, BuildEventType.OnBeforeStageStart, new BeforeStageStartEventArgs(build.Id, stage.EditId, stage.Name, isFirst, isLast));
				if (IsFailed(build.Result))
					break;
				RaiseEvent(build, BuildEventType.OnSendingStageToAgent, new SendingStageToAgentEventArgs(build.Id, stage.EditId, isFirst, isLast, Environment.MachineName, stage.Name));
				if (IsFailed(build.Result))
					break;

				if (stage.Outcome != Result.Success && !IsFailed(build.Result))
					build.Result = stage.Outcome;
				RaiseEvent(build, BuildEventType.OnStageCompleted, new StageCompletedEventArgs(build.Id, stage.EditId, isFirst, isLast, Environment.MachineName, build.Result) { RelatedStageName = stage.Name });
			}

			if (build.IsStopRequested)
				RaiseEvent(build, BuildEventType.OnBuildStopping, new BuildStoppingEventArgs(build.Id));
			RaiseEvent(build, BuildEventType.OnBuildCompleted, new BuildCompletedEventArgs(build.Id, build.Result));
			Task.WaitAll(build.EventHandlerRuns.Where(r => r.Task != null).Select(r => r.Task).ToArray());
		}

		/// <summary>
		/// Calls the configuration's handlers for the event, in their order: HandlesEvent, then HandlesResult (a handler
		/// that does not handle the result itself runs only when its Build Status setting matches the build's result),
		/// CheckWaitForResult, CheckLogBuildMessages and Execute. For a handler waited for, CheckFailBuildOnError then
		/// decides whether a failure fails the build; SetBuildStatusToFail always does. A handler not waited for runs
		/// on while the build goes on, and its result does not change the build's.
		/// </summary>
		public IList<EventHandlerRun> RaiseEvent(Build build, BuildEventType buildEventType, BuildEventArgs buildEventArgs)
		{
			buildEventArgs.CurrentResult = build.Result;
			RaisingEvent?.Invoke(build, buildEventType, buildEventArgs);
			var runs = new List<EventHandlerRun>();
			List<ConfiguredEventHandler> handlers;
			lock (build.Configuration.EventHandlers)
				handlers = build.Configuration.EventHandlers.ToList();

			foreach (var handler in handlers)
			{
				var plugIn = handler.PlugIn;
				if (!handler.Enabled || !plugIn.HandlesEvent(buildEventType, buildEventArgs))
					continue;
				if (!plugIn.HandlesResult(buildEventType, buildEventArgs) && !BuildStatusMatches(plugIn, buildEventType, buildEventArgs.CurrentResult))
					continue;

				var run = new EventHandlerRun(handler.Name, buildEventType)
				{
					Waited = plugIn.CheckWaitForResult(buildEventType, buildEventArgs, buildEventArgs.CurrentResult),
					LogsMessages = plugIn.CheckLogBuildMessages(buildEventType, buildEventArgs)
				};
				runs.Add(run);
				lock (build.EventHandlerRuns)
					build.EventHandlerRuns.Add(run);

				var context = new BuildEventHandlerExecutionContext(_data, build, handler, _buildManager);
				if (!run.Waited)
				{
					run.Task = Task.Run(() => Execute(run, plugIn, context, buildEventType, buildEventArgs));
					continue;
				}

				Execute(run, plugIn, context, buildEventType, buildEventArgs);
				run.FailsBuild = run.Result == Result.SetBuildStatusToFail
								 || IsFailed(run.Result) && plugIn.CheckFailBuildOnError(buildEventType, buildEventArgs, run.Result);
				if (run.FailsBuild)
					build.Result = Result.Failure;
				else if (run.Result == Result.Warning && build.Result == Result.Success)
					build.Result = Result.Warning;
			}
			return runs;
		}

		private static void Execute(EventHandlerRun run, BuildEventHandlerPlugIn plugIn, BuildEventHandlerExecutionContext context, BuildEventType buildEventType, BuildEventArgs buildEventArgs)
		{
			if (run.LogsMessages)
				context.SendLogMessage(new MessageGroup(MessageGroupType.Start, MessageStatusType.Information, "Build event handler '" + run.HandlerName + "' on event '" + buildEventType.DisplayName + "'"));
			try
			{
				run.Result = plugIn.Execute(context, buildEventType, buildEventArgs);
			}
			catch (Exception ex)
			{
				Log.Write.Error("Build Event Handlers", "Build event handler '{0}' failed on event '{1}': {2}", run.HandlerName, buildEventType.Name, ex.ToDetailedString());
				context.SendLogMessage(new Message(MessageStatusType.Error, "Build event handler '{0}' failed: {1}", run.HandlerName, ex.Message));
				run.Exception = ex;
				run.Result = Result.Error;
			}
			if (run.LogsMessages)
				context.SendLogMessage(new MessageGroup(MessageGroupType.Finish, IsFailed(run.Result) ? MessageStatusType.Failure : MessageStatusType.Success));
		}

		/// <summary>
		/// The handler's Build Status setting against the build's result: Any always matches, Success only a successful
		/// build, Failure a failed one. Events with no status, and handlers with no such setting, always match.
		/// </summary>
		private bool BuildStatusMatches(BuildEventHandlerPlugIn plugIn, BuildEventType buildEventType, Result currentResult)
		{
			if (!buildEventType.HasStatus)
				return true;
			var description = _plugInManager.GetPlugInDescriptionFromInstance(plugIn).Properties.FirstOrDefault(p => p.PropertyName == "BuildStatus");
			if (description == null)
				return true;
			switch ((BuildEventStatusType)_plugInManager.GetInstancePropertyValue(plugIn, description))
			{
				case BuildEventStatusType.Successful:
					return currentResult == Result.Success;
				case BuildEventStatusType.Failure:
					return IsFailed(currentResult);
				default:
					return true;
			}
		}

		private static bool IsFailed(Result result)
		{
			return result == Result.Failure || result == Result.Error || result == Result.SetBuildStatusToFail;
		}
	}

	/// <summary>
	/// One call of a build event handler for an event, and what came of it.
	/// </summary>
	public class EventHandlerRun
	{
		public EventHandlerRun(string handlerName, BuildEventType buildEventType)
		{
			HandlerName = handlerName;
			BuildEventType = buildEventType;
		}

		public string HandlerName { get; }

		public BuildEventType BuildEventType { get; }

		public bool Waited { get; set; }

		public bool LogsMessages { get; set; }

		public Result Result { get; set; }

		public bool FailsBuild { get; set; }

		public Exception Exception { get; set; }

		internal Task Task { get; set; }
	}
}
