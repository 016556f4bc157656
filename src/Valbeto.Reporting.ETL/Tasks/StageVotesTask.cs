/*
 * Copies votes changed within a row-version window from the source database into StagingVotes,
 * with one row per content, user and vote type plus date, integer value and row version. The
 * window runs from the batch's VoteRowVersionControl up to its MaxRowVersionControl. The
 * max-control query reports the highest staged RowVersionId under the same name as the Batch
 * property that FactVoteTask's batch control prefers. The staged rows feed the differences and
 * fact-load tasks.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageVotesTask : StageTask
    {
        /// <summary>
        /// Every branch has the same filter, so only rows with RowVersionId between the two
        /// parameters, both ends included, are staged. Thread and reply votes are split by VoteType
        /// 0 and 1 into ids 1/2 and 3/4, while comment and idea votes have no VoteType filter.
        /// Value is cast to INT so all branches share one column type. READ UNCOMMITTED avoids
        /// waiting on source locks but can include uncommitted rows.
        /// </summary>
        private const string PopulateQuerySql = @"
            SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED

            SELECT  t.ContentId,
                    1 AS VoteTypeId,        -- Forum Thread Interest Vote
                    ISNULL(u.MembershipID, '00000000-0000-0000-0000-000000000000') AS UserId,
                    v.CreatedUtcDate AS VoteDateUtc,
                    CAST(v.[Value] AS INT) AS [Value],
                    v.RowVersionId
            FROM dbo.te_Forum_ThreadVotes v
            INNER JOIN dbo.te_Forum_Threads t ON v.ThreadId = t.ThreadId
            LEFT OUTER JOIN dbo.cs_Users u ON v.UserId = u.UserID
            WHERE   v.VoteType = 0
                AND v.RowVersionId >= @StartRowVersionId
                AND v.RowVersionId <= @EndRowVersionId

            UNION ALL

            SELECT  t.ContentId,
                    2 AS VoteTypeId,        -- Forum Thread Quality Vote
                    ISNULL(u.MembershipID, '00000000-0000-0000-0000-000000000000') AS UserId,
                    v.CreatedUtcDate AS VoteDateUtc,
                    CAST(v.[Value] AS INT) AS [Value],
                    v.RowVersionId
            FROM dbo.te_Forum_ThreadVotes v
            INNER JOIN dbo.te_Forum_Threads t ON v.ThreadId = t.ThreadId
            LEFT OUTER JOIN dbo.cs_Users u ON v.UserId = u.UserID
            WHERE   v.VoteType = 1
                AND v.RowVersionId >= @StartRowVersionId
                AND v.RowVersionId <= @EndRowVersionId

            UNION ALL 

            SELECT  tr.ContentId,
                    3 AS VoteTypeId,        -- Forum Thread Reply Answer Verification Vote
                    ISNULL(u.MembershipID, '00000000-0000-0000-0000-000000000000') AS UserId,
                    v.CreatedUtcDate AS VoteDateUtc,
                    CAST(v.[Value] AS INT) AS [Value],
                    v.RowVersionId
            FROM dbo.te_Forum_ThreadReplyVotes v
            INNER JOIN dbo.te_Forum_ThreadReplies tr ON v.ThreadReplyId = tr.ThreadReplyId
            INNER JOIN dbo.te_Forum_Threads t ON tr.ThreadId = t.ThreadId
            INNER JOIN dbo.te_Forum_Forums f ON t.ForumId = f.ForumId
            LEFT OUTER JOIN dbo.cs_Users u ON v.UserId = u.UserID
            WHERE   v.VoteType = 0
                AND v.RowVersionId >= @StartRowVersionId
                AND v.RowVersionId <= @EndRowVersionId

            UNION ALL 

            SELECT  tr.ContentId,
                    4 AS VoteTypeId,        -- Forum Thread Reply Quality Vote
                    ISNULL(u.MembershipID, '00000000-0000-0000-0000-000000000000') AS UserId,
                    v.CreatedUtcDate AS VoteDateUtc,
                    CAST(v.[Value] AS INT) AS [Value],
                    v.RowVersionId
            FROM dbo.te_Forum_ThreadReplyVotes v
            INNER JOIN dbo.te_Forum_ThreadReplies tr ON v.ThreadReplyId = tr.ThreadReplyId
            INNER JOIN dbo.te_Forum_Threads t ON tr.ThreadId = t.ThreadId
            INNER JOIN dbo.te_Forum_Forums f ON t.ForumId = f.ForumId
            LEFT OUTER JOIN dbo.cs_Users u ON v.UserId = u.UserID
            WHERE   v.VoteType = 1
                AND v.RowVersionId >= @StartRowVersionId
                AND v.RowVersionId <= @EndRowVersionId

            UNION ALL 

            SELECT  c.CommentId AS ContentId,
                    5 AS VoteTypeId,        -- Comment Vote
                    ISNULL(u.MembershipID, '00000000-0000-0000-0000-000000000000') AS UserId,
                    v.CreatedUtcDate AS VoteDateUtc,
                    CAST(v.[Value] AS INT) AS [Value],
                    v.RowVersionId
            FROM dbo.te_Comment_CommentVotes v
            INNER JOIN dbo.te_Comment_Comments c ON v.CommentId = c.CommentId
            INNER JOIN dbo.te_Content_Contents cc ON c.ContentId = cc.ContentId
            INNER JOIN dbo.te_Content_Applications ca ON cc.ApplicationId = ca.ApplicationId
            LEFT OUTER JOIN dbo.cs_Users u ON v.UserId = u.UserID
            WHERE   v.RowVersionId >= @StartRowVersionId
                AND v.RowVersionId <= @EndRowVersionId

            UNION ALL 

            SELECT  i.Id AS ContentId,
                    6 AS VoteTypeId,        --Idea Vote
                    ISNULL(u.MembershipID, '00000000-0000-0000-0000-000000000000') AS UserId,
                    v.CreatedDateUtc AS VoteDateUtc,
                    CAST(v.[Value] AS INT) AS [Value],
                    v.RowVersionId
            FROM    dbo.valbeto_Ideas_Votes v
            INNER JOIN dbo.valbeto_Ideas_Ideas i ON v.IdeaId = i.Id
            INNER JOIN dbo.valbeto_Ideas_Challenges c ON i.ChallengeId = c.Id
            LEFT OUTER JOIN dbo.cs_Users u ON v.UserId = u.UserID
            WHERE   v.RowVersionId >= @StartRowVersionId
                AND v.RowVersionId <= @EndRowVersionId";

        /// <summary>
        /// CONVERT style 1 renders the binary maximum as hex with a 0x prefix, so bytes 00 00 00 00
        /// 00 00 1A 2B give '0x0000000000001A2B'. On an empty StagingVotes, MAX returns NULL and so
        /// ControlValue is NULL.
        /// </summary>
        private const string GetMaxControlValuesQuerySql = @"
            SELECT 'VoteMaxRowVersionControl' AS ControlName,
                    CONVERT(NVARCHAR(50), MAX(RowVersionId), 1) AS ControlValue
            FROM dbo.StagingVotes";

        public StageVotesTask() : base(new SqlDataProvider())
        {
        }

        public StageVotesTask(SqlDataProvider dataProvider) : base(dataProvider)
        {
        }
        
        protected override string DestinationTable => "StagingVotes";

        /// <summary>
        /// Uses the same three key columns as the reference stage, so both staging tables identify
        /// a vote the same way.
        /// </summary>
        protected override string[] KeyColumns => new String[] { "ContentId", "UserId", "VoteTypeId" };

        protected override string TargetConnectionString => ReportingETLConfiguration.TargetConnectionString;
        /// <summary>
        /// Reads from the source database and writes to the reporting database.
        /// </summary>
        protected override string SourceConnectionString => ReportingETLConfiguration.SourceConnectionString;

        protected override Query PopulateQuery => new Query($"{Name}-PopulateQuery", PopulateQuerySql, Parameters);

        protected override Query GetMaxControlValuesQuery => new Query($"{Name}-GetMaxControlValuesQuery", GetMaxControlValuesQuerySql);

        /// <summary>
        /// A new list is built on every read, because a SqlParameter can belong to only one
        /// parameter collection at a time and each Query needs its own. Both bounds are 8-byte
        /// binary values for the comparison against RowVersionId, and each is read from Batch
        /// whenever the query is built.
        /// </summary>
        private static List<SqlParameter> Parameters => new List<SqlParameter>
        {
            new SqlParameter("@StartRowVersionId", System.Data.SqlDbType.Binary, 8) { Value = Batch.Instance().VoteRowVersionControl },
            new SqlParameter("@EndRowVersionId", System.Data.SqlDbType.Binary, 8) { Value = Batch.Instance().MaxRowVersionControl }
        };
    }
}
