/*
 * Detects groups whose container dimension or fact data has changed. StagingGroups rows are
 * matched to DimContainer by ContainerId and to FactContainer by ContainerKey. Each group with any
 * differing column is written to StagingDifferences_ContainerGroups, keyed on ContainerKey. The
 * source and target connections are both the target database.
 */
using System.Collections.Generic;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageDifferencesContainerGroupsTask : StageDifferencesTask
    {
        /// <summary>
        /// A second DimContainer join (pc) resolves the parent's key from ParentContainerId and
        /// gives 0 when the parent is not in DimContainer; the type and creator lookups also
        /// default to 0. ContainerSubType is compared through ISNULL because a plain &lt;&gt;
        /// involving NULL is never true, which would hide a sub-type that changed to or from NULL.
        /// Groups without both a DimContainer and a FactContainer row are excluded by the inner
        /// joins.
        /// </summary>
        private const string PopulateQuerySql = @"
            --DimContainer FactContainer StagingGroups Differences
            SELECT c.ContainerKey,
                    staging.ParentContainerId AS [ParentContainerId],
                    staging.[Name],
                    ISNULL(ct.ContainerTypeKey, 0) AS ContainerTypeKey,
                    staging.ContainerSubType,
                    ISNULL(du.UserKey, 0) AS CreatedUserKey,
                    staging.CreatedDateUtc,
                    staging.[Status],
                    staging.DefaultExcludedContainer,
                    ISNULL(pc.ContainerKey, 0) AS ParentContainerKey
            FROM dbo.StagingGroups staging
            INNER JOIN dbo.DimContainer c ON staging.ContainerId = c.ContainerId
            INNER JOIN dbo.FactContainer fc ON c.ContainerKey = fc.ContainerKey
            LEFT OUTER JOIN dbo.DimContainerType ct ON staging.ContainerTypeId = ct.ContainerTypeId
            LEFT OUTER JOIN dbo.DimUser du ON staging.CreatedUserId = du.MembershipId
            LEFT OUTER JOIN dbo.DimContainer pc ON staging.ParentContainerId = pc.ContainerId
            WHERE c.ParentContainerId            <>    staging.ParentContainerId
                OR c.[Name]                      <>    staging.[Name]
                OR c.ContainerTypeKey            <>    ISNULL(ct.ContainerTypeKey, 0)
                OR ISNULL(c.ContainerSubType,'') <>    ISNULL(staging.ContainerSubType, '')
                OR c.CreatedDateUtc              <>    staging.CreatedDateUtc
                OR c.[Status]                    <>    staging.[Status]
                OR c.DefaultExcludedContainer    <>    staging.DefaultExcludedContainer
                OR c.ParentContainerKey          <>    ISNULL(pc.ContainerKey, 0) 
                OR fc.CreatedDateUtc             <>    staging.CreatedDateUtc";

        public StageDifferencesContainerGroupsTask() : base(new SqlDataProvider())
        {
        }

        public StageDifferencesContainerGroupsTask(SqlDataProvider dataProvider) : base(dataProvider)
        {
        }

        /// <summary>
        /// Unlike the application and content variants, this one waits for StageGroupsTask rather
        /// than for the group dimension tasks.
        /// </summary>
        public override IReadOnlyCollection<string> DependsOn => new[]
        {
            nameof(StageGroupsTask),            
            nameof(DimUsersTask),
            nameof(StageDeleteContainerGroupsTask),
            nameof(DimContainerTypesTask)
        };

        protected override string DestinationTable => "StagingDifferences_ContainerGroups";

        protected override string[] KeyColumns => new[] { "ContainerKey" };

        protected override string TargetConnectionString => ReportingETLConfiguration.TargetConnectionString;

        protected override string SourceConnectionString => ReportingETLConfiguration.TargetConnectionString;

        protected override Query PopulateQuery => new Query(Name + "-PopulateQuery", PopulateQuerySql);
    }
}
