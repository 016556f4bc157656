/*
 * Loads the application-type dimension in two parts. An update query copies changed Name,
 * AggregateName and flag columns from StagingDifferences_ApplicationTypes onto existing
 * DimApplicationType rows matched by ApplicationTypeKey. A populate query picks staged types that
 * are not yet in the dimension. The task declares StageDifferencesApplicationTypesTask as its
 * dependency.
 */
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    /// <summary>
    /// Populates DimApplicationType
    /// </summary>
    public class DimApplicationTypesTask : DimTask
    {
        public DimApplicationTypesTask() : base(new SqlDataProvider()) {}

        public DimApplicationTypesTask(SqlDataProvider dataProvider) : base(dataProvider)
        {
        }

        public override System.Collections.Generic.IReadOnlyCollection<string> DependsOn => new[] { "StageDifferencesApplicationTypesTask" };

        protected override string DestinationTable => "DimApplicationType";

        /// <summary>
        /// The IF EXISTS guard skips the UPDATE entirely when the differences table is empty.
        /// Matching is on the surrogate ApplicationTypeKey, so a differences row whose key has no
        /// dimension row changes nothing.
        /// </summary>
        private const string UpdateQuerySql = @"
            IF EXISTS(SELECT 1 FROM dbo.StagingDifferences_ApplicationTypes)
            BEGIN
                UPDATE dbo.DimApplicationType
                SET [Name]                      =    differences.[Name],
                    AggregateName               =    differences.AggregateName,
                    IsEnabled                   =    differences.IsEnabled,
                    IsContainer                 =    differences.IsContainer,
                    IsApplication               =    differences.IsApplication
                FROM dbo.StagingDifferences_ApplicationTypes differences
                WHERE differences.ApplicationTypeKey = DimApplicationType.ApplicationTypeKey
            END";
        protected override Query UpdateQuery => new Query($"{Name}-UpdateQuery", UpdateQuerySql);

        /// <summary>
        /// NOT EXISTS on ApplicationTypeId returns only types missing from DimApplicationType, so
        /// running the task again selects nothing for types already loaded. Existing types change
        /// only through the update query.
        /// </summary>
        private const string PopulateQuerySql = @"
            SELECT  ApplicationTypeId,
                    [Name],
                    AggregateName,
                    IsEnabled,
                    IsContainer,
                    IsApplication
            FROM    dbo.StagingApplicationTypes staging
            WHERE   NOT EXISTS
                        (SELECT  1
                         FROM dbo.DimApplicationType
                         WHERE staging.ApplicationTypeId = ApplicationTypeId)";
        protected override Query PopulateQuery => new Query($"{Name}-PopulateQuery", PopulateQuerySql);

        protected override string Procedure => "DimApplicationType_InsertFromStagingApplicationTypes";
    }
}
