/*
 * Finds applications already in DimApplication and FactApplication whose staged values differ, and
 * writes them to StagingDifferences_Applications keyed on ApplicationKey. Dimension and fact
 * columns are compared in one query, so DimApplicationsTask and FactApplicationsTask both update
 * from the same rows.
 */
using System.Collections.Generic;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    /// <summary>
    /// Populates StagingDifferences_Applications
    /// </summary>
    public class StageDifferencesApplicationsTask : StageDifferencesTask
    {
        public StageDifferencesApplicationsTask() : base(new SqlDataProvider()) { }

        public StageDifferencesApplicationsTask(SqlDataProvider dataProvider) : base(dataProvider)
        {
        }

        public override IReadOnlyCollection<string> DependsOn => new[] { "StageApplicationsTask","StageDeleteApplicationsTask" };

        protected override string DestinationTable => "StagingDifferences_Applications";

        protected override string[] KeyColumns => new[] { "ApplicationKey" };

        protected override string TargetConnectionString => ReportingETLConfiguration.TargetConnectionString;

        /// <summary>
        /// Source and target both use the target connection, so the query reads the staging, Dim
        /// and Fact tables from the database it writes to.
        /// </summary>
        protected override string SourceConnectionString => ReportingETLConfiguration.TargetConnectionString;

        /// <summary>
        /// INNER JOINs to DimApplication and FactApplication skip applications that are not loaded
        /// yet. Missing type, user or container lookups compare as key 0, so a row is listed only
        /// when a column differs from the stored value.
        /// </summary>
        private const string PopulateQuerySql = @"
            --DimApplication FactApplication StagingApplications Differences
            SELECT  a.ApplicationKey,
                    staging.[Name],
                    ISNULL(dat.ApplicationTypeKey, 0) AS ApplicationTypeKey,
                    ISNULL(du.UserKey, 0) AS CreatedUserKey,
                    staging.CreatedDateUtc,
                    ISNULL(c.ContainerKey, 0) AS ContainerKey,
                    staging.[Status]
            FROM dbo.StagingApplications staging
            INNER JOIN dbo.DimApplication a ON staging.ApplicationId = a.ApplicationId
            LEFT OUTER JOIN dbo.DimContainer c ON staging.ContainerId = c.ContainerId
            INNER JOIN dbo.FactApplication fa ON a.ApplicationKey = fa.ApplicationKey
            LEFT OUTER JOIN dbo.DimApplicationType dat ON staging.ApplicationTypeId = dat.ApplicationTypeId
            LEFT OUTER JOIN dbo.DimUser du ON staging.CreatedUserId = du.MembershipId
            WHERE a.[Name]                       <>    staging.[Name]
                OR a.ApplicationTypeKey          <>    ISNULL(dat.ApplicationTypeKey, 0)
                OR a.CreatedDateUtc              <>    staging.CreatedDateUtc
                OR fa.CreatedUserKey             <>    ISNULL(du.UserKey, 0)
                OR a.[Status]                    <>    staging.[Status]
                OR fa.ContainerKey                <>    ISNULL(c.ContainerKey, 0)";
        protected override Query PopulateQuery => new Query($"{Name}-PopulateQuery", PopulateQuerySql);
    }
}
