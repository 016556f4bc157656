/*
 * Stages the containers whose RowVersionId lies in a window set by two values on the shared Batch
 * instance. The rows go into StagingContainers. The query also excludes containers of the types
 * labelled Root, Group and User. GetMaxControlValuesQuery then reads back the highest RowVersionId
 * that was staged, under the control name ContainerMaxRowVersionControl. The staged rows feed
 * StageDifferencesContainersTask.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    /// <summary>
    /// This task will populate the StagingContainers table that is used to ETL
    /// containers into the DimContainer and FactContainer tables. The StagingContainers populate
    /// query is based on a range of row version ids.
    /// </summary>
    public class StageContainersTask : StageTask
    {
        #region Constructors

        public StageContainersTask() : this(new SqlDataProvider())
        {
			
        }

        public StageContainersTask(SqlDataProvider dataProvider) : base(dataProvider)
        {
		
        }

        #endregion Constructors

        #region Main Overrides

        protected override string DestinationTable
        {
            get { return "StagingContainers"; }
        }

        protected override string[] KeyColumns
        {
            get { return new[] { "ContainerId" }; }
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
            
            // Parameters is rebuilt on each read, so the row version bounds are taken from
            // Batch.Instance() at the moment the query object is created.
            get { return new Query(Name+ "-PopulateQuery", PopulateQuerySql, Parameters); }
            
        }
        /// <summary>
        /// Unlike PopulateQuery, this query has no parameters; it reads only what was just written
        /// to StagingContainers.
        /// </summary>
        protected override Query GetMaxControlValuesQuery
        {
            get { return new Query(Name + "-GetMaxControlValuesQuery", GetMaxControlValuesQuerySql); }
        }
        #endregion Property Queries

        #region SQL

        /// <summary>
        /// Each container is recorded as its own parent, and the name is always 'Unknown'.
        /// CreatedUserId, ContainerSubType and DefaultExcludedContainer are filled with constants.
        /// Status is 'InActive' when IsEnabled is 0 or the container's ID appears in
        /// te_Content_AbusiveContent; otherwise it is 'Active'. Both RowVersionId bounds are
        /// inclusive, so a row equal to either bound is selected.
        /// </summary>
        private const string PopulateQuerySql = @"
            SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED

            SELECT  ContainerId,
                    ContainerId AS ParentContainerId,
                    'Unknown' AS [Name],
                    ContainerTypeId,
                    CAST('00000000-0000-0000-0000-000000000000' AS UNIQUEIDENTIFIER) AS CreatedUserId,
                    CreatedUtcDate AS CreatedDateUtc,
                    CASE WHEN IsEnabled = 0 THEN 'InActive'
                    WHEN EXISTS (SELECT 1 FROM dbo.te_Content_AbusiveContent WHERE ContentId = containers.ContainerId) THEN 'InActive'
                    ELSE 'Active' END AS [Status],
                    CAST(NULL AS NVARCHAR(100)) AS ContainerSubType,
                    CAST(0 AS BIT) AS DefaultExcludedContainer,
                    containers.RowVersionId
            FROM    dbo.te_Content_Containers containers
            WHERE   ContainerTypeId NOT IN 
                    (
                        '00000000-0000-0000-0000-000000000000', -- Root
                        '23B05A61-C3E5-4451-90D9-BFA00453BCE4', -- Group
                        'E9ED4118-60ED-4F2B-A026-5705B8793D05'  -- User
                    )
                AND containers.RowVersionId >= @StartRowVersionId AND containers.RowVersionId <= @EndRowVersionId";

        #endregion SQL

        #region Control Table Values

        /// <summary>
        /// Both parameters are 8-byte binary values, the width of a SQL Server rowversion. The
        /// start bound comes from ContainerRowVersionControl and the end bound from
        /// MaxRowVersionControl.
        /// </summary>
        private static List<SqlParameter> Parameters
        {
            get
            {
                return new List<SqlParameter>
                {
                    new SqlParameter("@StartRowVersionId", System.Data.SqlDbType.Binary, 8) { Value = Batch.Instance().ContainerRowVersionControl },
                    new SqlParameter("@EndRowVersionId", System.Data.SqlDbType.Binary, 8) { Value = Batch.Instance().MaxRowVersionControl }
                };
            }
        }
        /// <summary>
        /// CONVERT with style 1 renders the binary maximum as a hex string with a 0x prefix. If
        /// StagingContainers is empty, MAX yields NULL, so ControlValue is NULL while the single
        /// row still carries its ControlName.
        /// </summary>
        private const string GetMaxControlValuesQuerySql = @"
            SELECT 'ContainerMaxRowVersionControl' AS ControlName,
                    CONVERT(NVARCHAR(50), MAX(RowVersionId), 1) AS ControlValue
            FROM dbo.StagingContainers";
        #endregion Control Table Values
    }
}
