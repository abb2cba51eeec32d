// Part of the server stand-in (stubs/ServerCore): the build manager the builds module hands the build event handlers,
// answering from and writing to the builds, variables and artifacts it holds.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Continua.Modules.Builds.API.Common;
using Continua.Modules.Builds.API.EventHandlers;
using Continua.Modules.Builds.Enums;
using Continua.Querying;
using Continua.Shared.Exceptions;
using Continua.Stepping.Common;
using Continua.Variables.Common;

namespace Continua.ServerCore.EventHandlers
{
	public class BuildEventBuildManager : IBuildEventBuildManager
	{
		private readonly BuildServerData _data;

		public BuildEventBuildManager(BuildServerData data)
		{
			_data = data;
		}

		public IBuildInformation GetBuildInformation(int buildId)
		{
			var build = RequireBuild(buildId);
			var information = new BuildInformation
			{
				BuildEnvironment = "Continua CI",
				BuildNumber = build.BuildNumber.ToString(CultureInfo.InvariantCulture),
				BuildUrl = build.LinkUrl
			};
			var changeset = build.Changesets.OrderBy(c => c.OrderNumber).LastOrDefault();
			if (changeset != null)
			{
				var repository = _data.GetRepository(changeset.RepositoryId);
				information.Branch = changeset.Branch;
				information.VcsType = repository?.RepositoryType;
				information.VcsRoot = repository?.NormalisedRepositoryUrl;
				information.VcsCommitNumber = changeset.RepositoryChangeId;
				information.Commits = build.Changesets.Where(c => c.RepositoryId == changeset.RepositoryId)
					.Select(c => new BuildInformationCommit { Id = c.RepositoryChangeId, Comment = c.Changeset.Comment }).ToList();
			}
			return information;
		}

		public string GetCurrentBuildVariableValue(ISteppingLog steppingLog, int buildId, string name)
		{
			return RequireBuild(buildId).Variables.TryGetValue(name, out var variable) ? variable.Value : null;
		}

		public string GetCurrentConfigurationVariableValue(ISteppingLog steppingLog, int buildId, string name)
		{
			return _data.FindServerVariable(RequireBuild(buildId).Configuration, name)?.Value;
		}

		/// <summary>
		/// Sets the build variable to the current value of the server variable of that name, unless checkValue is given
		/// and the build variable no longer holds it (it was changed since checkValue was read).
		/// </summary>
		public Result LoadVariable(ISteppingLog steppingLog, int buildId, string name, bool logWarningIfNotChanged, string checkValue, bool updateWorkspaceVariables)
		{
			var build = RequireBuild(buildId);
			var serverVariable = _data.FindServerVariable(build.Configuration, name);
			if (serverVariable == null || !build.Variables.TryGetValue(name, out var variable))
			{
				SendLogMessage(new Message(MessageStatusType.Error, "The variable '{0}' is not a build variable with a configuration, project or application variable of the same name.", name), steppingLog);
				return Result.Failure;
			}

			lock (variable)
			{
				if (checkValue != null && variable.Value != checkValue)
				{
					if (logWarningIfNotChanged)
						SendLogMessage(new Message(MessageStatusType.Warning, "The build variable '{0}' has been modified during the build and was not loaded.", name), steppingLog);
					return Result.Failure;
				}
				variable.Value = serverVariable.Value;
			}
			SendLogMessage(new Message(MessageStatusType.Information, "The build variable '{0}' was loaded with value '{1}'.", name, variable.IsSecure ? "********" : variable.Value), steppingLog);
			return Result.Success;
		}

