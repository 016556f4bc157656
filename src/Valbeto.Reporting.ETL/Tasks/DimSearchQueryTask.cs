/*
 * Selects the search queries in StagingSearch whose QueryHash is not yet in DimSearchQuery, with
 * their text and both hashes, to be loaded through the named procedure.
 */
namespace Valbeto.ReportingETL.Tasks
{
    using System.Collections.Generic;
    using Valbeto.ReportingETL.Data;

    public class DimSearchQueryTask : DimTask
    {
        /// <summary>
        /// New rows are found by QueryHash alone; the Query text and LoweredQueryHash play no part
        /// in the match. WITH (NOLOCK) reads the dimension without shared locks.
        /// </summary>
        private const string PopulateQuerySql = @"
            SELECT DISTINCT staging.Query,
                   staging.QueryHash,
                   staging.LoweredQueryHash
            FROM dbo.StagingSearch staging
            WHERE NOT EXISTS
                    (SELECT 1
                        FROM dbo.DimSearchQuery WITH (NOLOCK)
                        WHERE QueryHash = staging.QueryHash)";

        public DimSearchQueryTask() : base(new SqlDataProvider()) { }
        public DimSearchQueryTask(SqlDataProvider dataProvider) : base(dataProvider) { }

        /// <summary>
        /// StageSearchTask is named because dbo.StagingSearch is the only staging table read here.
        /// </summary>
        public override IReadOnlyCollection<string> DependsOn
        {
            get
            {
                return new[]
                {
                    "StageSearchTask"
                };
            }
        }

        protected override string DestinationTable => "DimSearchQuery";

        protected override Query UpdateQuery => new Query(this.Name + "-UpdateQuery", null);

        protected override Query PopulateQuery => new Query(this.Name + "-PopulateQuery", PopulateQuerySql);
        
        protected override string Procedure => "DimSearchQuery_InsertFromStagingSearch";
        
    }
}
