/*
 * Points the shared reset-fact behaviour at DimSearchFlagBridge, uses the batch's search
 * row-version control, and gives an empty populate statement.
 */
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class ResetFactSearchFlagsBridgeTask : ResetFactTask
    {
        public ResetFactSearchFlagsBridgeTask() : base(new SqlDataProvider())
        {
        }

        public ResetFactSearchFlagsBridgeTask(SqlDataProvider dataProvider) : base(dataProvider)
        {
        }

        protected override string Table => "DimSearchFlagBridge";
        /// <summary>
        /// Read from Batch.Instance() on every access, so it reflects the batch state at the moment
        /// the base class asks for it.
        /// </summary>
        protected override byte[] RowVersionControl => Batch.Instance().SearchRowVersionControl;
        protected override string PopulateSql => string.Empty;
    }
}
