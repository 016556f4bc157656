/*
 * Keeps the rating-type dimension in step with the rating-types staging table. The update query
 * rewrites the RatingType text on dimension rows whose value has changed. The populate query
 * returns staged rows whose RatingTypeId has no dimension row yet. Both are supplied to the
 * DimTask base through overrides, along with the named insert procedure.
 */
using System.Collections.Generic;

using Valbeto.ReportingETL.Data;


namespace Valbeto.ReportingETL.Tasks
{
    public class DimRatingTypesTask : DimTask
    {
        public DimRatingTypesTask()
            :base(new SqlDataProvider())
        {}

        public DimRatingTypesTask(SqlDataProvider dataProvider)
            : base(dataProvider)
        { }

        #region Properties

        public override IReadOnlyCollection<string> DependsOn => new [] { "StageRatingTypesTask" };

        protected override string DestinationTable => "DimRatingType";

        protected override Query UpdateQuery => new Query(Name + "-UpdateQuery", UpdateQuerySql);

        protected override Query PopulateQuery => new Query(Name + "-PopulateQuery", PopulateQuerySql);

        protected override string Procedure => "dbo.DimRatingType_InsertFromStaging";

        #endregion

        #region Queries

        /// <summary>
        /// Only rows whose text actually differs match, so unchanged rows are not rewritten on
        /// every run.
        /// </summary>
        private const string UpdateQuerySql = @"
            UPDATE dbo.DimRatingType
            SET RatingType = staging.RatingType
            FROM dbo.StagingRatingTypes staging
            WHERE DimRatingType.RatingTypeId = staging.RatingTypeId
                AND DimRatingType.RatingType <> staging.RatingType";

        /// <summary>
        /// A staged id that already has a dimension row is skipped, so a rerun selects nothing new
        /// and does not duplicate rows; the dimension is read WITH (NOLOCK).
        /// </summary>
        private const string PopulateQuerySql = @"
            SELECT  RatingTypeId, 
                    RatingType
            FROM    dbo.StagingRatingTypes srt
            WHERE NOT EXISTS 
                        (SELECT 1 
                         FROM dbo.DimRatingType WITH (NOLOCK)
                         WHERE srt.RatingTypeId = RatingTypeId)";

        #endregion

    }
}
