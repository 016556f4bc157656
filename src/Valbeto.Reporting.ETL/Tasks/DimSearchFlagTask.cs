/*
 * Selects each distinct staged flag name that DimSearchFlag does not yet hold, to be loaded into
 * that table through the named procedure.
 */
namespace Valbeto.ReportingETL.Tasks
{
    using System.Collections.Generic;
    using Valbeto.ReportingETL.Data;

    public class DimSearchFlagTask : DimTask
    {
        /// <summary>
        /// NOT EXISTS limits the result to new names, so rerunning on the same staging data selects
        /// nothing. WITH (NOLOCK) reads DimSearchFlag without taking shared locks, so uncommitted
        /// rows can count as existing.
        /// </summary>
        private const string PopulateQuerySql = @"
            SELECT DISTINCT SearchFlag
            FROM    dbo.StagingSearchFlags staging
            WHERE NOT EXISTS 
                        (SELECT 1 
                         FROM dbo.DimSearchFlag WITH (NOLOCK)
                         WHERE staging.SearchFlag = SearchFlag)";

        public DimSearchFlagTask() : base(new SqlDataProvider()) { }
        public DimSearchFlagTask(SqlDataProvider dataProvider) : base(dataProvider) { }

        public override IReadOnlyCollection<string> DependsOn
        {
            get
            {
                return new[]
                {
                    "StageSearchFlagsTask"
                };
            }
        }

        protected override string DestinationTable => "DimSearchFlag";

        protected override Query UpdateQuery => new Query(this.Name + "-UpdateQuery", null);

        protected override Query PopulateQuery => new Query(this.Name + "-PopulateQuery", PopulateQuerySql);
        
        protected override string Procedure => "dbo.DimSearchFlag_InsertFromStaging";
       
    }
}
