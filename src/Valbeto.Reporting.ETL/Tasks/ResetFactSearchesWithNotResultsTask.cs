/*
 * Configures the shared summary-reset behaviour for the A and B tables of searches with no
 * results. Its controls come from the current batch: the search row version and the last-updated
 * date.
 */
using System;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class ResetFactSearchesWithNotResultsTask : ResetFactSummaryTask
    {
        public ResetFactSearchesWithNotResultsTask() : base(new SqlDataProvider())
        {
        }

        public ResetFactSearchesWithNotResultsTask(SqlDataProvider dataProvider) : base(dataProvider)
        {
        }

        /// <summary>
        /// The A and B tables are a pair handled by the summary base class.
        /// </summary>
        protected override string TableA => "FactSearchesWithNoResultsA";
        protected override string TableB => "FactSearchesWithNoResultsB";
        protected override byte[] RowVersionControl => Batch.Instance().SearchRowVersionControl;
        /// <summary>
        /// Read from Batch.Instance() on every access, so the base class sees the batch value
        /// current at that moment.
        /// </summary>
        protected override DateTime LastUpdatedDateUtcControl => Batch.Instance().LastUpdatedDateUtcControl;
    }
}
