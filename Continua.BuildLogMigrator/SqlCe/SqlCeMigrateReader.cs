/*
 * Reads every row of the Stage, Action, Execution, Message and Metric tables of a SqlCe log
 * database into entity lists. The constructor opens the base session for reading, and each GetAll
 * method first reopens the connection if it is null, then runs one unfiltered SELECT and maps
 * columns by ordinal position. Columns that may be null are checked with IsDBNull and leave the
 * property unset; the rest are read directly. Each call loads a whole table into memory.
 */
using Continua.BuildLogMigrator.Entities;
using Continua.BuildLogMigrator.Logging;
using System;
using System.Collections.Generic;
using System.Data.SqlServerCe;

namespace Continua.BuildLogMigrator.SqlCe
{
	public class SqlCeMigrateReader : SqlCeLogSession, IDisposable
	{
		public SqlCeMigrateReader(string folder, ILogger logger)
			: base(folder, logger)
		{
			// The connection is opened once here; later reads reopen it only if it has become
			// null.
			Open(LogAccessType.ForReading);
		}

		/// <summary>
		/// Reopens only when Connection is null; a non-null connection is reused as it is.
		/// </summary>
		public override void ReOpenClosedConnection()
		{
			if (Connection == null)
			{
				Open(LogAccessType.ForReading);
			}
		}

		#region Read

		public IList<LogStage> GetAllStages()
		{
			var results = new List<LogStage>();

			ReOpenClosedConnection();

			using (var command = Connection.CreateCommand())
			{
				// Ordinals below follow this column order: Id 0, Name 1, Order 2, State 3, then
				// the nullable Started, Finished and TimeStamp at 4 to 6.
				string sql = @"SELECT Id, Name, [Order], State, Started, Finished, TimeStamp
								FROM [Stage]";

				command.CommandText = sql;

				// Execute the command and get a reader.
				using (SqlCeDataReader reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						var obj = new LogStage();

						obj.Id = reader.GetGuid(0);
						obj.Name = reader.GetString(1);
						obj.Order = reader.GetInt32(2);
						obj.State = reader.GetInt32(3);

						if (!reader.IsDBNull(4))
						{
							obj.Started = reader.GetDateTime(4);
						}
						if (!reader.IsDBNull(5))
						{
							obj.Finished = reader.GetDateTime(5);
						}
						if (!reader.IsDBNull(6))
						{
							obj.TimeStamp = reader.GetDateTime(6);
						}

						results.Add(obj);
					}
				}
			}
			return results;
		}

