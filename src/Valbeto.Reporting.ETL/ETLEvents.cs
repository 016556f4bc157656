/*
 * Carries ETL progress notifications: code calls an Execute method to raise Starting, Finished or
 * Error, and subscribers receive the matching EventArgs. Each notification has two forms, one
 * naming the sender by MethodBase and one by a plain source string, and both forms share the same
 * argument types. FinishedEventArgs records start and end times and optional row counts, and
 * derives the elapsed time from them.
 */
using System;
using System.Reflection;

namespace Valbeto.ReportingETL
{
    public class ETLEvents
    {
        public event StartingEventHandler Starting;
        public void ExecuteStarting(MethodBase sender, StartingEventArgs args)
        {
            // The null-conditional call makes raising with no subscribers a no-op rather than a
            // NullReferenceException; the other five Execute methods follow the same pattern.
            Starting?.Invoke(sender, args);
        }

        public event StartingEventHandler2 Starting2;
        public void ExecuteStarting2(string source, StartingEventArgs args)
        {
            Starting2?.Invoke(source, args);
        }

        public event FinishedEventHandler Finished;
        public void ExecuteFinished(MethodBase sender, FinishedEventArgs args)
        {
            Finished?.Invoke(sender, args);
        }

        public event FinishedEventHandler2 Finished2;
        public void ExecuteFinished2(string source, FinishedEventArgs args)
        {
            Finished2?.Invoke(source, args);
        }

        public event ErrorEventHandler Error;
        public void ExecuteError(MethodBase sender, ErrorEventArgs args)
        {
            Error?.Invoke(sender, args);
        }

        public event ErrorEventHandler2 Error2;
        public void ExecuteError2(string source, ErrorEventArgs args)
        {
            Error2?.Invoke(source, args);
        }
    }

    public class StartingEventArgs : EventArgs
    {
        public StartingEventArgs()
        {
        }

        public StartingEventArgs(string tableName)
        {
            TableName = tableName;
        }

        /// <summary>
        /// Stays null when the parameterless constructor is used.
        /// </summary>
        public string TableName { get; private set; }
    }

    public class FinishedEventArgs : EventArgs
    {
        public FinishedEventArgs(DateTime startTimeUtc, DateTime endTimeUtc)
        {
            StartTimeUtc = startTimeUtc;
            EndTimeUtc = endTimeUtc;
        }

        public FinishedEventArgs(DateTime startTimeUtc, DateTime endTimeUtc, long rowCount, long errorRowCount = 0)
        {
            StartTimeUtc = startTimeUtc;
            EndTimeUtc = endTimeUtc;
            RowCount = rowCount;
            ErrorRowCount = errorRowCount;
        }

        public FinishedEventArgs(string tableName, DateTime startTimeUtc, DateTime endTimeUtc)
        {
            StartTimeUtc = startTimeUtc;
            EndTimeUtc = endTimeUtc;
            TableName = tableName;
        }

        public string TableName { get; private set; }
        public DateTime StartTimeUtc { get; private set; }
        public DateTime EndTimeUtc { get; private set; }
        /// <summary>
        /// RowCount and ErrorRowCount stay null unless the row-count constructor is used, where
        /// ErrorRowCount defaults to 0, so null means no count was reported rather than zero rows.
        /// </summary>
        public long? RowCount { get; private set; }
        public long? ErrorRowCount { get; private set; }

        public TimeSpan Elapsed
        {
            // Computed on each read; for example a start of 10:00:00 and an end of 10:00:30 give
            // 30 seconds, and an end before the start gives a negative span.
            get { return EndTimeUtc - StartTimeUtc; }
        }
    }

    public class ErrorEventArgs : EventArgs
    {
        public ErrorEventArgs(Exception exception, int indexPlan)
        {
            Exception = exception;
            IndexPlan = indexPlan;
        }

        public Exception Exception { get; private set; }
        public int IndexPlan { get; private set; }
    }
}
