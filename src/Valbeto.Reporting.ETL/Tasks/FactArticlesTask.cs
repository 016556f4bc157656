/*
 * Loads article facts into FactArticle by two paths. Rows already in FactArticle are rewritten
 * from StagingDifferences_FactArticles. New articles are staged into StagingNew_FactArticles and
 * then read back for insertion through the named stored procedure. Both SQL paths resolve
 * dimension keys the same way: application and user keys default to 0 when no dimension row
 * matches, and date and time-of-day keys come from shifting the UTC timestamp by @DateTimeOffSet
 * minutes. Only the update and staging-new queries take Parameters; the final populate query reads
 * staged rows as they are.
 */
using System.Collections.Generic;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class FactArticlesTask : FactTask
    {
        /// <summary>
        /// Skips the update entirely when the differences table is empty. Date and time keys are
        /// recomputed, not copied: the shifted timestamp is cast to DATE for DimDate, and CONVERT
        /// style 120 gives yyyy-mm-dd hh:mi:ss, whose characters from position 12 are the hh:mi:ss
        /// text matched in DimTimeOfDay. When no date matches, the date key falls back to 19000101
        /// and the time key is forced to 0 even if a time matched.
        /// </summary>
        private const string UpdateQuerySql = @"
            IF EXISTS(SELECT 1 FROM dbo.StagingDifferences_FactArticles)
            BEGIN
                UPDATE dbo.FactArticle
                SET ApplicationKey              =    differences.ApplicationKey,
                    CreatedUserKey              =    differences.CreatedUserKey,
                    PublishedUserKey            =    differences.PublishedUserKey,
                    CreatedDateUtc              =    differences.CreatedDateUtc,
                    CreatedDateKey              =    ISNULL(dd.DateKey,19000101),
                    CreatedTimeOfDayKey         =    CASE WHEN dd.DateKey IS NULL THEN 0 ELSE ISNULL(dtod.TimeOfDayKey,0) END,
                    LastPublishedDateUtc        =    differences.LastPublishedDateUtc,
                    LastPublishedDateKey        =    ISNULL(dd2.DateKey,19000101),
                    LastPublishedTimeOfDayKey   =    CASE WHEN dd2.DateKey IS NULL THEN 0 ELSE ISNULL(dtod2.TimeOfDayKey,0) END
                FROM dbo.StagingDifferences_FactArticles differences
                LEFT OUTER JOIN dbo.DimDate dd ON CAST(DATEADD(mi,@DateTimeOffSet,differences.CreatedDateUtc) AS DATE) = dd.FullDate
                LEFT OUTER JOIN dbo.DimTimeOfDay dtod ON SUBSTRING(CONVERT(NVARCHAR(20),DATEADD(mi,@DateTimeOffSet,differences.CreatedDateUtc),120),12,20) = dtod.TimeOfDay
                LEFT OUTER JOIN dbo.DimDate dd2 ON CAST(DATEADD(mi,@DateTimeOffSet,differences.LastPublishedDateUtc) AS DATE) = dd2.FullDate
                LEFT OUTER JOIN dbo.DimTimeOfDay dtod2 ON SUBSTRING(CONVERT(NVARCHAR(20),DATEADD(mi,@DateTimeOffSet,differences.LastPublishedDateUtc),120),12,20) = dtod2.TimeOfDay
                WHERE differences.ContentKey = FactArticle.ContentKey
            END";

        /// <summary>
        /// Keeps only staged articles whose content exists in DimContent, since the inner join
        /// drops the rest, and that have no FactArticle row yet; once inserted, an article is not
        /// selected again. A NULL or unmatched publish time yields LastPublishedDateKey 19000101
        /// and time key 0.
        /// </summary>
        private const string PopulateStagingNewQuerySql = @"
            SELECT  content.ContentKey,
                    ISNULL(da.ApplicationKey, 0) AS ApplicationKey,
                    ISNULL(du.UserKey, 0) AS CreatedUserKey,
                    ISNULL(du2.UserKey, 0) AS PublishedUserKey,
                    staging.CreatedDateUtc,
                    ISNULL(dd.DateKey,19000101) AS CreatedDateKey,
                    CASE WHEN dd.DateKey IS NULL THEN 0 ELSE ISNULL(dtod.TimeOfDayKey,0) END AS CreatedTimeOfDayKey,
                    staging.PublishedDateUtc AS LastPublishedDateUtc,
                    ISNULL(dd2.DateKey,19000101) AS LastPublishedDateKey,
                    CASE WHEN dd2.DateKey IS NULL THEN 0 ELSE ISNULL(dtod2.TimeOfDayKey,0) END AS LastPublishedTimeOfDayKey
            FROM     dbo.StagingArticles staging
            INNER JOIN dbo.DimContent content ON staging.ContentId = content.ContentId
            LEFT OUTER JOIN dbo.DimApplication da ON staging.ApplicationId = da.ApplicationId
            LEFT OUTER JOIN dbo.DimContainer container ON staging.ContainerId = container.ContainerId
            LEFT OUTER JOIN dbo.DimUser du ON staging.CreatedUserId = du.MembershipId
            LEFT OUTER JOIN dbo.DimUser du2 ON staging.PublishedUserId = du2.MembershipId
            LEFT OUTER JOIN dbo.DimDate dd ON CAST(DATEADD(mi,@DateTimeOffSet,staging.CreatedDateUtc) AS DATE) = dd.FullDate
            LEFT OUTER JOIN dbo.DimTimeOfDay dtod ON SUBSTRING(CONVERT(NVARCHAR(20),DATEADD(mi,@DateTimeOffSet,staging.CreatedDateUtc),120),12,20) = dtod.TimeOfDay
            LEFT OUTER JOIN dbo.DimDate dd2 ON CAST(DATEADD(mi,@DateTimeOffSet,staging.PublishedDateUtc) AS DATE) = dd2.FullDate
            LEFT OUTER JOIN dbo.DimTimeOfDay dtod2 ON SUBSTRING(CONVERT(NVARCHAR(20),DATEADD(mi,@DateTimeOffSet,staging.PublishedDateUtc),120),12,20) = dtod2.TimeOfDay
            WHERE   NOT EXISTS
                    (SELECT 1
                     FROM dbo.FactArticle
                     WHERE content.ContentKey = ContentKey)";

        /// <summary>
        /// Reads back only staged rows with HasError = 0, in ContentKey order.
        /// </summary>
        private const string PopulateQuerySql = @"
            SELECT  ContentKey,
                    ApplicationKey,
                    CreatedUserKey,
                    PublishedUserKey,
                    CreatedDateUtc,
                    CreatedDateKey,
                    CreatedTimeOfDayKey,
                    LastPublishedDateUtc,
                    LastPublishedDateKey,
                    LastPublishedTimeOfDayKey
            FROM    dbo.StagingNew_FactArticles staging
            WHERE HasError = 0
            ORDER BY ContentKey";

        public FactArticlesTask()
            : base(new SqlDataProvider())
        {
        }

        public FactArticlesTask(SqlDataProvider dataProvider)
            : base(dataProvider)
        {
        }

        /// <summary>
        /// PostDimTask and PreFactTask are named as prerequisites.
        /// </summary>
        public override IReadOnlyCollection<string> DependsOn => new[] { "PostDimTask", "PreFactTask" };

        /// <summary>
        /// ContentKey identifies a staged row, matching the key the NOT EXISTS check tests against
        /// FactArticle.
        /// </summary>
        protected override string[] StagingNewKeyColumns => new[] { "ContentKey" };

        protected override string DestinationTable => "FactArticle";

        protected override string StagingNewTable => "StagingNew_FactArticles";

        protected override Query UpdateQuery => new Query(Name + "-UpdateQuery", UpdateQuerySql, Parameters);

        protected override Query PopulateStagingNewQuery => new Query(Name + "-PopulateQuery", PopulateStagingNewQuerySql, Parameters);

        protected override Query PopulateQuery => new Query(Name + "-PopulateQuery", PopulateQuerySql);

        protected override string Procedure => "dbo.FactArticle_InsertFromStagingNew_FactArticles";

        /// <summary>
        /// Returns null, so this task supplies no batch control values.
        /// </summary>
        protected override List<BatchControl> Controls => null;
    }
}
