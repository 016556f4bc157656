/*
 * Copies every SearchHistoryId from the source search history into StagingReference_Search. It
 * applies no row-version window, so the stage holds the full set of ids that still exist in the
 * source. StageDeleteSearchTask compares fact rows against this set to find deletions.
 */
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageReferenceSearchTask : StageTask
    {
        /// <summary>
        /// READ UNCOMMITTED lets the read avoid waiting on locks in the source, at the cost of
        /// possibly seeing uncommitted rows.
        /// </summary>
        private const string PopulateQuerySql = @"
            SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED

            SELECT  SearchHistoryId
            FROM dbo.te_Search_History;";

        public StageReferenceSearchTask() : base(new SqlDataProvider())
        {
        }

        public StageReferenceSearchTask(SqlDataProvider dataProvider) : base(dataProvider)
        {
        }

        #region ReportingTaskConfiguration
        protected override string DestinationTable => "StagingReference_Search";
        protected override string[] KeyColumns => new[] { "SearchHistoryId" };
        protected override string TargetConnectionString => ReportingETLConfiguration.TargetConnectionString;
        protected override string SourceConnectionString => ReportingETLConfiguration.SourceConnectionString;
        protected override Query PopulateQuery => new Query($"{Name}-PopulateQuery", PopulateQuerySql);
        #endregion

    }
}
