/*
 * Copies the complete current set of votes from the source database into StagingReference_Votes,
 * keeping only content, vote type and user identifiers. It applies no row-version filter and
 * carries no dates or values. StageDeleteVotesTask compares FactVote against this set to find
 * votes that no longer exist. The six branches assign vote type ids 1 to 6 in the same way as
 * StageVotesTask, and those are the ids StageVoteTypesTask stages.
 */
using System;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageReferenceVotesTask : StageTask
    {
        /// <summary>
        /// READ UNCOMMITTED reads without waiting on locks, so rows from uncommitted source
        /// transactions can be included. Thread votes and reply votes are each split by VoteType,
        /// with 0 giving the first id of the pair and 1 the second; comment and idea votes take
        /// every row. A vote whose user has no cs_Users row gets the ISNULL fallback identifier
        /// instead of being dropped. Inner joins to parent tables drop votes whose thread, reply,
        /// forum, comment, content, application, idea or challenge row is missing.
        /// </summary>
        private const string PopulateQuerySql = @"
            SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED

            SELECT  t.ContentId,
                    1 AS VoteTypeId,        -- Forum Thread Vote
                    ISNULL(u.MembershipID, '00000000-0000-0000-0000-000000000000') AS UserId
            FROM dbo.te_Forum_ThreadVotes v
            INNER JOIN dbo.te_Forum_Threads t ON v.ThreadId = t.ThreadId
            LEFT OUTER JOIN dbo.cs_Users u ON v.UserId = u.UserID
            WHERE v.VoteType = 0

            UNION ALL

            SELECT  t.ContentId,
                    2 AS VoteTypeId,        -- Forum Thread Vote
                    ISNULL(u.MembershipID, '00000000-0000-0000-0000-000000000000') AS UserId
            FROM dbo.te_Forum_ThreadVotes v
            INNER JOIN dbo.te_Forum_Threads t ON v.ThreadId = t.ThreadId
            LEFT OUTER JOIN dbo.cs_Users u ON v.UserId = u.UserID
            WHERE v.VoteType = 1

            UNION ALL

            SELECT  tr.ContentId,
                    3 AS VoteTypeId,        -- Forum Thread Reply Vote
                    ISNULL(u.MembershipID, '00000000-0000-0000-0000-000000000000') AS UserId
            FROM dbo.te_Forum_ThreadReplyVotes v
            INNER JOIN dbo.te_Forum_ThreadReplies tr ON v.ThreadReplyId = tr.ThreadReplyId
            INNER JOIN dbo.te_Forum_Threads t ON tr.ThreadId = t.ThreadId
            INNER JOIN dbo.te_Forum_Forums f ON t.ForumId = f.ForumId
            LEFT OUTER JOIN dbo.cs_Users u ON v.UserId = u.UserID
            WHERE v.VoteType = 0

            UNION ALL

            SELECT  tr.ContentId,
                    4 AS VoteTypeId,        -- Forum Thread Reply Vote
                    ISNULL(u.MembershipID, '00000000-0000-0000-0000-000000000000') AS UserId
            FROM dbo.te_Forum_ThreadReplyVotes v
            INNER JOIN dbo.te_Forum_ThreadReplies tr ON v.ThreadReplyId = tr.ThreadReplyId
            INNER JOIN dbo.te_Forum_Threads t ON tr.ThreadId = t.ThreadId
            INNER JOIN dbo.te_Forum_Forums f ON t.ForumId = f.ForumId
            LEFT OUTER JOIN dbo.cs_Users u ON v.UserId = u.UserID
            WHERE v.VoteType = 1

            UNION ALL 

            SELECT  c.CommentId AS ContentId,
                    5 AS VoteTypeId,        -- Comment Vote
                    ISNULL(u.MembershipID, '00000000-0000-0000-0000-000000000000') AS UserId
            FROM dbo.te_Comment_CommentVotes v
            INNER JOIN dbo.te_Comment_Comments c ON v.CommentId = c.CommentId
            INNER JOIN dbo.te_Content_Contents cc ON c.ContentId = cc.ContentId
            INNER JOIN dbo.te_Content_Applications ca ON cc.ApplicationId = ca.ApplicationId
            LEFT OUTER JOIN dbo.cs_Users u ON v.UserId = u.UserID

            UNION ALL 

            SELECT  i.Id AS ContentId,
                    6 AS VoteTypeId,        --Idea Vote
                    ISNULL(u.MembershipID, '00000000-0000-0000-0000-000000000000') AS UserId
            FROM    dbo.valbeto_Ideas_Votes v
            INNER JOIN dbo.valbeto_Ideas_Ideas i ON v.IdeaId = i.Id
            INNER JOIN dbo.valbeto_Ideas_Challenges c ON i.ChallengeId = c.Id
            LEFT OUTER JOIN dbo.cs_Users u ON v.UserId = u.UserID";

        public StageReferenceVotesTask() : base(new SqlDataProvider())
        {
        }

        public StageReferenceVotesTask(SqlDataProvider dataProvider) : base(dataProvider)
        {
        }
        
        protected override string DestinationTable => "StagingReference_Votes";

        /// <summary>
        /// A reference row is identified by content, user and vote type together, the same key
        /// StageVotesTask uses.
        /// </summary>
        protected override string[] KeyColumns => new String[] { "ContentId", "UserId", "VoteTypeId" };

        protected override string TargetConnectionString => ReportingETLConfiguration.TargetConnectionString;
        /// <summary>
        /// Reads from the source database and writes to the reporting database.
        /// </summary>
        protected override string SourceConnectionString => ReportingETLConfiguration.SourceConnectionString;

        protected override Query PopulateQuery => new Query($"{Name}-PopulateQuery", PopulateQuerySql);
    }
}
