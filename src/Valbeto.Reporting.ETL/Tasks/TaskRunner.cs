namespace Valbeto.ReportingETL.Tasks
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Serilog;

    /// <summary>
    /// Handles the execution of other tasks.
    /// </summary>
    public class TaskRunner
    {
        /// <summary>
        /// Arguments raised whenever a task is completed.
        /// </summary>
        public class TaskStatusEventArgs
        {
            /// <summary>
            /// Create an instance of <see cref="TaskStatusEventArgs"/>.
            /// </summary>
            /// <param name="start">Date and time when the task started.</param>
            /// <param name="end">Date and time when the task completed.</param>
            /// <param name="task">Task that has raised this event.</param>
            public TaskStatusEventArgs(DateTime start, DateTime end, ReportingTask task)
            {
                Start = start;
                End = end;
                Task = task;
            }

            /// <summary>
            /// Date and time when the task started.
            /// </summary>
            public DateTime Start { get; }

            /// <summary>
            /// Date and time when the task completed.
            /// </summary>
            public DateTime End { get; }

            /// <summary>
            /// Task that has raised this event.
            /// </summary>
            public ReportingTask Task { get; }
        }

        /// <summary>
        /// Arguments raised whenever a task fails.
        /// </summary>
        public class TaskFailedEventArgs : TaskStatusEventArgs
        {
            /// <summary>
            /// Exception that caused the task to fail.
            /// </summary>
            public Exception Exception { get; }

            /// <summary>
            /// Create an instance of <see cref="TaskFailedEventArgs"/>.
            /// </summary>
            /// <param name="start">Date and time when the task started.</param>
            /// <param name="end">Date and time when the task failed.</param>
            /// <param name="task">Task that has failed.</param>
            /// <param name="ex">Exception that caused the task to fail.</param>
            public TaskFailedEventArgs(DateTime start, DateTime end, ReportingTask task, Exception ex) : base(start, end, task)
            {
                Exception = ex;
            }
        }

        /// <summary>
        /// Arguments raised whenever a task is skipped.
        /// </summary>
        public class TaskSkippedEventArgs
        {
            /// <summary>
            /// Create an instance of <see cref="TaskSkippedEventArgs"/>.
            /// </summary>
            /// <param name="task">Task being skipped.</param>
            /// <param name="reason">Name of the task that caused this task to be skipped.</param>
            public TaskSkippedEventArgs(ReportingTask task, string reason)
            {
                Task = task;
                Reason = reason;
            }

            /// <summary>
            /// Task being skipped.
            /// </summary>
            public ReportingTask Task { get; }

            /// <summary>
            /// Name of the task that caused this task to be skipped.
            /// </summary>
            public string Reason { get; }
        }

        /// <summary>
        /// Raised whenever a task completes.
        /// </summary>
        public event EventHandler<TaskStatusEventArgs> TaskCompleted;

        /// <summary>
        /// Raised whenever a task fails.
        /// </summary>
        public event EventHandler<TaskFailedEventArgs> TaskFailed;
        
        /// <summary>
        /// Raised whenever a task is skipped.
        /// </summary>
        public event EventHandler<TaskSkippedEventArgs> TaskSkipped;

        /// <summary>
        /// Get an array of all tasks that were executed (or skipped) by this runner.
        /// </summary>
        public IReadOnlyList<TaskExecution> Status => _status;

        private readonly ILogger _log = Log.Logger;
        private readonly ConcurrentQueue<ReportingTask> _readyToRun = new ConcurrentQueue<ReportingTask>();
        private readonly ConcurrentDictionary<ReportingTask, List<string>> _blockedTasks = new ConcurrentDictionary<ReportingTask, List<string>>();
        private readonly List<TaskExecution> _status = new List<TaskExecution>();

        /// <summary>
        /// Create an instance of <see cref="TaskRunner"/>.
        /// </summary>
        /// <param name="tasksToRun">Tasks to run.</param>
        public TaskRunner(IEnumerable<ReportingTask> tasksToRun)
        {
            // A task with no dependencies is ready at once. Any other task keeps a list of
            // dependency names that shrinks as those tasks complete. A second blocked entry for
            // the same task instance is ignored by TryAdd.
            foreach (var task in tasksToRun)
            {
                if (!task.DependsOn.Any())
                    _readyToRun.Enqueue(task);
                else
                    _blockedTasks.TryAdd(task, task.DependsOn.ToList());
            }
        }

        /// <summary>
        /// Run all tasks. 
        /// </summary>
        /// <param name="cancellationToken">Optional. CancellationToken.</param>
        /// <param name="continueOnMissingDependency">Optional. Indicates whether queue processing should continue if a task dependency is not found.</param>
        /// <returns>Await for all tasks to be completed.</returns>
        public async Task Run(CancellationToken cancellationToken = default, bool continueOnMissingDependency = false)
        {
            // Up to three tasks run at once. Each round waits for all of them before the next
            // starts, so one slow task holds the queue back.
            const int batchSize = 3;
            if (continueOnMissingDependency)
            {
                // Drops dependency names that match none of the given tasks. A task is released
                // only if something was removed and no known dependency remains. A task with some
                // known dependencies still waits for them.
                var taskNames = new HashSet<string>(_readyToRun.Concat(_blockedTasks.Keys).Select(x => x.Name));
                foreach (var blocked in _blockedTasks.ToArray())
                {
                    if (blocked.Value.RemoveAll(x => !taskNames.Contains(x)) > 0 && !blocked.Value.Any() && _blockedTasks.TryRemove(blocked.Key, out _))
                        _readyToRun.Enqueue(blocked.Key);
                }
            }
            // Tasks released while a round runs are picked up in the next round. The loop ends
            // only when the queue is empty after a round.
            do
            {
                var executingTasks = new List<Task>();

                for (var i = 0; i < batchSize; i++)
                {
                    if (_readyToRun.TryDequeue(out var readyToRunTask))
                    {
                        executingTasks.Add(RunTask(readyToRunTask, cancellationToken, continueOnMissingDependency));
                    }
                }

                await Task.WhenAll(executingTasks).ConfigureAwait(false);
            } while (_readyToRun.Any());

            // Failed and skipped dependencies take their dependents out of _blockedTasks, so
            // whatever is left never had its dependencies met, such as an unknown name or a cycle.
            // This is thrown only after every runnable task has finished.
            if (_blockedTasks.Any())
            {
                throw new InvalidOperationException(
                    $"Some tasks failed to be executed: {string.Join(", ", _blockedTasks.Keys.Select(x => x.Name))}");
            }
        }

        private async Task RunTask(ReportingTask task, CancellationToken cancellationToken = default, bool continueOnMissingDependency = false)
        {
            // This runs before the try, so cancellation escapes RunTask and makes Task.WhenAll in
            // Run throw. The task is not added to Status, and its dependents stay blocked.
            cancellationToken.ThrowIfCancellationRequested();

            using (Serilog.Context.LogContext.PushProperty("Task", task.Name))
            {
                _log.Information("Starting {Task} task", task.Name);

                var succeeded = false;
                // Times are local, so a duration that spans a clock change is off by the shift.
                var start = DateTime.Now;

                try
                {
                    if (task != null)
                        await task.Execute(cancellationToken).ConfigureAwait(false);
                    succeeded = true;
                }
                catch (Exception ex)
                {
                    // Runs may finish at the same time, and both handlers change _status and the
                    // shared dependency lists. List is not thread-safe, so this lock serialises
                    // them. The exception is swallowed here, so Run does not throw for a failed
                    // task.
                    lock (_status) OnTaskFailed(start, task, ex);
                }

                // This sits outside the try, so an exception from a TaskCompleted handler does not
                // mark the task failed. It propagates out of RunTask instead.
                if (succeeded) lock (_status) OnTaskComplete(start, task);
            }
        }

        private void OnTaskComplete(DateTime start, ReportingTask task)
        {
            var end = DateTime.Now;
            var elapsed = end - start;
            _log.Information("Completed {Task} task in {Duration}", task.Name, elapsed);
            _status.Add(new TaskExecution(task.Name, TaskResult.Success, elapsed, start));
            TaskCompleted?.Invoke(this, new TaskStatusEventArgs(start, end, task));

            // Works on a snapshot because entries are removed inside the loop. A task becomes
            // ready only when its last pending dependency is removed.
            foreach (var blocked in _blockedTasks.ToArray())
            {
                if (blocked.Value.Remove(task.Name) && !blocked.Value.Any())
                {
                    _blockedTasks.TryRemove(blocked.Key, out _);
                    _readyToRun.Enqueue(blocked.Key);
                }
            }
        }

        private void OnTaskFailed(DateTime start, ReportingTask task, Exception ex)
        {
            var end = DateTime.Now;
            var elapsed = end - start;
            // Cancellation is recorded as Skipped and anything else as Failed. Both record a zero
            // duration, and TaskFailed is raised in either case.
            if (ex is OperationCanceledException)
            {
                _log.Warning("Task {Task} aborted after {Duration}", task.Name, elapsed);
                _status.Add(new TaskExecution(task.Name, TaskResult.Skipped, TimeSpan.Zero, start));
            }
            else
            {
                _log.Error(ex, "Task {Task} failed after {Duration}", task.Name, elapsed);
                _status.Add(new TaskExecution(task.Name, TaskResult.Failed, TimeSpan.Zero, start));
            }
            TaskFailed?.Invoke(this, new TaskFailedEventArgs(start, end, task, ex));

            // TryRemove ensures each dependent is skipped only once. OnTaskSkipped recurses, so
            // transitive dependents are skipped too.
            foreach (var failed in _blockedTasks.Where(X => X.Value.Contains(task.Name)).ToArray())
            {
                if (_blockedTasks.TryRemove(failed.Key, out _))
                    OnTaskSkipped(start, failed.Key, task.Name);
            }
        }

        private void OnTaskSkipped(DateTime start, ReportingTask task, string cause)
        {
            _log.Warning("Skipping {SkippedTask} as it depends on {DependsOnTask}", task.Name, cause);
            _status.Add(new TaskExecution(task.Name, TaskResult.Skipped, TimeSpan.Zero, start));
            TaskSkipped?.Invoke(this, new TaskSkippedEventArgs(task, cause));

            // The cause passed on is this skipped task's name. A deeper dependent's Reason
            // therefore names its direct dependency, not the task that first failed.
            foreach (var failed in _blockedTasks.Where(X => X.Value.Contains(task.Name)).ToArray())
            {
                if (_blockedTasks.TryRemove(failed.Key, out _))
                    OnTaskSkipped(start, failed.Key, task.Name);
            }
        }
    }
}
