/*
 * Copies changed blog posts from the source database into StagingBlogPosts, keyed by ContentId.
 * PopulateQuery selects posts within a row-version window whose bounds Parameters takes from
 * Batch. GetMaxControlValuesQuery reports the highest RowVersionId now staged. Source and target
 * use different connection strings from ReportingETLConfiguration.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageBlogPostsTask : StageTask
    {
        #region Query

        /// <summary>
        /// A post is selected when its own RowVersionId or its blog's falls in the inclusive
        /// window, so a change to a blog re-stages all of that blog's posts. The source is read at
        /// READ UNCOMMITTED. IsApproved is 1 only for posts that are approved and not hidden, while
        /// Status follows bp.IsApproved alone. Every row gets the same literal ContentTypeId, and a
        /// post with no user row gets a fixed all-zero CreatedUserId. The inner joins drop posts
        /// whose blog or group is missing.
        /// </summary>
        private const string PopulateQuerySql = @"
            SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED

			SELECT  bp.ContentId AS ContentId,
                    ISNULL(bp.PostName,'') AS [Name],
                    ISNULL(bp.[Subject],'') AS [Subject],
                    CAST('F7D226AB-D59F-475C-9D22-4A79E3F0EC07' AS UNIQUEIDENTIFIER) AS ContentTypeId,
                    bp.DateCreatedUtc AS CreatedDateUtc,
                    CAST(CASE WHEN bp.IsHidden = 0 AND bp.IsApproved = 1 THEN 1 ELSE 0 END AS BIT) AS IsApproved,
                    b.IsActive AS IsActive,
                    CASE bp.IsApproved WHEN 1 THEN 'Active' ELSE 'InActive' END AS [Status],
                    CAST(ISNULL(u.MembershipID, '00000000-0000-0000-0000-000000000000') AS UNIQUEIDENTIFIER) AS CreatedUserId,
                    g.NodeId AS ContainerId,
                    b.NodeId AS ApplicationId,
                    bp.RowVersionId
            FROM dbo.te_Blog_Posts bp
            INNER JOIN dbo.te_Blog_Blogs b ON bp.BlogId = b.BlogId
            INNER JOIN dbo.cs_Groups g ON b.GroupId = g.GroupID
			LEFT OUTER JOIN dbo.cs_Users u ON bp.UserId = u.UserID
			WHERE (bp.RowVersionId >= @StartBlogPostRowVersionId AND bp.RowVersionId <= @EndBlogPostRowVersionId)
				OR (b.RowVersionId >= @StartBlogRowVersionId AND b.RowVersionId <= @EndBlogRowVersionId)
		";


        /// <summary>
        /// CONVERT style 1 renders the binary maximum as a 0x-prefixed hex string; an empty staging
        /// table yields NULL.
        /// </summary>
        private const string GetMaxControlValuesQuerySql = @"
            SELECT 'BlogPostMaxRowVersionControl' AS ControlName,
                    CONVERT(NVARCHAR(50), MAX(RowVersionId), 1) AS ControlValue
            FROM dbo.StagingBlogPosts";
        #endregion

        public StageBlogPostsTask()
            : base(new SqlDataProvider())
        {
        }
        public StageBlogPostsTask(SqlDataProvider dataProvider)
            : base(dataProvider)
        {
        }

        protected override string DestinationTable
        {
            get { return "StagingBlogPosts"; }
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
            get { return new Query(Name + "-PopulateQuery", PopulateQuerySql, Parameters);  }
        }

        protected override Query GetMaxControlValuesQuery
        {
            get { return new Query(Name + "-GetMaxControlValuesQuery", GetMaxControlValuesQuerySql); }
        }

        /// <summary>
        /// The list is rebuilt on every read, so the values come from Batch.Instance() at the
        /// moment the query is built. Binary(8) matches the eight-byte row versions compared in the
        /// query, and both windows share MaxRowVersionControl as their upper bound.
        /// </summary>
        private static List<SqlParameter> Parameters
        {
            get
            {
                return new List<SqlParameter>
                {                    
                    new SqlParameter("@StartBlogPostRowVersionId", SqlDbType.Binary, 8) {Value = Batch.Instance().BlogPostRowVersionControl},
					new SqlParameter("@EndBlogPostRowVersionId", SqlDbType.Binary, 8) {Value = Batch.Instance().MaxRowVersionControl},
                    new SqlParameter("@StartBlogRowVersionId", SqlDbType.Binary, 8) {Value = Batch.Instance().BlogRowVersionControl},
                    new SqlParameter("@EndBlogRowVersionId", SqlDbType.Binary, 8) {Value = Batch.Instance().MaxRowVersionControl}
                };
            }
        }
    }
}
