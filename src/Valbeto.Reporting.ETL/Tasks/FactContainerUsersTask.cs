/*
 * Builds FactContainer rows for the containers that stand for users. PopulateStagingNewQuery pairs
 * each StagingUsers row with its DimContainer row (ContainerId equals MembershipId, as
 * DimContainerUsersTask creates them), resolves creator, date and time-of-day keys, and keeps only
 * containers with no FactContainer row. PopulateQuery then reads the error-free rows of
 * StagingNew_FactContainerUsers for the insert procedure. UpdateQuery rewrites the creator and
 * creation-time fields of containers listed in StagingDifferences_ContainerUsers.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class FactContainerUsersTask : FactTask
    {
        private const string UpdateQuerySql = @"
            IF EXISTS(SELECT 1 FROM dbo.StagingDifferences_ContainerUsers)
            BEGIN
                UPDATE dbo.FactContainer
                SET CreatedUserKey              =    differences.CreatedUserKey,
                    CreatedDateUtc              =    differences.CreatedDateUtc,
                    CreatedDateKey              =    ISNULL(dd.DateKey,19000101),
                    CreatedTimeOfDayKey         =    CASE WHEN dd.DateKey IS NULL THEN 0 ELSE ISNULL(dtod.TimeOfDayKey,0) END
                FROM dbo.StagingDifferences_ContainerUsers differences
                LEFT OUTER JOIN dbo.DimDate dd ON CAST(DATEADD(mi,@DateTimeOffSet,differences.CreatedDateUtc) AS DATE) = dd.FullDate
                LEFT OUTER JOIN dbo.DimTimeOfDay dtod ON SUBSTRING(CONVERT(NVARCHAR(20),DATEADD(mi,@DateTimeOffSet,differences.CreatedDateUtc),120),12,20) = dtod.TimeOfDay
                WHERE differences.ContainerKey = FactContainer.ContainerKey
            END";

        /// <summary>
        /// CONVERT style 120 renders the shifted time as yyyy-mm-dd hh:mi:ss, and SUBSTRING from
        /// position 12 keeps hh:mi:ss to match DimTimeOfDay.TimeOfDay. An unknown creator gets
        /// CreatedUserKey 0. With no DimDate match the date key falls back to 19000101 and the time
        /// key is 0, even when the time itself would match.
        /// </summary>
        private const string PopulateStagingNewQuerySql = @"
            SELECT  dc.ContainerKey,
                    ISNULL(du.UserKey, 0) AS CreatedUserKey,
                    staging.CreatedDateUtc,
                    ISNULL(dd.DateKey,19000101) AS CreatedDateKey,
                    CASE WHEN dd.DateKey IS NULL THEN 0 ELSE ISNULL(dtod.TimeOfDayKey,0) END AS CreatedTimeOfDayKey
            FROM     dbo.StagingUsers staging
            INNER JOIN dbo.DimContainer dc ON staging.MembershipId = dc.ContainerId
            LEFT OUTER JOIN dbo.DimUser du ON staging.CreatedUserId = du.MembershipId
            LEFT OUTER JOIN dbo.DimDate dd ON CAST(DATEADD(mi,@DateTimeOffSet,staging.CreatedDateUtc) AS DATE) = dd.FullDate
            LEFT OUTER JOIN dbo.DimTimeOfDay dtod ON SUBSTRING(CONVERT(NVARCHAR(20),DATEADD(mi,@DateTimeOffSet,staging.CreatedDateUtc),120),12,20) = dtod.TimeOfDay
            WHERE   NOT EXISTS
                    (SELECT 1
                     FROM dbo.FactContainer
                     WHERE dc.ContainerKey = ContainerKey)";

        /// <summary>
        /// Rows flagged HasError in the staging-new table are not loaded, and the rest are read in
        /// ContainerKey order.
        /// </summary>
        private const string PopulateQuerySql = @"
            SELECT  ContainerKey,
                    CreatedUserKey,
                    CreatedDateUtc,
                    CreatedDateKey,
                    CreatedTimeOfDayKey
            FROM    dbo.StagingNew_FactContainerUsers staging
            WHERE HasError = 0
            ORDER BY ContainerKey";

        public FactContainerUsersTask() : base(new SqlDataProvider())
        {
        }

        public FactContainerUsersTask(SqlDataProvider dataProvider) : base(dataProvider)
        {
        }

        public override IReadOnlyCollection<string> DependsOn => new[] { nameof(PostDimTask), nameof(PreFactTask) };

        protected override string[] StagingNewKeyColumns => new[] { "ContainerKey" };

        protected override string StagingNewTable => "StagingNew_FactContainerUsers";

        protected override string DestinationTable => "FactContainer";

        protected override Query UpdateQuery => new Query(Name + "-UpdateQuery", UpdateQuerySql, Parameters);

        protected override Query PopulateStagingNewQuery => new Query(Name + "-PopulateQuery", PopulateStagingNewQuerySql, Parameters);

        protected override Query PopulateQuery => new Query(Name + "-PopulateQuery", PopulateQuerySql);

        protected override string Procedure => "dbo.FactContainer_InsertFromStagingNew_FactContainerUsers";

        protected override List<BatchControl> Controls => null;
    }
}
