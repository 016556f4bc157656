/*
 * Stages application types from the source database's te_Content_ApplicationTypes into
 * StagingApplicationTypes, keyed by ApplicationTypeId. Each row gets a display name, a pluralised
 * aggregate name, the enabled flag, and a container-or-application classification. The
 * classification comes from a lookup in te_Content_ContainerTypes.
 */
using System.Data.SqlClient;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    /// <summary>
    /// This task will populate the StagingApplicationTypes table that is used to ETL
    /// application types with pages into the DimContentType table.
    /// </summary>
    public class StageApplicationTypesTask : StageTask
    {
        #region Constructors

        public StageApplicationTypesTask() : this(new SqlDataProvider())
        {

        }

        public StageApplicationTypesTask(SqlDataProvider dataProvider) : base(dataProvider)
        {

        }

        #endregion Constructors

        #region Main Overrides

        protected override string DestinationTable
        {
            get { return "StagingApplicationTypes"; }
        }

        /// <summary>
        /// ApplicationTypeId is unique per row in PopulateQuerySql, because the query reads
        /// te_Content_ApplicationTypes without joins.
        /// </summary>
        protected override string[] KeyColumns
        {
            get { return new[] { "ApplicationTypeId" }; }
        }

        #endregion Main Overrides

        #region Stage Task Implementation Overrides

        protected override string TargetConnectionString
        {
            get { return ReportingETLConfiguration.TargetConnectionString; }
        }
		/// <summary>
		/// Reads come from the source connection and writes go to the target connection, unlike the
		/// differences tasks, which use the target for both.
		/// </summary>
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
        /// READ UNCOMMITTED lets the read proceed without waiting on source locks, at the cost of
        /// possibly seeing uncommitted rows. A NULL InternalName matches no WHEN branch, so Name
        /// and AggregateName both fall back to 'Unknown'. Names outside the list keep their own
        /// value as AggregateName; for example, 'Blog' becomes 'Blogs'. The two EXISTS tests are
        /// exact opposites, so each row has exactly one of IsContainer and IsApplication set to 1.
        /// The two IDs labelled Root and OAuth Applications are excluded.
        /// </summary>
        private const string PopulateQuerySql = @"
            SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED

            SELECT  ApplicationTypeId,
                    ISNULL(InternalName, 'Unknown') AS [Name],
                    CASE InternalName 
                    WHEN 'Wiki' THEN 'Wikis'
                    WHEN 'Ideation' THEN 'Ideations'
                    WHEN 'Forum' THEN 'Forums'
                    WHEN 'Gallery' THEN 'Galleries'
                    WHEN 'User' THEN 'Users'
                    WHEN 'Blog' THEN 'Blogs'
                    WHEN 'Calendar' THEN 'Calendars'
                    WHEN 'Group' THEN 'Groups'
                    WHEN 'Leaderboard' THEN 'Leaderboards'
                    ELSE ISNULL(InternalName, 'Unknown')
                    END AS AggregateName,
                    IsEnabled,
                    CASE 
                    WHEN EXISTS (SELECT 1 
                                 FROM dbo.te_Content_ContainerTypes cct
                                 WHERE cat.ApplicationTypeId = cct.ContainerTypeId)
                    THEN 1 
                    ELSE 0 END AS IsContainer,
                    CASE 
                    WHEN NOT EXISTS (SELECT 1 
                                     FROM dbo.te_Content_ContainerTypes cct
                                     WHERE cat.ApplicationTypeId = cct.ContainerTypeId)
                    THEN 1 
                    ELSE 0 END AS IsApplication
            FROM    dbo.te_Content_ApplicationTypes cat
            WHERE   cat.ApplicationTypeId NOT IN 
                (
                    '00000000-0000-0000-0000-000000000000', -- Root
                    '14AF87D6-FACF-409C-9CED-EED564875DAA' -- OAuth Applications
                )";

        #endregion SQL
    }
}
