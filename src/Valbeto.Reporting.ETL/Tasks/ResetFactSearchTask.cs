/*
 * Points the shared reset-fact behaviour at FactSearch, uses the batch's search row-version
 * control, and gives an empty populate statement.
 */
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class ResetFactSearchTask : ResetFactTask
    {
        public ResetFactSearchTask() : base(new SqlDataProvider())
        {
        }

        public ResetFactSearchTask(SqlDataProvider dataProvider) : base(dataProvider)
        {
        }

        protected override string Table => "FactSearch";
        /// <summary>
        /// Read from Batch.Instance() on every access, so it reflects the batch state at the moment
        /// the base class asks for it.
        /// </summary>
        protected override byte[] RowVersionControl => Batch.Instance().SearchRowVersionControl;
        protected override string PopulateSql => string.Empty;
    }
}
