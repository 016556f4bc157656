/*
 * Copies the NodeId of each non-deleted calendar tied to a group into StagingReference_Calendars
 * as ApplicationId, keyed by that column. There is no row-version window, so each run reads the
 * whole qualifying source set.
 */
using System.Data.SqlClient;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageReferenceCalendarsTask : StageTask
    {
        #region Query

        /// <summary>
        /// Only calendars with a fixed CalendarContextId value whose CalendarContextReferenceId
        /// matches a cs_Groups GroupID are kept, and IsDeleted = 0 excludes deleted ones. The
        /// source is read at READ UNCOMMITTED.
        /// </summary>
        private const string PopulateQuerySql = @"
            SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED

			SELECT  c.NodeId AS ApplicationId
            FROM dbo.valbeto_Calendar c
            INNER JOIN dbo.cs_Groups g ON c.CalendarContextId = 2 AND c.CalendarContextReferenceId = g.GroupID
            WHERE c.IsDeleted = 0";
        #endregion

        public StageReferenceCalendarsTask()
            : base(new SqlDataProvider())
        {
        }

        public StageReferenceCalendarsTask(SqlDataProvider dataProvider)
            : base(dataProvider)
        {
        }

        protected override string DestinationTable
        {
            get { return "StagingReference_Calendars"; }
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
