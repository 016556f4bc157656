using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    /// <summary>
    /// A task that removes the staged rows whose parent no longer exists.
    /// </summary>
    public interface IRemoveOrphanedDataTask
    {
        /// <summary>
        /// Query that deletes the orphaned rows.
        /// </summary>
        Query RemoveOrphanedDataQuery { get; }
    }
}
