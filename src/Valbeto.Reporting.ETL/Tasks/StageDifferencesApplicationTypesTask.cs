/*
 * Finds application types whose staged attributes differ from DimApplicationType and names
 * StagingDifferences_ApplicationTypes as the destination, keyed by ApplicationTypeKey. It is
 * declared to depend on StageApplicationTypesTask.
 */
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageDifferencesApplicationTypesTask : StageDifferencesTask
    {
        public StageDifferencesApplicationTypesTask() : base(new SqlDataProvider())
        {
        }

        public StageDifferencesApplicationTypesTask(SqlDataProvider dataProvider) : base(dataProvider)
        {
        }

        public override System.Collections.Generic.IReadOnlyCollection<string> DependsOn => new[] { "StageApplicationTypesTask" };

        protected override string DestinationTable { get { return "StagingDifferences_ApplicationTypes"; } }

        protected override string[] KeyColumns => new[] { "ApplicationTypeKey" };

        /// <summary>
        /// The INNER JOIN returns only types already present in DimApplicationType, carrying their
        /// existing ApplicationTypeKey; staged types not yet in the dimension never appear. A row
        /// is returned when any of the five compared columns differs. Because &lt;&gt; against NULL
        /// is never true, a change to or from NULL in one column is not detected through that
        /// column.
        /// </summary>
        const string PopulateQuerySql = @"
            --DimApplicationType StagingApplicationTypes Differences
            SELECT dat.ApplicationTypeKey,
                    staging.ApplicationTypeId,
                    staging.[Name],
                    staging.AggregateName,
                    staging.IsEnabled,
                    staging.IsContainer,
                    staging.IsApplication
            FROM dbo.StagingApplicationTypes staging
            INNER JOIN dbo.DimApplicationType dat ON staging.ApplicationTypeId = dat.ApplicationTypeId
            WHERE dat.[Name]                      <>    staging.[Name]
                OR dat.AggregateName              <>    staging.AggregateName
                OR dat.IsEnabled                  <>    staging.IsEnabled
                OR dat.IsContainer                <>    staging.IsContainer
                OR dat.IsApplication              <>    staging.IsApplication";

        protected override string TargetConnectionString
        {
            get { return ReportingETLConfiguration.TargetConnectionString; }
        }

        /// <summary>
        /// Both connection properties return TargetConnectionString, so the staging and dimension
        /// tables are read from the target database.
        /// </summary>
        protected override string SourceConnectionString
        {
            get { return ReportingETLConfiguration.TargetConnectionString; }
        }

        protected override Query PopulateQuery
        {
            get
            {
                return new Query(Name + "-PopulateQuery", PopulateQuerySql);
            }
        }
    }
}
