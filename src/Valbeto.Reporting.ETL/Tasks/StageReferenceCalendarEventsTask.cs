/*
 * Stages the ContentId of every non-deleted event in a non-deleted calendar into
 * StagingReference_CalendarEvents, limited to calendars whose CalendarContextId is 2 and that join
 * to a group. No rowversion window or parameters are used, so each run reads the full current set
 * from the source database.
 */
using System.Data.SqlClient;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageReferenceCalendarEventsTask : StageTask
    {

        /// <summary>
        /// Uses the same calendar and group joins and deletion filters as StageCalendarEventsTask,
        /// without its window. The key list therefore covers the set that task can stage.
        /// </summary>
        private const string PopulateQuerySql = @"
            SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED

            SELECT  ce.ContentId
            FROM dbo.valbeto_Calendar_Event ce
            INNER JOIN dbo.valbeto_Calendar c ON ce.CalendarId = c.CalendarId
            INNER JOIN dbo.cs_Groups g ON c.CalendarContextId = 2 AND c.CalendarContextReferenceId = g.GroupID
            WHERE ce.IsDeleted = 0
                AND c.IsDeleted = 0";
        
        public StageReferenceCalendarEventsTask()
            : base(new SqlDataProvider())
        {
        }

        public StageReferenceCalendarEventsTask(SqlDataProvider dataProvider)
            : base(dataProvider)
        {
        }

        protected override string DestinationTable
        {
            get { return "StagingReference_CalendarEvents"; }
        }

        protected override string[] KeyColumns
        {
            get { return new string[] { "ContentId" }; }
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
            get { return new Query(this.Name + "-PopulateQuery", PopulateQuerySql); }
        }
    }
}
