/*
 * Supplies the container type dimension step with its destination table, its dependency, two SQL
 * queries and a stored procedure name. UpdateQuerySql copies changed columns from
 * StagingDifferences_ContainerTypes onto existing DimContainerType rows. PopulateQuerySql selects
 * staged container types that have no DimContainerType row yet. Its input comes from
 * StageDifferencesContainerTypesTask, which compares StagingContainerTypes with the dimension.
 */
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    /// <summary>
    /// This dimension task handles ETL of container types. The task will first determine whether
    /// StagingDifferences_ContainerTypes requires updates or new additions. If stageDifferencesNeedProcessing
    /// was determined, then update the changed rows. If stageNeedsProcessing was determined, then call
    /// DimContainerType_InsertFromStagingContainerTypes for new additions.
    /// </summary>
    public class DimContainerTypesTask : DimTask
    {
        #region Constructors

        /// <summary>
        /// Chains to the other constructor with a new SqlDataProvider, so a task built without
        /// arguments gets a provider of its own.
        /// </summary>
        public DimContainerTypesTask() : this(new SqlDataProvider())
        {

        }

        public DimContainerTypesTask(SqlDataProvider dataProvider) : base(dataProvider)
        {

        }

        #endregion Constructors

        #region Task Properties

        /// <summary>
        /// A new list is built on every read. Its single entry matches the class name of
        /// StageDifferencesContainerTypesTask, which fills the differences table that
        /// UpdateQuerySql reads.
        /// </summary>
        public override System.Collections.Generic.IReadOnlyCollection<string> DependsOn
        {
            get
            {
                return new System.Collections.Generic.List<string>
				{
					"StageDifferencesContainerTypesTask"
				};
            }
        }

        #endregion Task Properties

        #region Main Overrides

        protected override string DestinationTable
        {
            get { return "DimContainerType"; }
        }

        protected override Query UpdateQuery
        {
            get { return new Query(Name + "-UpdateQuery", UpdateQuerySql); }
        }

        protected override Query PopulateQuery
        {
            get { return new Query(Name + "-PopulateQuery", PopulateQuerySql); }
        }

        protected override string Procedure
        {
            get { return "DimContainerType_InsertFromStagingContainerTypes"; }
        }

        #endregion Main Overrides

        #region SQL

        /// <summary>
        /// The IF EXISTS guard skips the UPDATE when the differences table is empty. Rows join on
        /// ContainerTypeKey, so only dimension rows that already exist change. ContainerTypeId
        /// itself is never rewritten.
        /// </summary>
        private const string UpdateQuerySql = @"
            IF EXISTS(SELECT 1 FROM dbo.StagingDifferences_ContainerTypes)
            BEGIN
                UPDATE dbo.DimContainerType
                SET [Name]                      =    differences.[Name],
                    AggregateName               =    differences.AggregateName,
                    IsEnabled                   =    differences.IsEnabled
                FROM dbo.StagingDifferences_ContainerTypes differences
                WHERE differences.ContainerTypeKey = DimContainerType.ContainerTypeKey
            END";

        /// <summary>
        /// The NOT EXISTS test matches on ContainerTypeId alone. A staged type already in the
        /// dimension is therefore never selected again, even if its name or flags changed; such
        /// changes reach it only through UpdateQuerySql.
        /// </summary>
        private const string PopulateQuerySql = @"
            SELECT  ContainerTypeId,
                    [Name],
                    AggregateName,
                    IsEnabled
            FROM    dbo.StagingContainerTypes staging
            WHERE   NOT EXISTS
                        (SELECT  1
                         FROM dbo.DimContainerType
                         WHERE staging.ContainerTypeId = ContainerTypeId)";

        #endregion SQL
    }
}