		/// <summary>
		/// Applies newValue (when given) to the build variable, then writes the build variable's value to the server
		/// variable of that name, unless another build holds the server variable's lock, or checkValue is given and the
		/// server variable no longer holds it.
		/// </summary>
		public Result PersistVariable(ISteppingLog steppingLog, int buildId, string name, bool failIfNotChanged, string checkValue, string newValue,
			SetVariableOperation variableUpdateOperation, bool updateWorkspaceVariables, out bool locked, out string lockedMessage)
		{
			locked = false;
			lockedMessage = null;
			var build = RequireBuild(buildId);
			var serverVariable = _data.FindServerVariable(build.Configuration, name);
			if (serverVariable == null || !build.Variables.TryGetValue(name, out var variable))
			{
				SendLogMessage(new Message(MessageStatusType.Error, "The variable '{0}' is not a build variable with a configuration, project or application variable of the same name.", name), steppingLog);
				return Result.Failure;
			}

			lock (serverVariable)
			{
				if (serverVariable.LockedByBuildId.HasValue && serverVariable.LockedByBuildId != buildId)
				{
					locked = true;
					lockedMessage = "The server variable '" + name + "' is locked for writing by build " + serverVariable.LockedByBuildId + ".";
					return Result.Failure;
				}

				if (newValue != null)
				{
					if (!Apply(variable, newValue, variableUpdateOperation, out var error))
					{
						SendLogMessage(new Message(MessageStatusType.Error, error), steppingLog);
						return Result.Failure;
					}
				}

				if (checkValue != null && serverVariable.Value != checkValue)
				{
					if (failIfNotChanged)
						SendLogMessage(new Message(MessageStatusType.Warning, "The server variable '{0}' has been modified by another build or user since it was checked and was not persisted.", name), steppingLog);
					return Result.Warning;
				}

				serverVariable.Value = variable.Value;
			}
			SendLogMessage(new Message(MessageStatusType.Information, "The value '{0}' of build variable '{1}' was persisted.", variable.IsSecure ? "********" : variable.Value, name), steppingLog);
			return Result.Success;
		}

		private static bool Apply(BuildVariable variable, string newValue, SetVariableOperation operation, out string error)
		{
			error = null;
			switch (operation)
			{
				case SetVariableOperation.Increment:
					if (!long.TryParse(variable.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var current)
						|| !long.TryParse(newValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var increment))
					{
						error = "The build variable '" + variable.Name + "' with value '" + variable.Value + "' can't be increased by '" + newValue + "'.";
						return false;
					}
					variable.Value = (current + increment).ToString(CultureInfo.InvariantCulture);
					return true;
				case SetVariableOperation.Append:
					variable.Value += newValue;
					return true;
				default:
					variable.Value = newValue;
					return true;
			}
		}

		public bool SetBuildVariableValue(ISteppingLog steppingLog, int buildId, string name, string value, out bool isSecure)
		{
			isSecure = false;
			if (name == null || !RequireBuild(buildId).Variables.TryGetValue(name, out var variable))
				return false;
			isSecure = variable.IsSecure;
			lock (variable)
				variable.Value = value;
			return true;
		}

		public string GetBuildWorkspacePathById(int buildId)
		{
			return new Uri(Path.GetFullPath(RequireBuild(buildId).WorkspacePath)).AbsoluteUri;
		}

		/// <summary>
		/// True when both stages are of one configuration and the first runs before the second.
		/// </summary>
		public bool CheckStageOrder(Guid firstStageId, Guid secondStageId)
		{
			lock (_data)
			{
				foreach (var configuration in _data.Projects.SelectMany(p => p.Configurations))
				{
					var first = configuration.Stages.FindIndex(s => s.EditId == firstStageId);
					var second = configuration.Stages.FindIndex(s => s.EditId == secondStageId);
					if (first >= 0 && second >= 0)
						return first < second;
				}
			}
			return false;
		}

		public IBuildInfo GetBuildById(int buildId)
		{
			return _data.GetBuild(buildId);
		}

		public string ExpandQueryExpressionForBuild(int buildId, string expression, bool throwOnError = true)
		{
			return ExpressionExpander.Expand(RequireBuild(buildId), expression, null, throwOnError, null).Value;
		}

		public MaskedString ExpandQueryExpressionForBuildWithMask(int buildId, string expression, string propertyName = null, bool throwOnError = true, Func<string, string> expressionEscapeFunction = null)
		{
			return ExpressionExpander.Expand(RequireBuild(buildId), expression, propertyName, throwOnError, expressionEscapeFunction);
		}

