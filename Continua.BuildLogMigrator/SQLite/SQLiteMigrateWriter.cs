/*
 * Writes migrated build log records into a SQLite database, which the base session opens for
 * writing when the writer is constructed. Each public method takes a whole list of one record kind
 * and reopens the connection if it is null. It then prepares one parameterized INSERT and runs it
 * once per record inside a transaction. Stages and actions go in as one transaction each, while
 * executions, messages and metrics are split by the Batch extension and each group is committed on
 * its own. A row that inserts nothing is only logged as a warning, and any exception rolls back
 * the current transaction and is rethrown wrapped with a message naming the record kind.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using Continua.BuildLogMigrator.Entities;
using Continua.BuildLogMigrator.Extensions;
using Continua.BuildLogMigrator.Logging;

namespace Continua.BuildLogMigrator.SQLite
{
	/// <summary>
	/// Connection, Open, CreateCommandParameter and _log all come from SQLiteLogSession.
	/// </summary>
	public class SQLiteMigrateWriter : SQLiteLogSession, IDisposable
	{
		/// <summary>
		/// Group size handed to Batch for executions, messages and metrics, so each of their
		/// transactions holds at most this many inserts; stages and actions ignore it and use one
		/// transaction for the whole list.
		/// </summary>
		private const int _maxRecordsToInsertPerTransaction = 20000;

		/// <summary>
		/// The database is opened for writing straight away, so the Write methods can be called
		/// right after construction.
		/// </summary>
		public SQLiteMigrateWriter(string folder, ILogger logger) : base(folder, logger)
		{
			// Create the database
			Open(LogAccessType.ForWriting);
		}

		/// <summary>
		/// Reopens only when Connection is null; a non-null connection is used as it is, whatever
		/// its state.
		/// </summary>
		public override void ReOpenClosedConnection()
		{
			if (Connection == null)
				Open(LogAccessType.ForWriting);
		}

		/// <summary>
		/// All stages share one transaction, so either every stage is committed or, on any
		/// exception, none are.
		/// </summary>
		public void WriteAllStages(IList<LogStage> stages)
		{
			ReOpenClosedConnection();

			try
			{
				using (var trans = Connection.BeginTransaction())
				{
					try
					{
						using (var command = Connection.CreateCommand())
						{
							command.CommandText = "INSERT INTO Stage (Id, Name, [Order], State, Started, Finished, Timestamp) VALUES ($id, $name, $order, $state, $started, $finished, $timestamp)";
							// Prepared once and reused for every row; only the parameter values
							// change between executions.
							command.Prepare();

							// A row that reports fewer than one affected row is logged as a
							// warning and the loop carries on, so it does not block the commit.
							foreach (var stage in stages)
							{
								CreateCommandParameter(command, "$id", DbType.Guid).Value = stage.Id;
								CreateCommandParameter(command, "$name", DbType.String).Value = stage.Name;
								CreateCommandParameter(command, "$order", DbType.Int32).Value = stage.Order;
								CreateCommandParameter(command, "$state", DbType.Int32).Value = stage.State;

								// Started, Finished and TimeStamp are nullable; a missing value is
								// stored as SQL NULL through DBNull.Value.
								var startedParameter = CreateCommandParameter(command, "$started", DbType.DateTime);
								if (stage.Started != null)
									startedParameter.Value = stage.Started.Value;
								else
									startedParameter.Value = DBNull.Value;

								var finishedParameter = CreateCommandParameter(command, "$finished", DbType.DateTime);
								if (stage.Finished != null)
									finishedParameter.Value = stage.Finished.Value;
								else
									finishedParameter.Value = DBNull.Value;

								var timestampParameter = CreateCommandParameter(command, "$timestamp", DbType.DateTime);
								if (stage.TimeStamp != null)
									timestampParameter.Value = stage.TimeStamp.Value;
								else
									timestampParameter.Value = DBNull.Value;

								// Execute
								if (command.ExecuteNonQuery() < 1)
									_log.Warning("Sqlite Migration", $"Stage {stage.Name} was not written to the new log file");
							}
						}
						// Reached only after every stage executed without throwing.
						trans.Commit();
					}
					catch
					{
						// Roll back first, then rethrow so the outer handler can wrap the original
						// exception.
						trans.Rollback();
						throw;
					}
				}
			}
			catch (Exception ex)
			{
				// Wraps any failure, including one from BeginTransaction or Prepare, in a plain
				// Exception that prefixes the stage context and keeps the original as
				// InnerException.
				throw new Exception($"An error occurred while writing stage details to the new build log: {ex.Message}", ex);
			}
		}

		/// <summary>
		/// Same single-transaction pattern as WriteAllStages, applied to actions.
		/// </summary>
		public void WriteAllActions(IList<LogAction> actions)
		{
			ReOpenClosedConnection();

			try
			{
				using (var trans = Connection.BeginTransaction())
				{
					try
					{
						using (var command = Connection.CreateCommand())
						{
							// ParentId, Name, NameEx and Timestamp are sent as DBNull when null;
							// the other columns take the action's values directly.
							command.CommandText = "INSERT INTO Action (Id, StageId, ParentId, Type, Name, NameEx, HasChildren, Timestamp) VALUES ($id, $stageId, $parentId, $type, $name, $nameEx, $hasChildren, $timestamp)";
							command.Prepare();

							foreach (var action in actions)
							{
								CreateCommandParameter(command, "$id", DbType.Guid).Value = action.Id;
								CreateCommandParameter(command, "$stageId", DbType.Guid).Value = action.StageId;

								var parentIdParameter = CreateCommandParameter(command, "$parentId", DbType.Guid);
								if (action.ParentId != null)
									parentIdParameter.Value = action.ParentId;
								else
									parentIdParameter.Value = DBNull.Value;

								CreateCommandParameter(command, "$type", DbType.String).Value = action.Type;

								var nameParameter = CreateCommandParameter(command, "$name", DbType.String);
								if (action.Name == null)
									nameParameter.Value = DBNull.Value;
								else
									nameParameter.Value = action.Name;

								var nameExParameter = CreateCommandParameter(command, "$nameEx", DbType.String);
								if (action.NameEx == null)
									nameExParameter.Value = DBNull.Value;
								else
									nameExParameter.Value = action.NameEx;

								CreateCommandParameter(command, "$hasChildren", DbType.Boolean).Value = action.HasChildren;

								var timestampParameter = CreateCommandParameter(command, "$timestamp", DbType.DateTime);
								if (action.TimeStamp != null)
									timestampParameter.Value = action.TimeStamp.Value;
								else
									timestampParameter.Value = DBNull.Value;

								// Execute
								if (command.ExecuteNonQuery() < 1)
									_log.Warning("Sqlite Migration", $"Action {action.Name} was not written to the new log file");
							}
						}
						// Commits all actions together once the loop has finished.
						trans.Commit();
					}
					catch
					{
						// Discards every action inserted so far in this call.
						trans.Rollback();
						throw;
					}
				}
			}
			catch (Exception ex)
			{
				// Wrapped the same way as for stages, with an action-specific prefix.
				throw new Exception($"An error occurred while writing action details to the new build log: {ex.Message}", ex);
			}
		}

		/// <summary>
		/// Unlike stages and actions, executions are committed batch by batch: if a later batch
		/// throws, only that batch is rolled back, and batches committed before it stay in the
		/// database.
		/// </summary>
		public void WriteAllExecutions(IList<LogExecution> executions)
		{
			ReOpenClosedConnection();

			try
			{
				// Select(n => n) passes the list to Batch as a sequence; each group it yields gets
				// its own transaction and its own freshly prepared command.
				foreach (var currentBatch in executions.Select(n => n).Batch(_maxRecordsToInsertPerTransaction))
				{
					using (var trans = Connection.BeginTransaction())
					{
						try
						{
							using (var command = Connection.CreateCommand())
							{
								// Twelve columns; Started and Finished are tested with HasValue
								// and the other nullable fields with null comparisons, and both
								// ways map a missing value to DBNull.
								command.CommandText = "INSERT INTO Execution (Id, ActionId, Iteration, State, Result, Started, Finished, HasMessages, Timestamp, ParentExecutionId, IterationText, Depth) VALUES ($id, $actionId, $iteration, $state, $result, $started, $finished, $hasMessages, $timestamp, $parentExecutionId, $iterationText, $depth)";
								command.Prepare();

								// A failed insert is reported by the execution's Iteration and
								// ActionId rather than by its Id.
								foreach (var execution in currentBatch)
								{
									CreateCommandParameter(command, "$id", DbType.Guid).Value = execution.Id;
									CreateCommandParameter(command, "$actionId", DbType.Guid).Value = execution.ActionId;
									CreateCommandParameter(command, "$iteration", DbType.Int32).Value = execution.Iteration;
									CreateCommandParameter(command, "$state", DbType.Int32).Value = execution.State;
									CreateCommandParameter(command, "$result", DbType.Int32).Value = execution.Result;

									var startedParameter = CreateCommandParameter(command, "$started", DbType.DateTime);
									if (execution.Started.HasValue)
										startedParameter.Value = execution.Started.Value;
									else
										startedParameter.Value = DBNull.Value;

									var finishedParameter = CreateCommandParameter(command, "$finished", DbType.DateTime);
									if (execution.Finished.HasValue)
										finishedParameter.Value = execution.Finished.Value;
									else
										finishedParameter.Value = DBNull.Value;

									CreateCommandParameter(command, "$hasMessages", DbType.Boolean).Value = execution.HasMessages;

									var timestampParameter = CreateCommandParameter(command, "$timestamp", DbType.DateTime);
									if (execution.TimeStamp != null)
										timestampParameter.Value = execution.TimeStamp.Value;
									else
										timestampParameter.Value = DBNull.Value;

									var parentExecutionIdParameter = CreateCommandParameter(command, "$parentExecutionId", DbType.Guid);
									if (execution.ParentExecutionId != null)
										parentExecutionIdParameter.Value = execution.ParentExecutionId;
									else
										parentExecutionIdParameter.Value = DBNull.Value;

									var iterationTextParameter = CreateCommandParameter(command, "$iterationText", DbType.String);
									if (execution.IterationText == null)
										iterationTextParameter.Value = DBNull.Value;
									else
										iterationTextParameter.Value = execution.IterationText;

									var depthParameter = CreateCommandParameter(command, "$depth", DbType.Int32);
									if (execution.Depth != null)
										depthParameter.Value = execution.Depth.Value;
									else
										depthParameter.Value = DBNull.Value;

									// Execute
									if (command.ExecuteNonQuery() < 1)
										_log.Warning("Sqlite Migration", $"Execution {execution.Iteration} for action with ID {execution.ActionId} was not written to the new log file");
								}
							}
							// Commits this batch before the next group begins a fresh transaction.
							trans.Commit();
						}
						catch
						{
							// Undoes only the current batch; earlier commits are unaffected.
							trans.Rollback();
							throw;
						}
					}
				}
			}
			catch (Exception ex)
			{
				// Wrapped with an execution-specific prefix, whichever batch failed.
				throw new Exception($"An error occurred while writing execution details to the new build log: {ex.Message}", ex);
			}
		}

		/// <summary>
		/// Same batched pattern as WriteAllExecutions; message Id and ParentId are bound as Int32,
		/// unlike the Guid keys of stages, actions and executions.
		/// </summary>
		public void WriteAllMessages(IList<LogMessage> messages)
		{
			ReOpenClosedConnection();

			try
			{
				foreach (var currentBatch in messages.Select(n => n).Batch(_maxRecordsToInsertPerTransaction))
				{
					using (var trans = Connection.BeginTransaction())
					{
						try
						{
							using (var command = Connection.CreateCommand())
							{
								command.CommandText = "INSERT INTO Message (Id, ExecutionId, ParentId, Type, MessageType, Value, Timestamp, Depth) VALUES ($id, $executionId, $parentId, $type, $messageType, $value, $timestamp, $depth)";
								command.Prepare();

								foreach (var message in currentBatch)
								{
									CreateCommandParameter(command, "$id", DbType.Int32).Value = message.Id;
									CreateCommandParameter(command, "$executionId", DbType.Guid).Value = message.ExecutionId;
									CreateCommandParameter(command, "$parentId", DbType.Int32).Value = message.ParentId;
									CreateCommandParameter(command, "$type", DbType.Int32).Value = message.Type;
									CreateCommandParameter(command, "$messageType", DbType.Int32).Value = message.MessageType;
									// Value is bound directly with no DBNull check, and a failed
									// insert's warning shows it through Truncate(30).
									CreateCommandParameter(command, "$value", DbType.String).Value = message.Value;

									var timestampParameter = CreateCommandParameter(command, "$timestamp", DbType.DateTime);
									if (message.TimeStamp != null)
										timestampParameter.Value = message.TimeStamp.Value;
									else
										timestampParameter.Value = DBNull.Value;

									// Depth is nullable and becomes NULL when missing, like
									// Timestamp above.
									var depthParameter = CreateCommandParameter(command, "$depth", DbType.Int32);
									if (message.Depth != null)
										depthParameter.Value = message.Depth.Value;
									else
										depthParameter.Value = DBNull.Value;

									// Execute
									if (command.ExecuteNonQuery() < 1)
										_log.Warning("Sqlite Migration", $"Message \"{message.Value.Truncate(30)}\" was not written to the new log file");
								}
							}
							// Commits this batch of messages before the next group starts.
							trans.Commit();
						}
						catch
						{
							// Undoes only the messages of the current batch.
							trans.Rollback();
							throw;
						}
					}
				}
			}
			catch (Exception ex)
			{
				// Wrapped with a message-specific prefix, whichever batch failed.
				throw new Exception($"An error occurred while writing message details to the new build log: {ex.Message}", ex);
			}
		}

		/// <summary>
		/// Same batched pattern again; metric Id is Int32 while StageId and ExecutionId are Guids.
		/// </summary>
		public void WriteAllMetrics(IList<LogMetric> metrics)
		{
			ReOpenClosedConnection();

			try
			{
				foreach (var currentBatch in metrics.Select(n => n).Batch(_maxRecordsToInsertPerTransaction))
				{
					using (var trans = Connection.BeginTransaction())
					{
						try
						{
							using (var command = Connection.CreateCommand())
							{
								command.CommandText = "INSERT INTO Metric (Id, StageId, ExecutionId, Category, Name, Value, Type) VALUES ($id, $stageId, $executionId, $category, $name, $value, $type)";
								command.Prepare();

								// A failed insert is reported by category and name, each passed
								// through Truncate(30).
								foreach (var metric in currentBatch)
								{
									CreateCommandParameter(command, "$id", DbType.Int32).Value = metric.Id;
									CreateCommandParameter(command, "$stageId", DbType.Guid).Value = metric.StageId;
									CreateCommandParameter(command, "$executionId", DbType.Guid).Value = metric.ExecutionId;
									CreateCommandParameter(command, "$category", DbType.String).Value = metric.Category;
									CreateCommandParameter(command, "$name", DbType.String).Value = metric.Name;

									// Value is nullable and bound as DbType.Decimal; a missing
									// value becomes NULL.
									var valueParameter = CreateCommandParameter(command, "$value", DbType.Decimal);
									if (metric.Value != null)
										valueParameter.Value = metric.Value.Value;
									else
										valueParameter.Value = DBNull.Value;

									CreateCommandParameter(command, "$type", DbType.Int32).Value = metric.Type;

									// Execute
									if (command.ExecuteNonQuery() < 1)
										_log.Warning("Sqlite Migration", $"Metric \"{metric.Category.Truncate(30)}.{metric.Name.Truncate(30)}\" was not written to the new log file");
								}
							}
							// Commits this batch of metrics before the next group starts.
							trans.Commit();
						}
						catch
						{
							// Undoes only the metrics of the current batch.
							trans.Rollback();
							throw;
						}
					}
				}
			}
			catch (Exception ex)
			{
				// Wrapped with a metric-specific prefix, whichever batch failed.
				throw new Exception($"An error occurred while writing metric details to the new build log: {ex.Message}", ex);
			}
		}
	}
}
