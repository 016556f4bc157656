/*
 * Stages comments on wiki pages from the source database into StagingWikiPageComments, keyed by
 * ContentId, through the StageTask base. The populate query picks comments whose own row version,
 * or that of their page or wiki, falls inside a window read from the shared Batch instance, so a
 * change to a page or wiki restages all its comments. GetMaxControlValuesQuery then reports the
 * highest RowVersionId in the staging table as WikiPageCommentMaxRowVersionControl. Parameters is
 * rebuilt on every read, so the window reflects the Batch values at that moment.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageWikiPageCommentsTask : StageTask
    {
        #region Sql

        /// <summary>
        /// Each comment becomes a content row whose ContentId is the CommentId and whose parent is
        /// the commented page. IsApproved needs the comment both unhidden and approved, IsActive
        /// follows the page's IsPublished, and Status follows the page content's IsEnabled, so the
        /// three can disagree. A page titled Setup gives the name 'Comment on Setup', and a NULL
        /// title makes the whole name NULL. ContentSubType takes the page content type's
        /// InternalName, then the application type's, and 'Unknown' only when both are NULL. Every
        /// range test is inclusive at both ends.
        /// </summary>
        private const string PopulateQuerySql = @"
            SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED

            SELECT  c.CommentId AS ContentId,
                    c.ContentId AS ParentContentId,
                    cc.ContentTypeId AS ParentContentTypeId,
                    'Comment on ' + wp.Title AS [Name],
                    '' AS [Subject],
                    CAST('9262536B-49A3-4494-802F-04DFF10424ED' AS UNIQUEIDENTIFIER) AS ContentTypeId,
                    c.CreatedUtcDate AS CreatedDateUtc,
                    CAST(CASE WHEN c.IsHidden = 0 AND c.IsApproved = 1 THEN 1 ELSE 0 END AS BIT) AS IsApproved,
                    CAST(CASE WHEN wp.IsPublished = 1 THEN 1 ELSE 0 END AS BIT) AS IsActive,
                    CASE cc.IsEnabled WHEN 1 THEN 'Active' ELSE 'InActive' END AS [Status],
                    CAST(ISNULL(u.MembershipID, '00000000-0000-0000-0000-000000000000') AS UNIQUEIDENTIFIER) AS CreatedUserId,
                    g.NodeId AS ContainerId,
                    w.NodeId AS ApplicationId,
                    COALESCE(ct.InternalName, cat.InternalName, 'Unknown') AS ContentSubType,
                    c.RowVersionId
            FROM dbo.te_Comment_Comments c
            INNER JOIN dbo.cs_Wiki_Pages wp ON c.ContentId = wp.ContentID
            INNER JOIN dbo.cs_Wiki_Wikis w ON wp.WikiId = w.WikiId
            INNER JOIN dbo.cs_Groups g ON w.GroupId = g.GroupID
			INNER JOIN dbo.te_Content_Contents cc ON wp.ContentID = cc.ContentId
            INNER JOIN dbo.te_Content_ContentTypes ct ON cc.ContentTypeId = ct.ContentTypeId
            INNER JOIN dbo.te_Content_Applications ca ON cc.ApplicationId = ca.ApplicationId
            INNER JOIN dbo.te_Content_ApplicationTypes cat ON ca.ApplicationTypeId = cat.ApplicationTypeId
            LEFT OUTER JOIN dbo.cs_Users u ON c.CreatedUserId = u.UserID
            WHERE (c.RowVersionId >= @StartCommentRowVersionId AND c.RowVersionId <= @EndCommentRowVersionId)
                OR (wp.RowVersionId >= @StartWikiPageRowVersionId AND wp.RowVersionId <= @EndWikiPageRowVersionId)
                OR (w.RowVersionId >= @StartWikiRowVersionId AND w.RowVersionId <= @EndWikiRowVersionId)";

        /// <summary>
        /// CONVERT style 1 renders the binary maximum as a 0x-prefixed hex string, such as
        /// 0x00000000000007D1. On an empty staging table MAX is NULL, so ControlValue is NULL.
        /// </summary>
        private const string GetMaxControlValuesQuerySql = @"
            SELECT 'WikiPageCommentMaxRowVersionControl' AS ControlName,
                    CONVERT(NVARCHAR(50), MAX(RowVersionId), 1) AS ControlValue
            FROM dbo.StagingWikiPageComments";
        #endregion

        public StageWikiPageCommentsTask() : base(new SqlDataProvider())
        {
        }

        public StageWikiPageCommentsTask(SqlDataProvider dataProvider) : base(dataProvider)
        {
        }

        protected override string DestinationTable => "StagingWikiPageComments";
        protected override string[] KeyColumns => new[] { "ContentId" };

        protected override string TargetConnectionString => ReportingETLConfiguration.TargetConnectionString;

        protected override string SourceConnectionString => ReportingETLConfiguration.SourceConnectionString;

        /// <summary>
        /// The row-version window must be passed here, because the SQL refers to all six range
        /// parameters.
        /// </summary>
        protected override Query PopulateQuery => new Query($"{Name}-PopulateQuery", PopulateQuerySql, Parameters);

        protected override Query GetMaxControlValuesQuery => new Query($"{Name}-GetMaxControlValuesQuery", GetMaxControlValuesQuerySql);
        
        /// <summary>
        /// Each parameter is Binary(8), the width of a SQL Server rowversion. The start bounds come
        /// from separate controls for comments, pages and wikis. All three end bounds share
        /// MaxRowVersionControl.
        /// </summary>
        private static List<SqlParameter> Parameters => new List<SqlParameter>
                                                        {
                                                            new SqlParameter("@StartCommentRowVersionId", System.Data.SqlDbType.Binary, 8)
                                                            {
                                                                Value = Batch.Instance().WikiPageCommentRowVersionControl
                                                            },
                                                            new SqlParameter("@EndCommentRowVersionId", System.Data.SqlDbType.Binary, 8)
                                                            {
                                                                Value = Batch.Instance().MaxRowVersionControl
                                                            },
                                                            new SqlParameter("@StartWikiPageRowVersionId", System.Data.SqlDbType.Binary, 8)
                                                            {
                                                                Value = Batch.Instance().WikiPageRowVersionControl
                                                            },
                                                            new SqlParameter("@EndWikiPageRowVersionId", System.Data.SqlDbType.Binary, 8)
                                                            {
                                                                Value = Batch.Instance().MaxRowVersionControl
                                                            },
                                                            new SqlParameter("@StartWikiRowVersionId", System.Data.SqlDbType.Binary, 8)
                                                            {
                                                                Value = Batch.Instance().WikiRowVersionControl
                                                            },
                                                            new SqlParameter("@EndWikiRowVersionId", System.Data.SqlDbType.Binary, 8)
                                                            {
                                                                Value = Batch.Instance().MaxRowVersionControl
                                                            }
                                                        };
    }
}
