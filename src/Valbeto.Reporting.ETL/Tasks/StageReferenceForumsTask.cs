/*
 * Copies every forum's NodeId from te_Forum_Forums into StagingReference_Forums as ApplicationId,
 * keyed by that column. With no filter, each run reads the full list over the source connection.
 */
using System.Data.SqlClient;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageReferenceForumsTask : StageTask
    {
        #region Query

        /// <summary>
        /// READ UNCOMMITTED lets the read proceed without waiting on source locks, at the cost of
        /// possibly seeing uncommitted rows.
        /// </summary>
        private const string PopulateQuerySql = @"
            SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED

			SELECT  NodeId AS ApplicationId
            FROM dbo.te_Forum_Forums";
        #endregion

        public StageReferenceForumsTask()
            : base(new SqlDataProvider())
        {
        }

        public StageReferenceForumsTask(SqlDataProvider dataProvider)
            : base(dataProvider)
        {
        }

        protected override string DestinationTable
        {
            get { return "StagingReference_Forums"; }
        }

        protected override string[] KeyColumns
        {
            get { return new[] { "ApplicationId" }; }
        }

        protected override string TargetConnectionString
        {
            get { return ReportingETLConfiguration.TargetConnectionString; }
        }

        protected override string SourceConnectionString
        {
            get { return ReportingETLConfiguration.SourceConnectionString; }
        }

        protected override Query PopulateQuery
        {
            get { return new Query(Name + "-PopulateQuery", PopulateQuerySql); }
        }
    }
}
