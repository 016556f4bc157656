/*
 * Finds vote facts whose content and user no longer appear in StagingReference_Votes and stages
 * their VoteKey in StagingDelete_Votes. It then deletes the matching FactVote rows. It depends on
 * the reference staging task, which loads the full current vote set.
 */
using System;
using System.Collections.Generic;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageDeleteVotesTask : DeleteTask
    {
        /// <summary>
        /// The reference match uses ContentId and UserId only, so a fact is kept if any reference
        /// row has the same content and user, whatever its vote type. Inner joins to the three
        /// dimensions mean a fact whose content, user or vote-type key has no dimension row never
        /// enters the delete set.
        /// </summary>
        private const string DeleteTablePopulateQuerySql = @"
            SELECT VoteKey
            FROM dbo.FactVote v
            INNER JOIN dbo.DimContent c ON v.ContentKey = c.ContentKey
            INNER JOIN dbo.DimUser u ON v.VoteUserKey = u.UserKey
            INNER JOIN dbo.DimVoteType vt ON v.VoteTypeKey = vt.VoteTypeKey
            WHERE NOT EXISTS (SELECT 1
                                FROM dbo.StagingReference_Votes
                                WHERE c.ContentId = ContentId
                                    AND u.MembershipId = UserId)";

        public StageDeleteVotesTask() : base(new SqlDataProvider())
        {
        }

        public StageDeleteVotesTask(SqlDataProvider dataProvider) : base(dataProvider)
        {
        }

        public override IReadOnlyCollection<string> DependsOn => new[] { "StageReferenceVotesTask" };
        
        protected override string DeleteTable => "StagingDelete_Votes";
        protected override string[] DeleteTableKeyColumn => new String[] { "VoteKey" };

        protected override Query DeleteTablePopulateQuery => new Query($"{Name}-DeleteTablePopulateQuery", DeleteTablePopulateQuerySql);
        protected override Query DeleteQuery => new Query($"{Name}-DeleteQuery", DeleteQuerySql);

        /// <summary>
        /// Built from DeleteTable, so the delete reads the same staging table the populate step
        /// fills. IF EXISTS skips the delete when nothing was staged.
        /// </summary>
        private string DeleteQuerySql => $@"
            IF EXISTS (SELECT 1 FROM dbo.{DeleteTable})
            BEGIN
                DELETE v
                FROM dbo.FactVote v
                WHERE EXISTS (SELECT 1 
                              FROM dbo.{DeleteTable}
                              WHERE v.VoteKey = VoteKey)
            END";
    }
}
