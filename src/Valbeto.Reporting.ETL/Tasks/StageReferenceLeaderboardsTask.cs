/*
 * Loads the complete list of leaderboard ids from the source into StagingReference_Leaderboards.
 * Both delete tasks read this list to find warehouse rows whose ids no longer exist.
 */
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageReferenceLeaderboardsTask : StageTask
    {
        public StageReferenceLeaderboardsTask()
            : base(new SqlDataProvider())
        {
        }
        public StageReferenceLeaderboardsTask(SqlDataProvider dataProvider)
            : base(dataProvider)
        {
        }

        protected override string DestinationTable
        {
            get { return "StagingReference_Leaderboards"; }
        }
        protected override string[] KeyColumns
        {
            get { return new[] { "ApplicationId" }; }
        }
        protected override string TargetConnectionString
        {
            get { return ReportingETLConfiguration.TargetConnectionString; }
        }
        protected override string SourceConnectionString
        {
            get { return ReportingETLConfiguration.SourceConnectionString; }
        }
        protected override Query PopulateQuery
        {
            get { return new Query(Name + "-PopulateQuery", PopulateQuerySql); }
        }

        /// <summary>
        /// Unlike StageLeaderboardsTask, there is no RowVersionId filter; every id is needed so
        /// that absence from this table reliably means the leaderboard is gone.
        /// </summary>
        private const string PopulateQuerySql = @"
            SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED

            SELECT  ContentId AS ApplicationId
            FROM dbo.te_Leaderboard_Leaderboards";
    }
}
