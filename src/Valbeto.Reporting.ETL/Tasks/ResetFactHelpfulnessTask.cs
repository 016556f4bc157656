/*
 * Supplies the helpfulness settings for a fact reset: the FactHelpfulness table and the
 * HelpfulnessRowVersionControl value from the Batch instance.
 */
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class ResetFactHelpfulnessTask : ResetFactTask
    {
        public ResetFactHelpfulnessTask()
            : base(new SqlDataProvider())
        {
        }

        public ResetFactHelpfulnessTask(SqlDataProvider dataProvider)
            : base(dataProvider)
        {
        }

        protected override string Table => "FactHelpfulness";

        /// <summary>
        /// Read on every access, not cached.
        /// </summary>
        protected override byte[] RowVersionControl => Batch.Instance().HelpfulnessRowVersionControl;

        protected override string PopulateSql => "";
    }
}
