/*
 * Loads rating facts keyed by content, rating user and rating type. The update query applies
 * changed ratings from StagingDifferences_Ratings, which StageDifferencesRatingsTask fills before
 * this task runs. The staging-new query resolves staged ratings to surrogate keys and keeps only
 * key combinations not yet in FactRating. The populate query then reads the error-free rows from
 * StagingNew_FactRatings. Date and time-of-day keys come from RatingDateUtc shifted by
 * @DateTimeOffSet minutes. GetBatchControl takes the row-version control value from the shared
 * Batch instance.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

using Valbeto.ReportingETL.Data;


namespace Valbeto.ReportingETL.Tasks
{
    public class FactRatingsTask : FactTask
    {
        public FactRatingsTask()
            :base(new SqlDataProvider())
        {}

        public FactRatingsTask(SqlDataProvider dataProvider)
            : base(dataProvider)
        { }

        #region Properties

        public override System.Collections.Generic.IReadOnlyCollection<string> DependsOn => new [] { "PostDimTask", "PreFactTask", "StageDifferencesRatingsTask" };

        /// <summary>
        /// These three columns form the fact's composite key, the same trio matched in the update
        /// WHERE clause and in the staging-new NOT EXISTS.
        /// </summary>
        protected override string[] StagingNewKeyColumns => new [] { "ContentKey", "RatingUserKey", "RatingTypeKey" };

        protected override string DestinationTable => "FactRating";

        protected override string StagingNewTable => "StagingNew_FactRatings";

        protected override Query UpdateQuery => new Query(Name + "-UpdateQuery", UpdateQuerySql, Parameters);

        protected override Query PopulateStagingNewQuery => new Query(Name + "-PopulateQuery", PopulateStagingNewQuerySql, Parameters);

        protected override Query PopulateQuery => new Query(Name + "-PopulateQuery", PopulateQuerySql);

        protected override string Procedure => "dbo.FactRating_InsertFromStaging";

        /// <summary>
        /// Rebuilt on every read, so it reflects the Batch values current at that moment.
        /// </summary>
        protected override List<BatchControl> Controls => GetBatchControl();

        #endregion

        #region Queries

        /// <summary>
        /// The IF EXISTS guard skips the update when nothing differs. A missing DimDate match gives
        /// date key 19000101 and time-of-day key 0. Style 120 gives yyyy-mm-dd hh:mi:ss, and
        /// SUBSTRING from position 12 keeps hh:mi:ss for the DimTimeOfDay match. For example, 23:30
        /// UTC with an offset of 60 becomes 00:30, so the next day's date key and 00:30:00 are
        /// used.
        /// </summary>
        private const string UpdateQuerySql = @"
            IF EXISTS  (SELECT 1 
                        FROM dbo.StagingDifferences_Ratings)
            BEGIN
                UPDATE  dbo.FactRating
                SET     Rating                          =       differences.Rating,
                        RatingDateUtc                   =       differences.RatingDateUtc,
                        RatingDateKey                   =       ISNULL(dd.DateKey,19000101),
                        RatingTimeOfDayKey              =       CASE WHEN dd.DateKey IS NULL THEN 0 ELSE ISNULL(dtod.TimeOfDayKey,0) END
                FROM    dbo.StagingDifferences_Ratings  differences                
                LEFT OUTER JOIN dbo.DimDate dd ON CAST(DATEADD(mi,@DateTimeOffSet,differences.RatingDateUtc) AS DATE) = dd.FullDate
                LEFT OUTER JOIN dbo.DimTimeOfDay dtod ON SUBSTRING(CONVERT(NVARCHAR(20),DATEADD(mi,@DateTimeOffSet,differences.RatingDateUtc),120),12,20) = dtod.TimeOfDay
                WHERE   differences.ContentKey       =       FactRating.ContentKey
                    AND differences.RatingUserKey    =       FactRating.RatingUserKey
                    AND differences.RatingTypeKey    =       FactRating.RatingTypeKey
            END";

        /// <summary>
        /// Content must resolve through the inner join or the rating is dropped. An unresolved user
        /// or rating type becomes key 0. The NOT EXISTS check applies the same ISNULL, so a rating
        /// with an unknown user matches an existing fact with RatingUserKey 0 rather than being
        /// inserted again.
        /// </summary>
        private const string PopulateStagingNewQuerySql = @"
            SELECT  dc.ContentKey               AS ContentKey,
                    ISNULL(rt.RatingTypeKey, 0) AS RatingTypeKey,
                    staging.RatingDateUtc       AS RatingDateUtc,
                    ISNULL(dd.DateKey,19000101)        AS RatingDateKey,
                    CASE 
                        WHEN dd.DateKey IS NULL THEN 0 ELSE ISNULL(dtod.TimeOfDayKey,0)
                    END                        AS RatingTimeOfDayKey,
                    ISNULL(du.UserKey,0)       AS RatingUserKey,
                    Rating                     AS Rating
            FROM    dbo.StagingRatings     staging
            INNER JOIN dbo.DimContent dc ON staging.ContentId = dc.ContentId
            LEFT OUTER JOIN dbo.DimDate dd ON CAST(DATEADD(mi,@DateTimeOffSet,staging.RatingDateUtc) AS DATE) = dd.FullDate
            LEFT OUTER JOIN dbo.DimTimeOfDay dtod ON SUBSTRING(CONVERT(NVARCHAR(20),DATEADD(mi,@DateTimeOffSet,staging.RatingDateUtc),120),12,20) = dtod.TimeOfDay
            LEFT OUTER JOIN dbo.DimUser du ON staging.UserId = du.MembershipId
            LEFT OUTER JOIN dbo.DimRatingType rt ON staging.RatingTypeId = rt.RatingTypeId
            WHERE NOT EXISTS
                    (SELECT 1 
                     FROM dbo.FactRating fr
                     WHERE dc.ContentKey = fr.ContentKey
                     AND ISNULL(du.UserKey, 0) = fr.RatingUserKey
                     AND ISNULL(rt.RatingTypeKey, 0) = fr.RatingTypeKey)";

        /// <summary>
        /// Only rows with HasError = 0 are read, in composite-key order.
        /// </summary>
        private const string PopulateQuerySql = @"
            SELECT  ContentKey,
                    RatingTypeKey,
                    RatingUserKey,
                    RatingDateUtc,
                    RatingDateKey,
                    RatingTimeOfDayKey,
                    Rating
            FROM    dbo.StagingNew_FactRatings staging
            WHERE HasError = 0
            ORDER BY ContentKey,
                     RatingUserKey,
                     RatingTypeKey";

        #endregion

        #region Methods

        /// <summary>
        /// Uses RatingMaxRowVersionControl when it is non-null and non-empty, and otherwise
        /// RatingRowVersionControl. The bytes become hex text with the dashes removed and a 0x
        /// prefix: bytes 00 1A FF give "00-1A-FF" and then "0x001AFF".
        /// </summary>
        private List<BatchControl> GetBatchControl()
        {
            var batch = Batch.Instance();
            return new List<BatchControl>()
            {
                new BatchControl()
                {
                    ControlName = "RatingRowVersionControl",
                    ControlValue = "0x" + BitConverter.ToString(batch.RatingMaxRowVersionControl == null || batch.RatingMaxRowVersionControl.Length==0 ? batch.RatingRowVersionControl : batch.RatingMaxRowVersionControl).Replace("-", "")
                }
            };
        }

        #endregion

    }
}
