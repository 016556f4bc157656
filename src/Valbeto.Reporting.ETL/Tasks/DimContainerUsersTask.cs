/*
 * Keeps DimContainer in step with user records, so each user in StagingUsers becomes a container
 * row of its own. As a DimTask it first applies the changed rows in
 * StagingDifferences_ContainerUsers to existing DimContainer rows. It then loads users that have
 * no DimContainer row yet through the DimContainer_InsertFromStagingUsers procedure.
 */
using System.Collections.Generic;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class DimContainerUsersTask : DimTask
    {
        /// <summary>
        /// Copies every changed column onto the DimContainer row with the same ContainerKey; the IF
        /// EXISTS guard skips the UPDATE entirely when the differences table is empty.
        /// </summary>
        private const string UpdateQuerySql = @"
            IF EXISTS(SELECT 1 FROM dbo.StagingDifferences_ContainerUsers)
            BEGIN
                UPDATE dbo.DimContainer
                SET ParentContainerId           =    differences.ParentContainerId,
                    [Name]                      =    differences.[Name],
                    ContainerTypeKey            =    differences.ContainerTypeKey,
                    ContainerSubType            =    differences.ContainerSubType,
                    CreatedDateUtc              =    differences.CreatedDateUtc,
                    [Status]                    =    differences.[Status],
                    DefaultExcludedContainer    =    differences.DefaultExcludedContainer,
                    ParentContainerKey          =    differences.ParentContainerKey
                FROM dbo.StagingDifferences_ContainerUsers differences
                WHERE differences.ContainerKey = DimContainer.ContainerKey
            END";

        /// <summary>
        /// A user maps to a container whose ContainerId and ParentContainerId are both its
        /// MembershipId, named by Username, with a NULL sub-type and ParentContainerKey 0; a
        /// ContentTypeId with no DimContainerType match gives ContainerTypeKey 0. Rows flagged
        /// HasDimContainerError are skipped, and so are users whose MembershipId is already a
        /// DimContainer ContainerId, so a user loaded in an earlier run is not selected again.
        /// </summary>
        private const string PopulateQuerySql = @"
            SELECT  staging.MembershipId AS ContainerId,
                    staging.MembershipId AS ParentContainerId,
                    staging.Username AS [Name],
                    ISNULL(ct.ContainerTypeKey, 0) AS ContainerTypeKey,
                    CAST(NULL AS NVARCHAR(100)) AS ContainerSubType,
                    staging.CreatedDateUtc,
                    staging.[Status],
                    staging.DefaultExcludedContainer,
                    0 AS ParentContainerKey
            FROM     dbo.StagingUsers staging
            LEFT OUTER JOIN dbo.DimContainerType ct ON staging.ContentTypeId = ct.ContainerTypeId
            WHERE   HasDimContainerError = 0
                AND NOT EXISTS
                        (SELECT  1
                         FROM dbo.DimContainer
                         WHERE staging.MembershipId = ContainerId)
            ORDER BY Id ASC";

        public DimContainerUsersTask() : base(new SqlDataProvider())
        {
        }

        public DimContainerUsersTask(SqlDataProvider dataProvider) : base(dataProvider)
        {
        }

        /// <summary>
        /// The differences table read by UpdateQuerySql is filled by
        /// StageDifferencesContainerUsersTask, so that task has to finish first.
        /// </summary>
        public override IReadOnlyCollection<string> DependsOn => new[] { nameof(StageDifferencesContainerUsersTask) };

        protected override string DestinationTable => "DimContainer";

        protected override Query UpdateQuery => new Query(Name + "-UpdateQuery", UpdateQuerySql);

        protected override Query PopulateQuery => new Query(Name + "-PopulateQuery", PopulateQuerySql);

        protected override string Procedure => "DimContainer_InsertFromStagingUsers";
    }
}
