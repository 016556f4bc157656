/*
 * Copies articles from the source database into StagingArticles, keyed by ContentId. The populate
 * query picks articles whose own or collection row version falls inside windows bounded by
 * Batch.Instance() values. It adds publish details taken from the article's published versions. A
 * second query returns the highest staged row version as a named hex control value.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Serilog;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageArticlesTask : StageTask
    {
        public StageArticlesTask()
            : base(new SqlDataProvider())
        {
        }

        public StageArticlesTask(SqlDataProvider dataProvider)
            : base(dataProvider)
        {
        }

        protected override string DestinationTable => "StagingArticles";

        protected override string[] KeyColumns => new[] { "ContentId" };

        protected override string TargetConnectionString => ReportingETLConfiguration.TargetConnectionString;

        protected override string SourceConnectionString => ReportingETLConfiguration.SourceConnectionString;

        /// <summary>
        /// Name comes from the collection and Subject from the article title, and each becomes ''
        /// when NULL. PublishedDateUtc is the latest date among the published versions, or NULL if
        /// there are none. PublishedUserId is the creator of the newest published version. Its
        /// inner ISNULL only covers a missing user, so the value is NULL when no published version
        /// exists. IsActive follows the collection's IsEnabled flag.
        /// </summary>
        private const string PopulateQuerySql = @"
            SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED

            SELECT  a.ArticleId AS ContentId,
                    ISNULL(c.Name,'') AS [Name],
                    ISNULL(a.Title,'') AS [Subject],
                    CAST('D6391DAB-5520-42D8-95A6-6E62D1C6394E' AS UNIQUEIDENTIFIER) AS ContentTypeId,
                    a.CreatedDateUtc AS CreatedDateUtc,
                    (SELECT MAX(PublishedDateUtc) FROM dbo.te_Article_Version WHERE a.ArticleId = ArticleId AND IsPublished = 1) AS PublishedDateUtc,
                    CAST(CASE WHEN a.IsHidden = 0 AND a.IsPublished = 1 THEN 1 ELSE 0 END AS BIT) AS IsApproved,
                    c.IsEnabled AS IsActive,
                    CASE a.IsPublished WHEN 1 THEN 'Active' ELSE 'InActive' END AS [Status],
                    CAST(ISNULL(u.MembershipID, '00000000-0000-0000-0000-000000000000') AS UNIQUEIDENTIFIER) AS CreatedUserId,
                    (SELECT TOP 1 CAST(ISNULL(u2.MembershipID, '00000000-0000-0000-0000-000000000000') AS UNIQUEIDENTIFIER) FROM dbo.te_Article_Version av LEFT OUTER JOIN dbo.cs_Users u2 ON av.CreatedUserId = u2.UserID WHERE a.ArticleId = av.ArticleId AND IsPublished = 1 ORDER BY PublishedDateUtc DESC) AS PublishedUserId,
                    g.NodeId AS ContainerId,
                    c.CollectionId AS ApplicationId,
                    a.RowVersionId
            FROM dbo.te_Article a
            INNER JOIN dbo.te_Article_Collection c ON a.CollectionId = c.CollectionId
            INNER JOIN dbo.cs_Groups g ON c.GroupId = g.GroupID
            LEFT OUTER JOIN dbo.cs_Users u ON a.CreatedUserId = u.UserID
            WHERE ((a.RowVersionId >= @StartArticleRowVersionId AND a.RowVersionId <= @EndArticleRowVersionId)
                OR (c.RowVersionId >= @StartCollectionRowVersionId AND c.RowVersionId <= @EndCollectionRowVersionId))
                AND a.IsDeleted = 0
                AND c.IsDeleted = 0";

        /// <summary>
        /// An article is staged when its own row version or its collection's row version lies in an
        /// inclusive range, so changing a collection restages all of its articles. Deleted articles
        /// and collections are skipped.
        /// </summary>
        protected override Query PopulateQuery => new Query(Name + "-PopulateQuery", PopulateQuerySql, Parameters);

        /// <summary>
        /// A fresh list is built on each access from the current Batch.Instance() values. Both
        /// ranges end at the shared MaxRowVersionControl, and their 8-byte binary size matches a
        /// rowversion.
        /// </summary>
        private static List<SqlParameter> Parameters => new List<SqlParameter>
        {
            new SqlParameter("@StartArticleRowVersionId", System.Data.SqlDbType.Binary, 8)
            {
                Value = Batch.Instance().ArticleRowVersionControl,
            },
            new SqlParameter("@EndArticleRowVersionId", System.Data.SqlDbType.Binary, 8)
            {
                Value = Batch.Instance().MaxRowVersionControl,
            },
            new SqlParameter("@StartCollectionRowVersionId", SqlDbType.Binary, 8)
            {
                Value = Batch.Instance().ArticleCollectionRowVersionControl,
            },
            new SqlParameter("@EndCollectionRowVersionId", System.Data.SqlDbType.Binary, 8)
            {
                Value = Batch.Instance().MaxRowVersionControl,
            },
        };
        
        /// <summary>
        /// Style 1 produces a '0x'-prefixed hex string. If StagingArticles is empty, MAX returns
        /// NULL and so does ControlValue.
        /// </summary>
        private const string GetMaxControlValuesQuerySql = @"
            SELECT 'ArticleMaxRowVersionControl' AS ControlName,
                    CONVERT(NVARCHAR(50), MAX(RowVersionId), 1) AS ControlValue
            FROM dbo.StagingArticles";
        
        protected override Query GetMaxControlValuesQuery => new Query(Name + "-GetMaxControlValuesQuery", GetMaxControlValuesQuerySql); 
    }
}
