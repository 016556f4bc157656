/*
 * Copies article comments from the source database into StagingArticleComments, keyed by
 * ContentId. The populate query selects comments whose own, article or collection row version
 * falls inside windows bounded by values from Batch.Instance(). It reshapes each comment into a
 * content row with a fixed content type id and with flags derived from the comment and article
 * state. A second query reports the highest staged row version as a hex string.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Serilog;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageArticleCommentsTask : StageTask
    {
        public StageArticleCommentsTask()
            : base(new SqlDataProvider())
        {
        }

        public StageArticleCommentsTask(SqlDataProvider dataProvider)
            : base(dataProvider)
        {
        }

        protected override string DestinationTable => "StagingArticleComments";

        protected override string[] KeyColumns => new[] { "ContentId" };

        protected override string TargetConnectionString => ReportingETLConfiguration.TargetConnectionString;

        protected override string SourceConnectionString => ReportingETLConfiguration.SourceConnectionString;

        /// <summary>
        /// READ UNCOMMITTED lets the source read proceed without waiting on writers' locks, so it
        /// may see rows that are not yet committed. The Name is NULL whenever the article title is
        /// NULL, because concatenating with NULL yields NULL. IsApproved requires the comment to be
        /// unhidden and approved, while IsActive and Status follow the parent article.
        /// ContentSubType tries the content type name, then the application type name, then
        /// 'Unknown'. A CreatedUserId with no matching user becomes the fixed GUID constant.
        /// </summary>
        private const string PopulateQuerySql = @"
            SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED

            SELECT  c.CommentId AS ContentId,
                    c.ContentId AS ParentContentId,
                    cc.ContentTypeId AS ParentContentTypeId,
                    'Comment on ' + a.Title AS [Name],
                    '' AS [Subject],
                    CAST('9262536B-49A3-4494-802F-04DFF10424ED' AS UNIQUEIDENTIFIER) AS ContentTypeId,
                    c.CreatedUtcDate AS CreatedDateUtc,
                    CAST(CASE WHEN c.IsHidden = 0 AND c.IsApproved = 1 THEN 1 ELSE 0 END AS BIT) AS IsApproved,
                    CAST(CASE WHEN a.IsHidden = 0 AND a.IsPublished = 1 THEN 1 ELSE 0 END AS BIT) AS IsActive,
                    CASE a.IsPublished WHEN 1 THEN 'Active' ELSE 'InActive' END AS [Status],
                    CAST(ISNULL(u.MembershipID, '00000000-0000-0000-0000-000000000000') AS UNIQUEIDENTIFIER) AS CreatedUserId,
                    g.NodeId AS ContainerId,
                    ac.CollectionId AS ApplicationId,
                    COALESCE(ct.InternalName, cat.InternalName, 'Unknown') AS ContentSubType,
                    c.RowVersionId
            FROM dbo.te_Comment_Comments c
            INNER JOIN dbo.te_Article a ON c.ContentId = a.ArticleId
            INNER JOIN dbo.te_Article_Collection ac ON a.CollectionId = ac.CollectionId
            INNER JOIN dbo.cs_Groups g ON ac.GroupId = g.GroupID
            INNER JOIN dbo.te_Content_Contents cc ON a.ArticleId = cc.ContentId
            INNER JOIN dbo.te_Content_ContentTypes ct ON cc.ContentTypeId = ct.ContentTypeId
            INNER JOIN dbo.te_Content_Applications ca ON cc.ApplicationId = ca.ApplicationId
            INNER JOIN dbo.te_Content_ApplicationTypes cat ON ca.ApplicationTypeId = cat.ApplicationTypeId
            LEFT OUTER JOIN dbo.cs_Users u ON c.CreatedUserId = u.UserID
            WHERE ((c.RowVersionId >= @StartCommentRowVersionId AND c.RowVersionId <= @EndCommentRowVersionId)
                OR (a.RowVersionId >= @StartArticleRowVersionId AND a.RowVersionId <= @EndArticleRowVersionId)
                OR (ac.RowVersionId >= @StartCollectionRowVersionId AND ac.RowVersionId <= @EndCollectionRowVersionId))
                AND a.IsDeleted = 0
                AND ac.IsDeleted = 0";

        /// <summary>
        /// A comment is staged when any one of its three row versions lies inside its inclusive
        /// range, so a change to an article or collection restages all of its comments. Deleted
        /// articles and collections are excluded. The inner joins drop any comment that lacks a
        /// matching collection, group, content, content-type or application-type row.
        /// </summary>
        protected override Query PopulateQuery => new Query(Name + "-PopulateQuery", PopulateQuerySql, Parameters);

        /// <summary>
        /// A new list is built on each access, so the values are read from Batch.Instance() when
        /// the query is created. The length of 8 bytes matches the SQL Server rowversion width.
        /// Each range starts at its own control value, but all three end at MaxRowVersionControl.
        /// </summary>
        private static List<SqlParameter> Parameters => new List<SqlParameter>
        {
            new SqlParameter("@StartCommentRowVersionId", SqlDbType.Binary, 8)
            {
                Value = Batch.Instance().CommentRowVersionControl,
            },
            new SqlParameter("@EndCommentRowVersionId", System.Data.SqlDbType.Binary, 8)
            {
                Value = Batch.Instance().MaxRowVersionControl,
            },
            new SqlParameter("@StartArticleRowVersionId", SqlDbType.Binary, 8)
            {
                Value = Batch.Instance().ArticleRowVersionControl,
            },
            new SqlParameter("@EndArticleRowVersionId", System.Data.SqlDbType.Binary, 8)
            {
                Value = Batch.Instance().MaxRowVersionControl,
            },
            new SqlParameter("@StartCollectionRowVersionId", System.Data.SqlDbType.Binary, 8)
            {
                Value = Batch.Instance().ArticleCollectionRowVersionControl,
            },
            new SqlParameter("@EndCollectionRowVersionId", System.Data.SqlDbType.Binary, 8)
            {
                Value = Batch.Instance().MaxRowVersionControl,
            },
        };
        
        /// <summary>
        /// CONVERT style 1 renders the binary maximum as a '0x'-prefixed hex string, such as
        /// 0x00000000000007D1. An empty table makes MAX, and so ControlValue, NULL.
        /// </summary>
        private const string GetMaxControlValuesQuerySql = @"
            SELECT 'ArticleMaxRowVersionControl' AS ControlName,
                    CONVERT(NVARCHAR(50), MAX(RowVersionId), 1) AS ControlValue
            FROM dbo.StagingArticles";
        
        protected override Query GetMaxControlValuesQuery => new Query(Name + "-GetMaxControlValuesQuery", GetMaxControlValuesQuerySql); 
    }
}
