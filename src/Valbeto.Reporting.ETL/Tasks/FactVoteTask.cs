/*
 * Loads the vote fact table from StagingVotes, where each fact is identified by ContentKey,
 * VoteUserKey and VoteTypeKey together. One query resolves the content, user, vote type, date and
 * time-of-day keys and keeps only key combinations not yet in FactVote. Another reads those new
 * rows back from StagingNew_FactVotes for the named insert procedure, skipping rows flagged
 * HasError. The update query rewrites value and date on existing facts from
 * StagingDifferences_Votes. The batch control records a row version taken from the shared Batch
 * instance.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class FactVoteTask : FactTask
    {
        private const string UpdateQuerySql = @"
            IF EXISTS  (SELECT 1 
                        FROM dbo.StagingDifferences_Votes)
            BEGIN
                UPDATE  dbo.FactVote
                SET     [Value]                       =       differences.[Value],
                        VoteDateUtc                   =       differences.VoteDateUtc,
                        VoteDateKey                   =       ISNULL(dd.DateKey,19000101),
                        VoteTimeOfDayKey              =       CASE WHEN dd.DateKey IS NULL THEN 0 ELSE ISNULL(dtod.TimeOfDayKey,0) END
                FROM    dbo.StagingDifferences_Votes  differences                
                LEFT OUTER JOIN dbo.DimDate dd ON CAST(DATEADD(mi,@DateTimeOffSet,differences.VoteDateUtc) AS DATE) = dd.FullDate
                LEFT OUTER JOIN dbo.DimTimeOfDay dtod ON SUBSTRING(CONVERT(NVARCHAR(20),DATEADD(mi,@DateTimeOffSet,differences.VoteDateUtc),120),12,20) = dtod.TimeOfDay
                WHERE   differences.ContentKey       =       FactVote.ContentKey
                    AND differences.VoteUserKey      =       FactVote.VoteUserKey
                    AND differences.VoteTypeKey      =       FactVote.VoteTypeKey
            END";

        /// <summary>
        /// The inner join to DimContent drops votes whose content has no dimension row, while a
        /// missing user or vote type becomes key 0. The NOT EXISTS uses the same ISNULL keys, so it
        /// matches how facts were stored. Example: a vote at 23:30 UTC with offset 60 becomes 00:30
        /// on the next day, so it gets the next day's date key and time '00:30:00'.
        /// </summary>
        private const string PopulateStagingNewQuerySql = @"
            SELECT  dc.ContentKey               AS ContentKey,
                    ISNULL(vt.VoteTypeKey, 0)   AS VoteTypeKey,
                    staging.VoteDateUtc         AS VoteDateUtc,
                    ISNULL(dd.DateKey,19000101)        AS VoteDateKey,
                    CASE 
                        WHEN dd.DateKey IS NULL THEN 0 ELSE ISNULL(dtod.TimeOfDayKey,0)
                    END                        AS VoteTimeOfDayKey,
                    ISNULL(du.UserKey,0)       AS VoteUserKey,
                    [Value]                    AS [Value]
            FROM    dbo.StagingVotes     staging
            INNER JOIN dbo.DimContent dc ON staging.ContentId = dc.ContentId
            LEFT OUTER JOIN dbo.DimDate dd ON CAST(DATEADD(mi,@DateTimeOffSet,staging.VoteDateUtc) AS DATE) = dd.FullDate
            LEFT OUTER JOIN dbo.DimTimeOfDay dtod ON SUBSTRING(CONVERT(NVARCHAR(20),DATEADD(mi,@DateTimeOffSet,staging.VoteDateUtc),120),12,20) = dtod.TimeOfDay
            LEFT OUTER JOIN dbo.DimUser du ON staging.UserId = du.MembershipId
            LEFT OUTER JOIN dbo.DimVoteType vt ON staging.VoteTypeId = vt.VoteTypeId
            WHERE NOT EXISTS
                    (SELECT 1 
                     FROM dbo.FactVote fv
                     WHERE dc.ContentKey = fv.ContentKey
                     AND ISNULL(du.UserKey, 0) = fv.VoteUserKey
                     AND ISNULL(vt.VoteTypeKey, 0) = fv.VoteTypeKey)";

        /// <summary>
        /// Ordered by the same three columns that StagingNewKeyColumns lists.
        /// </summary>
        private const string PopulateQuerySql = @"
            SELECT  ContentKey,
                    VoteTypeKey,
                    VoteDateUtc,
                    VoteDateKey,
                    VoteTimeOfDayKey,
                    VoteUserKey,
                    Value
            FROM    dbo.StagingNew_FactVotes staging
            WHERE HasError = 0
            ORDER BY ContentKey,
                     VoteUserKey,
                     VoteTypeKey";

        public FactVoteTask() : base(new SqlDataProvider())
        {
        }

        public FactVoteTask(SqlDataProvider dataProvider) : base(dataProvider)
        {
        }

        public override IReadOnlyCollection<string> DependsOn =>
            new[] { "PostDimTask", "PreFactTask", "StageDifferencesVotesTask" };

        protected override string[] StagingNewKeyColumns =>
            new String[] { "ContentKey", "VoteUserKey", "VoteTypeKey" };

        protected override string DestinationTable => "FactVote";

        protected override string StagingNewTable => "StagingNew_FactVotes";

        protected override Query UpdateQuery => new Query($"{Name}-UpdateQuery", UpdateQuerySql, Parameters);
        protected override Query PopulateStagingNewQuery => new Query($"{Name}-PopulateStagingNewQuery", PopulateStagingNewQuerySql, Parameters);
        protected override Query PopulateQuery => new Query($"{Name}-PopulateQuery", PopulateQuerySql);

        protected override string Procedure => "dbo.FactVote_InsertFromStagingNew_FactVotes";

        protected override List<BatchControl> Controls => GetBatchControl();

        /// <summary>
        /// Uses VoteMaxRowVersionControl when it has bytes, otherwise VoteRowVersionControl, and
        /// renders it as hex. BitConverter.ToString gives dash-separated pairs, so bytes 00 00 00
        /// 00 00 00 1A 2B become "0x0000000000001A2B". If both are null, BitConverter.ToString
        /// throws ArgumentNullException.
        /// </summary>
        private List<BatchControl> GetBatchControl()
        {
            var batch = Batch.Instance();
            return new List<BatchControl>
            {
                new BatchControl { ControlName = "VoteRowVersionControl", ControlValue = $"0x{BitConverter.ToString(batch.VoteMaxRowVersionControl == null || batch.VoteMaxRowVersionControl.Length == 0 ? batch.VoteRowVersionControl : batch.VoteMaxRowVersionControl).Replace("-", "")}" }
            };
        }
    }
}
