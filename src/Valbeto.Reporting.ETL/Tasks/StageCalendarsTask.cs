/*
 * Copies calendars from the source database into StagingCalendars, reading only rows whose
 * RowVersionId lies in the window set by the shared Batch instance. Each calendar is reshaped into
 * the application-style columns read by later calendar tasks: id, name, a fixed application type
 * id, creation time, approval, status, creator, container and row version. A second query reports
 * the highest RowVersionId now in StagingCalendars as a hex string under the control name
 * CalendarMaxRowVersionControl.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageCalendarsTask : StageTask
    {
        /// <summary>
        /// Reads under READ UNCOMMITTED. Only calendars with CalendarContextId 2 that match a
        /// cs_Groups row are kept, because of the INNER JOIN. A missing creator keeps the row with
        /// a constant fallback CreatedUserId. Visibility 0 maps to Active and any other value to
        /// InActive, every row is marked approved, and deleted calendars are excluded. Both ends of
        /// the row-version range are inclusive.
        /// </summary>
        private const string PopulateQuerySql =
            @"
            SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED

            SELECT  c.NodeId AS ApplicationId,
                    c.CalendarName AS [Name],
                    CAST('6FC9D96C-E904-4CA9-8BEE-910640D4ECD3' AS UNIQUEIDENTIFIER) AS ApplicationTypeId,
                    c.CalendarCreateDateUtc AS CreatedDateUtc,
                    CAST('True' AS BIT) AS IsApproved,
                    CASE c.CalendarVisibility WHEN 0 THEN 'Active' ELSE 'InActive' END [Status],
                    CAST(ISNULL(u.MembershipID, '00000000-0000-0000-0000-000000000000') AS UNIQUEIDENTIFIER) AS CreatedUserId,
                    g.NodeId AS ContainerId,
                    c.RowVersionId
            FROM dbo.valbeto_Calendar c
            INNER JOIN dbo.cs_Groups g ON c.CalendarContextId = 2 AND c.CalendarContextReferenceId = g.GroupID
            LEFT OUTER JOIN dbo.cs_Users u ON c.CalendarCreator = u.UserID
            WHERE c.RowVersionId >= @StartRowVersionId 
                AND c.RowVersionId <= @EndRowVersionId
                AND c.IsDeleted = 0";

        /// <summary>
        /// CONVERT style 1 renders the binary maximum as a 0x-prefixed hex string. On an empty
        /// table MAX is NULL, so ControlValue is NULL.
        /// </summary>
        private const string GetMaxControlValuesQuerySql =
            @"
            SELECT 'CalendarMaxRowVersionControl' AS ControlName,
                    CONVERT(NVARCHAR(50), MAX(RowVersionId), 1) AS ControlValue
            FROM dbo.StagingCalendars";

        public StageCalendarsTask() : base(new SqlDataProvider())
        {
        }

        public StageCalendarsTask(SqlDataProvider dataProvider) : base(dataProvider)
        {
        }

        protected override string DestinationTable => "StagingCalendars";
        /// <summary>
        /// ApplicationId is the key column for the staged calendar rows.
        /// </summary>
        protected override string[] KeyColumns => new[] { "ApplicationId" };
        protected override string TargetConnectionString => ReportingETLConfiguration.TargetConnectionString;
        protected override string SourceConnectionString => ReportingETLConfiguration.SourceConnectionString;
        protected override Query PopulateQuery => new Query(Name + "-PopulateQuery", PopulateQuerySql, Parameters);
        protected override Query GetMaxControlValuesQuery => new Query(Name + "-GetMaxControlValuesQuery", GetMaxControlValuesQuerySql);
        /// <summary>
        /// Built anew on each access, so the query picks up the current Batch values. Both bounds
        /// are 8-byte binary, the size of a SQL Server rowversion.
        /// </summary>
        private static List<SqlParameter> Parameters => new List<SqlParameter>
                                                        {
                                                            new SqlParameter("@StartRowVersionId", SqlDbType.Binary, 8) { Value = Batch.Instance().CalendarRowVersionControl },
                                                            new SqlParameter("@EndRowVersionId", SqlDbType.Binary, 8) { Value = Batch.Instance().MaxRowVersionControl },
                                                        };
    }
}
