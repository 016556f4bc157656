namespace Valbeto.ReportingETL.Tasks
{
    using System;
    using System.Diagnostics;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Collections.Generic;
    using Serilog.Context;
    using Serilog;

    /// <summary>
    /// Base task for reporting tasks.
    /// </summary>
    [DebuggerDisplay("{" + nameof(Name) + "}")]
    public abstract class ReportingTask
    {
        /// <summary>
        /// SQL Server identifiers are limited to 128 characters.
        /// </summary>
        private const int MaxConstraintNameLength = 128;

        /// <summary>
        /// Execute the task
        /// </summary>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>Awaitable</returns>
        public abstract Task Execute(CancellationToken cancellationToken);

        /// <summary>
        /// Friendly name of this task.
        /// </summary>
        public virtual string Name => GetType().Name;

        /// <summary>
        /// Other tasks on which this task depends
        /// </summary>
        /// <remarks>
        /// Optional, defaults to zero dependencies.
        /// </remarks>
        public virtual IReadOnlyCollection<string> DependsOn => Array.Empty<string>();

        /// <summary>
        /// Execute a task phase, logging the status.
        /// </summary>
        /// <param name="name">Name of the phase</param>
        /// <param name="phase">Phase to execute</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>Awaitable</returns>
        protected async Task ExecutePhase(string name, Func<Task> phase, CancellationToken cancellationToken)
        {
            // Checked before anything is logged, so a cancelled run writes no Beginning line for
            // this phase.
            cancellationToken.ThrowIfCancellationRequested();
            var watch = new Stopwatch();
            // Every event logged inside this block carries the Phase property, including events
            // logged by the phase itself.
            using (LogContext.PushProperty("Phase", name))
            {
                Log.Information("Beginning {Phase} phase", name);
                watch.Restart();
                // If the phase throws, the Finished line is skipped and the exception propagates
                // after the property is removed.
                await phase().ConfigureAwait(false);
                watch.Stop();
                Log.Information("Finished {Phase} phase in {Duration}", name, watch.Elapsed);
            }
        }

        /// <summary>
        /// Ensure a constraint name doesn't exceed 128 characters.
        /// Observed exception in SQL Azure when the name greater than 128:
        /// `The identifier that starts with '...5b3d47ca544549b28a2b0ee99f9659b3' is too long. Maximum length is 128.`   
        /// </summary>
        /// <param name="constraintName">name of the constraint to validate</param>
        /// <returns>name of the constraint</returns>
        protected string ValidateConstraintName(string constraintName)
        {
            if (string.IsNullOrEmpty(constraintName))
            {
                return constraintName;
            }
            // Longer names keep only their first 128 characters. A 140-character name loses its
            // last 12, and two names that differ only after position 128 become equal.
            return constraintName.Length > MaxConstraintNameLength
                ? constraintName.Substring(0, MaxConstraintNameLength)
                : constraintName;
        }
    }
}
