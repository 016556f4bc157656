/*
 * Maps staged groups onto DimApplication rows for a DimTask base. UpdateQuery copies changed name,
 * type, creation time and status from StagingDifferences_ApplicationGroups onto existing rows.
 * PopulateQuery selects only groups whose id is not yet an ApplicationId. Procedure names the
 * stored procedure used for this table.
 */
using System.Collections.Generic;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class DimApplicationGroupsTask: DimTask
    {
        public DimApplicationGroupsTask() : base(new SqlDataProvider())
        {

        }
        public DimApplicationGroupsTask(SqlDataProvider dataProvider) : base(dataProvider)
        {

        }

        /// <summary>
        /// The IF EXISTS guard skips the UPDATE when the differences table is empty. Rows are
        /// matched on ApplicationKey, so only applications already keyed in DimApplication change.
        /// </summary>
        private const string UpdateQuerySql =
            @"
            IF EXISTS  (SELECT 1 FROM dbo.StagingDifferences_ApplicationGroups)
            BEGIN
                UPDATE dbo.DimApplication
                SET [Name]                 =    differences.[Name],
                    ApplicationTypeKey      =    differences.ApplicationTypeKey,
                    CreatedDateUtc         =    differences.CreatedDateUtc,
                    [Status]               =    differences.[Status]
                FROM dbo.StagingDifferences_ApplicationGroups differences
                WHERE differences.ApplicationKey = DimApplication.ApplicationKey
            END";

        /// <summary>
        /// A group's ContainerId becomes its ApplicationId. Because the join is outer, a
        /// ContainerTypeId with no DimApplicationType match gets ApplicationTypeKey 0 instead of
        /// dropping the row.
        /// </summary>
        private const string PopulateQuerySql =
            @"
            SELECT staging.ContainerId AS ApplicationId,
                   staging.[Name],
                   ISNULL(dat.ApplicationTypeKey, 0) AS ApplicationTypeKey,
                   staging.CreatedDateUtc,
                   staging.[Status]
            FROM dbo.StagingGroups staging
            LEFT OUTER JOIN dbo.DimApplicationType dat ON staging.ContainerTypeId = dat.ApplicationTypeId
            WHERE  NOT EXISTS
                        (SELECT 1
                         FROM dbo.DimApplication
                         WHERE staging.ContainerId = ApplicationId)";

        public override IReadOnlyCollection<string> DependsOn => new[] { "StageDifferencesApplicationGroupsTask" };
        protected override string DestinationTable => "DimApplication";
        protected override Query UpdateQuery => new Query($"{Name}-UpdateQuery", UpdateQuerySql);
        protected override Query PopulateQuery => new Query($"{Name}-PopulateQuery", PopulateQuerySql);
        protected override string Procedure => "DimApplication_InsertFromStagingGroups";
    }
}
