/*
 * Defines an ETL fact task that fills FactContainer's creation details (creator key, UTC time,
 * local date and time-of-day keys) from dbo.StagingGroups. It hands its destination, staging
 * table, key column, stored procedure name and SQL to the FactTask base. One query selects
 * containers not yet in FactContainer, one reads error-free staged rows back in key order, and one
 * overwrites existing rows listed in StagingDifferences_ContainerGroups.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using Valbeto.ReportingETL.Data;
using Serilog;

namespace Valbeto.ReportingETL.Tasks
{
    public class FactContainerGroupsTask : FactTask
    {
        public FactContainerGroupsTask()
            : base(new SqlDataProvider())
        {
        }

        public FactContainerGroupsTask(SqlDataProvider dataProvider)
            : base(dataProvider)
        {
        }

        public override IReadOnlyCollection<string> DependsOn => new string[] { "PostDimTask", "PreFactTask" };

        /// <summary>
        /// ContainerKey identifies each staged row, the same key the read-back query orders by and
        /// the NOT EXISTS check compares against FactContainer.
        /// </summary>
        protected override string[] StagingNewKeyColumns => new string[] { "ContainerKey" };

        protected override string DestinationTable
        {
            get { return "FactContainer"; }
        }

        protected override string StagingNewTable
        {
            get { return "StagingNew_FactContainerGroups"; }
        }

        protected override Query UpdateQuery
        {
            // The update and staging-select queries take Parameters because their SQL uses
            // @DateTimeOffSet, while PopulateQuerySql has no parameters.
            get { return new Query(Name + "-UpdateQuery", UpdateQuerySql, Parameters); }
        }

        protected override Query PopulateStagingNewQuery
        {
            get { return new Query(Name + "-PopulateQuery", PopulateStagingNewQuerySql, Parameters); }
        }

        protected override Query PopulateQuery
        {
            get { return new Query(Name + "-PopulateQuery", PopulateQuerySql); }
        }

        protected override string Procedure
        {
            get { return "dbo.FactContainer_InsertFromStagingNew_FactContainerGroups"; }
        }

        protected override List<BatchControl> Controls
        {
            // This task supplies no batch controls, unlike the content-groups task, which records
            // a row-version value.
            get { return null; }
        }

        #region SQL

        private const string UpdateQuerySql = @"
            IF EXISTS(SELECT 1 FROM dbo.StagingDifferences_ContainerGroups)
            BEGIN
                UPDATE dbo.FactContainer
                SET CreatedUserKey              =    differences.CreatedUserKey,
                    CreatedDateUtc              =    differences.CreatedDateUtc,
                    CreatedDateKey              =    ISNULL(dd.DateKey,19000101),
                    CreatedTimeOfDayKey         =    CASE WHEN dd.DateKey IS NULL THEN 0 ELSE ISNULL(dtod.TimeOfDayKey,0) END
                FROM dbo.StagingDifferences_ContainerGroups differences
                LEFT OUTER JOIN dbo.DimDate dd ON CAST(DATEADD(mi,@DateTimeOffSet,differences.CreatedDateUtc) AS DATE) = dd.FullDate
                LEFT OUTER JOIN dbo.DimTimeOfDay dtod ON SUBSTRING(CONVERT(NVARCHAR(20),DATEADD(mi,@DateTimeOffSet,differences.CreatedDateUtc),120),12,20) = dtod.TimeOfDay
                WHERE differences.ContainerKey = FactContainer.ContainerKey
            END";

        /// <summary>
        /// The inner join keeps only containers known to DimContainer, and NOT EXISTS skips those
        /// already in FactContainer, so a rerun stages no duplicates. An unknown creator gets
        /// UserKey 0.
        /// </summary>
        private const string PopulateStagingNewQuerySql = @"
            SELECT  dc.ContainerKey,
                    ISNULL(du.UserKey, 0) AS CreatedUserKey,
                    staging.CreatedDateUtc,
                    ISNULL(dd.DateKey,19000101) AS CreatedDateKey,
                    CASE WHEN dd.DateKey IS NULL THEN 0 ELSE ISNULL(dtod.TimeOfDayKey,0) END AS CreatedTimeOfDayKey
            FROM     dbo.StagingGroups staging
            INNER JOIN dbo.DimContainer dc ON staging.ContainerId = dc.ContainerId
            LEFT OUTER JOIN dbo.DimUser du ON staging.CreatedUserId = du.MembershipId
            LEFT OUTER JOIN dbo.DimDate dd ON CAST(DATEADD(mi,@DateTimeOffSet,staging.CreatedDateUtc) AS DATE) = dd.FullDate
            LEFT OUTER JOIN dbo.DimTimeOfDay dtod ON SUBSTRING(CONVERT(NVARCHAR(20),DATEADD(mi,@DateTimeOffSet,staging.CreatedDateUtc),120),12,20) = dtod.TimeOfDay
            WHERE   NOT EXISTS
                    (SELECT 1
                     FROM dbo.FactContainer
                     WHERE dc.ContainerKey = ContainerKey)";

        /// <summary>
        /// Rows flagged HasError are left out.
        /// </summary>
        private const string PopulateQuerySql = @"
            SELECT  ContainerKey,
                    CreatedUserKey,
                    CreatedDateUtc,
                    CreatedDateKey,
                    CreatedTimeOfDayKey
            FROM    dbo.StagingNew_FactContainerGroups staging
            WHERE HasError = 0
            ORDER BY ContainerKey";

        #endregion
    }
}
