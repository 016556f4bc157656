/*
 * Keeps the vote-type dimension in step with the staged vote types. An update query renames
 * existing rows whose text changed, and a populate query selects staged ids not yet in the
 * dimension for the named insert procedure. It runs after the staging task named in DependsOn,
 * which fills StagingVoteTypes.
 */
using System.Collections.Generic;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class DimVoteTypesTask : DimTask
    {
        /// <summary>
        /// Matches on VoteTypeId and only touches rows whose text differs from the staged value.
        /// </summary>
        private const string UpdateQuerySql = @"
            UPDATE dbo.DimVoteType
            SET VoteType = staging.VoteType
            FROM dbo.StagingVoteTypes staging
            WHERE DimVoteType.VoteTypeId = staging.VoteTypeId
                AND DimVoteType.VoteType <> staging.VoteType";

        /// <summary>
        /// NOLOCK reads the dimension without taking shared locks, and the NOT EXISTS keeps ids
        /// that are already present out of the insert set.
        /// </summary>
        private const string PopulateQuerySql = @"
            SELECT  VoteTypeId, 
                    VoteType
            FROM    dbo.StagingVoteTypes staging
            WHERE NOT EXISTS 
                        (SELECT 1 
                         FROM dbo.DimVoteType WITH (NOLOCK)
                         WHERE staging.VoteTypeId = VoteTypeId)";

        public DimVoteTypesTask() : base(new SqlDataProvider())
        {
        }

        public DimVoteTypesTask(SqlDataProvider dataProvider) : base(dataProvider)
        {
        }

        public override IReadOnlyCollection<string> DependsOn => new[] { "StageVoteTypesTask" };
        
        protected override string DestinationTable => "DimVoteType";

        protected override Query UpdateQuery => new Query($"{Name}-UpdateQuery", UpdateQuerySql);
        protected override Query PopulateQuery => new Query($"{Name}-PopulateQuery", PopulateQuerySql);

        protected override string Procedure => "dbo.DimVoteType_InsertFromStaging";
    }
}
