/*
 * Copies the id of every source activity-stream story that has matching content and application
 * rows into StagingReference_StatusMessages, keyed by ContentId. Unlike the stage tasks for
 * messages and comments, its query takes no row-version window, so each run lists the full current
 * set.
 */
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    /// <summary>
    /// Obtains all status message content ids that exist in the source
    /// </summary>
    public class StageReferenceStatusMessagesTask : StageTask
    {
        /// <summary>
        /// READ UNCOMMITTED lets the read proceed without shared locks on the source tables, at the
        /// cost of possibly seeing uncommitted rows. The INNER JOINs drop stories lacking a content
        /// or application row.
        /// </summary>
        private const string PopulateQuerySql = @"
            SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED

            SELECT  s.StoryId AS ContentId
            FROM dbo.te_ActivityStream_Stories s
            INNER JOIN dbo.te_Content_Contents cc ON s.StoryId = cc.ContentId
            INNER JOIN dbo.te_Content_Applications ca ON cc.ApplicationId = ca.ApplicationId";

        public StageReferenceStatusMessagesTask() : base(new SqlDataProvider()) { }

        public StageReferenceStatusMessagesTask(SqlDataProvider dataProvider) : base(dataProvider) { }

        protected override string DestinationTable
        {
            get
            {
                return "StagingReference_StatusMessages";
            }
        }

        protected override string[] KeyColumns
        {
            get
            {
                return new[] { "ContentId" };
            }
        }

        protected override string TargetConnectionString
        {
            get
            {
                return ReportingETLConfiguration.TargetConnectionString;
            }
        }

        protected override string SourceConnectionString
        {
            get
            {
                return ReportingETLConfiguration.SourceConnectionString;
            }
        }

        protected override Query PopulateQuery
        {
            get
            {
                return new Query($"{Name}-PopulateQuery", PopulateQuerySql);
            }
        }
    }
}
