/*
 * Points the fact-reset step at the FactVote table and supplies the vote row-version control read
 * from the shared Batch instance.
 */
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class ResetFactVotesTask : ResetFactTask
    {
        public ResetFactVotesTask() : base(new SqlDataProvider())
        {
        }

        public ResetFactVotesTask(SqlDataProvider dataProvider) : base(dataProvider)
        {
        }

        protected override string Table => "FactVote";

        protected override byte[] RowVersionControl => Batch.Instance().VoteRowVersionControl;

        protected override string PopulateSql  => "";
    }
}