		public IList<LogAction> GetAllActions()
		{
			var results = new List<LogAction>();

			ReOpenClosedConnection();

			using (var command = Connection.CreateCommand())
			{
				// Order, Started, Finished and State are not selected, so those LogAction
				// properties keep their default values.
				string sql = @"SELECT Id, StageId, ParentId, Type, Name, NameEx, HasChildren, Timestamp
								FROM [Action]";

				command.CommandText = sql;

				// Execute the command and get a reader.
				using (SqlCeDataReader reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						var obj = new LogAction();

						obj.Id = reader.GetGuid(0);
						obj.StageId = reader.GetGuid(1);

						// A null ParentId column leaves ParentId null; HasChildren stays false
						// when its column is null.
						if (!reader.IsDBNull(2))
						{
							obj.ParentId = reader.GetGuid(2);
						}
						obj.Type = reader.GetString(3);
						if (!reader.IsDBNull(4))
						{
							obj.Name = reader.GetString(4);
						}
						if (!reader.IsDBNull(5))
						{
							obj.NameEx = reader.GetString(5);
						}
						if (!reader.IsDBNull(6))
						{
							obj.HasChildren = reader.GetBoolean(6);
						}
						if (!reader.IsDBNull(7))
						{
							obj.TimeStamp = reader.GetDateTime(7);
						}

						results.Add(obj);
					}
				}
			}
			return results;
		}

		public IList<LogExecution> GetAllExecutions()
		{
			var results = new List<LogExecution>();

			ReOpenClosedConnection();

			using (var command = Connection.CreateCommand())
			{
				// Ordinal 9 is ParentExecutionId and 11 is Depth; changing this list means
				// changing every index below.
				string sql = @"SELECT Id, ActionId, Iteration, State, Result, Started, Finished, HasMessages, Timestamp, ParentExecutionId, IterationText, Depth
								FROM [Execution]";

				command.CommandText = sql;

				// Execute the command and get a reader.
				using (SqlCeDataReader reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						var obj = new LogExecution();

						obj.Id = reader.GetGuid(0);
						obj.ActionId = reader.GetGuid(1);

						// Iteration, State and Result are read without a null check, so those
						// columns are expected to hold values.
						obj.Iteration = reader.GetInt32(2);
						obj.State = reader.GetInt32(3);
						obj.Result = reader.GetInt32(4);

						if (!reader.IsDBNull(5))
						{
							obj.Started = reader.GetDateTime(5);
						}
						if (!reader.IsDBNull(6))
						{
							obj.Finished = reader.GetDateTime(6);
						}
						if (!reader.IsDBNull(7))
						{
							obj.HasMessages = reader.GetBoolean(7);
						}
						if (!reader.IsDBNull(8))
						{
							obj.TimeStamp = reader.GetDateTime(8);
						}
						if (!reader.IsDBNull(9))
						{
							obj.ParentExecutionId = reader.GetGuid(9);
						}
						if (!reader.IsDBNull(10))
						{
							obj.IterationText = reader.GetString(10);
						}
						if (!reader.IsDBNull(11))
						{
							obj.Depth = reader.GetInt32(11);
						}

						results.Add(obj);
					}
				}
			}
			return results;
		}

		public IList<LogMessage> GetAllMessages()
		{
			var results = new List<LogMessage>();

			ReOpenClosedConnection();

			using (var command = Connection.CreateCommand())
			{
				// Message Id and ParentId are integers here, unlike the Guid Ids of stages,
				// actions and executions.
				string sql = @"SELECT Id, ExecutionId, ParentId, Type, MessageType, Value, Timestamp, Depth
								FROM [Message]";

				command.CommandText = sql;

				// Execute the command and get a reader.
				using (SqlCeDataReader reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						var obj = new LogMessage();

						obj.Id = reader.GetInt32(0);
						obj.ExecutionId = reader.GetGuid(1);

						if (!reader.IsDBNull(2))
						{
							obj.ParentId = reader.GetInt32(2);
						}
						obj.Type = reader.GetInt32(3);
						obj.MessageType = reader.GetInt32(4);
						// Value is read without a null check, unlike Timestamp and Depth.
						obj.Value = reader.GetString(5);
						if (!reader.IsDBNull(6))
						{
							obj.TimeStamp = reader.GetDateTime(6);
						}
						if (!reader.IsDBNull(7))
						{
							obj.Depth = reader.GetInt32(7);
						}

						results.Add(obj);
					}
				}
			}
			return results;
		}

		public IList<LogMetric> GetAllMetrics()
		{
			var results = new List<LogMetric>();

			ReOpenClosedConnection();

			using (var command = Connection.CreateCommand())
			{
				// Value is column 5 and Type column 6, following this SELECT order rather than the
				// entity's property order.
				string sql = @"SELECT Id, StageId, ExecutionId, Category, Name, Value, Type
								FROM [Metric]";

				command.CommandText = sql;

				// Execute the command and get a reader.
				using (SqlCeDataReader reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						var obj = new LogMetric();

						obj.Id = reader.GetInt32(0);
						obj.StageId = reader.GetGuid(1);
						obj.ExecutionId = reader.GetGuid(2);
						obj.Category = reader.GetString(3);
						obj.Name = reader.GetString(4);
						// A null Value column leaves Value null, so a missing metric value stays
						// distinct from zero.
						if (!reader.IsDBNull(5))
						{
							obj.Value = reader.GetDecimal(5);
						}
						obj.Type = reader.GetInt32(6);

						results.Add(obj);
					}
				}
			}
			return results;
		}
		#endregion
	}
}
