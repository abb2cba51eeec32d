// Part of the server stand-in (stubs/ServerCore): the context the builds module hands a build event handler for one
// run, for one build, over the build manager and a repository manager of its own.
using System;
using System.Collections.Generic;
using System.Threading;
using Continua.Modules.Builds.API.EventHandlers;
using Continua.Modules.Builds.API.EventHandlers.Context;
using Continua.Modules.Builds.Enums;
using Continua.Shared.Exceptions;
using Continua.Stepping.Common;
using Continua.Variables.Common;

namespace Continua.ServerCore.EventHandlers
{
	public class BuildEventHandlerExecutionContext : IBuildEventHandlerExecutionContext
	{
		private readonly BuildServerData _data;
		private readonly Build _build;
		private readonly Configuration _configuration;
		private readonly ConfiguredEventHandler _handler;
		private bool _statusAdded;

		public BuildEventHandlerExecutionContext(BuildServerData data, Build build, ConfiguredEventHandler handler, IBuildEventBuildManager buildManager)
			: this(data, build.Configuration, handler, buildManager)
		{
			_build = build;
			((BuildEventRepositoryManager)RepositoryManager).SetUpSteppingLog(build.Log);
		}

		/// <summary>
		/// A context with no build, in which the handler's settings on its configuration are validated.
		/// </summary>
		public BuildEventHandlerExecutionContext(BuildServerData data, Configuration configuration, ConfiguredEventHandler handler, IBuildEventBuildManager buildManager)
		{
			_data = data;
			_configuration = configuration;
			_handler = handler;
			BuildManager = buildManager;
			RepositoryManager = new BuildEventRepositoryManager(data);
		}

		public IBuildEventRepositoryManager RepositoryManager { get; }

		public IBuildEventBuildManager BuildManager { get; }

		public bool IsStopRequested => _build.IsStopRequested;

		public CancellationToken CancellationToken => _build.CancellationToken;

		public void ValidateServerVariable(string variableName)
		{
			if (_data.FindServerVariable(_configuration, variableName) == null)
				throw new ValidationException("The variable '" + variableName + "' is not a configuration, project or application variable.");
		}

		public string GetCurrentBuildVariableValue(string name)
		{
			return BuildManager.GetCurrentBuildVariableValue(_build.Log, _build.Id, name);
		}

		public string GetCurrentConfigurationVariableValue(string name)
		{
			return BuildManager.GetCurrentConfigurationVariableValue(_build.Log, _build.Id, name);
		}

		public Result LoadVariable(string name, bool logWarningIfNotChanged, string checkValue, bool updateWorkspaceVariables)
		{
			return BuildManager.LoadVariable(_build.Log, _build.Id, name, logWarningIfNotChanged, checkValue, updateWorkspaceVariables);
		}

		public Result PersistVariable(string name, bool logWarningIfNotChanged, string checkValue, string newValue, SetVariableOperation newValueOperation,
			bool expandNewValue, bool updateWorkspaceVariables, out bool locked, out string lockedMessage)
		{
			if (expandNewValue && newValue != null)
				newValue = BuildManager.ExpandQueryExpressionForBuild(_build.Id, newValue, true);
			return BuildManager.PersistVariable(_build.Log, _build.Id, name, logWarningIfNotChanged, checkValue, newValue, newValueOperation, updateWorkspaceVariables, out locked, out lockedMessage);
		}

		public bool SetBuildVariableValue(string name, string value, out bool isSecure)
		{
			return BuildManager.SetBuildVariableValue(_build.Log, _build.Id, name, value, out isSecure);
		}

		public void SendLogMessage(Message message)
		{
			BuildManager.SendLogMessage(message, _build.Log);
		}

		public void SetBuildEventState(string name, string value)
		{
			BuildManager.SetBuildEventState(_build.Id, _handler.Id, new Dictionary<string, string> { { name, value } });
		}

		public void SetBuildEventState(Dictionary<string, string> states)
		{
			BuildManager.SetBuildEventState(_build.Id, _handler.Id, states);
		}

		public string GetBuildEventState(string key)
		{
			return BuildManager.GetBuildEventState(_build.Id, _handler.Id, key);
		}

		public List<string> GetAllBuildEventStatesForBuild(string key)
		{
			return BuildManager.GetAllBuildEventStatesForBuild(_build.Id, key);
		}

		public void ResetBuildEventState()
		{
			BuildManager.ResetBuildEventState(_build.Id, _handler.Id);
		}

		/// <summary>
		/// The item this handler stored under the key (by default its type's name) during the build, unless it is older
		/// than cacheDuration.
		/// </summary>
		public T GetItemFromBuildEventHandlerCache<T>(string key = null, TimeSpan? cacheDuration = null)
		{
			lock (_data.BuildEventHandlerCache)
			{
				if (!_data.BuildEventHandlerCache.TryGetValue(CacheKey<T>(key), out var cached) || !(cached.Item1 is T item))
					return default(T);
				if (cacheDuration.HasValue && DateTime.UtcNow - cached.Item2 > cacheDuration.Value)
					return default(T);
				return item;
			}
		}

		public void StoreItemInBuildEventHandlerCache<T>(T item, string key = null)
		{
			lock (_data.BuildEventHandlerCache)
				_data.BuildEventHandlerCache[CacheKey<T>(key)] = Tuple.Create((object)item, DateTime.UtcNow);
		}

		private Tuple<int, Guid, string> CacheKey<T>(string key)
		{
			return Tuple.Create(_build.Id, _handler.Id, key ?? typeof(T).FullName);
		}

		public string GetStageName(Guid stageDefinitionEditId)
		{
			return _configuration.Stages.Find(s => s.EditId == stageDefinitionEditId)?.Name;
		}

		/// <summary>
		/// The handler's first status line is added to the build's status; later ones replace it.
		/// </summary>
		public void UpdateBuildStatus(string message, bool completed)
		{
			BuildManager.UpdateBuildStatus(_build.Id, _statusAdded ? LogAction.Update : LogAction.Add, message, completed);
			_statusAdded = true;
		}

		public string GetBuildWorkspacePath()
		{
			return _build.WorkspacePath;
		}
	}
}
