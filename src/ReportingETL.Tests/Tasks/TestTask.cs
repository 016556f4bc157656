/*
 * Runs as a reporting task whose name, dependency names, run time and failure are all set through
 * the constructor. This lets the task runner's ordering, batching and failure handling be
 * exercised without touching a database.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Valbeto.ReportingETL.Tasks.Test
{
    /// <summary>
    /// Testing only.
    /// </summary>
    public class TestTask : ReportingTask
    {
        public override string Name { get; }
        public override IReadOnlyCollection<string> DependsOn { get; }

        private readonly TimeSpan _delay;
        private readonly bool _throw;

        public TestTask(string name, int delay = 1, bool throwError = false, params string[] dependsOn)
        {
            Name = name;
            // The delay is in whole seconds, so the default of 1 makes each run wait one second.
            _delay = TimeSpan.FromSeconds(delay);
            _throw = throwError;
            // With no names passed, this is an empty array, so TaskRunner queues the task as ready
            // at once.
            DependsOn = dependsOn;
        }

        /// <inheritdoc />
        public override async Task Execute(CancellationToken cancellationToken)
        {
            // The throw comes before the delay, so a failing task fails immediately.
            if (_throw)
                throw new Exception("This task has failed (by design...)");
            await Task.Delay(_delay).ConfigureAwait(false);
        }
    }
}
