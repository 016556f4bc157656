/*
 * Copies forum thread replies changed within the current rowversion window from the source
 * database into StagingForumThreadReplies. Each row carries the parent thread's id and date,
 * answer-marking details and a status label. A reply is restaged when the reply, its thread or its
 * forum falls in its window. Parameters takes each start from its own batch control and ends all
 * three windows at MaxRowVersionControl. GetMaxControlValuesQuery reports the highest staged
 * RowVersionId as ForumThreadReplyMaxRowVersionControl.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageForumThreadRepliesTask : StageTask
    {

        /// <summary>
        /// Status is chosen in order: a hidden reply or thread wins, then PostStatus bit 64, then
        /// bit 128, then Active. PostStatus 192 on a visible reply gives 'Verified Answer' because
        /// the 64 check comes first. The suggested and verified flags depend on whether the marking
        /// user was found in cs_Users, not on PostStatus. IsNonOriginatorReply is 0 only when reply
        /// and thread authors share a MembershipID; if either is missing, the equality is unknown
        /// and the value is 1. Missing users and answer dates fall back to fixed literals, and only
        /// forums joined to a group are included.
        /// </summary>
        private const string PopulateQuerySql = @"
            SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED

            SELECT  ftr.ContentId AS ContentId,
                    ft.ContentId AS ParentContentId,
                    CAST('46448885-D0E6-4133-BBFB-F0CD7B0FD6F7' AS UNIQUEIDENTIFIER) AS ParentContentTypeId,
                    f.[Name] AS [Name],
                    ftr.[Subject],
                    CAST('F586769B-0822-468A-B7F3-A94D480ED9B0' AS UNIQUEIDENTIFIER) AS ContentTypeId,
                    ftr.ThreadReplyDateUtc AS CreatedDateUtc,
                    CAST(CASE ftr.IsHidden WHEN 0 THEN 1 ELSE 0 END AS BIT) AS IsApproved,
                    f.IsActive AS IsActive,
                    CASE
                        WHEN ftr.IsHidden = 1 OR ft.IsHidden = 1 THEN N'InActive'
                        WHEN ( ftr.PostStatus & 64 ) = 64 THEN N'Verified Answer'
                        WHEN ( ftr.PostStatus & 128 ) = 128 THEN N'Suggested Answer'
                        ELSE N'Active' 
                    END AS [Status],
                    ISNULL(ftru.MembershipID, '00000000-0000-0000-0000-000000000000') AS CreatedUserId,
                    g.NodeId AS ContainerId,
                    f.NodeId AS ApplicationId,
                    ft.DateCreatedUtc AS ParentCreatedDateUtc,
                    ISNULL(su.MembershipID, '00000000-0000-0000-0000-000000000000') AS SuggestedAnswerUserId,
                    ISNULL(vu.MembershipID, '00000000-0000-0000-0000-000000000000') AS VerifiedAnswerUserId,
                    CAST(CASE WHEN su.MembershipID IS NULL THEN 0 ELSE 1 END AS BIT) AS IsSuggestedAnswer,
                    CAST(CASE WHEN vu.MembershipID IS NULL THEN 0 ELSE 1 END AS BIT) AS IsVerifiedAnswer,
                    ISNULL(ftr.AnswerSuggestedUtcDate, '1900-01-01 00:00:00.000') AS SuggestedAnswerDateUtc,
                    ISNULL(ftr.AnswerVerifiedUtcDate, '1900-01-01 00:00:00.000') AS VerifiedAnswerDateUtc,
                    CAST(CASE
                        WHEN ftru.MembershipID = ftu.MembershipID THEN 0
                        ELSE 1
                    END AS BIT) AS IsNonOriginatorReply,
                    ftr.RowVersionId
            FROM dbo.te_Forum_ThreadReplies ftr
            INNER JOIN dbo.te_Forum_Threads ft ON ftr.ThreadId = ft.ThreadId
            INNER JOIN dbo.te_Forum_Forums f ON ft.ForumId = f.ForumId
            INNER JOIN dbo.cs_Groups g ON f.GroupId = g.GroupID
            LEFT OUTER JOIN dbo.cs_Users ftru ON ftr.UserId = ftru.UserID
            LEFT OUTER JOIN dbo.cs_Users ftu ON ft.UserId = ftu.UserID
            LEFT OUTER JOIN dbo.cs_Users su ON ftr.AnswerSuggestedByUserId = su.UserID
            LEFT OUTER JOIN dbo.cs_Users vu ON ftr.AnswerVerifiedByUserId = vu.UserID
            WHERE (ftr.RowVersionId >= @StartForumThreadReplyRowVersionId AND ftr.RowVersionId <= @EndForumThreadReplyRowVersionId)
                OR (ft.RowVersionId >= @StartForumThreadRowVersionId AND ft.RowVersionId <= @EndForumThreadRowVersionId)
                OR (f.RowVersionId >= @StartForumRowVersionId AND f.RowVersionId <= @EndForumRowVersionId)";

        /// <summary>
        /// CONVERT style 1 gives a '0x' hex string, and an empty table yields NULL.
        /// </summary>
        private const string GetMaxControlValuesQuerySql = @"
            SELECT 'ForumThreadReplyMaxRowVersionControl' AS ControlName,
                    CONVERT(NVARCHAR(50), MAX(RowVersionId), 1) AS ControlValue
            FROM dbo.StagingForumThreadReplies";

        /// <summary>
        /// The parameterless constructor creates its own SqlDataProvider, and the other uses the
        /// one the caller supplies.
        /// </summary>
        public StageForumThreadRepliesTask()
            : base(new SqlDataProvider())
        {
        }

        public StageForumThreadRepliesTask(SqlDataProvider dataProvider)
            : base(dataProvider)
        {
        }

        protected override string DestinationTable
        {
            get { return "StagingForumThreadReplies"; }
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
            // Unlike the reference query, this one is windowed and needs Parameters bound.
            get { return new Query(this.Name + "-PopulateQuery", PopulateQuerySql, Parameters); }
        }

        protected override Query GetMaxControlValuesQuery
        {
            get { return new Query(this.Name + "-GetMaxControlValuesQuery", GetMaxControlValuesQuerySql); }
        }

        /// <summary>
        /// Six Binary(8) parameters fit rowversion values: three starts come from separate batch
        /// controls, and all three ends use MaxRowVersionControl. A new list on each call keeps
        /// each SqlParameter in a single collection.
        /// </summary>
        static List<SqlParameter> Parameters
        {
            get
            {
                return new List<SqlParameter>
                {
                    new SqlParameter("@StartForumThreadReplyRowVersionId", System.Data.SqlDbType.Binary, 8)
                        {Value = Batch.Instance().ForumThreadReplyRowVersionControl},
                    new SqlParameter("@EndForumThreadReplyRowVersionId", System.Data.SqlDbType.Binary, 8)
                        {Value = Batch.Instance().MaxRowVersionControl},
                    new SqlParameter("@StartForumThreadRowVersionId", System.Data.SqlDbType.Binary, 8)
                        {Value = Batch.Instance().ForumThreadRowVersionControl},
                    new SqlParameter("@EndForumThreadRowVersionId", System.Data.SqlDbType.Binary, 8)
                        {Value = Batch.Instance().MaxRowVersionControl},
                    new SqlParameter("@StartForumRowVersionId", System.Data.SqlDbType.Binary, 8)
                        {Value = Batch.Instance().ForumRowVersionControl},
                    new SqlParameter("@EndForumRowVersionId", System.Data.SqlDbType.Binary, 8)
                        {Value = Batch.Instance().MaxRowVersionControl}
                };
            }
        }
    }
}
