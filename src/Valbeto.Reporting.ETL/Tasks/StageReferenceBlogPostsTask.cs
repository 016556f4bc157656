/*
 * Copies the ContentId of each blog post that has a blog row from the source database into
 * StagingReference_BlogPosts, keyed by ContentId. There is no row-version window, so each run
 * reads the full set of posts, not only changed ones.
 */
using System.Data.SqlClient;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageReferenceBlogPostsTask : StageTask
    {
        #region Query

        /// <summary>
        /// The source is read at READ UNCOMMITTED. The inner join omits posts whose BlogId has no
        /// te_Blog_Blogs row.
        /// </summary>
        private const string PopulateQuerySql = @"
            SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED

			SELECT  bp.ContentId
            FROM dbo.te_Blog_Posts bp
            INNER JOIN dbo.te_Blog_Blogs b ON bp.BlogId = b.BlogId";
        #endregion

        public StageReferenceBlogPostsTask()
            : base(new SqlDataProvider())
        {
        }

        public StageReferenceBlogPostsTask(SqlDataProvider dataProvider)
            : base(dataProvider)
        {
        }

        protected override string DestinationTable
        {
            get { return "StagingReference_BlogPosts"; }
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
