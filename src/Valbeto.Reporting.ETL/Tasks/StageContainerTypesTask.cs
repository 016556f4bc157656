/*
 * Stages container types from te_Content_ContainerTypes in the source database into
 * StagingContainerTypes. Each row carries a name, an aggregate name and the enabled flag.
 * StageDifferencesContainerTypesTask and DimContainerTypesTask later read that table.
 */
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    /// <summary>
    /// This task will populate the StagingContainerTypes table that is used to ETL
    /// container types into the DimContainerType table.
    /// </summary>
    public class StageContainerTypesTask : StageTask
    {
        #region Constructors

        public StageContainerTypesTask() : this(new SqlDataProvider())
        {

        }

        public StageContainerTypesTask(SqlDataProvider dataProvider) : base(dataProvider)
        {

        }

        #endregion Constructors

        #region Main Overrides

        protected override string DestinationTable
        {
            get { return "StagingContainerTypes"; }
        }

        /// <summary>
        /// ContainerTypeId is the only key because the query reads one table without joins, giving
        /// one row per type.
        /// </summary>
        protected override string[] KeyColumns
        {
            get { return new[] { "ContainerTypeId" }; }
        }

        #endregion Main Overrides

        #region Stage Task Implementation Overrides

        protected override string TargetConnectionString
        {
            get { return ReportingETLConfiguration.TargetConnectionString; }
        }

		protected override string SourceConnectionString
		{
			get { return ReportingETLConfiguration.SourceConnectionString; }
		}
		#endregion Stage Task Implementation Overrides

		#region Property Queries

		protected override Query PopulateQuery
        {
            get { return new Query(Name + "-PopulateQuery", PopulateQuerySql); }
        }

        #endregion Property Queries

        #region SQL

        /// <summary>
        /// Only 'Group' and 'User' are pluralised; every other InternalName is copied to
        /// AggregateName as is. A NULL InternalName falls through to 'Unknown' in both name
        /// columns, because CASE on NULL matches no WHEN. The ID labelled Root is left out.
        /// </summary>
        private const string PopulateQuerySql = @"
            SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED

            SELECT  ContainerTypeId,
                    ISNULL(InternalName, 'Unknown') AS [Name],
                    CASE InternalName 
                    WHEN 'Group' THEN 'Groups'
                    WHEN 'User' THEN 'Users'
                    ELSE ISNULL(InternalName, 'Unknown')
                    END AS AggregateName,
                    IsEnabled
            FROM    dbo.te_Content_ContainerTypes
            WHERE   ContainerTypeId NOT IN 
                (
                    '00000000-0000-0000-0000-000000000000' -- Root
                )";

        #endregion SQL
    }
}
