/*
 * Holds the status of a deployment task and turns it into a one-line progress or outcome message.
 * The status covers the task's state, timings, child task names and log messages. The constructor
 * creates the three lists empty. ToStatusMessage picks its wording from State. While the task is
 * in progress it adds the child task that matches the state, and once the task has ended it lists
 * the failed child tasks and those with warnings.
 */
using System;
using System.Collections.Generic;
using Continua.Modules.Builds.EventHandlers.OctopusDeploy;

namespace Continua.Modules.Builds.EventHandlers.PlugIns.OctopusDeploy
{
    public class DeploymentTaskStatusDetails
    {
        public DeploymentTaskStatusDetails(string id)
        {
            Id = id;
            // ToStatusMessage calls Count and string.Join on FailedTasks and TasksWithWarnings
            // without null checks, so they start as empty lists rather than null.
            FailedTasks = new List<string>();
            TasksWithWarnings = new List<string>();
            LogMessages = new List<LogMessage>();
        }

        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public TaskState State { get; set; }
        public string Completed { get; set; }
        public DateTime QueueTime { get; set; }
        /// <summary>
        /// StartTime is nullable, and a null value is interpolated into the status message as an
        /// empty string.
        /// </summary>
        public DateTime? StartTime { get; set; }
        public DateTime? LastUpdatedTime { get; set; }
        public DateTime? CompletedTime { get; set; }
        public string Duration { get; set; }
        public string ErrorMessage { get; set; }
        public bool HasBeenPickedUpByProcessor { get; set; }
        public bool IsCompleted { get; set; }
        public bool FinishedSuccessfully { get; set; }
        public bool HasPendingInterruptions { get; set; }
        public bool CanRerun { get; set; }
        public bool HasWarningsOrErrors { get; set; }
        public string EstimatedTimeRemaining { get; set; }
        public string RunningTask { get; set; }
        public string PendingTask { get; set; }
        public string CancelledTask { get; set; }
        public string CancellingTask { get; set; }
        public List<string> FailedTasks { get; set; }
        public List<string> TasksWithWarnings { get; set; }
        public List<LogMessage> LogMessages { get; set; }

        public string ToStatusMessage()
        {
            string statusMessage;
            // Each in-progress state reports only its own child task field: Executing uses
            // RunningTask and ignores PendingTask and CancellingTask. A blank field adds no
            // child-task sentence.
            switch (State)
            {
                case TaskState.Queued:
                    var pending = string.IsNullOrWhiteSpace(PendingTask) ? "" : $" The current child task is '{PendingTask}'.";
                    statusMessage = $"OctopusDeploy task '{Name}' which was started {StartTime} is queued and {EstimatedTimeRemaining}. {pending}";
                    break;
                case TaskState.Executing:
                    var exec = string.IsNullOrWhiteSpace(RunningTask) ? "" : $" The current child task is '{RunningTask}'.";
                    statusMessage = $"Executing OctopusDeploy task '{Name}' which was started {StartTime} and {EstimatedTimeRemaining}. {exec}";
                    break;
                case TaskState.Cancelling:
                    var cancelling = string.IsNullOrWhiteSpace(CancellingTask) ? "" : $" The current child task is '{CancellingTask}'.";
                    statusMessage = $"Cancelling OctopusDeploy task '{Name}' which was started {StartTime} and {EstimatedTimeRemaining}. {cancelling}";
                    break;
                // The three end states share one message and differ only in the verb from
                // wasFailedState: Failed gives 'has failed!', Cancelled gives 'has been
                // cancelled!' and TimedOut gives 'has timed out!'.
                case TaskState.Failed:
                case TaskState.Cancelled:
                case TaskState.TimedOut:
                    var tasksFailed = string.Join(", ", FailedTasks);
                    // The child-task list is pluralised by count. One entry gives 'The following
                    // child task failed: A.', two give 'The following child tasks failed: A, B.',
                    // and an empty list adds nothing.
                    var failures = FailedTasks.Count > 0 ? $" The following child task{(FailedTasks.Count > 1 ? "s" : "")} failed: {tasksFailed}. " : $"";
                    var warnings = string.Join(", ", TasksWithWarnings);
                    var warningsRemark = TasksWithWarnings.Count > 0 ? $" The following child task{(TasksWithWarnings.Count > 1 ? "s" : "")} had warnings: {warnings}." : $"";
                    var wasFailedState = State == TaskState.Failed ? "failed" : State == TaskState.Cancelled ? "been cancelled" : "timed out";
                    statusMessage = $"OctopusDeploy task '{Name}' which was started {StartTime} has {wasFailedState}!{failures}{warningsRemark}.";
                    break;
                // Any state not matched above is reported as successful, and only the warning
                // child tasks are listed.
                default:
                    var successWarnings = string.Join(", ", TasksWithWarnings);
                    var successWarningsRemark = TasksWithWarnings.Count > 0 ? $" The following child task{(TasksWithWarnings.Count > 1 ? "s" : "")} had warnings: {successWarnings}." : $"";
                    statusMessage = $"OctopusDeploy task '{Name}' which was started {StartTime} was successful.{successWarningsRemark}. ";
                    break;
            }

            return statusMessage;
        }
    }
}
