// Stand-in for the server core: the build log service, answering from the log each build records in memory (its
// state changes, stages and what its build event handlers wrote). A log file is written from it when one is asked for,
// and streamed to the caller by the file streaming service.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.ServerCore.EventHandlers;
using Continua.Shared.Data;
using Continua.Stepping.Common;

namespace Continua.Server.Services
{
	public partial class BuildLogService : IBuildLogService
	{
		private readonly BuildServerData _data;

		public BuildLogService(IDatabaseFactory databaseFactory)
		{
			_data = databaseFactory.Store.Builds;
		}

		public (LogFileStatus status, long sizeInBytes) CheckLogFile(int buildId)
		{
			var file = new FileInfo(LogFilePath(_data.Build(buildId)));
			return file.Exists ? (LogFileStatus.Exists, file.Length) : (LogFileStatus.Missing, 0L);
		}

		/// <summary>
		/// Writes the build's log, one message a line, to its log file (again when it is still running or when asked
		/// to), and gives the file's path.
		/// </summary>
		public string GenerateLogFile(int buildId, bool regenerateIfErrored)
		{
			var build = _data.Build(buildId);
			var path = LogFilePath(build);
			if (!File.Exists(path) || !build.State.IsFinished() || regenerateIfErrored)
			{
				Directory.CreateDirectory(Path.GetDirectoryName(path));
				File.WriteAllLines(path, build.Log.Messages.Select(m => m.MessageType + ": " + m.Text));
			}
			return path;
		}

		public (string path, long length, string name) GetLogFileDetails(int buildId)
		{
			var path = GenerateLogFile(buildId, false);
			return (path, new FileInfo(path).Length, Path.GetFileName(path));
		}

		public LogDatabaseStatus CheckLogDataBase(int buildId)
		{
			_data.Build(buildId);
			return LogDatabaseStatus.Exists;
		}

		public IEnumerable<StageDTO> GetStagesFromLogFile(int buildId)
		{
			return _data.Build(buildId).ToDTO().Stages;
		}

		/// <summary>
		/// The build's log messages from startRow on, at most batchSize of them; the build has one execution.
		/// </summary>
		public IList<Message> GetMessages(int buildId, Guid executionId, int? parentId, int startRow, int batchSize)
		{
			return _data.Build(buildId).Log.Messages.Skip(Math.Max(startRow, 0)).Take(batchSize).Select(m => m.ToDTO()).ToList();
		}

		public IList<Message> GetTailMessages(int buildId, Guid executionId, int? parentId)
		{
			var messages = _data.Build(buildId).Log.Messages;
			return messages.Skip(Math.Max(messages.Count - 100, 0)).Select(m => m.ToDTO()).ToList();
		}

		public IEnumerable<StageDTO> GetUpdatedOrNewStagesForBuild(int buildId, DateTime? lastStage, Guid[] stagesInProgress)
		{
			var inProgress = stagesInProgress ?? new Guid[0];
			return _data.Build(buildId).ToDTO().Stages.Where(s => lastStage == null || s.Started > lastStage || inProgress.Contains(s.Id)).ToList();
		}

		/// <summary>
		/// The messages after the lastMessage first ones, at most maximumCount.
		/// </summary>
		public IList<Message> GetUpdatedOrNewMessagesForBuild(int buildId, long lastMessage, int maximumCount)
		{
			return _data.Build(buildId).Log.Messages.Skip((int)Math.Max(lastMessage, 0)).Take(maximumCount).Select(m => m.ToDTO()).ToList();
		}

		/// <summary>
		/// The stages this server runs carry out no actions of their own, so a build's log records no actions or
		/// action executions.
		/// </summary>
		public IEnumerable<ActionDTO> GetActionsFromLogFile(int buildId, Guid stageId, Guid? parentActionId, Guid? parentExecutionId)
		{
			_data.Build(buildId);
			return new List<ActionDTO>();
		}

		public IEnumerable<NewExecutionDTO> GetUpdatedOrNewExecutionsForBuild(int buildId, DateTime? lastExecution, Guid[] executionsInProgress)
		{
			_data.Build(buildId);
			return new List<NewExecutionDTO>();
		}

		public IEnumerable<NewActionDTO> GetUpdatedOrNewActionsForBuild(int buildId, DateTime? lastAction, Guid[] actionsInProgress)
		{
			_data.Build(buildId);
			return new List<NewActionDTO>();
		}

		public BuildDTO GetBuildById(int buildId)
		{
			return _data.Build(buildId).ToDTO();
		}

		internal static string LogFilePath(Build build)
		{
			return Path.Combine(Path.GetDirectoryName(build.ArtifactsPath), "Logs", $"{build.Configuration.Project.Slug}-{build.Configuration.Slug}-{build.Version}.log");
		}
	}

	/// <summary>
	/// Streams a build's log file, as GenerateLogFile wrote it, to the caller.
	/// </summary>
	public partial class FileStreamingService : IFileStreamingService
	{
		private readonly BuildServerData _data;

		public FileStreamingService(IDatabaseFactory databaseFactory)
		{
			_data = databaseFactory.Store.Builds;
		}

		/// <summary>
		/// Only the build's own log file is given, and only once it has been written.
		/// </summary>
		public Stream GetLogFileStream(int buildId, string path)
		{
			var logFile = BuildLogService.LogFilePath(_data.Build(buildId));
			if (!string.Equals(Path.GetFullPath(path ?? string.Empty), Path.GetFullPath(logFile), StringComparison.Ordinal) || !File.Exists(logFile))
			{
				throw ServiceHelpers.Missing("log file", path);
			}
			return new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
		}
	}
}
