/*
 * Copies every group's NodeId from cs_Groups into StagingReference_Groups as ContainerId, keyed by
 * that column. StageBlogPostsTask stages the same g.NodeId as a post's ContainerId, and the fact
 * queries match that value against DimContainer.ContainerId.
 */
using System.Data.SqlClient;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageReferenceGroupsTask : StageTask
    {
        #region Query

        /// <summary>
        /// This is a full read at READ UNCOMMITTED with no filter, so each run copies all groups.
        /// </summary>
        private const string PopulateQuerySql = @"
            SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED

			SELECT  NodeId AS ContainerId
            FROM    dbo.cs_Groups";
        #endregion

        public StageReferenceGroupsTask()
            : base(new SqlDataProvider())
        {
        }

        public StageReferenceGroupsTask(SqlDataProvider dataProvider)
            : base(dataProvider)
        {
        }

        protected override string DestinationTable
        {
            get { return "StagingReference_Groups"; }
        }

        protected override string[] KeyColumns
        {
            get { return new[] { "ContainerId" }; }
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
