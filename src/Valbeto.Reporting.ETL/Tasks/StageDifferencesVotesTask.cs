/*
 * Stages into StagingDifferences_Votes every staged vote that already has a fact with the same
 * content, user and vote-type keys but a different value or vote date. FactVoteTask's update query
 * then copies these rows onto FactVote.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageDifferencesVotesTask : StageDifferencesTask
    {
        /// <summary>
        /// Keys are resolved as in the fact load, with a missing user or vote type giving 0, so the
        /// inner join to FactVote finds the rows that load stored. Content without a DimContent row
        /// is dropped.
        /// </summary>
        private const string PopulateQuerySql = @"
            --FactVote StagingVotes Differences
            SELECT  dc.ContentKey,
                    ISNULL(vt.VoteTypeKey, 0) AS VoteTypeKey,
                    ISNULL(du.UserKey, 0) AS VoteUserKey,
                    staging.VoteDateUtc,
                    staging.[Value]
            FROM  dbo.StagingVotes staging
            INNER JOIN dbo.DimContent dc ON staging.ContentId = dc.ContentId
            LEFT OUTER JOIN dbo.DimVoteType vt ON staging.VoteTypeId = vt.VoteTypeId
            LEFT OUTER JOIN dbo.DimUser du ON staging.UserId = du.MembershipId
            INNER JOIN dbo.FactVote fv ON dc.ContentKey = fv.ContentKey AND ISNULL(du.UserKey,0) = fv.VoteUserKey AND ISNULL(vt.VoteTypeKey, 0) = fv.VoteTypeKey
            WHERE staging.[Value] <> fv.[Value]
                OR staging.VoteDateUtc <> fv.VoteDateUtc";

        public StageDifferencesVotesTask() : base(new SqlDataProvider())
        {
        }

        public StageDifferencesVotesTask(SqlDataProvider dataProvider) : base(dataProvider)
        {
        }

        /// <summary>
        /// Needs the user and vote-type dimensions and the staged votes in place first, since the
        /// query joins all three.
        /// </summary>
        public override IReadOnlyCollection<string> DependsOn => new[] { "DimUsersTask", "DimVoteTypesTask", "StageVotesTask" };
        
        protected override string DestinationTable => "StagingDifferences_Votes";

        protected override string[] KeyColumns =>
            new string[] { "ContentKey", "VoteUserKey", "VoteTypeKey" };

        /// <summary>
        /// Both connections use the target database, because every table this query reads is a
        /// reporting staging, dimension or fact table.
        /// </summary>
        protected override string TargetConnectionString => ReportingETLConfiguration.TargetConnectionString;
        protected override string SourceConnectionString => ReportingETLConfiguration.TargetConnectionString;

        protected override Query PopulateQuery => new Query($"{Name}-PopulateQuery", PopulateQuerySql);
    }
}
