/*
 * Loads blog applications into FactApplication through the intermediate
 * StagingNew_FactApplicationBlogs table. One query resolves dimension keys for staged blogs that
 * have no fact row yet. A second reads the error-free rows back in ApplicationKey order. A third
 * updates existing fact rows from StagingDifferences_ApplicationBlogs, the same table
 * DimApplicationBlogsTask applies to DimApplication. Queries that use @DateTimeOffSet take the
 * inherited Parameters list, which must bind that name.
 */
namespace Valbeto.ReportingETL.Tasks
{
    public class FactApplicationBlogsTask : FactTask
    {
        #region StagingNew - Update - Query
        private const string UpdateQuerySql = @"
            IF EXISTS  (SELECT 1 FROM dbo.StagingDifferences_ApplicationBlogs)
            BEGIN
                UPDATE dbo.FactApplication
                SET ContainerKey                =    differences.ContainerKey,
                    CreatedDateUtc              =    differences.CreatedDateUtc,
                    CreatedDateKey              =    ISNULL(dd.DateKey,19000101),
                    CreatedTimeOfDayKey         =    CASE WHEN dd.DateKey IS NULL THEN 0 ELSE ISNULL(dtod.TimeOfDayKey,0) END
                FROM dbo.StagingDifferences_ApplicationBlogs differences
                LEFT OUTER JOIN dbo.DimDate dd ON CAST(DATEADD(mi,@DateTimeOffSet,differences.CreatedDateUtc) AS DATE) = dd.FullDate
                LEFT OUTER JOIN dbo.DimTimeOfDay dtod ON SUBSTRING(CONVERT(NVARCHAR(20),DATEADD(mi,@DateTimeOffSet,differences.CreatedDateUtc),120),12,20) = dtod.TimeOfDay
                WHERE differences.ApplicationKey = FactApplication.ApplicationKey
            END";
        #endregion

        #region StagingNew Populate Key - Query
        /// <summary>
        /// The INNER joins drop staged blogs with no DimApplication or DimContainer row, while a
        /// missing creator only yields CreatedUserKey 0. NOT EXISTS leaves out applications that
        /// already have a FactApplication row.
        /// </summary>
        private const string PopulateStagingNewQuerySql = @"
            SELECT  da.ApplicationKey,
                    dc.ContainerKey,
                    ISNULL(du.UserKey,0) AS CreatedUserKey,
                    staging.CreatedDateUtc,
                    ISNULL(dd.DateKey,19000101) AS CreatedDateKey,
                    CASE WHEN dd.DateKey IS NULL THEN 0 ELSE ISNULL(dtod.TimeOfDayKey,0) END AS CreatedTimeOfDayKey
            FROM    dbo.StagingBlogs staging
            INNER JOIN dbo.DimApplication da ON staging.ApplicationId = da.ApplicationId
            INNER JOIN dbo.DimContainer dc ON staging.ContainerId = dc.ContainerId
            LEFT OUTER JOIN dbo.DimUser du ON staging.CreatedUserId = du.MembershipId
            LEFT OUTER JOIN dbo.DimDate dd ON CAST(DATEADD(mi,@DateTimeOffSet,staging.CreatedDateUtc) AS DATE) = dd.FullDate
            LEFT OUTER JOIN dbo.DimTimeOfDay dtod ON SUBSTRING(CONVERT(NVARCHAR(20),DATEADD(mi,@DateTimeOffSet,staging.CreatedDateUtc),120),12,20) = dtod.TimeOfDay
            WHERE   NOT EXISTS
                    (SELECT 1
                     FROM dbo.FactApplication
                     WHERE da.ApplicationKey = ApplicationKey)";
        #endregion

        #region Populate - Query
        /// <summary>
        /// Only rows with HasError = 0 are read back.
        /// </summary>
        private const string PopulateQuerySql = @"
            SELECT  ApplicationKey,
                    ContainerKey,
                    CreatedUserKey,
                    CreatedDateUtc,
                    CreatedDateKey,
                    CreatedTimeOfDayKey
            FROM    dbo.StagingNew_FactApplicationBlogs staging
            WHERE HasError = 0
            ORDER BY ApplicationKey";
        #endregion

        #region Constructors
        public FactApplicationBlogsTask() : base(new Data.SqlDataProvider())
        {
        }

        public FactApplicationBlogsTask(Data.SqlDataProvider dataProvider) : base(dataProvider)
        {
        }
        #endregion

        public override System.Collections.Generic.IReadOnlyCollection<string> DependsOn => new[] { "PostDimTask", "PreFactTask" };

        #region Properties
        protected override string[] StagingNewKeyColumns => new string[] { "ApplicationKey" };

        protected override string DestinationTable => "FactApplication";
        protected override string StagingNewTable => "StagingNew_FactApplicationBlogs";

        protected override Valbeto.ReportingETL.Data.Query UpdateQuery => new Valbeto.ReportingETL.Data.Query(Name + "-UpdateQuery", UpdateQuerySql, Parameters);

        protected override Valbeto.ReportingETL.Data.Query PopulateStagingNewQuery => new Valbeto.ReportingETL.Data.Query(Name + "-PopulateQuery", PopulateStagingNewQuerySql, Parameters);

        protected override Valbeto.ReportingETL.Data.Query PopulateQuery => new Valbeto.ReportingETL.Data.Query(Name + "-PopulateQuery", PopulateQuerySql);

        protected override string Procedure => "dbo.FactApplication_InsertFromStagingNew_FactApplicationBlogs";

        /// <summary>
        /// No batch control values are supplied for this task.
        /// </summary>
        protected override System.Collections.Generic.List<Valbeto.ReportingETL.Data.BatchControl> Controls => null;
        #endregion
    }
}
