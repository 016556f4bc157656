/*
 * Stages the fixed list of six vote types into StagingVoteTypes for DimVoteTypesTask. The rows are
 * literals built in the query, not read from any table. Their ids match the ones hard-coded in
 * StageVotesTask and StageReferenceVotesTask.
 */
using System;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageVoteTypesTask : StageTask
    {
        /// <summary>
        /// CAST to INT and the N prefix fix the column types as int and nvarchar, so every branch
        /// of the UNION ALL agrees. Changing a name here renames the dimension row on the next run
        /// through DimVoteTypesTask's update query. Adding an id also needs matching branches in
        /// the vote staging queries.
        /// </summary>
        private const string PopulateQuerySql = @"
            SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED

            SELECT  CAST(1 AS INT) AS VoteTypeId,
                    N'Forum Thread Interest Vote' AS VoteType
            
            UNION ALL
            
            SELECT  CAST(2 AS INT) AS VoteTypeId,
                    N'Forum Thread Quality Vote' AS VoteType
            
            UNION ALL
            
            SELECT  CAST(3 AS INT) AS VoteTypeId,
                    N'Forum Thread Reply Answer Verification Vote' AS VoteType
            
            UNION ALL
            
            SELECT  CAST(4 AS INT) AS VoteTypeId,
                    N'Forum Thread Reply Quality Vote' AS VoteType
            
            UNION ALL
            
            SELECT  CAST(5 AS INT) AS VoteTypeId,
                    N'Comment Vote' AS VoteType
            
            UNION ALL
            
            SELECT  CAST(6 AS INT) AS VoteTypeId,
                    N'Idea Vote' AS VoteType";

        public StageVoteTypesTask() : base(new SqlDataProvider())
        {
        }

        public StageVoteTypesTask(SqlDataProvider dataProvider) : base(dataProvider)
        {
        }
        
        protected override string DestinationTable => "StagingVoteTypes";

        protected override string[] KeyColumns => new String[] { "VoteTypeId" };

        protected override string TargetConnectionString => ReportingETLConfiguration.TargetConnectionString;
        protected override string SourceConnectionString => ReportingETLConfiguration.SourceConnectionString;

        protected override Query PopulateQuery => new Query($"{Name}-PopulateQuery", PopulateQuerySql);
    }
}
