/*
 * Keeps the wiki rows of DimApplication in step with the StagingWikis table by handing two SQL
 * texts, a destination table and a procedure name to the DimTask base. The update SQL copies
 * changed columns from the wiki differences table onto existing rows, matched by ApplicationKey.
 * The populate SQL selects only staging wikis whose ApplicationId has no DimApplication row yet,
 * so existing applications are reached only through the update path.
 */
using System.Collections.Generic;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class DimApplicationWikisTask : DimTask
    {
        /// <summary>
        /// The IF EXISTS guard skips the UPDATE entirely when the differences table holds no rows.
        /// </summary>
        private const string UpdateQuerySql =
            @"
            IF EXISTS  (SELECT 1 FROM dbo.StagingDifferences_ApplicationWikis)
            BEGIN
                UPDATE dbo.DimApplication
                SET [Name]                 =    differences.[Name],
                    ApplicationTypeKey     =    differences.ApplicationTypeKey,
                    CreatedDateUtc         =    differences.CreatedDateUtc,
                    [Status]               =    differences.[Status]
                FROM dbo.StagingDifferences_ApplicationWikis differences
                WHERE differences.ApplicationKey = DimApplication.ApplicationKey
            END";

        /// <summary>
        /// The LEFT JOIN keeps wikis whose ApplicationTypeId has no DimApplicationType match, and
        /// ISNULL gives them ApplicationTypeKey 0 instead of dropping them.
        /// </summary>
        private const string PopulateQuerySql =
            @"
            SELECT staging.ApplicationId,
                   staging.[Name],
                   ISNULL(dat.ApplicationTypeKey, 0) AS ApplicationTypeKey,
                   staging.CreatedDateUtc,
                   staging.[Status]
            FROM dbo.StagingWikis staging
            LEFT OUTER JOIN dbo.DimApplicationType dat ON staging.ApplicationTypeId = dat.ApplicationTypeId
            WHERE  NOT EXISTS
                        (SELECT 1
                         FROM dbo.DimApplication
                         WHERE staging.ApplicationId = ApplicationId)";

        public DimApplicationWikisTask() : base(new SqlDataProvider())
        {
        }

        public DimApplicationWikisTask(SqlDataProvider dataProvider) : base(dataProvider)
        {
        }

        /// <summary>
        /// Names the task that fills StagingDifferences_ApplicationWikis, the table the update SQL
        /// reads.
        /// </summary>
        public override IReadOnlyCollection<string> DependsOn => new[] { "StageDifferencesApplicationWikisTask" };
        protected override string DestinationTable => "DimApplication";
        protected override Query UpdateQuery => new Query(Name + "-UpdateQuery", UpdateQuerySql);
        protected override Query PopulateQuery => new Query(Name + "-PopulateQuery", PopulateQuerySql);
        /// <summary>
        /// Procedure name handed to the base together with the destination table.
        /// </summary>
        protected override string Procedure => "DimApplication_InsertFromStagingWikis";
    }
}
