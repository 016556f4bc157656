/*
 * Finds staged users that already exist as containers, matched by MembershipId to
 * DimContainer.ContainerId with a FactContainer row, whose stored values no longer match what the
 * staging data implies. Results go to StagingDifferences_ContainerUsers, keyed by ContainerKey.
 * Both connections point at the reporting database, so the comparison runs there.
 */
using System.Collections.Generic;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageDifferencesContainerUsersTask : StageDifferencesTask
    {
        /// <summary>
        /// A user's container is expected to be its own parent. ParentContainerId should equal the
        /// MembershipId, ParentContainerKey should equal its own ContainerKey, and ContainerSubType
        /// should be NULL. Any row breaking these is selected and returned with those expected
        /// values. Missing type or creator lookups become 0 via ISNULL. ContainerSubType is tested
        /// with IS NOT NULL because &lt;&gt; against NULL is never true.
        /// </summary>
        private const string PopulateQuerySql = @"
            --DimContainer FactContainer StagingUser Differences
            SELECT c.ContainerKey,
                    staging.MembershipId AS [ParentContainerId],
                    staging.Username AS [Name],
                    ISNULL(ct.ContainerTypeKey, 0) AS ContainerTypeKey,
                    CAST(NULL AS NVARCHAR(100)) AS ContainerSubType,
                    ISNULL(du.UserKey, 0) AS CreatedUserKey,
                    staging.CreatedDateUtc,
                    staging.[Status],
                    staging.DefaultExcludedContainer,
                    c.ContainerKey AS ParentContainerKey
            FROM dbo.StagingUsers staging
            INNER JOIN dbo.DimContainer c ON staging.MembershipId = c.ContainerId
            INNER JOIN dbo.FactContainer fc ON c.ContainerKey = fc.ContainerKey
            LEFT OUTER JOIN dbo.DimContainerType ct ON staging.ContentTypeId = ct.ContainerTypeId
            LEFT OUTER JOIN dbo.DimUser du ON staging.CreatedUserId = du.MembershipId
            WHERE c.ParentContainerId            <>    staging.MembershipId
                OR c.[Name]                      <>    staging.Username
                OR c.ContainerTypeKey            <>    ISNULL(ct.ContainerTypeKey, 0)
                OR c.ContainerSubType            IS NOT NULL
                OR c.CreatedDateUtc              <>    staging.CreatedDateUtc
                OR c.[Status]                    <>    staging.[Status]
                OR c.DefaultExcludedContainer    <>    staging.DefaultExcludedContainer
                OR c.ParentContainerKey          <>    c.ContainerKey 
                OR fc.CreatedDateUtc             <>    staging.CreatedDateUtc";

        public StageDifferencesContainerUsersTask()
            :base(new SqlDataProvider())
        {
        }

        public StageDifferencesContainerUsersTask(SqlDataProvider dataProvider)
            : base(dataProvider)
        {
        }

        public override IReadOnlyCollection<string> DependsOn
        {
            get
            {
                // Runs after the staged users and the user and container type dimensions, whose
                // keys the query looks up.
                return new[] {"StageUsersTask", "DimUsersTask", "DimContainerTypesTask"};
            }
        }

        protected override string DestinationTable
        {
            get { return "StagingDifferences_ContainerUsers"; }
        }

        /// <summary>
        /// ContainerKey is the first column selected and identifies each difference row.
        /// </summary>
        protected override string[] KeyColumns
        {
            get
            {
                return new[] {"ContainerKey"};
            }
        }

        protected override string TargetConnectionString
        {
            get { return ReportingETLConfiguration.TargetConnectionString; }
        }

        protected override string SourceConnectionString
        {
            get { return ReportingETLConfiguration.TargetConnectionString; }            
        }

        protected override Query PopulateQuery
        {
            get { return new Query(Name + "-PopulateQuery", PopulateQuerySql); }                        
        }
    }
}
