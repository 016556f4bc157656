/*
 * Stages the ContentId of every forum thread that belongs to a forum into
 * StagingReference_ForumThreads. No row-version filter is applied, so each run reads the full set
 * rather than only changes.
 */
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageReferenceForumThreadsTask : StageTask
    {
        /// <summary>
        /// The INNER JOIN leaves out threads whose ForumId matches no forum. READ UNCOMMITTED
        /// avoids waiting on source locks.
        /// </summary>
        private const string PopulateQuerySql = @"
            SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED

            SELECT  ft.ContentId
            FROM dbo.te_Forum_Threads ft
            INNER JOIN dbo.te_Forum_Forums f ON ft.ForumId = f.ForumId";

        public StageReferenceForumThreadsTask() : base(new SqlDataProvider())
        {
        }

        public StageReferenceForumThreadsTask(SqlDataProvider dataProvider) : base(dataProvider)
        {
        }

        protected override string DestinationTable
        {
            get { return "StagingReference_ForumThreads"; }
        }

        protected override string[] KeyColumns
        {
            get { return new[] { "ContentId" }; }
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
    }
}
