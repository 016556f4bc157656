/*
 * Immutable record of one task run: its name, result, how long it took and when it started, all
 * set once by the constructor.
 */
using System;

namespace Valbeto.ReportingETL.Tasks
{
    public class TaskExecution
    {
        /// <summary>
        /// The status argument becomes Result.
        /// </summary>
        public TaskExecution(string name, TaskResult status, TimeSpan duration, DateTime startDateTime)
        {
            Name = name;
            Result = status;
            Duration = duration;
            StartDateTime = startDateTime;
        }

        public string Name { get; }

        public TaskResult Result { get; }

        public TimeSpan Duration { get; }

        public DateTime StartDateTime { get; }
    }
}
