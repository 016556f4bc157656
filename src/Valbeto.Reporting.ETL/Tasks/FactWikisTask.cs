/*
 * Rebuilds a summary fact with one row per wiki application. PopulateTableQuery yields a row for
 * each application whose type matches ApplicationTypeId, taking its container, creator and
 * creation keys from FactApplication and zeroing every count and trend column. The UpdateQueries
 * then fill counts in the table reached through the FactWikiOld synonym. First come total approved
 * pages and comments per application. Then, for each TrendDays value, come new-page and
 * new-comment counts for a recent window and for the equally long window before it. Batch.Instance
 * supplies the time offset and index plan, and the offset is captured once when the task is
 * constructed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public sealed class FactWikisTask : FactSummaryTask
    {
        /// <summary>
        /// These GUIDs are interpolated into the SQL as quoted strings and compared with the
        /// type-id columns of DimApplicationType and DimContentType.
        /// </summary>
        private static readonly Guid ApplicationTypeId = new Guid("393E7426-CE8B-4921-9949-0C0B60CB1F1E");
        private static readonly Guid ContentTypeId = new Guid("6B577B8C-0470-4E20-9D29-B6772BF67243");
        private static readonly Guid CommentContentTypeId = new Guid("9262536B-49A3-4494-802F-04DFF10424ED");

        private const string UpdateQueryStart = @"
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

        public FactWikisTask() : this(new SqlDataProvider()) { }

        public FactWikisTask(SqlDataProvider dataProvider) : base(dataProvider)
        {
            // The two total-count queries come first and take no parameters; the per-window
            // queries are appended after them in enum order.
            UpdateQueries = new List<Query>
            {
                new Query(Name + "-UpdateTotalPageCountQuery", UpdateTotalPageCountQuery(), new List<SqlParameter>()),
                new Query(Name + "-UpdateTotalCommentCountQuery", UpdateTotalCommentCountQuery(), new List<SqlParameter>())
            };

            // Each TrendDays value is used as a day count, and the column names built from it must
            // exist in the table. PopulateTableQuery defines them for 1, 3, 7, 30, 90 and 180, so
            // any new enum value needs matching columns.
            var daysArray = Enum.GetValues(typeof(TrendDays));
            // Read once here, so every query of this instance uses the offset that was current at
            // construction.
            var dateTimeOffset = Batch.Instance().DateTimeOffSet;

            // Two queries per day count. Each gets its own @DaysBack and @DateTimeOffSet, which
            // UpdateQueryStart needs.
            foreach (int days in daysArray)
            {
                UpdateQueries.Add(new Query(
                    $"{Name}-UpdateNewPageCount{days}DaysQuery",
                    UpdateNewPageCountQuery(days),
                    new List<SqlParameter> { new SqlParameter("@DaysBack", SqlDbType.Int) { Value = days }, new SqlParameter("@DateTimeOffSet", SqlDbType.Int) { Value = dateTimeOffset } }));

                UpdateQueries.Add(new Query(
                    $"{Name}-UpdateNewCommentCount{days}DaysQuery",
                    UpdateNewCommentCountQuery(days),
                    new List<SqlParameter> { new SqlParameter("@DaysBack", SqlDbType.Int) { Value = days }, new SqlParameter("@DateTimeOffSet", SqlDbType.Int) { Value = dateTimeOffset } }));
            }
        }

        public override IReadOnlyCollection<string> DependsOn => new[] { "FactForumThreadsTask" };

        protected override short IndexPlan => Batch.Instance().IndexPlan;
        protected override string CurrentSynonym => "FactWiki";
        protected override string OldSynonym => "FactWikiOld";
        /// <summary>
        /// Set only in the constructor; it holds 2 + 2 × (number of TrendDays values) queries.
        /// </summary>
        protected override sealed IList<Query> UpdateQueries { get; }

        protected override Query PopulateQuery => new Query(Name + "-PopulateQuery", PopulateTableQuery, new List<SqlParameter>());

        /// <summary>
        /// A correlated COUNT of approved content of ContentTypeId per ApplicationKey replaces
        /// every row's TotalPageCount, so an application with no pages gets 0.
        /// </summary>
        private string UpdateTotalPageCountQuery() => $@"
            UPDATE fWiki
            SET TotalPageCount = ISNULL((SELECT COUNT(*)
                                    FROM dbo.FactContent fContent
                                    INNER JOIN dbo.DimContent dContent ON fContent.ContentKey = dContent.ContentKey
                                    INNER JOIN dbo.DimContentType dContentType ON dContent.ContentTypeKey = dContentType.ContentTypeKey
                                    WHERE dContent.IsApproved = 1 AND dContentType.ContentTypeId = '{ContentTypeId}' 
                                        AND fContent.ApplicationKey = fWiki.ApplicationKey), 0)
            FROM dbo.{OldSynonym} fWiki
                                    ";

        /// <summary>
        /// Same shape as the page total but counts CommentContentTypeId. Unlike
        /// UpdateNewCommentCountQuery, it does not also require the content's application to be of
        /// type ApplicationTypeId.
        /// </summary>
        private string UpdateTotalCommentCountQuery() => $@"
            UPDATE fWiki
            SET TotalCommentCount = ISNULL((SELECT COUNT(*)
                                    FROM dbo.FactContent fContent
                                    INNER JOIN dbo.DimContent dContent ON fContent.ContentKey = dContent.ContentKey
                                    INNER JOIN dbo.DimContentType dContentType ON dContent.ContentTypeKey = dContentType.ContentTypeKey
                                    WHERE dContent.IsApproved = 1 AND dContentType.ContentTypeId = '{CommentContentTypeId}'
                                        AND fContent.ApplicationKey = fWiki.ApplicationKey), 0)
            FROM dbo.{OldSynonym} fWiki
                                    ";

        /// <summary>
        /// Names use the singular Day only for TrendDays.OneDay, giving NewPageCountLast1Day but
        /// NewPageCountLast7Days. Each name also serves as a derived-table alias in the SQL. Every
        /// row of the old table is LEFT JOINed to both window counts, so an application with no
        /// pages in a window is set to 0 rather than keeping its earlier value.
        /// </summary>
        private string UpdateNewPageCountQuery(int daysBack)
        {
            var lastColumnName = daysBack == (int)TrendDays.OneDay ? $"NewPageCountLast{daysBack}Day" : $"NewPageCountLast{daysBack}Days";
            var previousColumnName = daysBack == (int)TrendDays.OneDay ? $"NewPageCountPrevious{daysBack}Day" : $"NewPageCountPrevious{daysBack}Days";

            return UpdateQueryStart +
                   $@"
            UPDATE  dbo.{OldSynonym}
            SET     {lastColumnName} = Results.{lastColumnName},
                    {previousColumnName} = Results.{previousColumnName}
            FROM    (
                        SELECT  fWiki.ApplicationKey, ISNULL({lastColumnName}.{lastColumnName}, 0) AS {lastColumnName}, 
                                ISNULL({previousColumnName}.{previousColumnName}, 0) AS {previousColumnName}
                        FROM    dbo.{OldSynonym} fWiki
                        LEFT OUTER JOIN 
                                (SELECT fContent.ApplicationKey, COUNT(fContent.ContentKey) AS {lastColumnName}
                                 FROM dbo.FactContent fContent
                                 INNER JOIN dbo.DimContent dContent ON fContent.ContentKey = dContent.ContentKey
                                 INNER JOIN dbo.DimContentType dContentType ON dContent.ContentTypeKey = dContentType.ContentTypeKey
                                 WHERE fContent.CreatedDateKey >= @LastStartDateInt
                                    AND fContent.CreatedDateKey < @LastEndDateInt
                                    AND dContentType.ContentTypeId = '{ContentTypeId}'
                                    AND dContent.IsApproved = 1
                                 GROUP BY fContent.ApplicationKey) {lastColumnName} ON fWiki.ApplicationKey = {lastColumnName}.ApplicationKey
                        LEFT OUTER JOIN 
                                (SELECT fContent.ApplicationKey, COUNT(fContent.ContentKey)  AS {previousColumnName}
                                 FROM dbo.FactContent fContent
                                 INNER JOIN dbo.DimContent dContent ON fContent.ContentKey = dContent.ContentKey
                                 INNER JOIN dbo.DimContentType dContentType ON dContent.ContentTypeKey = dContentType.ContentTypeKey
                                 WHERE fContent.CreatedDateKey >= @PreviousStartDateInt
                                    AND fContent.CreatedDateKey < @PreviousEndDateInt
                                    AND dContentType.ContentTypeId = '{ContentTypeId}'
                                    AND dContent.IsApproved = 1
                                 GROUP BY fContent.ApplicationKey) {previousColumnName} ON fWiki.ApplicationKey = {previousColumnName}.ApplicationKey
                   ) AS Results
            WHERE   dbo.{OldSynonym}.ApplicationKey = Results.ApplicationKey";
        }

        /// <summary>
        /// Mirrors UpdateNewPageCountQuery for comments, with one added condition: through
        /// DimApplication and DimApplicationType, the content's own application must be of type
        /// ApplicationTypeId.
        /// </summary>
        private string UpdateNewCommentCountQuery(int daysBack)
        {
            var lastColumnName = daysBack == (int)TrendDays.OneDay ? $"NewCommentCountLast{daysBack}Day" : $"NewCommentCountLast{daysBack}Days";
            var previousColumnName = daysBack == (int)TrendDays.OneDay ? $"NewCommentCountPrevious{daysBack}Day" : $"NewCommentCountPrevious{daysBack}Days";

            return UpdateQueryStart +
                   $@"
            UPDATE  dbo.{OldSynonym}
            SET     {lastColumnName} = Results.{lastColumnName},
                    {previousColumnName} = Results.{previousColumnName}
            FROM    (
                        SELECT  fWiki.ApplicationKey, ISNULL({lastColumnName}.{lastColumnName}, 0) AS {lastColumnName}, 
                                ISNULL({previousColumnName}.{previousColumnName}, 0) AS {previousColumnName}
                        FROM    dbo.{OldSynonym} fWiki
                        LEFT OUTER JOIN 
                                (SELECT fContent.ApplicationKey, COUNT(fContent.ContentKey) AS {lastColumnName}
                                 FROM dbo.FactContent fContent
                                 INNER JOIN dbo.DimContent dContent ON fContent.ContentKey = dContent.ContentKey
                                 INNER JOIN dbo.DimContentType dContentType ON dContent.ContentTypeKey = dContentType.ContentTypeKey
                                 INNER JOIN dbo.DimApplication dApplication ON fContent.ApplicationKey = dApplication.ApplicationKey
                                 INNER JOIN dbo.DimApplicationType dApplicationType ON dApplication.ApplicationTypeKey = dApplicationType.ApplicationTypeKey
                                 WHERE fContent.CreatedDateKey >= @LastStartDateInt
                                    AND fContent.CreatedDateKey < @LastEndDateInt
                                    AND dContentType.ContentTypeId = '{CommentContentTypeId}'
                                    AND dContent.IsApproved = 1
                                    AND dApplicationType.ApplicationTypeId = '{ApplicationTypeId}'
                                 GROUP BY fContent.ApplicationKey) {lastColumnName} ON fWiki.ApplicationKey = {lastColumnName}.ApplicationKey
                        LEFT OUTER JOIN 
                                (SELECT fContent.ApplicationKey, COUNT(fContent.ContentKey)  AS {previousColumnName}
                                 FROM dbo.FactContent fContent
                                 INNER JOIN dbo.DimContent dContent ON fContent.ContentKey = dContent.ContentKey
                                 INNER JOIN dbo.DimContentType dContentType ON dContent.ContentTypeKey = dContentType.ContentTypeKey
                                 INNER JOIN dbo.DimApplication dApplication ON fContent.ApplicationKey = dApplication.ApplicationKey
                                 INNER JOIN dbo.DimApplicationType dApplicationType ON dApplication.ApplicationTypeKey = dApplicationType.ApplicationTypeKey
                                 WHERE fContent.CreatedDateKey >= @PreviousStartDateInt
                                    AND fContent.CreatedDateKey < @PreviousEndDateInt
                                    AND dContentType.ContentTypeId = '{CommentContentTypeId}'
                                    AND dContent.IsApproved = 1
                                    AND dApplicationType.ApplicationTypeId = '{ApplicationTypeId}'
                                 GROUP BY fContent.ApplicationKey) {previousColumnName} ON fWiki.ApplicationKey = {previousColumnName}.ApplicationKey
                   ) AS Results
            WHERE   dbo.{OldSynonym}.ApplicationKey = Results.ApplicationKey";
        }

        /// <summary>
        /// Static initializers run in textual order, so this field must stay below
        /// ApplicationTypeId or it would interpolate Guid.Empty. Counts and the NUMERIC(9,4) trend
        /// columns start at zero. The UpdateQueries later set the totals and the Last/Previous
        /// counts, and nothing in this class writes the trend columns.
        /// </summary>
        private static readonly string PopulateTableQuery = $@"
            SELECT dApplication.ApplicationKey,
                   fApplication.ContainerKey,
                   fApplication.CreatedUserKey,
                   fApplication.CreatedDateUtc,
                   fApplication.CreatedDateKey,
                   fApplication.CreatedTimeOfDayKey,
                   0 AS TotalPageCount,
                   0 AS TotalCommentCount,
                   0 AS NewPageCountLast1Day,
                   0 AS NewPageCountPrevious1Day,
                   CAST(0.00 AS NUMERIC(9,4)) AS NewPageCount1DayTrend,
                   0 AS NewPageCountLast3Days,
                   0 AS NewPageCountPrevious3Days,
                   CAST(0.00 AS NUMERIC(9,4)) AS NewPageCount3DayTrend,
                   0 AS NewPageCountLast7Days,
                   0 AS NewPageCountPrevious7Days,
                   CAST(0.00 AS NUMERIC(9,4)) AS NewPageCount7DayTrend,
                   0 AS NewPageCountLast30Days,
                   0 AS NewPageCountPrevious30Days,
                   CAST(0.00 AS NUMERIC(9,4)) AS NewPageCount30DayTrend,
                   0 AS NewPageCountLast90Days,
                   0 AS NewPageCountPrevious90Days,
                   CAST(0.00 AS NUMERIC(9,4)) AS NewPageCount90DayTrend,
                   0 AS NewPageCountLast180Days,
                   0 AS NewPageCountPrevious180Days,
                   CAST(0.00 AS NUMERIC(9,4)) AS NewPageCount180DayTrend,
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
            WHERE dApplicationType.ApplicationTypeId = '{ApplicationTypeId}'";
    }
} 
