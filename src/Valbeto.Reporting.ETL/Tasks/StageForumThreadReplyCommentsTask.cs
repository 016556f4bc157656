/*
 * Copies comments made on forum thread replies from the source database into
 * StagingForumThreadReplyComments; this is the reply counterpart of the thread comment stage task.
 * A comment is picked up when its own row, its reply, the reply's thread or the forum changed
 * inside the current row-version window bounded by Batch checkpoints. After staging, the max query
 * reports the highest RowVersionId copied under its own control name.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageForumThreadReplyCommentsTask : StageTask
    {
        public StageForumThreadReplyCommentsTask()
            : base(new SqlDataProvider())
        {
        }

        public StageForumThreadReplyCommentsTask(SqlDataProvider dataProvider)
            : base(dataProvider)
        {
        }

        protected override string DestinationTable
        {
            get { return "StagingForumThreadReplyComments"; }
        }


        protected override string[] KeyColumns
        {
            get { return new[] { "ContentId" }; }
        }

        protected override string TargetConnectionString
        {
            get { return ReportingETLConfiguration.TargetConnectionString; }
        }

        /// <summary>
        /// The source holds the forum tables read below, while the target holds the staging table
        /// written to.
        /// </summary>
        protected override string SourceConnectionString
        {
            get { return ReportingETLConfiguration.SourceConnectionString; }
        }

        protected override Query PopulateQuery
        {
            get { return new Query(Name + "-PopulateQuery",
                                   PopulateQuerySql, Parameters); }
        }
        protected override Query GetMaxControlValuesQuery
        {
            get { return new Query(Name + "-GetMaxControlValuesQuery",
                                   GetMaxControlValuesQuerySql); }
        }

        /// <summary>
        /// There are four windows, one per table the query filters on, and each runs from that
        /// table's checkpoint to the shared MaxRowVersionControl. The thread and forum windows use
        /// the same checkpoints as the thread comment stage task.
        /// </summary>
        private static List<SqlParameter> Parameters
        {
            get
            {
                return new List<SqlParameter>
                       {
                           new SqlParameter("@StartCommentRowVersionId", SqlDbType.Binary, 8) {Value = Batch.Instance().ForumThreadReplyCommentRowVersionControl},
                           new SqlParameter("@EndCommentRowVersionId", SqlDbType.Binary, 8) {Value = Batch.Instance().MaxRowVersionControl},
                           new SqlParameter("@StartForumThreadReplyRowVersionId", SqlDbType.Binary, 8) {Value = Batch.Instance().ForumThreadReplyRowVersionControl},
                           new SqlParameter("@EndForumThreadReplyRowVersionId", SqlDbType.Binary, 8) {Value = Batch.Instance().MaxRowVersionControl},
                           new SqlParameter("@StartForumThreadRowVersionId", SqlDbType.Binary, 8) {Value = Batch.Instance().ForumThreadRowVersionControl},
                           new SqlParameter("@EndForumThreadRowVersionId", SqlDbType.Binary, 8) {Value = Batch.Instance().MaxRowVersionControl},
                           new SqlParameter("@StartForumRowVersionId", SqlDbType.Binary, 8) {Value = Batch.Instance().ForumRowVersionControl},
                           new SqlParameter("@EndForumRowVersionId", SqlDbType.Binary, 8) {Value = Batch.Instance().MaxRowVersionControl}
                       };
            }
        }


        /// <summary>
        /// Here the parent is the reply: ParentContentId, ParentContentTypeId, the subject in the
        /// name, IsActive, Status and ContentSubType all come from the reply and its content row.
        /// The container and application come from the forum reached through the reply's thread.
        /// Inner joins drop a comment when any link in that chain is missing. Editing one reply's
        /// subject restages only that reply's comments, whereas a change to the thread or forum row
        /// restages comments on every reply under it. IsApproved is 1 only for a comment that is
        /// not hidden and is approved.
        /// </summary>
        private const string PopulateQuerySql =
                @"
            SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED

            SELECT  c.CommentId AS ContentId,
                    c.ContentId AS ParentContentId,
                    cc.ContentTypeId AS ParentContentTypeId,
                    'Comment on ' + ftr.[Subject] AS [Name],
                    '' AS [Subject],
                    CAST('9262536B-49A3-4494-802F-04DFF10424ED' AS UNIQUEIDENTIFIER) AS ContentTypeId,
                    c.CreatedUtcDate AS CreatedDateUtc,
                    CAST(CASE WHEN c.IsHidden = 0 AND c.IsApproved = 1 THEN 1 ELSE 0 END AS BIT) AS IsApproved,
                    CAST(CASE WHEN ftr.IsHidden = 0 AND ftr.IsApproved = 1 THEN 1 ELSE 0 END AS BIT) AS IsActive,
                    CASE cc.IsEnabled WHEN 1 THEN 'Active' ELSE 'InActive' END AS [Status],
                    CAST(ISNULL(u.MembershipID, '00000000-0000-0000-0000-000000000000') AS UNIQUEIDENTIFIER) AS CreatedUserId,
                    g.NodeId AS ContainerId,
                    ff.NodeId AS ApplicationId,
                    COALESCE(ct.InternalName, cat.InternalName, 'Unknown') AS ContentSubType,
                    c.RowVersionId
            FROM dbo.te_Comment_Comments c
            INNER JOIN dbo.te_Forum_ThreadReplies ftr ON c.ContentId = ftr.ContentId
            INNER JOIN dbo.te_Forum_Threads ft ON ftr.ThreadId = ft.ThreadId
            INNER JOIN dbo.te_Forum_Forums ff ON ft.ForumId = ff.ForumId
            INNER JOIN dbo.cs_Groups g ON ff.GroupId = g.GroupID
            INNER JOIN dbo.te_Content_Contents cc ON ftr.ContentId = cc.ContentId
            INNER JOIN dbo.te_Content_ContentTypes ct ON cc.ContentTypeId = ct.ContentTypeId
            INNER JOIN dbo.te_Content_Applications ca ON cc.ApplicationId = ca.ApplicationId
            INNER JOIN dbo.te_Content_ApplicationTypes cat ON ca.ApplicationTypeId = cat.ApplicationTypeId
            LEFT OUTER JOIN dbo.cs_Users u ON c.CreatedUserId = u.UserID
            WHERE (c.RowVersionId >= @StartCommentRowVersionId AND c.RowVersionId <= @EndCommentRowVersionId)
                OR (ftr.RowVersionId >= @StartForumThreadReplyRowVersionId AND ftr.RowVersionId <= @EndForumThreadReplyRowVersionId)
                OR (ft.RowVersionId >= @StartForumThreadRowVersionId AND ft.RowVersionId <= @EndForumThreadRowVersionId)
                OR (ff.RowVersionId >= @StartForumRowVersionId AND ff.RowVersionId <= @EndForumRowVersionId)";

        /// <summary>
        /// As in the thread comment task, style 1 yields a 0x hex string and MAX is NULL when the
        /// staging table is empty. The control name differs, so the two checkpoints advance
        /// separately.
        /// </summary>
        private const string GetMaxControlValuesQuerySql =
                @"
            SELECT 'ForumThreadReplyCommentMaxRowVersionControl' AS ControlName,
                    CONVERT(NVARCHAR(50), MAX(RowVersionId), 1) AS ControlValue
            FROM dbo.StagingForumThreadReplyComments";
    }
}
