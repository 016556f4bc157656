/*
 * Builds FactApplication rows for media galleries in two steps: new facts go through
 * StagingNew_FactApplicationMediaGalleries, and changed ones are updated in place. New rows
 * resolve their dimension keys by joining staged galleries to DimApplication, DimContainer,
 * DimUser, DimDate and DimTimeOfDay, shifting CreatedDateUtc by @DateTimeOffSet minutes first. The
 * populate query then reads only the staged rows flagged HasError = 0 for the insert procedure.
 * The update reuses the application differences table filled for the DimApplication side. Its
 * dependencies are named by nameof.
 */
using System.Collections.Generic;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class FactApplicationMediaGalleriesTask : FactTask
    {
        public FactApplicationMediaGalleriesTask() : base(new SqlDataProvider()) { }

        public FactApplicationMediaGalleriesTask(SqlDataProvider dataProvider) : base(dataProvider) { }

        public override IReadOnlyCollection<string> DependsOn => new List<string>()
        {
            nameof(PostDimTask),
            nameof(PreFactTask)
        };

        protected override string[] StagingNewKeyColumns => new[] { "ApplicationKey" };
        protected override string DestinationTable => "FactApplication";
        protected override string StagingNewTable => "StagingNew_FactApplicationMediaGalleries";

        /// <summary>
        /// The date and time keys are derived from the offset local time. CONVERT style 120 gives
        /// 'yyyy-mm-dd hh:mi:ss', and SUBSTRING from position 12 leaves 'hh:mi:ss' for the
        /// DimTimeOfDay match. With an offset of -300 minutes, 03:00 UTC becomes 22:00 on the
        /// previous day, so the date key moves as well. If no DimDate row matches, the date key
        /// falls back to 19000101 and the time key is forced to 0, even when a time row matched.
        /// </summary>
        private const string UpdateQuerySql = @"
            IF EXISTS  (SELECT 1 FROM dbo.StagingDifferences_ApplicationMediaGalleries)
            BEGIN
                UPDATE dbo.FactApplication
                SET ContainerKey                =    differences.ContainerKey,
                    CreatedDateUtc              =    differences.CreatedDateUtc,
                    CreatedDateKey              =    ISNULL(dd.DateKey,19000101),
                    CreatedTimeOfDayKey         =    CASE WHEN dd.DateKey IS NULL THEN 0 ELSE ISNULL(dtod.TimeOfDayKey,0) END
                FROM dbo.StagingDifferences_ApplicationMediaGalleries differences
                LEFT OUTER JOIN dbo.DimDate dd ON CAST(DATEADD(mi,@DateTimeOffSet,differences.CreatedDateUtc) AS DATE) = dd.FullDate
                LEFT OUTER JOIN dbo.DimTimeOfDay dtod ON SUBSTRING(CONVERT(NVARCHAR(20),DATEADD(mi,@DateTimeOffSet,differences.CreatedDateUtc),120),12,20) = dtod.TimeOfDay
                WHERE differences.ApplicationKey = FactApplication.ApplicationKey
            END";

        protected override Query UpdateQuery => new Query($"{Name}-UpdateQuery", UpdateQuerySql, Parameters);

        /// <summary>
        /// The INNER JOINs to DimApplication and DimContainer drop any gallery whose application or
        /// container has no dimension row yet. A missing user only becomes CreatedUserKey 0. NOT
        /// EXISTS keeps applications that already have a fact row out of the staging-new table.
        /// </summary>
        private const string PopulateStagingNewQuerySql = @"
            SELECT  da.ApplicationKey,
                    dc.ContainerKey,
                    ISNULL(du.UserKey,0) AS CreatedUserKey,
                    staging.CreatedDateUtc,
                    ISNULL(dd.DateKey,19000101) AS CreatedDateKey,
                    CASE WHEN dd.DateKey IS NULL THEN 0 ELSE ISNULL(dtod.TimeOfDayKey,0) END AS CreatedTimeOfDayKey
            FROM    dbo.StagingMediaGalleries staging
            INNER JOIN dbo.DimApplication da ON staging.ApplicationId = da.ApplicationId
            INNER JOIN dbo.DimContainer dc ON staging.ContainerId = dc.ContainerId
            LEFT OUTER JOIN dbo.DimUser du ON staging.CreatedUserId = du.MembershipId
            LEFT OUTER JOIN dbo.DimDate dd ON CAST(DATEADD(mi,@DateTimeOffSet,staging.CreatedDateUtc) AS DATE) = dd.FullDate
            LEFT OUTER JOIN dbo.DimTimeOfDay dtod ON SUBSTRING(CONVERT(NVARCHAR(20),DATEADD(mi,@DateTimeOffSet,staging.CreatedDateUtc),120),12,20) = dtod.TimeOfDay
            WHERE   NOT EXISTS
                    (SELECT 1
                     FROM dbo.FactApplication
                     WHERE da.ApplicationKey = ApplicationKey)";

        protected override Query PopulateStagingNewQuery => new Query($"{Name}-PopulateQuery", PopulateStagingNewQuerySql, Parameters);

        /// <summary>
        /// Rows with HasError set are left in the staging-new table. Ordering by ApplicationKey
        /// hands them to the procedure in key order.
        /// </summary>
        private const string PopulateQuerySql = @"
            SELECT  ApplicationKey,
                    ContainerKey,
                    CreatedUserKey,
                    CreatedDateUtc,
                    CreatedDateKey,
                    CreatedTimeOfDayKey
            FROM    dbo.StagingNew_FactApplicationMediaGalleries staging
            WHERE HasError = 0
            ORDER BY ApplicationKey";

        protected override Query PopulateQuery => new Query($"{Name}-PopulateQuery", PopulateQuerySql);

        protected override string Procedure => "dbo.FactApplication_InsertFromStagingNew_FactApplicationMediaGalleries";
        protected override List<BatchControl> Controls => null;
    }
}
