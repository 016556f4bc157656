/*
 * Configures the shared summary-reset behaviour for the A and B top-search tables. Its controls
 * come from the current batch: the search row version and the last-updated date.
 */
using System;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class ResetFactTopSearchTask : ResetFactSummaryTask
    {
        public ResetFactTopSearchTask() : base(new SqlDataProvider())
        {
        }

        public ResetFactTopSearchTask(SqlDataProvider dataProvider) : base(dataProvider)
        {
        }

        /// <summary>
        /// The A and B tables are a pair handled by the summary base class.
        /// </summary>
        protected override string TableA => "FactTopSearchA";
        protected override string TableB => "FactTopSearchB";
        protected override byte[] RowVersionControl => Batch.Instance().SearchRowVersionControl;
        protected override DateTime LastUpdatedDateUtcControl => Batch.Instance().LastUpdatedDateUtcControl;
    }
}
