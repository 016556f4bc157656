/*
 * Stages a single constant rating-type row into `StagingRatings`' companion table
 * `StagingRatingTypes`. It uses the `StageTask` base with source and target connections from
 * `ReportingETLConfiguration`.
 */
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageRatingTypesTask : StageTask
    {
        /// <summary>
        /// Reads no source table; it returns one literal row whose `RatingTypeId` is a fixed `GUID`
        /// and whose name is a fixed string.
        /// </summary>
        private const string PopulateQuerySql =
            @"
            SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED

            SELECT  CAST('00000000-0000-0000-0000-000000000000' AS UNIQUEIDENTIFIER) AS RatingTypeId,
                    N'Content User Rating' AS RatingType";

        public StageRatingTypesTask() : base(new SqlDataProvider())
        {
        }

        public StageRatingTypesTask(SqlDataProvider dataProvider) : base(dataProvider)
        {
        }
        protected override string DestinationTable
        {
            get { return "StagingRatingTypes"; }
        }

        protected override string[] KeyColumns
        {
            get { return new[] { "RatingTypeId" }; }
        }

        protected override string TargetConnectionString
        {
            get { return ReportingETLConfiguration.TargetConnectionString; }
        }

        protected override string SourceConnectionString
        {
            get { return ReportingETLConfiguration.SourceConnectionString; }
        }

        protected override Query PopulateQuery
        {
            get { return new Query(Name + "-PopulateQuery", PopulateQuerySql); }
        }
    }
}
