/*
 * Copies calendar events changed within the current rowversion window from the source database
 * into StagingCalendarEvents. Each row is shaped as content, with a fixed content type and derived
 * approval and status flags. Parameters binds the window: each start comes from its own batch
 * control, and both ends share MaxRowVersionControl. GetMaxControlValuesQuery reports the highest
 * staged RowVersionId as CalendarEventMaxRowVersionControl, the value
 * FactContentCalendarEventsTask prefers for its batch control.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageCalendarEventsTask : StageTask
    {

        /// <summary>
        /// An event is picked when its own RowVersionId or its calendar's falls in the inclusive
        /// window, so a calendar change restages all of that calendar's events. Only calendars
        /// whose CalendarContextId is 2 and that join to a group are read, and deleted calendars or
        /// events are skipped. IsApproved needs the event to be neither cancelled nor hidden.
        /// Status is Inactive once the event end is before the current UTC time or the event is
        /// cancelled, whether or not it is hidden. A missing creator falls back to the fixed GUID
        /// literal. READ UNCOMMITTED avoids blocking on the source tables.
        /// </summary>
        private const string PopulateQuerySql = @"
            SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED

            SELECT  ce.ContentId AS ContentId,
                    c.CalendarName AS [Name],
                    ce.EventTitle AS [Subject],
                    CAST('07EEF79E-7081-4FD2-B548-6CDDD02E66B1' AS UNIQUEIDENTIFIER) AS ContentTypeId,
                    ce.EventCreateDateUtc AS CreatedDateUtc,
                    CASE WHEN IsCancelled = 0 AND IsHidden = 0 
                         THEN CAST('True' AS BIT) 
                         ELSE CAST('False' AS BIT) 
                    END AS IsApproved,
                    CASE WHEN (ce.EventEndDateUTC < GETUTCDATE() OR IsCancelled = 'True') 
                         THEN CAST('False' AS BIT)
                         ELSE CAST('True' AS BIT)
                    END AS IsActive,
                    CASE WHEN (ce.EventEndDateUTC < GETUTCDATE() OR IsCancelled = 'True') 
                         THEN N'Inactive'
                         ELSE N'Active'
                    END AS [Status],
                    CAST(ISNULL(u.MembershipID, '00000000-0000-0000-0000-000000000000') AS UNIQUEIDENTIFIER) AS CreatedUserId,
                    g.NodeId AS ContainerId,
                    c.NodeId AS ApplicationId,
                    ce.RowVersionId
            FROM dbo.valbeto_Calendar_Event ce
            INNER JOIN dbo.valbeto_Calendar c ON ce.CalendarId = c.CalendarId
            INNER JOIN dbo.cs_Groups g ON c.CalendarContextId = 2 AND c.CalendarContextReferenceId = g.GroupID
            LEFT OUTER JOIN dbo.cs_Users u ON ce.EventCreatorId = u.UserID
            WHERE ((ce.RowVersionId >= @StartCalendarEventRowVersionId AND ce.RowVersionId <= @EndCalendarEventRowVersionId)
                OR (c.RowVersionId >= @StartCalendarRowVersionId AND c.RowVersionId <= @EndCalendarRowVersionId))
                AND c.IsDeleted = 0 AND ce.IsDeleted = 0";

        /// <summary>
        /// CONVERT style 1 renders the binary maximum as a '0x'-prefixed hex string. An empty
        /// staging table yields NULL.
        /// </summary>
        private const string GetMaxControlValuesQuerySql = @"
            SELECT 'CalendarEventMaxRowVersionControl' AS ControlName,
                    CONVERT(NVARCHAR(50), MAX(RowVersionId), 1) AS ControlValue
            FROM dbo.StagingCalendarEvents";

        public StageCalendarEventsTask()
            : base(new SqlDataProvider())
        {
        }

        public StageCalendarEventsTask(SqlDataProvider dataProvider)
            : base(dataProvider)
        {
        }

        protected override string DestinationTable
        {
            get { return "StagingCalendarEvents"; }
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
            get { return new Query(this.Name + "-PopulateQuery", PopulateQuerySql, Parameters); }
        }

        protected override Query GetMaxControlValuesQuery
        {
            get { return new Query(this.Name + "-GetMaxControlValuesQuery", GetMaxControlValuesQuerySql); }
        }

        /// <summary>
        /// Binary length 8 matches rowversion values. A fresh list is built on each call because a
        /// SqlParameter can belong to only one parameter collection at a time.
        /// </summary>
        static List<SqlParameter> Parameters
        {
            get
            {
                return new List<SqlParameter>
                {
                    new SqlParameter("@StartCalendarEventRowVersionId", System.Data.SqlDbType.Binary, 8)
                        {Value = Batch.Instance().CalendarEventRowVersionControl},
                    new SqlParameter("@EndCalendarEventRowVersionId", System.Data.SqlDbType.Binary, 8)
                        {Value = Batch.Instance().MaxRowVersionControl},
                    new SqlParameter("@StartCalendarRowVersionId", System.Data.SqlDbType.Binary, 8)
                        {Value = Batch.Instance().CalendarRowVersionControl},
                    new SqlParameter("@EndCalendarRowVersionId", System.Data.SqlDbType.Binary, 8)
                        {Value = Batch.Instance().MaxRowVersionControl}
                };
            }
        }
    }
}
