/*
 * Loads staged groups into DimContainer through a DimTask base. UpdateQuery rewrites existing
 * containers from StagingDifferences_ContainerGroups, matched on ContainerKey, and does nothing
 * when that table is empty. PopulateQuery returns groups that are not yet present by ContainerId
 * and carry no DimContainer error flag, in staging Id order. The table, the queries and the
 * Procedure name reach the base as overrides.
 */
using System.Collections.Generic;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class DimContainerGroupsTask: DimTask
    {
        public DimContainerGroupsTask() : base(new SqlDataProvider())
        {

        }
        public DimContainerGroupsTask(SqlDataProvider dataProvider) : base(dataProvider)
        {

        }

        /// <summary>
        /// ParentContainerId and ParentContainerKey both come from the differences row, so a
        /// container whose parent changed gets its new parent id and key in one statement.
        /// </summary>
        private const string UpdateQuerySql =
            @"
            IF EXISTS(SELECT 1 FROM dbo.StagingDifferences_ContainerGroups)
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
                FROM dbo.StagingDifferences_ContainerGroups differences
                WHERE differences.ContainerKey = DimContainer.ContainerKey
            END";

        /// <summary>
        /// Rows flagged with HasDimContainerError are left out. ParentContainerKey is looked up
        /// among containers already in DimContainer when the query runs. A parent missing there,
        /// including one that arrives in this same result set, yields 0. An unmatched container
        /// type likewise yields ContainerTypeKey 0.
        /// </summary>
        private const string PopulateQuerySql =
            @"
            SELECT  staging.ContainerId,
                    staging.ParentContainerId,
                    staging.[Name],
                    ISNULL(ct.ContainerTypeKey, 0) AS ContainerTypeKey,
                    staging.ContainerSubType,
                    staging.CreatedDateUtc,
                    staging.[Status],
                    staging.DefaultExcludedContainer,
                    ISNULL((SELECT ContainerKey FROM DimContainer WHERE staging.ParentContainerId = ContainerId), 0) AS ParentContainerKey
            FROM     dbo.StagingGroups staging
            LEFT OUTER JOIN dbo.DimContainerType ct ON staging.ContainerTypeId = ct.ContainerTypeId
            WHERE   HasDimContainerError = 0
                AND NOT EXISTS
                        (SELECT  1
                         FROM dbo.DimContainer
                         WHERE staging.ContainerId = ContainerId)
            ORDER BY Id ASC";

        public override IReadOnlyCollection<string> DependsOn => new[] { "StageDifferencesContainerGroupsTask" };

        protected override string DestinationTable => "DimContainer";
        protected override Query UpdateQuery => new Query($"{Name}-UpdateQuery", UpdateQuerySql);
        protected override Query PopulateQuery => new Query($"{Name}-PopulateQuery", PopulateQuerySql);
        protected override string Procedure => "DimContainer_InsertFromStagingGroups";
    }
}
