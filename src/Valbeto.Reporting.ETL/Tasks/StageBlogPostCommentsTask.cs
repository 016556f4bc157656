/*
 * Extracts blog post comments from the source database into StagingBlogPostComments, shaping each
 * one as a content row with its parent post, type, status, creator, group and blog. Rows are
 * chosen by row-version windows: Parameters binds a start value for each source table from the
 * Batch singleton, and all three windows share MaxRowVersionControl as their end.
 * GetMaxControlValuesQuerySql then reports the highest RowVersionId staged, under a control name.
 * Both connection strings come from ReportingETLConfiguration.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageBlogPostCommentsTask : StageTask
    {
        public StageBlogPostCommentsTask() : base(new SqlDataProvider()) { }

        public StageBlogPostCommentsTask(SqlDataProvider dataProvider) : base(dataProvider) { }

        protected override string DestinationTable => "StagingBlogPostComments";

        /// <summary>
        /// ContentId, which holds the comment's CommentId, is the key of a staged row.
        /// </summary>
        protected override string[] KeyColumns => new[] {"ContentId"};

        protected override string TargetConnectionString => ReportingETLConfiguration.TargetConnectionString;

        protected override string SourceConnectionString => ReportingETLConfiguration.SourceConnectionString;

        /// <summary>
        /// In the wrapped query, IsApproved is 1 only when the comment is both visible and
        /// approved, and IsActive applies the same test to the post. Status comes from the post's
        /// content IsEnabled flag. A comment with no matching user gets a fixed CreatedUserId
        /// value. ContentSubType prefers the content type's InternalName, then the application
        /// type's, then 'Unknown'. Name is 'Comment on ' followed by the post subject.
        /// </summary>
        protected override Query PopulateQuery
            => new Query($"{Name}-PopulateQuery", PopulateQuerySql, Parameters);

        protected override Query GetMaxControlValuesQuery
            => new Query($"{Name}-GetMaxControlValuesQuery", GetMaxControlValuesQuerySql);

        /// <summary>
        /// A new list is built on every access, so each Query gets fresh SqlParameter objects
        /// carrying the current Batch values. The 8-byte binary type matches the width of the
        /// rowversion values they bound.
        /// </summary>
        private static List<SqlParameter> Parameters
            => new List<SqlParameter>
                {
                    new SqlParameter("@StartCommentRowVersionId", SqlDbType.Binary, 8)
                        {Value = Batch.Instance().BlogPostCommentRowVersionControl},
                    new SqlParameter("@EndCommentRowVersionId", SqlDbType.Binary, 8)
                        {Value = Batch.Instance().MaxRowVersionControl},
                    new SqlParameter("@StartBlogPostRowVersionId", SqlDbType.Binary, 8)
                        {Value = Batch.Instance().BlogPostRowVersionControl},
                    new SqlParameter("@EndBlogPostRowVersionId", SqlDbType.Binary, 8)
                        {Value = Batch.Instance().MaxRowVersionControl},
                    new SqlParameter("@StartBlogRowVersionId", SqlDbType.Binary, 8)
                        {Value = Batch.Instance().BlogRowVersionControl},
                    new SqlParameter("@EndBlogRowVersionId", SqlDbType.Binary, 8)
                        {Value = Batch.Instance().MaxRowVersionControl},
                };

        /// <summary>
        /// A comment is restaged when its own row version, its post's or its blog's falls inside
        /// the inclusive window, so a change to the post also refreshes the comment's Name and
        /// IsActive. The INNER JOINs skip any comment whose post, blog, group, content, content
        /// type, application or application type row is missing. READ UNCOMMITTED lets the read
        /// proceed without waiting on locks, at the cost of possibly seeing uncommitted rows.
        /// </summary>
        private const string PopulateQuerySql = @"
            SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED

            SELECT  c.CommentId AS ContentId,
                    c.ContentId AS ParentContentId,
                    cc.ContentTypeId AS ParentContentTypeId,
                    'Comment on ' + bp.Subject AS [Name],
                    '' AS [Subject],
                    CAST('9262536B-49A3-4494-802F-04DFF10424ED' AS UNIQUEIDENTIFIER) AS ContentTypeId,
                    c.CreatedUtcDate AS CreatedDateUtc,
                    CAST(CASE WHEN c.IsHidden = 0 AND c.IsApproved = 1 THEN 1 ELSE 0 END AS BIT) AS IsApproved,
                    CAST(CASE WHEN bp.IsHidden = 0 AND bp.IsApproved = 1 THEN 1 ELSE 0 END AS BIT) AS IsActive,
                    CASE cc.IsEnabled WHEN 1 THEN 'Active' ELSE 'InActive' END AS [Status],
                    CAST(ISNULL(u.MembershipID, '00000000-0000-0000-0000-000000000000') AS UNIQUEIDENTIFIER) AS CreatedUserId,
                    g.NodeId AS ContainerId,
                    bb.NodeId AS ApplicationId,
                    COALESCE(ct.InternalName, cat.InternalName, 'Unknown') AS ContentSubType,
                    c.RowVersionId
            FROM dbo.te_Comment_Comments c
            INNER JOIN dbo.te_Blog_Posts bp ON c.ContentId = bp.ContentId
            INNER JOIN dbo.te_Blog_Blogs bb ON bp.BlogId = bb.BlogId
            INNER JOIN dbo.cs_Groups g ON bb.GroupId = g.GroupID
            INNER JOIN dbo.te_Content_Contents cc ON bp.ContentId = cc.ContentId
            INNER JOIN dbo.te_Content_ContentTypes ct ON cc.ContentTypeId = ct.ContentTypeId
            INNER JOIN dbo.te_Content_Applications ca ON cc.ApplicationId = ca.ApplicationId
            INNER JOIN dbo.te_Content_ApplicationTypes cat ON ca.ApplicationTypeId = cat.ApplicationTypeId
            LEFT OUTER JOIN dbo.cs_Users u ON c.CreatedUserId = u.UserID
            WHERE (c.RowVersionId >= @StartCommentRowVersionId AND c.RowVersionId <= @EndCommentRowVersionId)
                OR (bp.RowVersionId >= @StartBlogPostRowVersionId AND bp.RowVersionId <= @EndBlogPostRowVersionId)
                OR (bb.RowVersionId >= @StartBlogRowVersionId AND bb.RowVersionId <= @EndBlogRowVersionId)";

        /// <summary>
        /// MAX runs over the whole staging table and returns a single row. CONVERT style 1 renders
        /// the binary value as a '0x'-prefixed hex string, and an empty table yields a NULL
        /// ControlValue.
        /// </summary>
        private const string GetMaxControlValuesQuerySql = @"
            SELECT 'BlogPostCommentMaxRowVersionControl' AS ControlName,
                    CONVERT(NVARCHAR(50), MAX(RowVersionId), 1) AS ControlValue
            FROM dbo.StagingBlogPostComments";
    }
}
