using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    /// <summary>
    /// ETL Task for the FactContentConversationMessages
    /// </summary>
    public class FactContentConversationMessagesTask : FactTask
    {
        #region Private Methods/Variables used with in Query and bating control

        /// <summary>
        /// Runs only when the differences table has rows. It rewrites the fact columns of existing
        /// FactContent rows matched on ContentKey, and never inserts. The date and time-of-day keys
        /// are worked out with the same offset and fallback rules as the insert path, so updated
        /// and new rows agree.
        /// </summary>
        private const string UpdateQuerySql =
            @"
            IF EXISTS(SELECT 1 FROM dbo.StagingDifferences_ContentConversationMessages)
            BEGIN
                UPDATE dbo.FactContent
                SET ContainerKey                =    differences.ContainerKey,
                    ApplicationKey              =    differences.ApplicationKey,
                    CreatedUserKey              =    differences.CreatedUserKey,
                    CreatedDateUtc              =    differences.CreatedDateUtc,
                    CreatedDateKey              =    ISNULL(dd.DateKey,19000101),
                    CreatedTimeOfDayKey         =    CASE WHEN dd.DateKey IS NULL THEN 0 ELSE ISNULL(dtod.TimeOfDayKey,0) END
                FROM dbo.StagingDifferences_ContentConversationMessages differences
                LEFT OUTER JOIN dbo.DimDate dd ON CAST(DATEADD(mi,@DateTimeOffSet,differences.CreatedDateUtc) AS DATE) = dd.FullDate
                LEFT OUTER JOIN dbo.DimTimeOfDay dtod ON SUBSTRING(CONVERT(NVARCHAR(20),DATEADD(mi,@DateTimeOffSet,differences.CreatedDateUtc),120),12,20) = dtod.TimeOfDay
                WHERE differences.ContentKey = FactContent.ContentKey
            END";

        /// <summary>
        /// Selects message content that has a DimContent row but no FactContent row yet. Staging
        /// rows with no DimContent match are dropped by the inner join. Unmatched application,
        /// container or user lookups become key 0.
        /// </summary>
        private const string PopulateStagingNewQuerySql =
            @"
            SELECT  content.ContentKey,
                    ISNULL(da.ApplicationKey, 0) AS ApplicationKey,
                    ISNULL(container.ContainerKey, 0) AS ContainerKey,
                    ISNULL(du.UserKey, 0) AS CreatedUserKey,
                    staging.CreatedDateUtc,
                    ISNULL(dd.DateKey,19000101) AS CreatedDateKey,
                    CASE WHEN dd.DateKey IS NULL THEN 0 ELSE ISNULL(dtod.TimeOfDayKey,0) END AS CreatedTimeOfDayKey
            FROM     dbo.StagingConversationMessages staging
            INNER JOIN dbo.DimContent content ON staging.ContentId = content.ContentId
            LEFT OUTER JOIN dbo.DimApplication da ON staging.ApplicationId = da.ApplicationId
            LEFT OUTER JOIN dbo.DimContainer container ON staging.ContainerId = container.ContainerId
            LEFT OUTER JOIN dbo.DimUser du ON staging.CreatedUserId = du.MembershipId
            LEFT OUTER JOIN dbo.DimDate dd ON CAST(DATEADD(mi,@DateTimeOffSet,staging.CreatedDateUtc) AS DATE) = dd.FullDate
            LEFT OUTER JOIN dbo.DimTimeOfDay dtod ON SUBSTRING(CONVERT(NVARCHAR(20),DATEADD(mi,@DateTimeOffSet,staging.CreatedDateUtc),120),12,20) = dtod.TimeOfDay
            WHERE   NOT EXISTS
                    (SELECT 1
                     FROM dbo.FactContent
                     WHERE content.ContentKey = ContentKey)";

        /// <summary>
        /// Rows flagged with HasError are skipped. The columns and their order are the ones the
        /// staging query produces.
        /// </summary>
        private const string PopulateQuerySql =
            @"
            SELECT  ContentKey,
                    ApplicationKey,
                    ContainerKey,
                    CreatedUserKey,
                    CreatedDateUtc,
                    CreatedDateKey,
                    CreatedTimeOfDayKey
            FROM    dbo.StagingNew_FactContentConversationMessages staging
            WHERE HasError = 0
            ORDER BY ContentKey";

        #endregion

        /// <summary>
        /// Construct with default <see cref="SqlDataProvider"/>
        /// </summary>
        public FactContentConversationMessagesTask()
            : base(new SqlDataProvider())
        {
        }

        /// <summary>
        /// Construct with custom <see cref="SqlDataProvider"/>
        /// </summary>
        public FactContentConversationMessagesTask(SqlDataProvider dataProvider)
            : base(dataProvider)
        {
        }

        /// <summary>
        /// Indicates list of dependencies, this task depends on.
        /// Task with given dependencies will be executed within the same AND task group. 
        /// </summary>
        public override IReadOnlyCollection<string> DependsOn => new[] { "PostDimTask", "PreFactTask" };

        /// <summary>
        /// Columns that contain keys for the StagingNew table
        /// </summary>
        protected override string[] StagingNewKeyColumns => new[] { "ContentKey" };

        /// <summary>
        /// User facing name of the table being populated
        /// </summary>
        protected override string DestinationTable => "FactContent";

        /// <summary>
        /// User facing name of the staging table being populated
        /// </summary>
        protected override string StagingNewTable => "StagingNew_FactContentConversationMessages";

        /// <summary>
        /// The <see cref="Query"/> used to update the <see cref="DestinationTable"/> from differences
        /// </summary>
        protected override Query UpdateQuery => new Query($"{base.Name}-UpdateQuery", UpdateQuerySql, Parameters);

        /// <summary>
        /// The <see cref="Query"/> used to populate the staging table that will be used to insert into destination table
        /// </summary>
        protected override Query PopulateStagingNewQuery => new Query($"{base.Name}-PopulateQuery", PopulateStagingNewQuerySql, Parameters);

        /// <summary>
        /// The <see cref="Query"/> used to populate the destination table with values from the staging new table for rows that were not new
        /// </summary>
        protected override Query PopulateQuery => new Query($"{base.Name}-PopulateQuery", PopulateQuerySql);

        /// <summary>
        /// The stored procedure to use to insert the new items
        /// </summary>
        protected override string Procedure => "dbo.FactContent_InsertFromStagingNew_FactContentConversationMessages";

        /// <summary>
        /// Batch Control
        /// </summary>
        protected override List<BatchControl> Controls => GetBatchControl();

        // Returns control for importing conversation messages into the FactContent table
        private List<BatchControl> GetBatchControl()
        {
            // Only one control is written. It records the row version the next run should start
            // from.
            var batch = Batch.Instance();

            // The max row version is used when it is non-null and non-empty; otherwise the start
            // value is used. A null array gives a null length, which is not greater than 0, so it
            // also falls back. BitConverter.ToString writes bytes as dashed hex, so { 0x00, …,
            // 0x07, 0xD1 } becomes "0x00000000000007D1" once the dashes are removed. If both
            // arrays are null, BitConverter.ToString throws ArgumentNullException.
            return new List<BatchControl>
            {
                new BatchControl { ControlName = "ConversationMessageRowVersionControl", ControlValue = "0x" + BitConverter.ToString(batch.ConversationMessageMaxRowVersionControl?.Length > 0 ? batch.ConversationMessageMaxRowVersionControl : batch.ConversationMessageRowVersionControl).Replace("-", "")}
            };
        }
    }
}
