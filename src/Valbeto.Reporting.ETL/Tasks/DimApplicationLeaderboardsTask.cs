/*
 * Configures a DimApplication dimension load from leaderboard staging data. The update query
 * copies changed columns from the leaderboard differences table onto existing rows matched by
 * ApplicationKey. The populate query selects staged leaderboard applications whose ApplicationId
 * is not yet in DimApplication, and the task also names a procedure for the base DimTask to use.
 * It declares a dependency on the leaderboard differences staging task.
 */
using System.Collections.Generic;

using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class DimApplicationLeaderboardsTask : DimTask
    {
        #region Constants

        /// <summary>
        /// The IF EXISTS guard skips the UPDATE when the differences table is empty; rows are
        /// matched on the surrogate ApplicationKey, so a differences row with no matching key
        /// changes nothing.
        /// </summary>
        private const string UpdateQuerySql = @"
            IF EXISTS  (SELECT 1 FROM dbo.StagingDifferences_ApplicationLeaderboards)
            BEGIN
                UPDATE dbo.DimApplication
                SET [Name]                 =    differences.[Name],
                    ApplicationTypeKey     =    differences.ApplicationTypeKey,
                    CreatedDateUtc         =    differences.CreatedDateUtc,
                    [Status]               =    differences.[Status]
                FROM dbo.StagingDifferences_ApplicationLeaderboards differences
                WHERE differences.ApplicationKey = DimApplication.ApplicationKey
            END";

        /// <summary>
        /// NOT EXISTS keeps applications already present by ApplicationId out of the result, so a
        /// rerun does not select them again; an application type with no DimApplicationType match
        /// gets ApplicationTypeKey 0 through the LEFT JOIN and ISNULL.
        /// </summary>
        private const string PopulateQuerySql = @"
            SELECT staging.ApplicationId,
                   staging.[Name],
                   ISNULL(dat.ApplicationTypeKey, 0) AS ApplicationTypeKey,
                   staging.CreatedDateUtc,
                   staging.[Status]
            FROM dbo.StagingLeaderboards staging
            LEFT OUTER JOIN dbo.DimApplicationType dat ON staging.ApplicationTypeId = dat.ApplicationTypeId
            WHERE  NOT EXISTS
                        (SELECT 1
                         FROM dbo.DimApplication
                         WHERE staging.ApplicationId = ApplicationId)";

        #endregion

        #region Constructors

        public DimApplicationLeaderboardsTask():
            base(new SqlDataProvider())
        {
        }

        public DimApplicationLeaderboardsTask(
            SqlDataProvider dataProvider):
            base(dataProvider)
        {
        }

        #endregion

        #region Private Properties

        #endregion

        #region Protected Properties
        /// <summary>
        /// Built with nameof, so renaming the dependency class keeps this string in step with it.
        /// </summary>
        public override IReadOnlyCollection<string> DependsOn =>
            new[]
            {
                nameof(StageDifferencesApplicationLeaderboardsTask)
            };

        protected override string DestinationTable => "DimApplication";

        protected override Query UpdateQuery => new Query(Name + "-UpdateQuery", UpdateQuerySql);

        protected override Query PopulateQuery => new Query(Name + "-PopulateQuery", PopulateQuerySql);

        protected override string Procedure => "DimApplication_InsertFromStagingLeaderboards";
        #endregion

        #region Private Methods

        #endregion

        #region Protected Methods

        #endregion

        #region Public Methods

        #endregion
    }
}
