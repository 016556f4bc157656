/*
 * Keeps the DimContainer table in step with staged container data. UpdateQuery overwrites the
 * descriptive columns of existing DimContainer rows from StagingDifferences_Containers, matched on
 * ContainerKey. PopulateQuery selects error-free StagingContainers rows whose ContainerId is not
 * yet in DimContainer. Procedure names a stored procedure, and DestinationTable names the target
 * table. All of these are exposed to DimTask through overrides, and DependsOn names
 * StageDifferencesContainersTask as a prerequisite.
 */
using System.Collections.Generic;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class DimContainersTask : DimTask
    {
        /// <summary>
        /// The IF EXISTS guard skips the whole UPDATE when the differences table is empty. When it
        /// does run, each matched row gets every listed column replaced, whether or not that column
        /// changed.
        /// </summary>
        private const string UpdateQuerySql = @"
            IF EXISTS(SELECT 1 FROM dbo.StagingDifferences_Containers)
            BEGIN
                UPDATE dbo.DimContainer
                SET ParentContainerId           =    differences.ParentContainerId,
                    [Name]                      =    differences.[Name],
                    ContainerTypeKey            =    differences.ContainerTypeKey,
                    ContainerSubType            =    differences.ContainerSubType,
                    CreatedDateUtc              =    differences.CreatedDateUtc,
                    [Status]                    =    differences.[Status],
                    ParentContainerKey          =    differences.ParentContainerKey
                FROM dbo.StagingDifferences_Containers differences
                WHERE differences.ContainerKey = DimContainer.ContainerKey
            END";

        /// <summary>
        /// The LEFT JOIN keeps containers whose type has no DimContainerType row, and ISNULL gives
        /// them ContainerTypeKey 0. Rows with HasError set are dropped. DefaultExcludedContainer is
        /// always 0 for new rows. ORDER BY Id returns rows in staging order.
        /// </summary>
        private const string PopulateQuerySql = @"
            SELECT  staging.ContainerId,
                    staging.ContainerId AS ParentContainerId,
                    staging.[Name],
                    ISNULL(ct.ContainerTypeKey, 0) AS ContainerTypeKey,
                    staging.ContainerSubType,
                    staging.CreatedDateUtc,
                    staging.[Status],
                    0 AS DefaultExcludedContainer,
                    ISNULL((SELECT ContainerKey FROM DimContainer WHERE staging.ContainerId = ContainerId), 0) AS ParentContainerKey
            FROM     dbo.StagingContainers staging
            LEFT OUTER JOIN dbo.DimContainerType ct ON staging.ContainerTypeId = ct.ContainerTypeId
            WHERE   HasError = 0
                AND NOT EXISTS
                        (SELECT  1
                         FROM dbo.DimContainer
                         WHERE staging.ContainerId = ContainerId)
            ORDER BY Id ASC";

        /// <summary>
        /// Creates its own SqlDataProvider, so this task does not share a provider with anything
        /// else.
        /// </summary>
        public DimContainersTask() : base(new SqlDataProvider())
        {}

        /// <summary>
        /// Takes the provider from the caller instead of creating one.
        /// </summary>
        public DimContainersTask(SqlDataProvider dataProvider) : base(dataProvider)
        {}

        /// <summary>
        /// A new array is built on each read.
        /// </summary>
        public override IReadOnlyCollection<string> DependsOn => new[]
        {
            "StageDifferencesContainersTask"
        };

        protected override string DestinationTable => "DimContainer";

        /// <summary>
        /// Each read builds a new Query whose name is the task Name plus a suffix.
        /// </summary>
        protected override Query UpdateQuery => new Query(Name + "-UpdateQuery", UpdateQuerySql);

        protected override Query PopulateQuery => new Query(Name + "-PopulateQuery", PopulateQuerySql);

        /// <summary>
        /// The name of a stored procedure, passed to the base task as a string.
        /// </summary>
        protected override string Procedure => "DimContainer_InsertFromStagingContainers";
    }
}
