/*
 * Loads FactApplication for knowledge-management collections in two steps. First,
 * PopulateStagingNewQuery resolves dimension keys for collections that have no fact row yet.
 * Second, PopulateQuery reads the error-free rows from the StagingNew table, in ApplicationKey
 * order, for the insert procedure. UpdateQuery separately refreshes existing fact rows from the
 * application differences table. The queries that use @DateTimeOffSet receive it through
 * Parameters, while PopulateQuery takes none.
 */
using System.Collections.Generic;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class FactApplicationKnowledgeManagementCollectionsTask : FactTask
    {
        #region SQL queries
        private const string UpdateQuerySql = @"
            IF EXISTS  (SELECT 1 FROM dbo.StagingDifferences_ApplicationKnowledgeManagementCollections)
            BEGIN
                UPDATE dbo.FactApplication
                SET ContainerKey                =    differences.ContainerKey,
                    CreatedDateUtc              =    differences.CreatedDateUtc,
                    CreatedDateKey              =    ISNULL(dd.DateKey,19000101),
                    CreatedTimeOfDayKey         =    CASE WHEN dd.DateKey IS NULL THEN 0 ELSE ISNULL(dtod.TimeOfDayKey,0) END
                FROM dbo.StagingDifferences_ApplicationKnowledgeManagementCollections differences
                LEFT OUTER JOIN dbo.DimDate dd ON CAST(DATEADD(mi,@DateTimeOffSet,differences.CreatedDateUtc) AS DATE) = dd.FullDate
                LEFT OUTER JOIN dbo.DimTimeOfDay dtod ON SUBSTRING(CONVERT(NVARCHAR(20),DATEADD(mi,@DateTimeOffSet,differences.CreatedDateUtc),120),12,20) = dtod.TimeOfDay
                WHERE differences.ApplicationKey = FactApplication.ApplicationKey
            END";

        /// <summary>
        /// The inner joins mean a collection without a DimApplication or DimContainer row is not
        /// staged at all, while a missing user gives CreatedUserKey 0. A negative offset such as
        /// -300 moves the time five hours earlier before the lookups. When no DimDate row matches,
        /// the date key becomes 19000101 and the time key is forced to 0.
        /// </summary>
        private const string PopulateStagingNewQuerySql = @"
            SELECT  da.ApplicationKey,
                    dc.ContainerKey,
                    ISNULL(du.UserKey,0) AS CreatedUserKey,
                    staging.CreatedDateUtc,
                    ISNULL(dd.DateKey,19000101) AS CreatedDateKey,
                    CASE WHEN dd.DateKey IS NULL THEN 0 ELSE ISNULL(dtod.TimeOfDayKey,0) END AS CreatedTimeOfDayKey
            FROM    dbo.StagingKnowledgeManagementCollections staging
            INNER JOIN dbo.DimApplication da ON staging.ApplicationId = da.ApplicationId
            INNER JOIN dbo.DimContainer dc ON staging.ContainerId = dc.ContainerId
            LEFT OUTER JOIN dbo.DimUser du ON staging.CreatedUserId = du.MembershipId
            LEFT OUTER JOIN dbo.DimDate dd ON CAST(DATEADD(mi,@DateTimeOffSet,staging.CreatedDateUtc) AS DATE) = dd.FullDate
            LEFT OUTER JOIN dbo.DimTimeOfDay dtod ON SUBSTRING(CONVERT(NVARCHAR(20),DATEADD(mi,@DateTimeOffSet,staging.CreatedDateUtc),120),12,20) = dtod.TimeOfDay
            WHERE   NOT EXISTS
                    (SELECT 1
                     FROM dbo.FactApplication
                     WHERE da.ApplicationKey = ApplicationKey)
            ORDER BY ApplicationKey ASC";

        /// <summary>
        /// Reads back only rows with HasError = 0, a column that PopulateStagingNewQuery itself
        /// does not produce.
        /// </summary>
        private const string PopulateQuerySql = @"
            SELECT  ApplicationKey,
                    ContainerKey,
                    CreatedUserKey,
                    CreatedDateUtc,
                    CreatedDateKey,
                    CreatedTimeOfDayKey
            FROM    dbo.StagingNew_FactApplicationKnowledgeManagementCollections staging
            WHERE HasError = 0
            ORDER BY ApplicationKey";
        #endregion

        public FactApplicationKnowledgeManagementCollectionsTask() : base(new Data.SqlDataProvider()) { }

        public FactApplicationKnowledgeManagementCollectionsTask(Data.SqlDataProvider dataProvider) : base(dataProvider) { }

        public override IReadOnlyCollection<string> DependsOn
        {
            get { return new[] { "PostDimTask", "PreFactTask" }; }
        }

        /// <summary>
        /// Identifies StagingNew rows by ApplicationKey, matching the one-fact-per-application
        /// check in PopulateStagingNewQuery.
        /// </summary>
        protected override string[] StagingNewKeyColumns
        {
            get { return new[] { "ApplicationKey" }; }
        }

        protected override string DestinationTable
        {
            get { return "FactApplication"; }
        }

        protected override string StagingNewTable
        {
            get { return "StagingNew_FactApplicationKnowledgeManagementCollections"; }
        }

        protected override Query UpdateQuery
        {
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
            get { return "dbo.FactApplication_InsertFromStagingNew_FactApplicationKnowledgeManagementCollections"; }
        }

        /// <summary>
        /// This task supplies no batch control values; the getter returns null.
        /// </summary>
        protected override List<BatchControl> Controls
        {
            get { return null; }
        }
    }
}
