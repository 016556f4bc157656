/*
 * Copies every Id from the source ideas table into StagingReference_Ideations as ApplicationId,
 * keyed by that column. There is no row-version filter, so each run stages the complete current
 * set of ids.
 */
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageReferenceIdeationsTask : StageTask
    {
        /// <summary>
        /// READ UNCOMMITTED lets this full-table read proceed without waiting on locks held by
        /// source writers.
        /// </summary>
        private const string PopulateQuerySql = @"
            SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED

            SELECT  Id AS ApplicationId
            FROM dbo.valbeto_Ideas_Challenges";

        public StageReferenceIdeationsTask() : base(new SqlDataProvider())
        {
        }

        public StageReferenceIdeationsTask(SqlDataProvider dataProvider) : base(dataProvider)
        {
        }

        protected override string DestinationTable
        {
            get { return "StagingReference_Ideations"; }
        }

        protected override string[] KeyColumns
        {
            get
            {
                return new[]
                {
                    "ApplicationId"
                };
            }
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
