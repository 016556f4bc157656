/*
 * Maintains the FactContainer table in two paths. UpdateQuery refreshes the created user, date and
 * time keys for containers listed in StagingDifferences_Containers. PopulateStagingNewQuery builds
 * rows for containers that are in DimContainer but have no FactContainer row yet. PopulateQuery
 * reads the error-free rows back from StagingNew_FactContainers, ordered by ContainerKey. Both
 * date-aware queries shift CreatedDateUtc by @DateTimeOffSet minutes before looking up DimDate and
 * DimTimeOfDay, so they are built with the inherited Parameters. Controls reports a row-version
 * value taken from the Batch singleton.
 */
using System.Collections.Generic;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class FactContainersTask : FactTask
    {
        /// <summary>
        /// Style 120 formats the shifted time as yyyy-mm-dd hh:mi:ss, and SUBSTRING from position
        /// 12 keeps only hh:mi:ss for the DimTimeOfDay match. For example, 23:30 shifted by an
        /// offset of 60 becomes 00:30 on the next day, so both keys move. With no DimDate match,
        /// the date key falls back to 19000101 and the time key is forced to 0.
        /// </summary>
        private const string UpdateQuerySql = @"
            IF EXISTS(SELECT 1 FROM dbo.StagingDifferences_Containers)
            BEGIN
                UPDATE dbo.FactContainer
                SET CreatedUserKey              =    differences.CreatedUserKey,
                    CreatedDateUtc              =    differences.CreatedDateUtc,
                    CreatedDateKey              =    ISNULL(dd.DateKey,19000101),
                    CreatedTimeOfDayKey         =    CASE WHEN dd.DateKey IS NULL THEN 0 ELSE ISNULL(dtod.TimeOfDayKey,0) END
                FROM dbo.StagingDifferences_Containers differences
                LEFT OUTER JOIN dbo.DimDate dd ON CAST(DATEADD(mi,@DateTimeOffSet,differences.CreatedDateUtc) AS DATE) = dd.FullDate
                LEFT OUTER JOIN dbo.DimTimeOfDay dtod ON SUBSTRING(CONVERT(NVARCHAR(20),DATEADD(mi,@DateTimeOffSet,differences.CreatedDateUtc),120),12,20) = dtod.TimeOfDay
                WHERE differences.ContainerKey = FactContainer.ContainerKey
            END";

        /// <summary>
        /// The INNER JOIN limits rows to containers that already have a DimContainer row. An
        /// unmatched CreatedUserId gives CreatedUserKey 0. NOT EXISTS skips containers that already
        /// have a fact row. Unlike PopulateQuery, this query does not filter on HasError.
        /// </summary>
        private const string PopulateStagingNewQuerySql = @"
            SELECT  dc.ContainerKey,
                    ISNULL(du.UserKey, 0) AS CreatedUserKey,
                    staging.CreatedDateUtc,
                    ISNULL(dd.DateKey,19000101) AS CreatedDateKey,
                    CASE WHEN dd.DateKey IS NULL THEN 0 ELSE ISNULL(dtod.TimeOfDayKey,0) END AS CreatedTimeOfDayKey
            FROM     dbo.StagingContainers staging
            INNER JOIN dbo.DimContainer dc ON staging.ContainerId = dc.ContainerId
            LEFT OUTER JOIN dbo.DimUser du ON staging.CreatedUserId = du.MembershipId
            LEFT OUTER JOIN dbo.DimDate dd ON CAST(DATEADD(mi,@DateTimeOffSet,staging.CreatedDateUtc) AS DATE) = dd.FullDate
            LEFT OUTER JOIN dbo.DimTimeOfDay dtod ON SUBSTRING(CONVERT(NVARCHAR(20),DATEADD(mi,@DateTimeOffSet,staging.CreatedDateUtc),120),12,20) = dtod.TimeOfDay
            WHERE   NOT EXISTS
                    (SELECT 1
                     FROM dbo.FactContainer
                     WHERE dc.ContainerKey = ContainerKey)";

        /// <summary>
        /// Reads only the rows written to the StagingNew table. Rows flagged with HasError are left
        /// out.
        /// </summary>
        private const string PopulateQuerySql = @"
            SELECT  ContainerKey,
                    CreatedUserKey,
                    CreatedDateUtc,
                    CreatedDateKey,
                    CreatedTimeOfDayKey
            FROM    dbo.StagingNew_FactContainers staging
            WHERE HasError = 0
            ORDER BY ContainerKey";

        public FactContainersTask() : base(new SqlDataProvider())
        {}

        public FactContainersTask(SqlDataProvider dataProvider) : base(dataProvider)
        {}

        /// <summary>
        /// Lists both PostDimTask and PreFactTask as prerequisites.
        /// </summary>
        public override IReadOnlyCollection<string> DependsOn => new[]
        {
            "PostDimTask",
            "PreFactTask"
        };

        /// <summary>
        /// ContainerKey is the only key column for the StagingNew table, and
        /// PopulateStagingNewQuery produces one row per ContainerKey.
        /// </summary>
        protected override string[] StagingNewKeyColumns => new[] { "ContainerKey" };

        protected override string DestinationTable => "FactContainer";

        protected override string StagingNewTable => "StagingNew_FactContainers";

        protected override Query UpdateQuery => new Query(Name + "-UpdateQuery", UpdateQuerySql, Parameters);

        protected override Query PopulateStagingNewQuery => new Query(Name + "-PopulateQuery", PopulateStagingNewQuerySql, Parameters);

        /// <summary>
        /// Built without Parameters because this SQL uses none.
        /// </summary>
        protected override Query PopulateQuery => new Query(Name + "-PopulateQuery", PopulateQuerySql);

        protected override string Procedure => "dbo.FactContainer_InsertFromStagingNew_FactContainers";

        /// <summary>
        /// Rebuilt on every read, so it reflects the current Batch values at that moment.
        /// </summary>
        protected override List<BatchControl> Controls => GetBatchControl();

        /// <summary>
        /// Returns a single control entry whose value is a SQL binary literal.
        /// </summary>
        private List<BatchControl> GetBatchControl()
        {
            Batch batch = Batch.Instance();

            return new List<BatchControl>()
            {
                new BatchControl()
                {
                    // ContainerMaxRowVersionControl is used unless it is null or empty, in which
                    // case ContainerRowVersionControl is used instead. BitConverter.ToString gives
                    // hyphen-separated hex, and removing the hyphens then prefixing 0x turns bytes
                    // 00 and 1F into 0x001F. If the chosen array is null, BitConverter.ToString
                    // throws ArgumentNullException.
                    ControlName = "ContainerRowVersionControl",
                    ControlValue = "0x" + System.BitConverter.ToString(batch.ContainerMaxRowVersionControl == null || batch.ContainerMaxRowVersionControl.Length == 0 
                        ? batch.ContainerRowVersionControl 
                        : batch.ContainerMaxRowVersionControl).Replace("-", "")
                }
            };
        }
    }
}
