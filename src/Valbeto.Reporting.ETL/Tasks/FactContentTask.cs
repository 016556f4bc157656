/*
 * Builds dbo.FactContent rows in two stages. First, PopulateStagingNewQuery resolves application,
 * container, user, date and time-of-day keys for content already in DimContent but missing from
 * FactContent, producing rows for StagingNew_FactContent keyed by ContentKey. Then PopulateQuery
 * reads the error-free rows back in ContentKey order for the insert procedure. The update query
 * applies StagingDifferences_Content changes to existing facts. Controls reports a row-version
 * value taken from the shared Batch instance.
 */
using System.Collections.Generic;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class FactContentTask : FactTask
    {
        private const string UpdateQuerySql = @"
            IF EXISTS(SELECT 1 FROM dbo.StagingDifferences_Content)
            BEGIN
                UPDATE dbo.FactContent
                SET CreatedUserKey              =    differences.CreatedUserKey,
                    CreatedDateUtc              =    differences.CreatedDateUtc,
                    ContainerKey                =    differences.ContainerKey,
                    ApplicationKey              =    differences.ApplicationKey,
                    CreatedDateKey              =    ISNULL(dd.DateKey,19000101),
                    CreatedTimeOfDayKey         =    CASE WHEN dd.DateKey IS NULL THEN 0 ELSE ISNULL(dtod.TimeOfDayKey,0) END
                FROM dbo.StagingDifferences_Content differences
                LEFT OUTER JOIN dbo.DimDate dd ON CAST(DATEADD(mi,@DateTimeOffSet,differences.CreatedDateUtc) AS DATE) = dd.FullDate
                LEFT OUTER JOIN dbo.DimTimeOfDay dtod ON SUBSTRING(CONVERT(NVARCHAR(20),DATEADD(mi,@DateTimeOffSet,differences.CreatedDateUtc),120),12,20) = dtod.TimeOfDay
                WHERE differences.ContentKey = FactContent.ContentKey
            END";

        /// <summary>
        /// INNER joins to DimContent, DimApplication and DimContainer drop staging rows whose ids
        /// are not loaded yet. A missing user only becomes CreatedUserKey 0. The NOT EXISTS check
        /// limits the output to ContentKeys with no FactContent row.
        /// </summary>
        private const string PopulateStagingNewQuerySql = @"
            SELECT  dContent.ContentKey,
                    da.ApplicationKey,
                    dc.ContainerKey,
                    ISNULL(du.UserKey, 0) AS CreatedUserKey,
                    staging.CreatedDateUtc,
                    ISNULL(dd.DateKey,19000101) AS CreatedDateKey,
                    CASE WHEN dd.DateKey IS NULL THEN 0 ELSE ISNULL(dtod.TimeOfDayKey,0) END AS CreatedTimeOfDayKey
            FROM     dbo.StagingContent staging
            INNER JOIN dbo.DimContent dContent ON staging.ContentId = dContent.ContentId
            INNER JOIN dbo.DimApplication da ON staging.ApplicationId = da.ApplicationId
            INNER JOIN dbo.DimContainer dc ON staging.ContainerId = dc.ContainerId
            LEFT OUTER JOIN dbo.DimUser du ON staging.CreatedUserId = du.MembershipId
            LEFT OUTER JOIN dbo.DimDate dd ON CAST(DATEADD(mi,@DateTimeOffSet,staging.CreatedDateUtc) AS DATE) = dd.FullDate
            LEFT OUTER JOIN dbo.DimTimeOfDay dtod ON SUBSTRING(CONVERT(NVARCHAR(20),DATEADD(mi,@DateTimeOffSet,staging.CreatedDateUtc),120),12,20) = dtod.TimeOfDay
            WHERE   NOT EXISTS
                    (SELECT 1
                     FROM dbo.FactContent
                     WHERE dContent.ContentKey = ContentKey)";

        /// <summary>
        /// Reads back the rows staged by PopulateStagingNewQuery, skipping those flagged HasError.
        /// </summary>
        private const string PopulateQuerySql = @"
            SELECT  ContentKey,
                    ApplicationKey,
                    ContainerKey,
                    CreatedUserKey,
                    CreatedDateUtc,
                    CreatedDateKey,
                    CreatedTimeOfDayKey
            FROM    dbo.StagingNew_FactContent staging
            WHERE HasError = 0
            ORDER BY ContentKey";

        public FactContentTask() : this(new SqlDataProvider())
        {
        }

        public FactContentTask(SqlDataProvider dataProvider) : base(dataProvider)
        {
        }

        /// <summary>
        /// Lists PostDimTask and PreFactTask as the tasks it depends on.
        /// </summary>
        public override IReadOnlyCollection<string> DependsOn => new[] { "PostDimTask", "PreFactTask" };

        protected override string[] StagingNewKeyColumns => new[] { "ContentKey" };

        protected override string DestinationTable => "FactContent";

        protected override string StagingNewTable => "StagingNew_FactContent";

        protected override Query UpdateQuery => new Query(Name + "-UpdateQuery", UpdateQuerySql, Parameters);

        protected override Query PopulateStagingNewQuery => new Query(Name + "-PopulateQuery", PopulateStagingNewQuerySql, Parameters);

        protected override Query PopulateQuery => new Query(Name + "-PopulateQuery", PopulateQuerySql);

        protected override string Procedure => "FactContent_InsertFromStagingNew_FactContent";

        /// <summary>
        /// Recomputed on each read, so it reflects the Batch values at that moment.
        /// </summary>
        protected override List<BatchControl> Controls => GetBatchControl();

        /// <summary>
        /// Prefers ContentMaxRowVersionControl and falls back to ContentRowVersionControl when it
        /// is null or empty. The bytes are written as a hex literal: {0x00, 0x1A, 0xFF} becomes
        /// "00-1A-FF" from BitConverter, then "0x001AFF" once dashes are removed. If the fallback
        /// is also null, BitConverter.ToString throws ArgumentNullException.
        /// </summary>
        private List<BatchControl> GetBatchControl()
        {
            Batch batch = Batch.Instance();
            return new List<BatchControl>
            {
                new BatchControl
                {
                    ControlName = "ContentRowVersionControl",
                    ControlValue = "0x" + System.BitConverter.ToString(batch.ContentMaxRowVersionControl == null || batch.ContentMaxRowVersionControl.Length == 0 ? batch.ContentRowVersionControl : batch.ContentMaxRowVersionControl).Replace("-","")
                }
            };
        }
    }
}
