/*
 * Defines the dimension task that keeps the DimApplication table in step with user membership
 * data. It supplies two SQL statements, a destination table name, a stored procedure name and a
 * dependency list to the DimTask base, which receives the SqlDataProvider. The update statement
 * rewrites existing dimension rows from a differences table. The populate query selects staged
 * users that have no dimension row yet.
 */
namespace Valbeto.ReportingETL.Tasks
{
    using System.Collections.Generic;

    using Data;

    public class DimApplicationUsersTask : DimTask
    {
        #region SQL

        /// <summary>
        /// Rewrites only dimension rows whose ApplicationKey appears in the differences table; the
        /// IF EXISTS guard skips the UPDATE entirely when that table is empty.
        /// </summary>
        private const string UpdateQuerySql = @"
            IF EXISTS  (SELECT 1 FROM dbo.StagingDifferences_ApplicationUsers)
            BEGIN
                UPDATE dbo.DimApplication
                SET [Name]                 =    differences.[Name],
                    ApplicationTypeKey     =    differences.ApplicationTypeKey,
                    CreatedDateUtc         =    differences.CreatedDateUtc,
                    [Status]               =    differences.[Status]
                FROM dbo.StagingDifferences_ApplicationUsers differences
                WHERE differences.ApplicationKey = DimApplication.ApplicationKey
            END";

        /// <summary>
        /// A staged user is new when no DimApplication row has its MembershipId as ApplicationId.
        /// An unmatched content type gets ApplicationTypeKey 0 instead of NULL.
        /// </summary>
        private const string PopulateQuerySql = @"
            SELECT staging.MembershipId AS ApplicationId,
                   staging.Username AS [Name],
                   ISNULL(dat.ApplicationTypeKey, 0) AS ApplicationTypeKey,
                   staging.CreatedDateUtc,
                   staging.[Status]
            FROM dbo.StagingUsers staging
            LEFT OUTER JOIN dbo.DimApplicationType dat ON staging.ContentTypeId = dat.ApplicationTypeId
            WHERE  NOT EXISTS
                        (SELECT 1
                         FROM dbo.DimApplication
                         WHERE staging.MembershipId = ApplicationId)";

        #endregion

        /// <summary>
        /// Builds its own SqlDataProvider; the other constructor lets a caller supply one.
        /// </summary>
        public DimApplicationUsersTask()
            : base(new SqlDataProvider())
        {
        }

        public DimApplicationUsersTask(SqlDataProvider dataProvider)
            : base(dataProvider)
        {
        }

        /// <summary>
        /// Names the task that fills StagingDifferences_ApplicationUsers, which the update
        /// statement reads.
        /// </summary>
        public override IReadOnlyCollection<string> DependsOn => new[]
        {
            "StageDifferencesApplicationUsersTask"
        };

        protected override string DestinationTable => "DimApplication";

        protected override Query UpdateQuery => new Query($"{Name}-UpdateQuery", UpdateQuerySql);

        protected override Query PopulateQuery => new Query($"{Name}-PopulateQuery", PopulateQuerySql);

        protected override string Procedure => "dbo.DimApplication_InsertFromStagingUsers";
    }
}
