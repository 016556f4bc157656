/*
 * Stages the ID of every source container into StagingReference_Containers, except containers of
 * the types labelled Root, Users and Groups. There is no row version window, so each run reads the
 * whole te_Content_Containers table.
 */
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    /// <summary>
    /// This task will populate the StagingReference_Containers table which is
    /// used as a list of active containers.
    /// </summary>
    public class StageReferenceContainersTask : StageTask
    {
        #region Constructors

        public StageReferenceContainersTask() : this(new SqlDataProvider())
        {

        }

        public StageReferenceContainersTask(SqlDataProvider dataProvider) : base(dataProvider)
        {

        }

        #endregion Constructors

        #region Main Overrides

        protected override string DestinationTable
        {
            get { return "StagingReference_Containers"; }
        }

        /// <summary>
        /// ContainerId is the sole key and the only column the query returns.
        /// </summary>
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
            get { return new Query(Name + "-PopulateQuery", PopulateQuerySql); }
        }

        #endregion Property Queries

        #region SQL

        /// <summary>
        /// Only ContainerTypeId filters the rows; the query does not test IsEnabled or
        /// te_Content_AbusiveContent, unlike the query in StageContainersTask. READ UNCOMMITTED
        /// avoids waiting on locks in the source.
        /// </summary>
        private const string PopulateQuerySql = @"
            SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED

            SELECT  containers.ContainerId
            FROM dbo.te_Content_Containers containers
            WHERE   ContainerTypeId NOT IN 
                    (
                        '00000000-0000-0000-0000-000000000000', -- Root
                        'E9ED4118-60ED-4F2B-A026-5705B8793D05', -- Users
                        '23B05A61-C3E5-4451-90D9-BFA00453BCE4'  -- Groups
                    )";

        #endregion SQL
    }
}
