/*
 * Stages event registration activities from the calendar source tables into
 * StagingEventRegistrationCanceledActivities, keyed by content, date, user and activity type. The
 * activity date is the registration status update date, or the registration date when that is
 * null, and rows must fall inside a date window taken from the Batch singleton. When the activity
 * last-updated control still equals Batch.DefaultControlDate, PopulateQuery returns null instead
 * of a query.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageEventRegistrationCanceledActivitiesTask : StageTask
    {
        #region Constants

        /// <summary>
        /// DISTINCT collapses duplicate rows; the event ContentId fills both content columns and
        /// ActivityTypeId is fixed at 43. Only calendars that join to a cs_Groups row under the
        /// context filter are read, and an unmatched user gets a constant GUID as ActivityUserId.
        /// The date window is inclusive at both ends, and ActivityDateUtc is cast to DATETIME2(0),
        /// whole-second precision.
        /// </summary>
        private const string PopulateQuerySql = @"

            SELECT  DISTINCT
                    e.ContentId AS PrimaryContentId,
                    e.ContentId AS SecondaryContentId,
                    CAST(COALESCE(u.MembershipID, '00000000-0000-0000-0000-000000000000') AS UNIQUEIDENTIFIER) AS ActivityUserId,
                    CAST(43 AS INT) AS ActivityTypeId,                -- Event Registration
                    CAST(ISNULL(er.RegistrationStatusUpdatedDateUtc, er.RegistrationDateUtc) AS DATETIME2(0)) AS ActivityDateUtc
            FROM    dbo.valbeto_Calendar_EventRegistration er
            INNER JOIN dbo.valbeto_Calendar_Event e ON er.EventId = e.EventId
            INNER JOIN dbo.valbeto_Calendar c ON e.CalendarId = c.CalendarId
            INNER JOIN dbo.cs_Groups g ON c.CalendarContextId = 2 AND c.CalendarContextReferenceId = g.GroupID
            LEFT OUTER JOIN dbo.cs_Users u ON er.UserId = u.UserID
            WHERE ISNULL(er.RegistrationStatusUpdatedDateUtc, er.RegistrationDateUtc) >= @SourceLastUpdatedUtcDate
                AND ISNULL(er.RegistrationStatusUpdatedDateUtc, er.RegistrationDateUtc) <= @SourceMaxLastUpdatedUtcDate
				AND er.RegistrationStatus <> 1";

        #endregion
        #region Constructors
        public StageEventRegistrationCanceledActivitiesTask() :
            base(new SqlDataProvider())
        {
        }

        public StageEventRegistrationCanceledActivitiesTask(SqlDataProvider dataProvider) :
            base(dataProvider)
        {
        }
        #endregion

        #region Private Properties

        protected override string DestinationTable => "StagingEventRegistrationCanceledActivities";

        /// <summary>
        /// All five columns together identify a row, so the same user and event at a different
        /// ActivityDateUtc is a separate row.
        /// </summary>
        protected override string[] KeyColumns => new[]
        {
            "PrimaryContentId",
            "SecondaryContentId",
            "ActivityDateUtc",
            "ActivityUserId",
            "ActivityTypeId"
        };

        protected override string TargetConnectionString => ReportingETLConfiguration.TargetConnectionString;

        protected override string SourceConnectionString => ReportingETLConfiguration.SourceConnectionString;

        protected override Query PopulateQuery
        {
            get
            {
                // While the control still equals Batch.DefaultControlDate the property yields null
                // rather than a Query.
                if (Batch.Instance().ActivityLastUpdatedDateUtcControl == Batch.DefaultControlDate) return null;
                return new Query(Name + "-PopulateQuery", PopulateQuerySql, Parameters);
            }
        }

        /// <summary>
        /// Rebuilt on every access, so each query carries the current Batch window; both values go
        /// out as SQL datetime and bound the ISNULL-chosen registration date.
        /// </summary>
        private static List<SqlParameter> Parameters =>
            new List<SqlParameter>
            {
                new SqlParameter("@SourceLastUpdatedUtcDate", SqlDbType.DateTime){Value = Batch.Instance().ActivityLastUpdatedDateUtcControl},
                new SqlParameter("@SourceMaxLastUpdatedUtcDate", SqlDbType.DateTime){Value = Batch.Instance().MaxLastUpdatedDateUtcControl}
            };
        #endregion
    }
}
