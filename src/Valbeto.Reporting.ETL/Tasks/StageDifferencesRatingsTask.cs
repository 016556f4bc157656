/*
 * Finds staged ratings that already have a FactRating row but whose Rating or RatingDateUtc
 * differs. It stages them in StagingDifferences_Ratings, keyed like the fact, for the update in
 * FactRatingsTask. It runs after the user and rating-type dimensions and the rating staging are
 * loaded.
 */
using Valbeto.ReportingETL.Data;


namespace Valbeto.ReportingETL.Tasks
{
    public class StageDifferencesRatingsTask : StageDifferencesTask
    {
        public StageDifferencesRatingsTask()
            :base(new SqlDataProvider())
        {}

        public StageDifferencesRatingsTask(SqlDataProvider dataProvider)
            :base(dataProvider)
        { }

        #region Properties

        public override System.Collections.Generic.IReadOnlyCollection<string> DependsOn => new [] { "DimUsersTask", "DimRatingTypesTask", "StageRatingsTask" };

        protected override string DestinationTable => "StagingDifferences_Ratings";

        protected override string[] KeyColumns => new [] { "ContentKey", "RatingUserKey", "RatingTypeKey" };

        protected override string TargetConnectionString => ReportingETLConfiguration.TargetConnectionString;

        /// <summary>
        /// Both the source and target use the target connection, because the staging, dimension and
        /// fact tables it reads all sit in that database.
        /// </summary>
        protected override string SourceConnectionString => ReportingETLConfiguration.TargetConnectionString;

        protected override Query PopulateQuery  => new Query(Name + "-PopulateQuery", PopulateQuerySql);

        #endregion

        #region Populate Queries

        /// <summary>
        /// Keys are resolved exactly as in FactRatingsTask's staging-new query, with unknown users
        /// and rating types as 0, so the rows line up with existing fact keys. The inner join to
        /// FactRating limits output to ratings already loaded; new ones are left to the insert
        /// path.
        /// </summary>
        private const string PopulateQuerySql = @"
            --FactRating StagingRatings Differences
            SELECT  dc.ContentKey,
                    ISNULL(rt.RatingTypeKey, 0) AS RatingTypeKey,
                    ISNULL(du.UserKey, 0) AS RatingUserKey,
                    staging.RatingDateUtc,
                    staging.Rating
            FROM  dbo.StagingRatings staging
            INNER JOIN dbo.DimContent dc ON staging.ContentId = dc.ContentId
            LEFT OUTER JOIN dbo.DimRatingType rt ON staging.RatingTypeId = rt.RatingTypeId
            LEFT OUTER JOIN dbo.DimUser du ON staging.UserId = du.MembershipId
            INNER JOIN dbo.FactRating fr ON dc.ContentKey = fr.ContentKey AND ISNULL(du.UserKey,0) = fr.RatingUserKey AND ISNULL(rt.RatingTypeKey, 0) = fr.RatingTypeKey
            WHERE staging.Rating <> fr.Rating
                OR staging.RatingDateUtc <> fr.RatingDateUtc";

        #endregion

    }
}
