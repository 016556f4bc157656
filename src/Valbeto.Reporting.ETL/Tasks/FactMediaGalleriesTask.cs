/*
 * Builds the media gallery fact summary for each application whose type matches ApplicationTypeId.
 * The populate query returns those applications from DimApplication and FactApplication with every
 * count and trend column set to zero. The constructor builds the ordered list of update queries
 * that fill the counts in the table named by OldSynonym. The two all-time totals come first; then,
 * for each TrendDays value, come new-file, new-comment and download queries, each prefixed with
 * UpdateQueryStart so it computes its own last and previous date windows from @DaysBack and
 * @DateTimeOffSet. The offset and index plan come from the shared Batch instance.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Serilog;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    /// <summary>
    /// Populate the [FactMediaGallery] table of the CC reporting database
    /// </summary>
    public sealed class FactMediaGalleriesTask : FactSummaryTask
    {
        /// <summary>
        /// Static and built once: the Guid from ApplicationTypeId is written into the SQL text as a
        /// quoted hyphenated string, so the query takes no parameters. CAST keeps each trend column
        /// at NUMERIC(9,4) instead of the narrow type SQL Server infers for the literal 0.00.
        /// </summary>
        private static readonly string PopulateTableQuery =
            $@"
            SELECT dApplication.ApplicationKey,
                   fApplication.ContainerKey,
                   fApplication.CreatedUserKey,
                   fApplication.CreatedDateUtc,
                   fApplication.CreatedDateKey,
                   fApplication.CreatedTimeOfDayKey,
                   0 AS TotalFileCount,
                   0 AS TotalCommentCount,
                   0 AS NewFileCountLast1Day,
                   0 AS NewFileCountPrevious1Day,
                   CAST(0.00 AS NUMERIC(9,4)) AS NewFileCount1DayTrend,
                   0 AS NewFileCountLast3Days,
                   0 AS NewFileCountPrevious3Days,
                   CAST(0.00 AS NUMERIC(9,4)) AS NewFileCount3DayTrend,
                   0 AS NewFileCountLast7Days,
                   0 AS NewFileCountPrevious7Days,
                   CAST(0.00 AS NUMERIC(9,4)) AS NewFileCount7DayTrend,
                   0 AS NewFileCountLast30Days,
                   0 AS NewFileCountPrevious30Days,
                   CAST(0.00 AS NUMERIC(9,4)) AS NewFileCount30DayTrend,
                   0 AS NewFileCountLast90Days,
                   0 AS NewFileCountPrevious90Days,
                   CAST(0.00 AS NUMERIC(9,4)) AS NewFileCount90DayTrend,
                   0 AS NewFileCountLast180Days,
                   0 AS NewFileCountPrevious180Days,
                   CAST(0.00 AS NUMERIC(9,4)) AS NewFileCount180DayTrend,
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
                   CAST(0.00 AS NUMERIC(9,4)) AS NewCommentCount180DayTrend,
                   0 AS DownloadCountLast1Day,
                   0 AS DownloadCountPrevious1Day,
                   CAST(0.00 AS NUMERIC(9,4)) AS DownloadCount1DayTrend,
                   0 AS DownloadCountLast3Days,
                   0 AS DownloadCountPrevious3Days,
                   CAST(0.00 AS NUMERIC(9,4)) AS DownloadCount3DayTrend,
                   0 AS DownloadCountLast7Days,
                   0 AS DownloadCountPrevious7Days,
                   CAST(0.00 AS NUMERIC(9,4)) AS DownloadCount7DayTrend,
                   0 AS DownloadCountLast30Days,
                   0 AS DownloadCountPrevious30Days,
                   CAST(0.00 AS NUMERIC(9,4)) AS DownloadCount30DayTrend,
                   0 AS DownloadCountLast90Days,
                   0 AS DownloadCountPrevious90Days,
                   CAST(0.00 AS NUMERIC(9,4)) AS DownloadCount90DayTrend,
                   0 AS DownloadCountLast180Days,
                   0 AS DownloadCountPrevious180Days,
                   CAST(0.00 AS NUMERIC(9,4)) AS DownloadCount180DayTrend
            FROM dbo.DimApplication dApplication
            INNER JOIN dbo.FactApplication fApplication ON dApplication.ApplicationKey = fApplication.ApplicationKey
            INNER JOIN dbo.DimApplicationType dApplicationType ON dApplication.ApplicationTypeKey = dApplicationType.ApplicationTypeKey
            WHERE dApplicationType.ApplicationTypeId = '{ApplicationTypeId}'";

        /// <summary>
        /// Selects the application type counted as a media gallery; it filters the populate query
        /// and the comment and download counts.
        /// </summary>
        private static Guid ApplicationTypeId => new Guid("A0753CFB-923B-4975-AD2A-42E5282A6D5D");

        /// <summary>
        /// Content type of gallery files, used by the total file count and the new file counts.
        /// </summary>
        private static Guid ContentTypeId => new Guid("08CA0DA0-E017-4A80-9832-476C74D4F174");

        /// <summary>
        /// Content type of comments, used by the total comment count and the new comment counts.
        /// </summary>
        private static Guid CommentContentTypeId => new Guid("9262536B-49A3-4494-802F-04DFF10424ED");

        private const string UpdateQueryStart =
            @"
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

        /// <summary>
        /// Chains to the other constructor rather than to the base, so the update query list is
        /// built whichever constructor is used.
        /// </summary>
        public FactMediaGalleriesTask() : this(new SqlDataProvider())
        {
        }

        public FactMediaGalleriesTask(SqlDataProvider dataProvider)
            : base(dataProvider)
        {
            // UpdateQueries has no setter, so this is its only assignment. The two totals take no
            // parameters and come first in the list.
            UpdateQueries = new List<Query>
            {
                new Query(
                    Name + "-UpdateTotalFileCountQuery",
                    UpdateTotalFileCountQuery(),
                    new List<SqlParameter>()),
                new Query(
                    Name + "-UpdateTotalCommentCountQuery",
                    UpdateTotalCommentCountQuery(),
                    new List<SqlParameter>())
            };

            // foreach (int ...) unboxes each TrendDays member to its value, which becomes both
            // @DaysBack and part of the column names. Each value must therefore match a day count
            // that has columns in the populate query (1, 3, 7, 30, 90 or 180), or the update fails
            // on an unknown column.
            var trendDaysValues = Enum.GetValues(typeof(TrendDays));

            // Read once here, so every query built by this instance carries the offset as it was
            // at construction, even if Batch later holds another value.
            var dateTimeOffSet = Batch.Instance().DateTimeOffSet;

            // Adds three queries per trend value, in enum order: new files, new comments,
            // downloads.
            foreach (int trendDaysValue in trendDaysValues)
            {
                // For 7 days the query is named Name-UpdateNewFileCount7DaysQuery; a value of 1
                // also gets the Days suffix here, unlike the column names. Each query gets its own
                // SqlParameter objects, since one SqlParameter cannot belong to two parameter
                // collections.
                UpdateQueries.Add(
                    new Query(
                        $"{Name}-UpdateNewFileCount{trendDaysValue}DaysQuery",
                        UpdateNewFileCountQuery(trendDaysValue),
                        new List<SqlParameter>
                        {
                            new SqlParameter("@DaysBack", SqlDbType.Int) { Value = trendDaysValue },
                            new SqlParameter("@DateTimeOffSet", SqlDbType.Int) { Value = dateTimeOffSet }
                        }));

                // Takes the same @DaysBack and @DateTimeOffSet values as the file query, so both
                // count over identical windows.
                UpdateQueries.Add(
                    new Query(
                        $"{Name}-UpdateNewCommentCount{trendDaysValue}DaysQuery",
                        UpdateNewCommentCountQuery(trendDaysValue),
                        new List<SqlParameter>
                        {
                            new SqlParameter("@DaysBack", SqlDbType.Int) { Value = trendDaysValue },
                            new SqlParameter("@DateTimeOffSet", SqlDbType.Int) { Value = dateTimeOffSet }
                        }));

                // Download counts use the same windows, but measure them on activity dates rather
                // than content creation dates.
                UpdateQueries.Add(
                    new Query(
                        $"{Name}-UpdateDownloadCount{trendDaysValue}DaysQuery",
                        UpdateDownloadCountQuery(trendDaysValue),
                        new List<SqlParameter>
                        {
                            new SqlParameter("@DaysBack", SqlDbType.Int) { Value = trendDaysValue },
                            new SqlParameter("@DateTimeOffSet", SqlDbType.Int) { Value = dateTimeOffSet }
                        }));
            }
        }

        /// <summary>
        /// Declared to run after FactForumThreadsTask, named with nameof.
        /// </summary>
        public override IReadOnlyCollection<string> DependsOn => new[] { nameof(FactForumThreadsTask) };

        /// <summary>
        /// Read from the Batch singleton on every access rather than cached.
        /// </summary>
        protected override short IndexPlan => Batch.Instance().IndexPlan;

        protected override string CurrentSynonym => "FactMediaGallery";

        /// <summary>
        /// Every update query here writes to this name, dbo.FactMediaGalleryOld, through
        /// OldSynonym.
        /// </summary>
        protected override string OldSynonym => "FactMediaGalleryOld";

        /// <summary>
        /// Get-only, so the list is set only in the constructor.
        /// </summary>
        protected sealed override IList<Query> UpdateQueries { get; }

        /// <summary>
        /// The SQL has its Guid baked in, so the parameter list is empty.
        /// </summary>
        protected override Query PopulateQuery => new Query(
            Name + "-PopulateQuery",
            PopulateTableQuery,
            new List<SqlParameter>());

        /// <summary>
        /// Sets each gallery row's TotalFileCount to the number of approved contents of type
        /// ContentTypeId in that application, over all dates. The UPDATE has no WHERE, so every row
        /// of the table is rewritten, and a gallery with no files gets 0 from COUNT(*).
        /// </summary>
        private string UpdateTotalFileCountQuery()
        {
            return
                $@"
            UPDATE fMediaGallery
            SET TotalFileCount = ISNULL((SELECT COUNT(*)
                                    FROM dbo.FactContent fContent
                                    INNER JOIN dbo.DimContent dContent ON fContent.ContentKey = dContent.ContentKey
                                    INNER JOIN dbo.DimContentType dContentType ON dContent.ContentTypeKey = dContentType.ContentTypeKey
                                    WHERE dContent.IsApproved = 1 AND dContentType.ContentTypeId = '{ContentTypeId}' 
                                        AND fContent.ApplicationKey = fMediaGallery.ApplicationKey), 0)
            FROM dbo.{OldSynonym} fMediaGallery
                                    ";
        }

        /// <summary>
        /// Same shape as the file total, but counts approved comments of type CommentContentTypeId;
        /// the ApplicationKey match alone limits them to gallery applications.
        /// </summary>
        private string UpdateTotalCommentCountQuery()
        {
            return
                $@"
            UPDATE fMediaGallery
            SET TotalCommentCount = ISNULL((SELECT COUNT(*)
                                    FROM dbo.FactContent fContent
                                    INNER JOIN dbo.DimContent dContent ON fContent.ContentKey = dContent.ContentKey
                                    INNER JOIN dbo.DimContentType dContentType ON dContent.ContentTypeKey = dContentType.ContentTypeKey
                                    WHERE dContent.IsApproved = 1 AND dContentType.ContentTypeId = '{CommentContentTypeId}'
                                        AND fContent.ApplicationKey = fMediaGallery.ApplicationKey), 0)
            FROM dbo.{OldSynonym} fMediaGallery
                                    ";
        }

        /// <summary>
        /// Builds the update for one window pair of new approved files, counted by CreatedDateKey.
        /// </summary>
        private string UpdateNewFileCountQuery(int daysBack)
        {
            // Only the one-day value takes the singular suffix: 1 gives NewFileCountLast1Day and
            // 30 gives NewFileCountLast30Days, matching the populate query columns.
            var lastColumnName = daysBack == (int)TrendDays.OneDay
                ? $"NewFileCountLast{daysBack}Day"
                : $"NewFileCountLast{daysBack}Days";

            // The previous-window column follows the same suffix rule, so 1 gives
            // NewFileCountPrevious1Day.
            var previousColumnName = daysBack == (int)TrendDays.OneDay
                ? $"NewFileCountPrevious{daysBack}Day"
                : $"NewFileCountPrevious{daysBack}Days";

            // The derived table starts from every gallery row, and the LEFT JOINs with ISNULL turn
            // a window with no files into 0, so counts from an earlier run are overwritten rather
            // than kept. Each grouped subquery is aliased with its column name, so
            // Results.{lastColumnName} reads the count for that window. With 7 days, a file
            // created on day D-3 counts in Last7Days and one created on D-10 counts in
            // Previous7Days.
            return UpdateQueryStart +
                   $@"
            UPDATE  dbo.{OldSynonym}
            SET     {lastColumnName} = Results.{lastColumnName},
                    {previousColumnName} = Results.{previousColumnName}
            FROM    (
                        SELECT  fGallery.ApplicationKey, ISNULL({lastColumnName}.{lastColumnName}, 0) AS {lastColumnName}, 
                                ISNULL({previousColumnName}.{previousColumnName}, 0) AS {previousColumnName}
                        FROM    dbo.{OldSynonym} fGallery
                        LEFT OUTER JOIN 
                                (SELECT fContent.ApplicationKey, COUNT(fContent.ContentKey) AS {lastColumnName}
                                 FROM dbo.FactContent fContent
                                 INNER JOIN dbo.DimContent dContent ON fContent.ContentKey = dContent.ContentKey
                                 INNER JOIN dbo.DimContentType dContentType ON dContent.ContentTypeKey = dContentType.ContentTypeKey
                                 WHERE fContent.CreatedDateKey >= @LastStartDateInt
                                    AND fContent.CreatedDateKey < @LastEndDateInt
                                    AND dContentType.ContentTypeId = '{ContentTypeId}'
                                    AND dContent.IsApproved = 1
                                 GROUP BY fContent.ApplicationKey) {lastColumnName} ON fGallery.ApplicationKey = {lastColumnName}.ApplicationKey
                        LEFT OUTER JOIN 
                                (SELECT fContent.ApplicationKey, COUNT(fContent.ContentKey)  AS {previousColumnName}
                                 FROM dbo.FactContent fContent
                                 INNER JOIN dbo.DimContent dContent ON fContent.ContentKey = dContent.ContentKey
                                 INNER JOIN dbo.DimContentType dContentType ON dContent.ContentTypeKey = dContentType.ContentTypeKey
                                 WHERE fContent.CreatedDateKey >= @PreviousStartDateInt
                                    AND fContent.CreatedDateKey < @PreviousEndDateInt
                                    AND dContentType.ContentTypeId = '{ContentTypeId}'
                                    AND dContent.IsApproved = 1
                                 GROUP BY fContent.ApplicationKey) {previousColumnName} ON fGallery.ApplicationKey = {previousColumnName}.ApplicationKey
                   ) AS Results
            WHERE   dbo.{OldSynonym}.ApplicationKey = Results.ApplicationKey";
        }

        /// <summary>
        /// Counts approved comments instead of files, and also requires the content's application
        /// to be of the gallery type.
        /// </summary>
        private string UpdateNewCommentCountQuery(int daysBack)
        {
            // The singular suffix is used only for one day, as with the file columns.
            var lastColumnName = daysBack == (int)TrendDays.OneDay
                ? $"NewCommentCountLast{daysBack}Day"
                : $"NewCommentCountLast{daysBack}Days";

            var previousColumnName = daysBack == (int)TrendDays.OneDay
                ? $"NewCommentCountPrevious{daysBack}Day"
                : $"NewCommentCountPrevious{daysBack}Days";

            // Apart from the extra DimApplication and DimApplicationType joins, the windows, zero
            // filling and ApplicationKey matching are those of the file query.
            return UpdateQueryStart +
                   $@"
            UPDATE  dbo.{OldSynonym}
            SET     {lastColumnName} = Results.{lastColumnName},
                    {previousColumnName} = Results.{previousColumnName}
            FROM    (
                        SELECT  fGallery.ApplicationKey, ISNULL({lastColumnName}.{lastColumnName}, 0) AS {lastColumnName}, 
                                ISNULL({previousColumnName}.{previousColumnName}, 0) AS {previousColumnName}
                        FROM    dbo.{OldSynonym} fGallery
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
                                 GROUP BY fContent.ApplicationKey) {lastColumnName} ON fGallery.ApplicationKey = {lastColumnName}.ApplicationKey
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
                                 GROUP BY fContent.ApplicationKey) {previousColumnName} ON fGallery.ApplicationKey = {previousColumnName}.ApplicationKey
                   ) AS Results
            WHERE   dbo.{OldSynonym}.ApplicationKey = Results.ApplicationKey";
        }

        /// <summary>
        /// Counts 'File download' activities per gallery application, attributed through each
        /// activity's PrimaryContentKey and windowed on ActivityDateKey. Content of any type is
        /// counted, since the DimContentType join only requires a matching type row.
        /// </summary>
        private string UpdateDownloadCountQuery(int daysBack)
        {
            // Same singular rule: 1 gives DownloadCountLast1Day.
            var lastColumnName = daysBack == (int)TrendDays.OneDay
                ? $"DownloadCountLast{daysBack}Day"
                : $"DownloadCountLast{daysBack}Days";

            var previousColumnName = daysBack == (int)TrendDays.OneDay
                ? $"DownloadCountPrevious{daysBack}Day"
                : $"DownloadCountPrevious{daysBack}Days";

            // An activity whose primary content is unapproved, or whose application is not a
            // gallery, is left out of both windows. Galleries with no downloads get 0 through
            // ISNULL.
            return UpdateQueryStart +
                   $@"
            UPDATE  dbo.{OldSynonym}
            SET     {lastColumnName} = Results.{lastColumnName},
                    {previousColumnName} = Results.{previousColumnName}
            FROM    (
                        SELECT  fGallery.ApplicationKey, ISNULL({lastColumnName}.{lastColumnName}, 0) AS {lastColumnName}, 
                                ISNULL({previousColumnName}.{previousColumnName}, 0) AS {previousColumnName}
                        FROM    dbo.{OldSynonym} fGallery
                        LEFT OUTER JOIN 
                                (SELECT fContent.ApplicationKey, COUNT(fUserActivity.ActivityKey) AS {lastColumnName}
                                 FROM dbo.FactUserActivity fUserActivity
                                 INNER JOIN dbo.FactContent fContent ON fUserActivity.PrimaryContentKey = fContent.ContentKey
                                 INNER JOIN dbo.DimContent dContent ON fContent.ContentKey = dContent.ContentKey
                                 INNER JOIN dbo.DimContentType dContentType ON dContent.ContentTypeKey = dContentType.ContentTypeKey
                                 INNER JOIN dbo.DimApplication dApplication ON fContent.ApplicationKey = dApplication.ApplicationKey
                                 INNER JOIN dbo.DimApplicationType dApplicationType ON dApplication.ApplicationTypeKey = dApplicationType.ApplicationTypeKey
                                 INNER JOIN dbo.DimActivityType dActivityType ON fUserActivity.ActivityTypeKey = dActivityType.ActivityTypeKey
                                 WHERE fUserActivity.ActivityDateKey >= @LastStartDateInt
                                    AND fUserActivity.ActivityDateKey < @LastEndDateInt
                                    AND dContent.IsApproved = 1
                                    AND dApplicationType.ApplicationTypeId = '{ApplicationTypeId}'
                                    AND dActivityType.ActivityType = 'File download'
                                 GROUP BY fContent.ApplicationKey) {lastColumnName} ON fGallery.ApplicationKey = {lastColumnName}.ApplicationKey
                        LEFT OUTER JOIN 
                                (SELECT fContent.ApplicationKey, COUNT(fContent.ContentKey)  AS {previousColumnName}
                                 FROM dbo.FactUserActivity fUserActivity
                                 INNER JOIN dbo.FactContent fContent ON fUserActivity.PrimaryContentKey = fContent.ContentKey
                                 INNER JOIN dbo.DimContent dContent ON fContent.ContentKey = dContent.ContentKey
                                 INNER JOIN dbo.DimContentType dContentType ON dContent.ContentTypeKey = dContentType.ContentTypeKey
                                 INNER JOIN dbo.DimApplication dApplication ON fContent.ApplicationKey = dApplication.ApplicationKey
                                 INNER JOIN dbo.DimApplicationType dApplicationType ON dApplication.ApplicationTypeKey = dApplicationType.ApplicationTypeKey
                                 INNER JOIN dbo.DimActivityType dActivityType ON fUserActivity.ActivityTypeKey = dActivityType.ActivityTypeKey
                                 WHERE fUserActivity.ActivityDateKey >= @PreviousStartDateInt
                                    AND fUserActivity.ActivityDateKey < @PreviousEndDateInt
                                    AND dContent.IsApproved = 1
                                    AND dApplicationType.ApplicationTypeId = '{ApplicationTypeId}'
                                    AND dActivityType.ActivityType = 'File download'
                                 GROUP BY fContent.ApplicationKey) {previousColumnName} ON fGallery.ApplicationKey = {previousColumnName}.ApplicationKey
                   ) AS Results
            WHERE   dbo.{OldSynonym}.ApplicationKey = Results.ApplicationKey";
        }
    }
}
