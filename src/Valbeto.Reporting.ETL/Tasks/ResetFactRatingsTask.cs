/*
 * Plugs the FactRating table and the batch's rating row version into ResetFactTask. The empty
 * PopulateSql makes the base skip its base-record phase, so a reset leaves FactRating empty.
 */
using System.Data.SqlClient;

using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class ResetFactRatingsTask : ResetFactTask
    {
        public ResetFactRatingsTask() : base(new SqlDataProvider())
        {
        }

        public ResetFactRatingsTask(SqlDataProvider dataProvider) : base(dataProvider)
        {
        }

        protected override string Table => "FactRating";

        protected override byte[] RowVersionControl => Batch.Instance().RatingRowVersionControl;

        protected override string PopulateSql => "";
    }
}
