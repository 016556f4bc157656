/*
 * Finds staged container types whose Name, AggregateName or IsEnabled differ from their
 * DimContainerType row. The changed rows are written to StagingDifferences_ContainerTypes with the
 * dimension's ContainerTypeKey attached. DimContainerTypesTask then applies them by that key.
 */
using System.Collections.Generic;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    /// <summary>
    /// This task will identify any updated container types.
    /// </summary>
    public class StageDifferencesContainerTypesTask : StageDifferencesTask
    {
        #region Constructors

        public StageDifferencesContainerTypesTask() : this(new SqlDataProvider())
        {

        }

        public StageDifferencesContainerTypesTask(SqlDataProvider dataProvider) : base(dataProvider)
        {

        }

        #endregion Constructors

        #region Task Properties

        /// <summary>
        /// The entry matches the class name of StageContainerTypesTask, which fills
        /// StagingContainerTypes, the table this query compares.
        /// </summary>
        public override IReadOnlyCollection<string> DependsOn
        {
            get
            {
                return new List<string>
				{
					"StageContainerTypesTask"
				};
            }
        }

        #endregion Task Properties

        #region Difference Task Main Overrides

        protected override string DestinationTable
        {
            get { return "StagingDifferences_ContainerTypes"; }
        }

        protected override string[] KeyColumns
        {
            get { return new[] { "ContainerTypeKey" }; }
        }

        #endregion Difference Task Main Overrides

        #region Stage Task Implementation Overrides

        protected override string TargetConnectionString
        {
            get { return ReportingETLConfiguration.TargetConnectionString; }
        }

        /// <summary>
        /// The source is deliberately the target connection, because the query joins staging tables
        /// with dimension tables that both live in the reporting database.
        /// </summary>
        protected override string SourceConnectionString
        {
            get { return ReportingETLConfiguration.TargetConnectionString; }
        }

        #endregion Stage Task Implementation Overrides

        #region Property Queries

        protected override Query PopulateQuery
        {
            // look for changes and return the changed rows
            get { return new Query(Name + "-PopulateQuery", PopulateQuerySql); }
        }

        #endregion Property Queries

        #region SQL

        /// <summary>
        /// The INNER JOIN keeps only types already in DimContainerType; new types are left to the
        /// populate step of DimContainerTypesTask. A plain &lt;&gt; comparison is unknown when
        /// either side is NULL, so a NULL on one side alone does not flag a row.
        /// </summary>
        private const string PopulateQuerySql = @"
            --DimContainerType StagingContainerTypes Differences
            SELECT c.ContainerTypeKey,
                    staging.ContainerTypeId,
                    staging.[Name],
                    staging.AggregateName,
                    staging.IsEnabled
            FROM dbo.StagingContainerTypes staging
            INNER JOIN dbo.DimContainerType c ON staging.ContainerTypeId = c.ContainerTypeId
            WHERE c.[Name]                      <>    staging.[Name]
                OR c.AggregateName              <>    staging.AggregateName
                OR c.IsEnabled                  <>    staging.IsEnabled";

        #endregion SQL
    }
}
