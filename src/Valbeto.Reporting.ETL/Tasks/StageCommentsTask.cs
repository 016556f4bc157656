/*
 * Copies comments from the source database into StagingComments, one row per comment keyed by the
 * comment id. Each row is shaped like a content item, with the comment's parent content, the
 * parent's content type, and the application and container taken from the parent content. Comments
 * are picked when the comment, its parent content or that content's application has a row version
 * inside the current batch window. After staging, GetMaxControlValuesQuery reads the highest
 * comment row version back from the staged rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    /// <summary>
    /// Stages Comments objects
    /// 
    /// Populates the StagingComments table with all Comments objects.
    /// 
    /// Impacted by Comments Batch Controls.
    /// 
    /// </summary>
    public class StageCommentsTask : StageTask
    {
        /// <summary>
        /// The parameterless constructor creates its own SqlDataProvider; the other takes one from
        /// the caller.
        /// </summary>
        public StageCommentsTask() : base( new SqlDataProvider() ) { }
        
        public StageCommentsTask( SqlDataProvider dataProvider ) : base( dataProvider ) { }

        protected override string DestinationTable { get { return "StagingComments"; } }

        /// <summary>
        /// ContentId holds CommentId through the alias in the SELECT, so the key is the comment,
        /// not its parent.
        /// </summary>
        protected override string[] KeyColumns { get { return new string[] { "ContentId" }; } }

        protected override string TargetConnectionString { get { return ReportingETLConfiguration.TargetConnectionString; } }
        
        protected override string SourceConnectionString { get { return ReportingETLConfiguration.SourceConnectionString; } }
        
        /// <summary>
        /// Binds the six row-version bounds from Parameters below.
        /// </summary>
        protected override Query PopulateQuery { get { return new Query(Name + "-PopulateQuery", PopulateQuerySql, Parameters); } }

        protected override Query GetMaxControlValuesQuery { get { return new Query(Name + "-GetMaxControlValuesQuery", GetMaxControlValuesQuerySql); } }

        #region Private

        /// <summary>
        /// READ UNCOMMITTED reads without waiting on source locks. IsApproved is the inverse of
        /// IsHidden, and Status comes from the parent content's IsEnabled. A missing user falls
        /// back to a fixed GUID, and ContentSubType takes the content type name, then the
        /// application type name, then 'Unknown'. Parent content whose type id is in the excluded
        /// list is skipped. The three OR'ed inclusive ranges mean that a change to the comment, its
        /// content or its application re-stages the comment.
        /// </summary>
        private const string PopulateQuerySql = @"
            SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED

            SELECT  c.CommentId AS ContentId,
                    c.ContentId AS ParentContentId,
                    cc.ContentTypeId AS ParentContentTypeId,
                    'Comment on content' AS [Name],
                    '' AS [Subject],
                    CAST('9262536B-49A3-4494-802F-04DFF10424ED' AS UNIQUEIDENTIFIER) AS ContentTypeId,
                    c.CreatedUtcDate AS CreatedDateUtc,
                    CAST(CASE c.IsHidden WHEN 0 THEN 1 ELSE 0 END AS BIT) AS IsApproved,
                    ca.IsEnabled AS IsActive,
                    CASE cc.IsEnabled WHEN 1 THEN 'Active' ELSE 'InActive' END AS [Status],
                    CAST(ISNULL(u.MembershipID, '00000000-0000-0000-0000-000000000000') AS UNIQUEIDENTIFIER) AS CreatedUserId,
                    ca.ContainerId AS ContainerId,
                    ca.ApplicationId,
                    COALESCE(ct.InternalName, cat.InternalName, 'Unknown') AS ContentSubType,
                    c.RowVersionId
            FROM dbo.te_Comment_Comments c
            INNER JOIN dbo.te_Content_Contents cc ON c.ContentId = cc.ContentId
            INNER JOIN dbo.te_Content_ContentTypes ct ON cc.ContentTypeId = ct.ContentTypeId
            INNER JOIN dbo.te_Content_Applications ca ON cc.ApplicationId = ca.ApplicationId
            INNER JOIN dbo.te_Content_ApplicationTypes cat ON ca.ApplicationTypeId = cat.ApplicationTypeId
            LEFT OUTER JOIN dbo.cs_Users u ON c.CreatedUserId = u.UserID
            WHERE cc.ContentTypeId NOT IN ('F7D226AB-D59F-475C-9D22-4A79E3F0EC07', '6B577B8C-0470-4E20-9D29-B6772BF67243',
                                            '08CA0DA0-E017-4A80-9832-476C74D4F174', '46448885-D0E6-4133-BBFB-F0CD7B0FD6F7',
                                            'FB5D84B1-0A57-4544-8A7A-45DAFC1FAA43', '07EEF79E-7081-4FD2-B548-6CDDD02E66B1',
                                            'F586769B-0822-468A-B7F3-A94D480ED9B0', 'ab51a545-f7a4-4570-8125-283b303f9082',
                                            '56F1A3EC-14BB-45C6-949F-EE7776D68C78', '81AA61EB-CCB9-409B-BC6F-E2F9E7BDDA1D')
                AND ((c.RowVersionId >= @StartCommentRowVersionId AND c.RowVersionId <= @EndCommentRowVersionId)
                OR (cc.RowVersionId >= @StartContentRowVersionId AND cc.RowVersionId <= @EndContentRowVersionId)
                OR (ca.RowVersionId >= @StartApplicationRowVersionId AND ca.RowVersionId <= @EndApplicationRowVersionId))";

        /// <summary>
        /// CONVERT style 1 renders the binary maximum as a '0x'-prefixed hex string. An empty
        /// StagingComments gives a NULL ControlValue.
        /// </summary>
        private const string GetMaxControlValuesQuerySql = @"
            SELECT 'CommentMaxRowVersionControl' AS ControlName,
                    CONVERT(NVARCHAR(50), MAX(RowVersionId), 1) AS ControlValue
            FROM dbo.StagingComments";

        /// <summary>
        /// The expression body builds a new list on each access. Each start bound is the batch's
        /// own control for comments, content or applications, while all three end bounds share
        /// MaxRowVersionControl. Binary(8) matches an 8-byte row version.
        /// </summary>
        private static List<SqlParameter> Parameters => new List<SqlParameter>
                                                               {
                                                                   new SqlParameter("@StartCommentRowVersionId", SqlDbType.Binary, 8) { Value = Batch.Instance().CommentRowVersionControl },
                                                                   new SqlParameter("@EndCommentRowVersionId", SqlDbType.Binary, 8) { Value = Batch.Instance().MaxRowVersionControl },
                                                                   new SqlParameter("@StartContentRowVersionId", SqlDbType.Binary, 8) { Value = Batch.Instance().ContentRowVersionControl },
                                                                   new SqlParameter("@EndContentRowVersionId", SqlDbType.Binary, 8) { Value = Batch.Instance().MaxRowVersionControl },
                                                                   new SqlParameter("@StartApplicationRowVersionId", SqlDbType.Binary, 8) { Value = Batch.Instance().ApplicationRowVersionControl },
                                                                   new SqlParameter("@EndApplicationRowVersionId", SqlDbType.Binary, 8) { Value = Batch.Instance().MaxRowVersionControl }
                                                               };

        #endregion


    }
}
