/*
 * Copies calendar event comments from the source database into StagingCalendarEventComments, keyed
 * by ContentId. The populate query picks each comment whose own row, parent event or calendar has
 * a row version inside the current batch window. It shapes each row into the generic content
 * columns that the difference and fact tasks read. The max-control query then returns the highest
 * staged row version as text, under the same name as the Batch property the fact task reads.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageCalendarEventCommentsTask : StageTask
    {
        public StageCalendarEventCommentsTask() : base(new SqlDataProvider())
        {
        }

        public StageCalendarEventCommentsTask(SqlDataProvider dataProvider) : base(dataProvider)
        {
        }

        #region StageTask Implementation

        protected override string DestinationTable => "StagingCalendarEventComments"; //StagingCalendarEventComments

        protected override string[] KeyColumns => new[]
        {
            "ContentId" //ContentId as in the source table
        };

        protected override string TargetConnectionString => ReportingETLConfiguration.TargetConnectionString;

        protected override string SourceConnectionString => ReportingETLConfiguration.SourceConnectionString;

        /// <summary>
        /// READ UNCOMMITTED reads without shared locks, at the cost of possibly seeing uncommitted
        /// rows. The comment id becomes ContentId and the event's content id becomes its parent.
        /// IsApproved is 1 only when the comment is both not hidden and approved. IsActive follows
        /// the event's hidden flag, and Status follows the parent content's IsEnabled. Only
        /// calendars that pass the context filter and join a group row are included, while the left
        /// join keeps comments with no cs_Users match. Because the three ranges are OR'd, a changed
        /// event or calendar restages all of its comments. Each range is inclusive at both ends.
        /// </summary>
        private const string PopulateQuerySql = @"
            SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED

            SELECT  c.CommentId AS ContentId,
                    c.ContentId AS ParentContentId,
                    cc.ContentTypeId AS ParentContentTypeId,
                    'Comment on ' + ce.EventTitle AS [Name],
                    '' AS [Subject],
                    CAST('9262536B-49A3-4494-802F-04DFF10424ED' AS UNIQUEIDENTIFIER) AS ContentTypeId,
                    c.CreatedUtcDate AS CreatedDateUtc,
                    CAST(CASE WHEN c.IsHidden = 0 AND c.IsApproved = 1 THEN 1 ELSE 0 END AS BIT) AS IsApproved,
                    CAST(CASE WHEN ce.IsHidden = 0 THEN 1 ELSE 0 END AS BIT) AS IsActive,
                    CASE cc.IsEnabled WHEN 1 THEN 'Active' ELSE 'InActive' END AS [Status],
                    CAST(ISNULL(u.MembershipID, '00000000-0000-0000-0000-000000000000') AS UNIQUEIDENTIFIER) AS CreatedUserId,
                    g.NodeId AS ContainerId,
                    calendar.NodeId AS ApplicationId,
                    COALESCE(ct.InternalName, cat.InternalName, 'Unknown') AS ContentSubType,
                    c.RowVersionId
            FROM dbo.te_Comment_Comments c
            INNER JOIN dbo.valbeto_Calendar_Event ce ON c.ContentId = ce.ContentId
            INNER JOIN dbo.valbeto_Calendar calendar ON ce.CalendarId = calendar.CalendarId
            INNER JOIN dbo.cs_Groups g ON calendar.CalendarContextId = 2 AND calendar.CalendarContextReferenceId = g.GroupID
            INNER JOIN dbo.te_Content_Contents cc ON ce.ContentId = cc.ContentId
            INNER JOIN dbo.te_Content_ContentTypes ct ON cc.ContentTypeId = ct.ContentTypeId
            INNER JOIN dbo.te_Content_Applications ca ON cc.ApplicationId = ca.ApplicationId
            INNER JOIN dbo.te_Content_ApplicationTypes cat ON ca.ApplicationTypeId = cat.ApplicationTypeId
            LEFT OUTER JOIN dbo.cs_Users u ON c.CreatedUserId = u.UserID
            WHERE ((c.RowVersionId >= @StartCommentRowVersionId AND c.RowVersionId <= @EndCommentRowVersionId)
                OR (ce.RowVersionId >= @StartCalendarEventRowVersionId AND ce.RowVersionId <= @EndCalendarEventRowVersionId)
                OR (calendar.RowVersionId >= @StartCalendarRowVersionId AND calendar.RowVersionId <= @EndCalendarRowVersionId))";

        protected override Query PopulateQuery => new Query(Name + "-PopulateQuery", PopulateQuerySql, Parameters);
        
        /// <summary>
        /// CONVERT style 1 renders the binary row version as hex text with a 0x prefix. On an empty
        /// staging table MAX yields NULL.
        /// </summary>
        private const string GetMaxControlValuesQuerySql = @"
            SELECT 'CalendarEventCommentMaxRowVersionControl' AS ControlName,
                    CONVERT(NVARCHAR(50), MAX(RowVersionId), 1) AS ControlValue
            FROM dbo.StagingCalendarEventComments";

        protected override Query GetMaxControlValuesQuery => new Query(Name + "-GetMaxControlValuesQuery", GetMaxControlValuesQuerySql);

        /// <summary>
        /// A new list is built, and Batch.Instance() is read, on each access. Each start bound
        /// comes from its own table's control value, but all three end bounds share
        /// MaxRowVersionControl, so the three windows close at the same point. Values are typed as
        /// 8-byte binary to compare against the row version columns.
        /// </summary>
        private static List<SqlParameter> Parameters
        {
            get
            {
                return new List<SqlParameter>()
                {
                    new SqlParameter("@StartCommentRowVersionId", SqlDbType.Binary, 8) { Value = Batch.Instance().CalendarEventCommentRowVersionControl }, 
                    new SqlParameter("@EndCommentRowVersionId", SqlDbType.Binary, 8) { Value = Batch.Instance().MaxRowVersionControl }, 
                    new SqlParameter("@StartCalendarEventRowVersionId", SqlDbType.Binary, 8) { Value = Batch.Instance().CalendarEventRowVersionControl },
                    new SqlParameter("@EndCalendarEventRowVersionId", SqlDbType.Binary, 8) { Value = Batch.Instance().MaxRowVersionControl },
                    new SqlParameter("@StartCalendarRowVersionId", SqlDbType.Binary, 8) { Value = Batch.Instance().CalendarRowVersionControl },
                    new SqlParameter("@EndCalendarRowVersionId", SqlDbType.Binary, 8) { Value = Batch.Instance().MaxRowVersionControl }
                };
            }
        }

        #endregion
    }
}
