/*
 * Detects groups whose application dimension or fact data has changed. StagingGroups rows are
 * matched to DimApplication by ContainerId and to FactApplication by ApplicationKey. A row is
 * staged into StagingDifferences_ApplicationGroups, keyed on ApplicationKey, when any compared
 * column differs. Both connection strings point at the target database, so the whole comparison
 * runs there.
 */
using System;
using System.Collections.Generic;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageDifferencesApplicationGroupsTask : StageDifferencesTask
    {
        /// <summary>
        /// The inner joins drop groups that lack a DimApplication or a FactApplication row. Lookups
        /// are wrapped in ISNULL(...,0) on both the select and the compare side, so a type, creator
        /// or container that no dimension holds compares as key 0. For example, a staging
        /// ContainerTypeId with no DimApplicationType match equals an existing ApplicationTypeKey
        /// of 0 and is not reported.
        /// </summary>
        private const string PopulateQuerySql = @"
            --DimApplication FactApplication StagingGroups Differences
            SELECT a.ApplicationKey,
                    staging.[Name],
                    ISNULL(dat.ApplicationTypeKey, 0) AS ApplicationTypeKey,
                    ISNULL(dUser.UserKey, 0) AS CreatedUserKey,
                    staging.CreatedDateUtc,
                    staging.[Status],
                    ISNULL(dc.ContainerKey, 0) AS ContainerKey
            FROM dbo.StagingGroups staging
            INNER JOIN dbo.DimApplication a ON staging.ContainerId = a.ApplicationId
            INNER JOIN dbo.FactApplication fa ON a.ApplicationKey = fa.ApplicationKey
            LEFT OUTER JOIN dbo.DimApplicationType dat ON staging.ContainerTypeId = dat.ApplicationTypeId
            LEFT OUTER JOIN dbo.DimUser dUser ON staging.CreatedUserId = dUser.MembershipId
            LEFT OUTER JOIN dbo.DimContainer dc ON staging.ContainerId = dc.ContainerId
            WHERE a.[Name]                  <>    staging.[Name]
                OR a.ApplicationTypeKey     <>    ISNULL(dat.ApplicationTypeKey, 0)
                OR a.CreatedDateUtc         <>    staging.CreatedDateUtc
                OR a.[Status]               <>    staging.[Status]
                OR fa.ContainerKey          <>    ISNULL(dc.ContainerKey, 0)
                OR fa.CreatedDateUtc        <>    staging.CreatedDateUtc
                OR fa.CreatedUserKey        <>    ISNULL(dUser.UserKey, 0)";

        public StageDifferencesApplicationGroupsTask() : base(new SqlDataProvider())
        {
        }

        public StageDifferencesApplicationGroupsTask(SqlDataProvider dataProvider) : base(dataProvider)
        {
        }

        /// <summary>
        /// The listed tasks must complete before this comparison runs.
        /// </summary>
        public override IReadOnlyCollection<string> DependsOn => new[]
        {
            nameof(DimContainerGroupsTask),            
            nameof(DimUsersTask),
            nameof(StageDeleteContainerGroupsTask),
            nameof(DimApplicationTypesTask)
        };

        protected override string DestinationTable => "StagingDifferences_ApplicationGroups";

        protected override string[] KeyColumns => new[] { "ApplicationKey" };

        protected override string TargetConnectionString => ReportingETLConfiguration.TargetConnectionString;

        protected override string SourceConnectionString => ReportingETLConfiguration.TargetConnectionString;

        protected override Query PopulateQuery => new Query(Name + "-PopulateQuery", PopulateQuerySql);
    }
}
