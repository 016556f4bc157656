/*
 * Stages the ContentId of every forum thread reply into StagingReference_ForumThreadReplies. There
 * is no rowversion window, so each run reads the full set from the source database.
 */
using System.Data.SqlClient;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageReferenceForumThreadRepliesTask : StageTask
    {

        /// <summary>
        /// Inner joins keep only replies whose thread and forum both exist. There is no group join
        /// or deleted filter here, unlike StageForumThreadRepliesTask, which also requires the
        /// forum's group.
        /// </summary>
        private const string PopulateQuerySql = @"
            SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED

            SELECT  ftr.ContentId
            FROM dbo.te_Forum_ThreadReplies ftr
            INNER JOIN dbo.te_Forum_Threads ft ON ftr.ThreadId = ft.ThreadId
            INNER JOIN dbo.te_Forum_Forums f ON ft.ForumId = f.ForumId";

        public StageReferenceForumThreadRepliesTask()
            : base(new SqlDataProvider())
        {
        }

        public StageReferenceForumThreadRepliesTask(SqlDataProvider dataProvider)
            : base(dataProvider)
        {
        }

        protected override string DestinationTable
        {
            get { return "StagingReference_ForumThreadReplies"; }
        }

        protected override string[] KeyColumns
        {
            get { return new string[] { "ContentId" }; }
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
            get { return new Query(this.Name + "-PopulateQuery", PopulateQuerySql); }
        }
    }
}
