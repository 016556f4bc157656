/*
 * Builds the SQL that fills a per-application calendar summary fact table for FactSummaryTask to
 * run. PopulateQuery selects one row per application whose type matches ApplicationTypeId, with
 * every count and trend column set to zero. The constructor then builds UpdateQueries. It starts
 * with two queries that set lifetime event and comment totals. After those come one event query
 * and one comment query per TrendDays value, each counting approved content created in the last
 * and previous windows of that many days. All update statements write to the object named by
 * OldSynonym and match its rows on ApplicationKey.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public sealed class FactCalendarsTask
        : FactSummaryTask
    {
        /// <summary>
        /// Creates its own SqlDataProvider and then runs the same query setup as the constructor
        /// that takes one.
        /// </summary>
        public FactCalendarsTask()
            : this(new SqlDataProvider())
        {
        }

        public FactCalendarsTask(SqlDataProvider dataProvider)
            : base(dataProvider)
        {
            // The two total queries need no parameters because their GUIDs and table name are
            // formatted into the SQL text. They come first in the list, ahead of the trend queries
            // added below.
            UpdateQueries = new List<Query>
            {
                new Query(Name + "-UpdateTotalEventCountQuery", UpdateTotalEventCountQuery(), new List<SqlParameter>()),
                new Query(Name + "-UpdateTotalCommentCountQuery", UpdateTotalCommentCountQuery(), new List<SqlParameter>())
            };

            // Each TrendDays value adds two queries, so with n values UpdateQueries ends with 2 +
            // 2n entries. The foreach casts each enum value to its int day count, which also picks
            // the column names inside the query builders.
            var trendDays = Enum.GetValues(typeof(TrendDays));
            // Read once per constructed task, so every trend query of this instance sends the same
            // offset. The SQL adds this offset, in minutes, to GETUTCDATE() before taking the
            // date. IndexPlan, by contrast, is re-read from Batch.Instance() on every access.
            var dateTimeOffSet = Batch.Instance().DateTimeOffSet;
            foreach (int trendDay in trendDays)
            {
                // The day count goes into the SQL text through the column names and is also passed
                // as @DaysBack for the window arithmetic. The query name, such as
                // <Name>-UpdateNewEventCount7DaysQuery for a seven-day value, tells the per-window
                // queries apart.
                UpdateQueries.Add(new Query(string.Format("{0}-UpdateNewEventCount{1}DaysQuery", Name, trendDay), UpdateNewEventCountQuery(trendDay),
                    new List<SqlParameter>
                    {
                        new SqlParameter("@DaysBack", System.Data.SqlDbType.Int) { Value = trendDay },
                        new SqlParameter("@DateTimeOffSet", System.Data.SqlDbType.Int) { Value = dateTimeOffSet }
                    }));

                // Takes the same two parameters as the event query. The application type GUID this
                // SQL filters on is formatted into its text rather than passed as a parameter.
                UpdateQueries.Add(new Query(string.Format("{0}-UpdateNewCommentCount{1}DaysQuery", Name, trendDay), UpdateNewCommentCountQuery(trendDay),
                    new List<SqlParameter>
                    {
                        new SqlParameter("@DaysBack", System.Data.SqlDbType.Int) { Value = trendDay },
                        new SqlParameter("@DateTimeOffSet", System.Data.SqlDbType.Int) { Value = dateTimeOffSet }
                    }));
            }
        }

        /// <summary>
        /// A new array is returned on each access; this task expects FactForumThreadsTask to have
        /// run before it.
        /// </summary>
        public override IReadOnlyCollection<string> DependsOn => new[] { "FactForumThreadsTask" };

        protected override short IndexPlan => Batch.Instance().IndexPlan;

        protected override string CurrentSynonym => "FactCalendar";

        protected override string OldSynonym => "FactCalendarOld";

        /// <summary>
        /// Assigned once in the constructor, and the getter returns that same list each time. The
        /// expression-bodied members here instead build a new value on every access.
        /// </summary>
        protected sealed override IList<Query> UpdateQueries { get; }

        /// <summary>
        /// Compared with DimApplicationType.ApplicationTypeId in PopulateTableQuery and in the
        /// comment trend query. Each access builds a new Guid from the same literal.
        /// </summary>
        private static Guid ApplicationTypeId => new Guid("6FC9D96C-E904-4CA9-8BEE-910640D4ECD3");

        /// <summary>
        /// The content type counted as events by the total and new event queries.
        /// </summary>
        private static Guid ContentTypeId => new Guid("07EEF79E-7081-4FD2-B548-6CDDD02E66B1");

        /// <summary>
        /// The content type counted as comments by the total and new comment queries.
        /// </summary>
        private static Guid CommentContentTypeId => new Guid("9262536B-49A3-4494-802F-04DFF10424ED");

        /// <summary>
        /// PopulateTableQuery needs no parameters because ApplicationTypeId is already formatted
        /// into it.
        /// </summary>
        protected override Query PopulateQuery => new Query(Name + "-PopulateQuery", PopulateTableQuery, new List<SqlParameter>());

        /// <summary>
        /// Sets TotalEventCount on every row of the OldSynonym table, with no date limit. The value
        /// is the number of approved FactContent rows of ContentTypeId in that row's application. A
        /// correlated subquery runs per row, and ISNULL makes an application with no matches read
        /// 0.
        /// </summary>
        private string UpdateTotalEventCountQuery()
        {
            return string.Format(@"
            UPDATE fCalendar
            SET TotalEventCount = ISNULL((SELECT COUNT(*)
                                    FROM dbo.FactContent fContent
                                    INNER JOIN dbo.DimContent dContent ON fContent.ContentKey = dContent.ContentKey
                                    INNER JOIN dbo.DimContentType dContentType ON dContent.ContentTypeKey = dContentType.ContentTypeKey
                                    WHERE dContent.IsApproved = 1 AND dContentType.ContentTypeId = '{0}' 
                                        AND fContent.ApplicationKey = fCalendar.ApplicationKey), 0)
            FROM dbo.{1} fCalendar
                                    ", ContentTypeId, OldSynonym);
        }

        /// <summary>
        /// Same shape as UpdateTotalEventCountQuery, but counts CommentContentTypeId rows into
        /// TotalCommentCount. Neither total query filters by application type.
        /// </summary>
        private string UpdateTotalCommentCountQuery()
        {
            return string.Format(@"
            UPDATE fCalendar
            SET TotalCommentCount = ISNULL((SELECT COUNT(*)
                                    FROM dbo.FactContent fContent
                                    INNER JOIN dbo.DimContent dContent ON fContent.ContentKey = dContent.ContentKey
                                    INNER JOIN dbo.DimContentType dContentType ON dContent.ContentTypeKey = dContentType.ContentTypeKey
                                    WHERE dContent.IsApproved = 1 AND dContentType.ContentTypeId = '{0}'
                                        AND fContent.ApplicationKey = fCalendar.ApplicationKey), 0)
            FROM dbo.{1} fCalendar
                                    ", CommentContentTypeId, OldSynonym);
        }

        private string UpdateNewEventCountQuery(int daysBack)
        {
            const string updateQueryStart = @"
            DECLARE @LastStartDate DATE, @LastEndDate DATE,
                    @LastStartDateInt INT, @LastEndDateInt INT,
                    @PreviousStartDate DATE, @PreviousEndDate DATE,
                    @PreviousStartDateInt INT, @PreviousEndDateInt INT

            SELECT  @LastEndDate = CAST(DATEADD(MINUTE, @DateTimeOffSet, GETUTCDATE()) AS DATE)

            SELECT  @LastStartDate = DATEADD(DAY, @DaysBack * -1, @LastEndDate)

            SELECT  @PreviousEndDate = @LastStartDate, @PreviousStartDate = DATEADD(DAY, (@DaysBack) * -1, @LastStartDate)

            SELECT  @LastStartDateInt = CAST(CONVERT(VARCHAR(8),@LastStartDate,112) AS INT),
                    @LastEndDateInt = CAST(CONVERT(VARCHAR(8),@LastEndDate,112) AS INT),
                    @PreviousStartDateInt = CAST(CONVERT(VARCHAR(8),@PreviousStartDate,112) AS INT),
                    @PreviousEndDateInt = CAST(CONVERT(VARCHAR(8),@PreviousEndDate,112) AS INT)";

            // The one-day value gets the singular Day suffix and every other value gets Days; for
            // example, 30 gives NewEventCountLast30Days. The resulting names must exist as
            // columns, and PopulateTableQuery declares them for 1, 3, 7, 30, 90 and 180.
            var lastCountColumnName = daysBack == (int)TrendDays.OneDay ? $"NewEventCountLast{daysBack}Day" : $"NewEventCountLast{daysBack}Days";
            var previousCountColumnName = daysBack == (int)TrendDays.OneDay ? $"NewEventCountPrevious{daysBack}Day" : $"NewEventCountPrevious{daysBack}Days";
            // Placeholders are positional and several names repeat, so adding or removing a token
            // means renumbering both the text and the argument list. Every row of the OldSynonym
            // table is LEFT OUTER JOINed to the grouped counts, which keeps applications with no
            // content in a window; ISNULL turns their missing count into 0. The outer WHERE then
            // matches these results back to the table by ApplicationKey.
            return updateQueryStart + string.Format(@"
            UPDATE  dbo.{0}
            SET     {1} = Results.{2},
                    {3} = Results.{4}
            FROM    (
                        SELECT  fForum.ApplicationKey, ISNULL({5}.{6}, 0) AS {7}, 
                                ISNULL({8}.{9}, 0) AS {10}
                        FROM    dbo.{11} fForum
                        LEFT OUTER JOIN 
                                (SELECT fContent.ApplicationKey, COUNT(fContent.ContentKey) AS {12}
                                 FROM dbo.FactContent fContent
                                 INNER JOIN dbo.DimContent dContent ON fContent.ContentKey = dContent.ContentKey
                                 INNER JOIN dbo.DimContentType dContentType ON dContent.ContentTypeKey = dContentType.ContentTypeKey
                                 WHERE fContent.CreatedDateKey >= @LastStartDateInt
                                    AND fContent.CreatedDateKey < @LastEndDateInt
                                    AND dContentType.ContentTypeId = '{13}'
                                    AND dContent.IsApproved = 1
                                 GROUP BY fContent.ApplicationKey) {14} ON fForum.ApplicationKey = {15}.ApplicationKey
                        LEFT OUTER JOIN 
                                (SELECT fContent.ApplicationKey, COUNT(fContent.ContentKey)  AS {16}
                                 FROM dbo.FactContent fContent
                                 INNER JOIN dbo.DimContent dContent ON fContent.ContentKey = dContent.ContentKey
                                 INNER JOIN dbo.DimContentType dContentType ON dContent.ContentTypeKey = dContentType.ContentTypeKey
                                 WHERE fContent.CreatedDateKey >= @PreviousStartDateInt
                                    AND fContent.CreatedDateKey < @PreviousEndDateInt
                                    AND dContentType.ContentTypeId = '{17}'
                                    AND dContent.IsApproved = 1
                                 GROUP BY fContent.ApplicationKey) {18} ON fForum.ApplicationKey = {19}.ApplicationKey
                   ) AS Results
            WHERE   dbo.{20}.ApplicationKey = Results.ApplicationKey",
                OldSynonym,
                lastCountColumnName,
                lastCountColumnName,
                previousCountColumnName,
                previousCountColumnName,
                lastCountColumnName,
                lastCountColumnName,
                lastCountColumnName,
                previousCountColumnName,
                previousCountColumnName,
                previousCountColumnName,
                OldSynonym,
                lastCountColumnName,
                ContentTypeId,
                lastCountColumnName,
                lastCountColumnName,
                previousCountColumnName,
                ContentTypeId,
                previousCountColumnName,
                previousCountColumnName,
                OldSynonym
            );
        }

        /// <summary>
        /// Uses the same window arithmetic and half-open ranges as UpdateNewEventCountQuery,
        /// filling the Last and Previous comment count columns. Unlike the event version, both
        /// count subqueries also join DimApplication and DimApplicationType. They keep only content
        /// whose application type is ApplicationTypeId.
        /// </summary>
        private string UpdateNewCommentCountQuery(int daysBack)
        {
            const string updateQueryStart = @"
            DECLARE @LastStartDate DATE, @LastEndDate DATE,
                    @LastStartDateInt INT, @LastEndDateInt INT,
                    @PreviousStartDate DATE, @PreviousEndDate DATE,
                    @PreviousStartDateInt INT, @PreviousEndDateInt INT

            SELECT  @LastEndDate = CAST(DATEADD(MINUTE, @DateTimeOffSet, GETUTCDATE()) AS DATE)

            SELECT  @LastStartDate = DATEADD(DAY, @DaysBack * -1, @LastEndDate)

            SELECT  @PreviousEndDate = @LastStartDate, @PreviousStartDate = DATEADD(DAY, (@DaysBack) * -1, @LastStartDate)

            SELECT  @LastStartDateInt = CAST(CONVERT(VARCHAR(8),@LastStartDate,112) AS INT),
                    @LastEndDateInt = CAST(CONVERT(VARCHAR(8),@LastEndDate,112) AS INT),
                    @PreviousStartDateInt = CAST(CONVERT(VARCHAR(8),@PreviousStartDate,112) AS INT),
                    @PreviousEndDateInt = CAST(CONVERT(VARCHAR(8),@PreviousEndDate,112) AS INT)";

            // Follows the same singular/plural rule as the event columns; for example, daysBack 90
            // gives NewCommentCountLast90Days and NewCommentCountPrevious90Days.
            var lastCountColumnName = daysBack == (int)TrendDays.OneDay ? $"NewCommentCountLast{daysBack}Day" : $"NewCommentCountLast{daysBack}Days";
            var previousCountColumnName = daysBack == (int)TrendDays.OneDay ? $"NewCommentCountPrevious{daysBack}Day" : $"NewCommentCountPrevious{daysBack}Days";
            // This template has 23 positional placeholders, {0} to {22}, and the arguments below
            // follow them in order. ApplicationTypeId sits at {14} and {19}, one slot after each
            // CommentContentTypeId.
            return updateQueryStart + string.Format(@"
            UPDATE  dbo.{0}
            SET     {1} = Results.{2},
                    {3} = Results.{4}
            FROM    (
                        SELECT  fCalendar.ApplicationKey, ISNULL({5}.{6}, 0) AS {7}, 
                                ISNULL({8}.{9}, 0) AS {10}
                        FROM    dbo.{11} fCalendar
                        LEFT OUTER JOIN 
                                (SELECT fContent.ApplicationKey, COUNT(fContent.ContentKey) AS {12}
                                 FROM dbo.FactContent fContent
                                 INNER JOIN dbo.DimContent dContent ON fContent.ContentKey = dContent.ContentKey
                                 INNER JOIN dbo.DimContentType dContentType ON dContent.ContentTypeKey = dContentType.ContentTypeKey
                                 INNER JOIN dbo.DimApplication dApplication ON fContent.ApplicationKey = dApplication.ApplicationKey
                                 INNER JOIN dbo.DimApplicationType dApplicationType ON dApplication.ApplicationTypeKey = dApplicationType.ApplicationTypeKey
                                 WHERE fContent.CreatedDateKey >= @LastStartDateInt
                                    AND fContent.CreatedDateKey < @LastEndDateInt
                                    AND dContentType.ContentTypeId = '{13}'
                                    AND dContent.IsApproved = 1
                                    AND dApplicationType.ApplicationTypeId = '{14}'
                                 GROUP BY fContent.ApplicationKey) {15} ON fCalendar.ApplicationKey = {16}.ApplicationKey
                        LEFT OUTER JOIN 
                                (SELECT fContent.ApplicationKey, COUNT(fContent.ContentKey)  AS {17}
                                 FROM dbo.FactContent fContent
                                 INNER JOIN dbo.DimContent dContent ON fContent.ContentKey = dContent.ContentKey
                                 INNER JOIN dbo.DimContentType dContentType ON dContent.ContentTypeKey = dContentType.ContentTypeKey
                                 INNER JOIN dbo.DimApplication dApplication ON fContent.ApplicationKey = dApplication.ApplicationKey
                                 INNER JOIN dbo.DimApplicationType dApplicationType ON dApplication.ApplicationTypeKey = dApplicationType.ApplicationTypeKey
                                 WHERE fContent.CreatedDateKey >= @PreviousStartDateInt
                                    AND fContent.CreatedDateKey < @PreviousEndDateInt
                                    AND dContentType.ContentTypeId = '{18}'
                                    AND dContent.IsApproved = 1
                                    AND dApplicationType.ApplicationTypeId = '{19}'
                                 GROUP BY fContent.ApplicationKey) {20} ON fCalendar.ApplicationKey = {21}.ApplicationKey
                   ) AS Results
            WHERE   dbo.{22}.ApplicationKey = Results.ApplicationKey",
                OldSynonym,
                lastCountColumnName,
                lastCountColumnName,
                previousCountColumnName,
                previousCountColumnName,
                lastCountColumnName,
                lastCountColumnName,
                lastCountColumnName,
                previousCountColumnName,
                previousCountColumnName,
                previousCountColumnName,
                OldSynonym,
                lastCountColumnName,
                CommentContentTypeId,
                ApplicationTypeId,
                lastCountColumnName,
                lastCountColumnName,
                previousCountColumnName,
                CommentContentTypeId,
                ApplicationTypeId,
                previousCountColumnName,
                previousCountColumnName,
                OldSynonym
                );
        }


        /// <summary>
        /// Built once when the type is initialised. Selects one row per application that has a
        /// FactApplication row and whose type is ApplicationTypeId, copying its container, creator
        /// and creation date keys. Each count starts at 0 and each trend column at a NUMERIC(9,4)
        /// zero, so the result carries those column types. The count columns are the ones
        /// UpdateQueries later set by ApplicationKey.
        /// </summary>
        private static readonly string PopulateTableQuery = string.Format(@"
            SELECT dApplication.ApplicationKey,
                   fApplication.ContainerKey,
                   fApplication.CreatedUserKey,
                   fApplication.CreatedDateUtc,
                   fApplication.CreatedDateKey,
                   fApplication.CreatedTimeOfDayKey,
                   0 AS TotalEventCount,
                   0 AS TotalCommentCount,
                   0 AS NewEventCountLast1Day,
                   0 AS NewEventCountPrevious1Day,
                   CAST(0.00 AS NUMERIC(9,4)) AS NewEventCount1DayTrend,
                   0 AS NewEventCountLast3Days,
                   0 AS NewEventCountPrevious3Days,
                   CAST(0.00 AS NUMERIC(9,4)) AS NewEventCount3DayTrend,
                   0 AS NewEventCountLast7Days,
                   0 AS NewEventCountPrevious7Days,
                   CAST(0.00 AS NUMERIC(9,4)) AS NewEventCount7DayTrend,
                   0 AS NewEventCountLast30Days,
                   0 AS NewEventCountPrevious30Days,
                   CAST(0.00 AS NUMERIC(9,4)) AS NewEventCount30DayTrend,
                   0 AS NewEventCountLast90Days,
                   0 AS NewEventCountPrevious90Days,
                   CAST(0.00 AS NUMERIC(9,4)) AS NewEventCount90DayTrend,
                   0 AS NewEventCountLast180Days,
                   0 AS NewEventCountPrevious180Days,
                   CAST(0.00 AS NUMERIC(9,4)) AS NewEventCount180DayTrend,
                   0 AS NewCommentCountLast1Day,
                   0 AS NewCommentCountPrevious1Day,
                   CAST(0.00 AS NUMERIC(9,4)) AS NewCommentCount1DayTrend,
                   0 AS NewCommentCountLast3Days,
                   0 AS NewCommentCountPrevious3Days,
                   CAST(0.00 AS NUMERIC(9,4)) AS NewCommentCount3DayTrend,
                   0 AS NewCommentCountLast7Days,
                   0 AS NewCommentCountPrevious7Days,
                   CAST(0.00 AS NUMERIC(9,4)) AS NewCommentCount7DayTrend,
                   0 AS NewCommentCountLast30Days,
                   0 AS NewCommentCountPrevious30Days,
                   CAST(0.00 AS NUMERIC(9,4)) AS NewCommentCount30DayTrend,
                   0 AS NewCommentCountLast90Days,
                   0 AS NewCommentCountPrevious90Days,
                   CAST(0.00 AS NUMERIC(9,4)) AS NewCommentCount90DayTrend,
                   0 AS NewCommentCountLast180Days,
                   0 AS NewCommentCountPrevious180Days,
                   CAST(0.00 AS NUMERIC(9,4)) AS NewCommentCount180DayTrend
            FROM dbo.DimApplication dApplication
            INNER JOIN dbo.FactApplication fApplication ON dApplication.ApplicationKey = fApplication.ApplicationKey
            INNER JOIN dbo.DimApplicationType dApplicationType ON dApplication.ApplicationTypeKey = dApplicationType.ApplicationTypeKey
            WHERE dApplicationType.ApplicationTypeId = '{0}'", ApplicationTypeId);
    }
}
