/*
 * Loads forum thread reply facts into FactForumThreadReply by two paths. Replies not yet in the
 * fact table are selected into StagingNew_FactForumThreadReplies with their dimension keys and
 * elapsed-second measures, then read back without flagged rows. Replies already present are
 * rewritten by an UPDATE from StagingDifferences_ForumThreadReplies. Both SQL texts shift UTC
 * times by @DateTimeOffSet minutes before looking up DimDate and DimTimeOfDay, and use date key
 * 19000101 and time key 0 when no match is found. The base FactTask runs these pieces; this class
 * supplies the SQL, table names, key column and the row-version batch control.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class FactForumThreadRepliesTask : FactTask
    {
        /// <summary>
        /// The IF EXISTS guard skips the UPDATE when no differences were staged. Rows match on
        /// ContentKey alone, and the created date and time-of-day keys are not in the SET list, so
        /// they keep their inserted values. For the answer measures, NULLIF turns the 1900-01-01
        /// sentinel into NULL, DATEDIFF then yields NULL and ISNULL makes it 0. A value is kept
        /// only when the flag is 1 and the difference is positive: created 10:00:00 and suggested
        /// 10:05:00 gives 300, while an answer stamped before creation gives 0.
        /// </summary>
        private const string UpdateQuerySql = @"
            IF EXISTS(SELECT 1 FROM dbo.StagingDifferences_ForumThreadReplies)
            BEGIN
                UPDATE dbo.FactForumThreadReply
                SET CreatedUserKey              =    differences.CreatedUserKey,
                    CreatedDateUtc              =    differences.CreatedDateUtc,
                    IsNonOriginatorReply        =    differences.IsNonOriginatorReply,
                    IsSuggestedAnswer           =    differences.IsSuggestedAnswer,
                    SuggestedAnswerDateUtc      =    differences.SuggestedAnswerDateUtc,
                    SuggestedAnswerDateKey      =    ISNULL(sad.DateKey,19000101),
                    SuggestedAnswerTimeOfDayKey =    CASE WHEN sad.DateKey IS NULL THEN 0 ELSE ISNULL(satod.TimeOfDayKey,0) END,
                    SuggestedAnswerUserKey      =    differences.SuggestedAnswerUserKey,
                    IsVerifiedAnswer            =    differences.IsVerifiedAnswer,
                    VerifiedAnswerDateUtc       =    differences.VerifiedAnswerDateUtc,
                    VerifiedAnswerDateKey       =    ISNULL(vad.DateKey,19000101),
                    VerifiedAnswerTimeOfDayKey  =    CASE WHEN vad.DateKey IS NULL THEN 0 ELSE ISNULL(vatod.TimeOfDayKey,0) END,
                    VerifiedAnswerUserKey       =    differences.VerifiedAnswerUserKey,
                    SecondsToReply              =    differences.SecondsToReply,
                    SecondsToSuggestedAnswer    =    CASE WHEN differences.IsSuggestedAnswer = 1 AND ISNULL(DATEDIFF(ss,NULLIF(differences.CreatedDateUtc,'1900-01-01 00:00:00'),NULLIF(differences.SuggestedAnswerDateUtc,'1900-01-01 00:00:00')),0) > 0 
                                                        THEN ISNULL(DATEDIFF(ss,NULLIF(differences.CreatedDateUtc,'1900-01-01 00:00:00'),NULLIF(differences.SuggestedAnswerDateUtc,'1900-01-01 00:00:00')),0) ELSE 0 END,
                    SecondsToVerifiedAnswer     =    CASE WHEN differences.IsVerifiedAnswer = 1 AND ISNULL(DATEDIFF(ss,NULLIF(differences.CreatedDateUtc,'1900-01-01 00:00:00'),NULLIF(differences.VerifiedAnswerDateUtc,'1900-01-01 00:00:00')),0) > 0 
                                                        THEN ISNULL(DATEDIFF(ss,NULLIF(differences.CreatedDateUtc,'1900-01-01 00:00:00'),NULLIF(differences.VerifiedAnswerDateUtc,'1900-01-01 00:00:00')),0) ELSE 0 END
                FROM dbo.StagingDifferences_ForumThreadReplies differences
                LEFT OUTER JOIN dbo.DimDate sad ON CAST(DATEADD(mi,@DateTimeOffSet,differences.SuggestedAnswerDateUtc) AS DATE) = sad.FullDate
                LEFT OUTER JOIN dbo.DimTimeOfDay satod ON SUBSTRING(CONVERT(NVARCHAR(20),DATEADD(mi,@DateTimeOffSet,differences.SuggestedAnswerDateUtc),120),12,20) = satod.TimeOfDay
                LEFT OUTER JOIN dbo.DimDate vad ON CAST(DATEADD(mi,@DateTimeOffSet,differences.VerifiedAnswerDateUtc) AS DATE) = vad.FullDate
                LEFT OUTER JOIN dbo.DimTimeOfDay vatod ON SUBSTRING(CONVERT(NVARCHAR(20),DATEADD(mi,@DateTimeOffSet,differences.VerifiedAnswerDateUtc),120),12,20) = vatod.TimeOfDay
                WHERE differences.ContentKey = FactForumThreadReply.ContentKey
            END";

        /// <summary>
        /// Selects only replies whose ContentKey is not yet in FactForumThreadReply, and the INNER
        /// JOIN drops replies with no DimContent row. Unmatched users get key 0. The time key comes
        /// from CONVERT style 120, which gives 'yyyy-mm-dd hh:mi:ss', and SUBSTRING from position
        /// 12 keeps 'hh:mi:ss'. With an offset of 60, a reply at 23:30 UTC moves to 00:30, so both
        /// its date key and its time key fall on the next day. SecondsToReply counts from the
        /// parent's creation and, unlike the answer measures, has no positive-only test.
        /// </summary>
        private const string PopulateStagingNewQuerySql = @"
            SELECT  dContent.ContentKey, 
                    ISNULL(dUser_Created.UserKey, 0) AS CreatedUserKey,
                    staging.CreatedDateUtc,
                    ISNULL(dDate_Created.DateKey,19000101) AS CreatedDateKey,
                    CASE WHEN dDate_Created.DateKey IS NULL THEN 0 ELSE ISNULL(dTimeOfDay_Created.TimeOfDayKey,0) END AS CreatedTimeOfDayKey,
                    staging.IsNonOriginatorReply,
                    staging.IsSuggestedAnswer,
                    staging.SuggestedAnswerDateUtc,
                    ISNULL(dDate_SuggestedAnswer.DateKey,19000101) AS SuggestedAnswerDateKey,
                    CASE WHEN dDate_SuggestedAnswer.DateKey IS NULL THEN 0 ELSE ISNULL(dTimeOfDay_SuggestedAnswer.TimeOfDayKey,0) END AS SuggestedAnswerTimeOfDayKey,
                    ISNULL(dUser_SuggestedAnswer.UserKey, 0) AS SuggestedAnswerUserKey,
                    staging.IsVerifiedAnswer,
                    staging.VerifiedAnswerDateUtc,
                    ISNULL(dDate_VerifiedAnswer.DateKey,19000101) AS VerifiedAnswerDateKey,
                    CASE WHEN dDate_VerifiedAnswer.DateKey IS NULL THEN 0 ELSE ISNULL(dTimeOfDay_VerifiedAnswer.TimeOfDayKey,0) END AS VerifiedAnswerTimeOfDayKey,
                    ISNULL(dUser_VerifiedAnswer.UserKey, 0) AS VerifiedAnswerUserKey,
                    ISNULL(DATEDIFF(ss,NULLIF(ParentCreatedDateUtc,'1900-01-01 00:00:00'),NULLIF(staging.CreatedDateUtc,'1900-01-01 00:00:00')),0) AS SecondsToReply,
                    CASE WHEN staging.IsSuggestedAnswer = 1 AND ISNULL(DATEDIFF(ss,NULLIF(staging.CreatedDateUtc,'1900-01-01 00:00:00'),NULLIF(staging.SuggestedAnswerDateUtc,'1900-01-01 00:00:00')),0) > 0 
                        THEN ISNULL(DATEDIFF(ss,NULLIF(staging.CreatedDateUtc,'1900-01-01 00:00:00'),NULLIF(staging.SuggestedAnswerDateUtc,'1900-01-01 00:00:00')),0) ELSE 0
                         END AS SecondsToSuggestedAnswer,
                    CASE WHEN staging.IsVerifiedAnswer = 1 AND ISNULL(DATEDIFF(ss,NULLIF(staging.CreatedDateUtc,'1900-01-01 00:00:00'),NULLIF(staging.VerifiedAnswerDateUtc,'1900-01-01 00:00:00')),0) > 0 
                        THEN ISNULL(DATEDIFF(ss,NULLIF(staging.CreatedDateUtc,'1900-01-01 00:00:00'),NULLIF(staging.VerifiedAnswerDateUtc,'1900-01-01 00:00:00')),0) ELSE 0
                         END AS SecondsToVerifiedAnswer
            FROM    dbo.StagingForumThreadReplies staging
            INNER JOIN dbo.DimContent dContent ON staging.ContentId = dContent.ContentId
            LEFT OUTER JOIN dbo.DimUser dUser_Created ON staging.CreatedUserId = dUser_Created.MembershipId
            LEFT OUTER JOIN dbo.DimUser dUser_SuggestedAnswer ON staging.SuggestedAnswerUserId = dUser_SuggestedAnswer.MembershipId
            LEFT OUTER JOIN dbo.DimUser dUser_VerifiedAnswer ON staging.VerifiedAnswerUserId = dUser_VerifiedAnswer.MembershipId
            LEFT OUTER JOIN dbo.DimDate dDate_Created ON CAST(DATEADD(mi,@DateTimeOffSet,staging.CreatedDateUtc) AS DATE) = dDate_Created.FullDate
            LEFT OUTER JOIN dbo.DimTimeOfDay dTimeOfDay_Created ON SUBSTRING(CONVERT(NVARCHAR(20),DATEADD(mi,@DateTimeOffSet,staging.CreatedDateUtc),120),12,20) = dTimeOfDay_Created.TimeOfDay
            LEFT OUTER JOIN dbo.DimDate dDate_SuggestedAnswer ON CAST(DATEADD(mi,@DateTimeOffSet,staging.SuggestedAnswerDateUtc) AS DATE) = dDate_SuggestedAnswer.FullDate
            LEFT OUTER JOIN dbo.DimTimeOfDay dTimeOfDay_SuggestedAnswer ON SUBSTRING(CONVERT(NVARCHAR(20),DATEADD(mi,@DateTimeOffSet,staging.SuggestedAnswerDateUtc),120),12,20) = dTimeOfDay_SuggestedAnswer.TimeOfDay
            LEFT OUTER JOIN dbo.DimDate dDate_VerifiedAnswer ON CAST(DATEADD(mi,@DateTimeOffSet,staging.VerifiedAnswerDateUtc) AS DATE) = dDate_VerifiedAnswer.FullDate
            LEFT OUTER JOIN dbo.DimTimeOfDay dTimeOfDay_VerifiedAnswer ON SUBSTRING(CONVERT(NVARCHAR(20),DATEADD(mi,@DateTimeOffSet,staging.VerifiedAnswerDateUtc),120),12,20) = dTimeOfDay_VerifiedAnswer.TimeOfDay
            WHERE   NOT EXISTS
                    (SELECT 1
                     FROM dbo.FactForumThreadReply
                     WHERE dContent.ContentKey = ContentKey)";

        /// <summary>
        /// Reads the staged new rows back, keeping only those with HasError = 0, in ContentKey
        /// order. It uses no variables, so no parameters are needed.
        /// </summary>
        private const string PopulateQuerySql = @"
            SELECT  ContentKey,
                    CreatedUserKey,
                    CreatedDateUtc,
                    CreatedDateKey,
                    CreatedTimeOfDayKey,
                    IsNonOriginatorReply,
                    IsSuggestedAnswer,
                    SuggestedAnswerDateUtc,
                    SuggestedAnswerDateKey,
                    SuggestedAnswerTimeOfDayKey,
                    SuggestedAnswerUserKey,
                    IsVerifiedAnswer,
                    VerifiedAnswerDateUtc,
                    VerifiedAnswerDateKey,
                    VerifiedAnswerTimeOfDayKey,
                    VerifiedAnswerUserKey,
                    SecondsToReply,
                    SecondsToSuggestedAnswer,
                    SecondsToVerifiedAnswer
            FROM    dbo.StagingNew_FactForumThreadReplies staging
            WHERE HasError = 0
            ORDER BY ContentKey";
        /// <summary>
        /// The parameterless constructor creates its own SqlDataProvider; the other constructor
        /// takes one from the caller.
        /// </summary>
        public FactForumThreadRepliesTask() : base( new SqlDataProvider() ) { }

        public FactForumThreadRepliesTask( SqlDataProvider dataProvider ) : base( dataProvider ) { }

        /// <summary>
        /// Returns four task names as this task's dependencies, building a new array on every read.
        /// </summary>
        public override IReadOnlyCollection<string> DependsOn { get { return new[] { "PostDimTask", "PreFactTask", "FactContentForumThreadReplyCommentsTask", "FactContentForumThreadRepliesTask" }; } }

        /// <summary>
        /// ContentKey is the only key of the staged new rows, matching the NOT EXISTS test that
        /// admits one row per reply not yet in the fact table.
        /// </summary>
        protected override string[] StagingNewKeyColumns { get { return new[] { "ContentKey" }; } }
        protected override string DestinationTable { get { return "FactForumThreadReply"; } }

        protected override string StagingNewTable { get { return "StagingNew_FactForumThreadReplies"; } }

        protected override Query UpdateQuery { get { return new Query(Name + "-UpdateQuery", UpdateQuerySql, Parameters); } }

        protected override Query PopulateStagingNewQuery { get { return new Query(Name + "-PopulateQuery", PopulateStagingNewQuerySql, Parameters); } }
        /// <summary>
        /// No parameters are passed because the read-back SQL references no variables.
        /// </summary>
        protected override Query PopulateQuery { get { return new Query(Name + "-PopulateQuery", PopulateQuerySql); } }

        protected override string Procedure { get { return "dbo.FactForumThreadReply_InsertFromStagingNew_FactForumThreadReplies"; } }
        /// <summary>
        /// Rebuilt on every read, so it reflects the Batch singleton's state at that moment.
        /// </summary>
        protected override List<BatchControl> Controls { get { return GetBatchControl(); } }

        #region Private

        /// <summary>
        /// Produces a single control whose value is the row version written as a hex literal.
        /// BitConverter.ToString yields hyphen-separated pairs, and removing the hyphens gives the
        /// hex string: bytes 00 00 07 D1 become "00-00-07-D1", which turns into "0x000007D1".
        /// </summary>
        private List<BatchControl> GetBatchControl()
        {
            Batch currentBatch = Batch.Instance();
            return new List<BatchControl>
            {
                new BatchControl()
                {
                    // The max row version is used when it is present and non-empty; otherwise the
                    // current control value is used, and that fallback must not be null or
                    // BitConverter.ToString throws ArgumentNullException.
                    ControlName = "ForumThreadReplyRowVersionControl",
                    ControlValue = @"0x" +
                                   BitConverter.ToString(currentBatch.ForumThreadReplyMaxRowVersionControl == null || currentBatch.ForumThreadReplyMaxRowVersionControl.Length == 0
                                                             ? currentBatch.ForumThreadReplyRowVersionControl
                                                             : currentBatch.ForumThreadReplyMaxRowVersionControl).Replace("-", "")
                }
            };        
        }

        #endregion
    }
}
