/*
 * Finds forum applications whose staged values no longer agree with DimApplication and
 * FactApplication, and writes one row per such ApplicationKey to
 * StagingDifferences_ApplicationForums. Source and target connection strings are both the target
 * one, so the query runs against the same database it writes to.
 */
namespace Valbeto.ReportingETL.Tasks
{
    public class StageDifferencesApplicationForumsTask : StageDifferencesTask
    {
        #region Populate-Query
        /// <summary>
        /// The INNER joins limit the check to forums that already have both a DimApplication and a
        /// FactApplication row. Unmatched type, container or user lookups are compared as 0.
        /// Because each test uses &lt;&gt;, a column that is NULL on either side never flags a row
        /// by itself.
        /// </summary>
        private const string PopulateQuerySql = @"
            --DimApplication FactApplication StagingForums Differences
            SELECT a.ApplicationKey,
                staging.[Name],
                ISNULL(dat.ApplicationTypeKey, 0) AS ApplicationTypeKey,
                ISNULL(dUser.UserKey, 0) AS CreatedUserKey,
                staging.CreatedDateUtc,
                staging.[Status],
                ISNULL(dc.ContainerKey, 0) AS ContainerKey
        FROM dbo.StagingForums staging
        INNER JOIN dbo.DimApplication a ON staging.ApplicationId = a.ApplicationId
        INNER JOIN dbo.FactApplication fa ON a.ApplicationKey = fa.ApplicationKey
        LEFT OUTER JOIN dbo.DimApplicationType dat ON staging.ApplicationTypeId = dat.ApplicationTypeId
        LEFT OUTER JOIN dbo.DimContainer dc ON staging.ContainerId = dc.ContainerId
        LEFT OUTER JOIN dbo.DimUser dUser ON staging.CreatedUserId = dUser.MembershipId
        WHERE a.[Name]                  <>    staging.[Name]
            OR a.ApplicationTypeKey     <>    ISNULL(dat.ApplicationTypeKey, 0)
            OR a.CreatedDateUtc         <>    staging.CreatedDateUtc
            OR a.[Status]               <>    staging.[Status]
            OR fa.ContainerKey          <>    ISNULL(dc.ContainerKey, 0)
            OR fa.CreatedDateUtc        <>    staging.CreatedDateUtc
            OR fa.CreatedUserKey        <>    ISNULL(dUser.UserKey, 0)";

        #endregion

        #region Constructors
        public StageDifferencesApplicationForumsTask() : base(new Data.SqlDataProvider())
        {
        }

        public StageDifferencesApplicationForumsTask(Data.SqlDataProvider dataProvider) : base(dataProvider)
        {
        }
        #endregion

        public override System.Collections.Generic.IReadOnlyCollection<string> DependsOn => new[] { "DimContainerGroupsTask", "DimUsersTask", "StageForumsTask", "StageDeleteApplicationForumsTask", "DimApplicationTypesTask" };

        protected override string DestinationTable => "StagingDifferences_ApplicationForums";

        /// <summary>
        /// ApplicationKey is the key column, giving one differences row per application.
        /// </summary>
        protected override string[] KeyColumns => new[] { "ApplicationKey" };


        #region Connection - Strings
        protected override string TargetConnectionString => ReportingETLConfiguration.TargetConnectionString;
        protected override string SourceConnectionString => ReportingETLConfiguration.TargetConnectionString;
        #endregion

        protected override Valbeto.ReportingETL.Data.Query PopulateQuery =>
            new Valbeto.ReportingETL.Data.Query(Name + "-PopulateQuery", PopulateQuerySql);
    }
}
