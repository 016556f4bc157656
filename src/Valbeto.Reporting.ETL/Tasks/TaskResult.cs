namespace Valbeto.ReportingETL.Tasks
{
    /// <summary>
    /// The outcome of a task's execution.
    /// </summary>
    public enum TaskResult
    {
        Success,
        Failed,
        /// <summary>
        /// RunTask also records a cancelled task as Skipped, not only tasks skipped because of a
        /// dependency.
        /// </summary>
        Skipped
    }
}