		public QueryExpansionEngine GetDesignTimeQueryExpansionEngine(Guid configurationId)
		{
			return new QueryExpansionEngine();
		}

		public void SendLogMessage(Message message, ISteppingLog log)
		{
			((BuildLog)log).Add(message);
		}

		public IList<IRepositoryInfo> GetEnabledBuildRepositories(int buildId)
		{
			return RequireBuild(buildId).Configuration.Repositories.Where(r => r.Enabled).Cast<IRepositoryInfo>().ToList();
		}

		public void SetBuildEventState(int buildId, Guid buildEventHandlerId, Dictionary<string, string> states)
		{
			lock (_data.BuildEventStates)
			{
				var key = Tuple.Create(buildId, buildEventHandlerId);
				if (!_data.BuildEventStates.TryGetValue(key, out var stored))
					_data.BuildEventStates[key] = stored = new Dictionary<string, string>();
				foreach (var state in states)
					stored[state.Key] = state.Value;
			}
		}

		public string GetBuildEventState(int buildId, Guid buildEventHandlerId, string key)
		{
			lock (_data.BuildEventStates)
				return _data.BuildEventStates.TryGetValue(Tuple.Create(buildId, buildEventHandlerId), out var stored) && stored.TryGetValue(key, out var value) ? value : null;
		}

		public void ResetBuildEventState(int buildId, Guid buildEventHandlerId)
		{
			lock (_data.BuildEventStates)
				_data.BuildEventStates.Remove(Tuple.Create(buildId, buildEventHandlerId));
		}

		/// <summary>
		/// The values every handler of the build keeps under that name.
		/// </summary>
		public List<string> GetAllBuildEventStatesForBuild(int buildId, string key)
		{
			lock (_data.BuildEventStates)
				return _data.BuildEventStates.Where(s => s.Key.Item1 == buildId && s.Value.ContainsKey(key)).Select(s => s.Value[key]).ToList();
		}

		public void UpdateBuildStatus(int buildId, LogAction action, string message, bool completed)
		{
			var lines = RequireBuild(buildId).StatusLines;
			lock (lines)
			{
				if (action == LogAction.Add || lines.Count == 0)
					lines.Add(message);
				else if (action == LogAction.Update)
					lines[lines.Count - 1] = message;
				else
					lines.Remove(message);
			}
		}

		/// <summary>
		/// The files under the build's artifacts folder whose paths below it match one of the Ant patterns
		/// ("**" any folders, "*" and "?" within a name), as full paths.
		/// </summary>
		public IEnumerable<string> GetArtifactsMatchingPatterns(IEnumerable<string> patterns, int buildId)
		{
			var root = RequireBuild(buildId).ArtifactsPath;
			if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
				return new List<string>();

			var expressions = patterns.Where(p => !string.IsNullOrWhiteSpace(p)).Select(AntPattern).ToList();
			var rootLength = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar).Length + 1;
			return Directory.GetFiles(root, "*", SearchOption.AllDirectories)
				.Select(Path.GetFullPath)
				.Where(f => expressions.Any(e => e.IsMatch(f.Substring(rootLength).Replace(Path.DirectorySeparatorChar, '/'))))
				.OrderBy(f => f, StringComparer.Ordinal)
				.ToList();
		}

		private static Regex AntPattern(string pattern)
		{
			var text = Regex.Escape(pattern.Trim().Replace('\\', '/').TrimStart('/'))
				.Replace(@"\*\*/", "(.*/)?")
				.Replace(@"\*\*", ".*")
				.Replace(@"\*", "[^/]*")
				.Replace(@"\?", "[^/]");
			return new Regex("^" + text + "$", RegexOptions.IgnoreCase);
		}

		private Build RequireBuild(int buildId)
		{
			return _data.GetBuild(buildId) ?? throw new ResourceNotFoundException("The build was not found", "Id", buildId);
		}
	}
}
