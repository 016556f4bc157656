/*
 * Copies every blog's NodeId from te_Blog_Blogs into StagingReference_Blogs as ApplicationId,
 * keyed by that column. This is the same id that StageBlogPostsTask stages as a post's
 * ApplicationId. No filter or row-version window applies, so each run reads the complete list.
 */
using System.Data.SqlClient;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageReferenceBlogsTask : StageTask
    {
        #region Query

        /// <summary>
        /// The source is read at READ UNCOMMITTED, so rows from uncommitted source transactions can
        /// appear.
        /// </summary>
        private const string PopulateQuerySql = @"
            SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED

			SELECT  NodeId AS ApplicationId
            FROM dbo.te_Blog_Blogs";
        #endregion

        public StageReferenceBlogsTask()
            : base(new SqlDataProvider())
        {
        }

        public StageReferenceBlogsTask(SqlDataProvider dataProvider)
            : base(dataProvider)
        {
        }

        protected override string DestinationTable
        {
            get { return "StagingReference_Blogs"; }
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
    }
}
