/*
 * Builds the SQL for a per-forum reporting table. One query selects each application of the forum
 * type and seeds its metric columns with zeros or NULLs. A list of UPDATE statements then fills
 * those columns in the table named by OldSynonym. The constructor assembles that list once: two
 * all-time totals first, then, for every TrendDays value, counts, reply rates, average reply times
 * and distinct-author counts for a Last window and an equally long Previous window. Every windowed
 * statement starts with UpdateQueryStart, which turns @DaysBack and @DateTimeOffSet into yyyymmdd
 * integer bounds, and the rate statements divide by thread-count columns that earlier statements
 * in the list write.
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
    /// Supplies the base task with synonym names, a populate query and an ordered update list. All
    /// of these are fixed once the constructor finishes, except IndexPlan, which asks Batch on
    /// every read, and PopulateQuery, which wraps the same static SQL in a new Query object on
    /// every read.
    /// </summary>
    public sealed class FactForumsTask : FactSummaryTask
    {
        /// <summary>
        /// Creates its own SqlDataProvider and defers to the main constructor, so the update list
        /// is built the same way whichever constructor is used.
        /// </summary>
        public FactForumsTask() : this(new SqlDataProvider())
        {
        }

        public FactForumsTask(SqlDataProvider dataProvider) : base(dataProvider)
        {
            // Each instance gets a fresh list, and nothing else in this class adds to it or
            // removes from it. The order of the Add calls below is therefore the order in which
            // the statements appear to whoever runs them.
            UpdateQueries = new List<Query>();
            // The all-time totals use no date variables. They get an empty parameter list and no
            // UpdateQueryStart prefix, and they count every approved thread for a forum, whatever
            // its creation date.
            UpdateQueries.Add(new Query(Name + "-UpdateTotalThreadCountQuery", UpdateTotalThreadCountQuery(), new List<SqlParameter>()));
            // Same as the thread total, but counts approved reply content for each forum across
            // all dates.
            UpdateQueries.Add(new Query(Name + "-UpdateTotalReplyCountQuery", UpdateTotalReplyCountQuery(), new List<SqlParameter>()));
            // Enum.GetValues returns the members sorted by numeric value, so the loop visits
            // windows from shortest to longest. Each boxed member is unboxed to int by the typed
            // foreach variable, which works because the value is used as an int day count
            // throughout.
            var trendDays = Enum.GetValues(typeof(TrendDays));
            // The offset is read once here, so every windowed query built by this instance carries
            // the value current at construction, not at execution. UpdateQueryStart adds it as
            // minutes to GETUTCDATE before taking the date.
            var dateTimeOffSet = Batch.Instance().DateTimeOffSet;
            // Each pass adds fourteen windowed statements for this window, plus nine capped-rate
            // statements when the window is at least as long as ThirtyDays. The member's numeric
            // value is passed as @DaysBack and embedded in column names, so the values act as day
            // counts.
            foreach (int trendDay in trendDays)
            {
                // The thread count for a window must be added before that window's rate
                // statements, because the rates divide by the NewThreadCount columns this
                // statement writes. If it ran after them, the rates would divide by the seeded 0
                // from PopulateTableQuery, which NULLIF turns into a rate of 0.
                UpdateQueries.Add(new Query(string.Format("{0}-UpdateNewThreadCount{1}DaysQuery", Name, trendDay), UpdateNewThreadCountQuery(trendDay), new List<SqlParameter>
                {
                    new SqlParameter("@DaysBack", SqlDbType.Int){ Value = trendDay},
                    new SqlParameter("@DateTimeOffSet", SqlDbType.Int){ Value = dateTimeOffSet }
                }));
                // Same two-window count as the thread statement, filtered to reply content. It
                // writes the NewReplyCount Last and Previous columns for this window.
                UpdateQueries.Add(new Query(string.Format("{0}-UpdateNewReplyCount{1}DaysQuery", Name, trendDay), UpdateNewReplyCountQuery(trendDay), new List<SqlParameter>
                {
                    new SqlParameter("@DaysBack", SqlDbType.Int){ Value = trendDay},
                    new SqlParameter("@DateTimeOffSet", SqlDbType.Int){ Value = dateTimeOffSet }
                }));
                // Counts replies flagged IsSuggestedAnswer, windowed by the reply's own creation
                // date, not the thread's.
                UpdateQueries.Add(new Query(string.Format("{0}-UpdateNewSuggestedAnswerCount{1}DaysQuery", Name, trendDay), UpdateNewSuggestedAnswerCountQuery(trendDay), new List<SqlParameter>
                {
                    new SqlParameter("@DaysBack", SqlDbType.Int){ Value = trendDay},
                    new SqlParameter("@DateTimeOffSet", SqlDbType.Int){ Value = dateTimeOffSet }
                }));
                // Counts replies flagged IsVerifiedAnswer and writes the NewAnswerCount columns
                // for this window.
                UpdateQueries.Add(new Query(string.Format("{0}-UpdateNewAnswerCount{1}DaysQuery", Name, trendDay), UpdateNewAnswerCountQuery(trendDay), new List<SqlParameter>
                {
                    new SqlParameter("@DaysBack", SqlDbType.Int){ Value = trendDay},
                    new SqlParameter("@DateTimeOffSet", SqlDbType.Int){ Value = dateTimeOffSet }
                }));
                // A limit of 0 means no cap on reply time. The value is the share of the window's
                // new threads that have any reply from someone other than the originator, written
                // to ResponseRate columns with no 1Day/3Day/7Day infix.
                UpdateQueries.Add(new Query(string.Format("{0}-UpdateResponseRate{1}DaysQuery", Name, trendDay), UpdateResponseRateQuery(trendDay, 0, "response"), new List<SqlParameter>
                {
                    new SqlParameter("@DaysBack", SqlDbType.Int){ Value = trendDay},
                    new SqlParameter("@DateTimeOffSet", SqlDbType.Int){ Value = dateTimeOffSet }
                }));
                // Uncapped share of new threads that have a suggested answer, written to the
                // SuggestedAnswerRate Last and Previous columns.
                UpdateQueries.Add(new Query(string.Format("{0}-UpdateSuggestedAnswerRate{1}DaysQuery", Name, trendDay), UpdateResponseRateQuery(trendDay, 0, "suggestedanswer"), new List<SqlParameter>
                {
                    new SqlParameter("@DaysBack", SqlDbType.Int){ Value = trendDay},
                    new SqlParameter("@DateTimeOffSet", SqlDbType.Int){ Value = dateTimeOffSet }
                }));
                // Uncapped share of new threads that have a verified answer, written to the
                // AnswerRate Last and Previous columns.
                UpdateQueries.Add(new Query(string.Format("{0}-UpdateAnswerRate{1}DaysQuery", Name, trendDay), UpdateResponseRateQuery(trendDay, 0, "answer"), new List<SqlParameter>
                {
                    new SqlParameter("@DaysBack", SqlDbType.Int){ Value = trendDay},
                    new SqlParameter("@DateTimeOffSet", SqlDbType.Int){ Value = dateTimeOffSet }
                }));
                // Averages SecondsToFirstNonOriginatorReply over the window's threads that have
                // such a reply. Threads without one are left out rather than counted as zero
                // seconds.
                UpdateQueries.Add(new Query(string.Format("{0}-UpdateAverageResponseTime{1}DaysQuery", Name, trendDay), UpdateAverageResponseTimeQuery(trendDay, "response"), new List<SqlParameter>
                {
                    new SqlParameter("@DaysBack", SqlDbType.Int){ Value = trendDay},
                    new SqlParameter("@DateTimeOffSet", SqlDbType.Int){ Value = dateTimeOffSet }
                }));
                // Same average over SecondsToFirstSuggestedAnswer, restricted to threads with
                // HasSuggestedAnswer set.
                UpdateQueries.Add(new Query(string.Format("{0}-UpdateAverageSuggestedAnswerResponseTime{1}DaysQuery", Name, trendDay), UpdateAverageResponseTimeQuery(trendDay, "suggestedanswer"), new List<SqlParameter>
                {
                    new SqlParameter("@DaysBack", SqlDbType.Int){ Value = trendDay},
                    new SqlParameter("@DateTimeOffSet", SqlDbType.Int){ Value = dateTimeOffSet }
                }));
                // Same average over SecondsToFirstVerifiedAnswer, restricted to threads with
                // HasVerifiedAnswer set, written to the AverageAnswerTime columns.
                UpdateQueries.Add(new Query(string.Format("{0}-UpdateAverageAnswerResponseTime{1}DaysQuery", Name, trendDay), UpdateAverageResponseTimeQuery(trendDay, "answer"), new List<SqlParameter>
                {
                    new SqlParameter("@DaysBack", SqlDbType.Int){ Value = trendDay},
                    new SqlParameter("@DateTimeOffSet", SqlDbType.Int){ Value = dateTimeOffSet }
                }));
                // Distinct thread creators per forum in each window, taken from
                // FactContent.CreatedUserKey of approved thread content.
                UpdateQueries.Add(new Query(string.Format("{0}-UpdateThreadAuthorCount{1}DaysQuery", Name, trendDay), UpdateThreadAuthorCountQuery(trendDay), new List<SqlParameter>
                {
                    new SqlParameter("@DaysBack", SqlDbType.Int){ Value = trendDay},
                    new SqlParameter("@DateTimeOffSet", SqlDbType.Int){ Value = dateTimeOffSet }
                }));
                // Distinct authors of replies flagged IsNonOriginatorReply. The author key comes
                // from FactForumThreadReply.CreatedUserKey, and the result is written to the
                // ReplyAuthorCount columns.
                UpdateQueries.Add(new Query(string.Format("{0}-UpdateReplyAuthorCount{1}DaysQuery", Name, trendDay), UpdateReplyAuthorCountQuery(trendDay, "response"), new List<SqlParameter>
                {
                    new SqlParameter("@DaysBack", SqlDbType.Int){ Value = trendDay},
                    new SqlParameter("@DateTimeOffSet", SqlDbType.Int){ Value = dateTimeOffSet }
                }));
                // Distinct authors of replies flagged IsSuggestedAnswer, written to the
                // SuggestedAnswerAuthorCount columns.
                UpdateQueries.Add(new Query(string.Format("{0}-UpdateSuggestedAnswerAuthorCount{1}DaysQuery", Name, trendDay), UpdateReplyAuthorCountQuery(trendDay, "suggestedanswer"), new List<SqlParameter>
                {
                    new SqlParameter("@DaysBack", SqlDbType.Int){ Value = trendDay},
                    new SqlParameter("@DateTimeOffSet", SqlDbType.Int){ Value = dateTimeOffSet }
                }));
                // Distinct authors of replies flagged IsVerifiedAnswer; the "answer" type maps to
                // the AnswerAuthorCount columns.
                UpdateQueries.Add(new Query(string.Format("{0}-UpdateVerifiedAnswerAuthorCount{1}DaysQuery", Name, trendDay), UpdateReplyAuthorCountQuery(trendDay, "answer"), new List<SqlParameter>
                {
                    new SqlParameter("@DaysBack", SqlDbType.Int){ Value = trendDay},
                    new SqlParameter("@DateTimeOffSet", SqlDbType.Int){ Value = dateTimeOffSet }
                }));
                // Capped rates are added only for windows at least as long as ThirtyDays.
                // PopulateTableQuery declares the 1Day, 3Day and 7Day capped columns only for the
                // 30, 90 and 180 day windows, so shorter windows would name columns the table does
                // not have.
                if (trendDay >= (int)TrendDays.ThirtyDays)
                {
                    // OneDay's value selects the 86400-second cap. This counts threads whose first
                    // non-originator reply came within one day and writes e.g.
                    // ResponseRate1DayLast30Days and ResponseRate1DayPrevious30Days.
                    UpdateQueries.Add(new Query(string.Format("{0}-UpdateResponseRate{1}DaysQuery", Name, trendDay), UpdateResponseRateQuery(trendDay, (int)TrendDays.OneDay, "response"), new List<SqlParameter>
                    {
                        new SqlParameter("@DaysBack", SqlDbType.Int){ Value = trendDay},
                        new SqlParameter("@DateTimeOffSet", SqlDbType.Int){ Value = dateTimeOffSet }
                    }));
                    // One-day cap applied to SecondsToFirstSuggestedAnswer, writing the
                    // SuggestedAnswerRate1Day Last and Previous columns for this window.
                    UpdateQueries.Add(new Query(string.Format("{0}-UpdateSuggestedAnswerRate{1}DaysQuery", Name, trendDay), UpdateResponseRateQuery(trendDay, (int)TrendDays.OneDay, "suggestedanswer"), new List<SqlParameter>
                    {
                        new SqlParameter("@DaysBack", SqlDbType.Int){ Value = trendDay},
                        new SqlParameter("@DateTimeOffSet", SqlDbType.Int){ Value = dateTimeOffSet }
                    }));
                    // One-day cap applied to SecondsToFirstVerifiedAnswer, writing the
                    // AnswerRate1Day columns for this window.
                    UpdateQueries.Add(new Query(string.Format("{0}-UpdateAnswerRate{1}DaysQuery", Name, trendDay), UpdateResponseRateQuery(trendDay, (int)TrendDays.OneDay, "answer"), new List<SqlParameter>
                    {
                        new SqlParameter("@DaysBack", SqlDbType.Int){ Value = trendDay},
                        new SqlParameter("@DateTimeOffSet", SqlDbType.Int){ Value = dateTimeOffSet }
                    }));
                    // ThreeDays' value selects the 259200-second cap for the non-originator reply
                    // rate, writing the ResponseRate3Day columns.
                    UpdateQueries.Add(new Query(string.Format("{0}-UpdateResponseRate{1}DaysQuery", Name, trendDay), UpdateResponseRateQuery(trendDay, (int)TrendDays.ThreeDays, "response"), new List<SqlParameter>
                    {
                        new SqlParameter("@DaysBack", SqlDbType.Int){ Value = trendDay},
                        new SqlParameter("@DateTimeOffSet", SqlDbType.Int){ Value = dateTimeOffSet }
                    }));
                    // Three-day cap on the suggested-answer rate, writing the
                    // SuggestedAnswerRate3Day columns.
                    UpdateQueries.Add(new Query(string.Format("{0}-UpdateSuggestedAnswerRate{1}DaysQuery", Name, trendDay), UpdateResponseRateQuery(trendDay, (int)TrendDays.ThreeDays, "suggestedanswer"), new List<SqlParameter>
                    {
                        new SqlParameter("@DaysBack", SqlDbType.Int){ Value = trendDay},
                        new SqlParameter("@DateTimeOffSet", SqlDbType.Int){ Value = dateTimeOffSet }
                    }));
                    // Three-day cap on the verified-answer rate, writing the AnswerRate3Day
                    // columns.
                    UpdateQueries.Add(new Query(string.Format("{0}-UpdateAnswerRate{1}DaysQuery", Name, trendDay), UpdateResponseRateQuery(trendDay, (int)TrendDays.ThreeDays, "answer"), new List<SqlParameter>
                    {
                        new SqlParameter("@DaysBack", SqlDbType.Int){ Value = trendDay},
                        new SqlParameter("@DateTimeOffSet", SqlDbType.Int){ Value = dateTimeOffSet }
                    }));
                    // SevenDays' value selects the 604800-second cap for the non-originator reply
                    // rate, writing the ResponseRate7Day columns.
                    UpdateQueries.Add(new Query(string.Format("{0}-UpdateResponseRate{1}DaysQuery", Name, trendDay), UpdateResponseRateQuery(trendDay, (int)TrendDays.SevenDays, "response"), new List<SqlParameter>
                    {
                        new SqlParameter("@DaysBack", SqlDbType.Int){ Value = trendDay},
                        new SqlParameter("@DateTimeOffSet", SqlDbType.Int){ Value = dateTimeOffSet }
                    }));
                    // Seven-day cap on the suggested-answer rate, writing the
                    // SuggestedAnswerRate7Day columns.
                    UpdateQueries.Add(new Query(string.Format("{0}-UpdateSuggestedAnswerRate{1}DaysQuery", Name, trendDay), UpdateResponseRateQuery(trendDay, (int)TrendDays.SevenDays, "suggestedanswer"), new List<SqlParameter>
                    {
                        new SqlParameter("@DaysBack", SqlDbType.Int){ Value = trendDay},
                        new SqlParameter("@DateTimeOffSet", SqlDbType.Int){ Value = dateTimeOffSet }
                    }));
                    // Seven-day cap on the verified-answer rate, writing the AnswerRate7Day
                    // columns. Like every capped rate, it divides by the uncapped NewThreadCount
                    // for the same window.
                    UpdateQueries.Add(new Query(string.Format("{0}-UpdateAnswerRate{1}DaysQuery", Name, trendDay), UpdateResponseRateQuery(trendDay, (int)TrendDays.SevenDays, "answer"), new List<SqlParameter>
                    {
                        new SqlParameter("@DaysBack", SqlDbType.Int){ Value = trendDay},
                        new SqlParameter("@DateTimeOffSet", SqlDbType.Int){ Value = dateTimeOffSet }
                    }));
                }
            }
        }

        /// <summary>
        /// Compared as quoted text with DimApplicationType.ApplicationTypeId in PopulateTableQuery,
        /// so only applications of this type get a row. Static initializers run in textual order,
        /// so this field is assigned before PopulateTableQuery formats it; moving
        /// PopulateTableQuery above it would format the field before assignment.
        /// </summary>
        private static readonly Guid ApplicationTypeId = new Guid("48F9BAD6-9756-4845-AB98-382808C7BCED"); //forum
        /// <summary>
        /// Formatted into SQL with Guid's default hyphenated text and wrapped in quotes. It is the
        /// content filter for the totals, new-thread counts, every rate and average statement, and
        /// the thread-author counts.
        /// </summary>
        private static readonly Guid ThreadContentTypeId = new Guid("46448885-D0E6-4133-BBFB-F0CD7B0FD6F7");
        /// <summary>
        /// Reply content filter for the reply total, the reply, suggested-answer and answer counts,
        /// and all three reply-author variants.
        /// </summary>
        private static readonly Guid ReplyContentTypeId = new Guid("F586769B-0822-468A-B7F3-A94D480ED9B0");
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

        /// <summary>
        /// The rate and average statements join FactForumThread, and the answer counts and
        /// reply-author counts join FactForumThreadReply. This task names FactForumThreadsTask as
        /// the task it depends on.
        /// </summary>
        public override IReadOnlyCollection<string> DependsOn => new[] { "FactForumThreadsTask" };

        /// <summary>
        /// Read through Batch on each access instead of being captured like the offset in the
        /// constructor.
        /// </summary>
        protected override short IndexPlan => Batch.Instance().IndexPlan;

        /// <summary>
        /// Name handed to the base task as the current synonym. No statement in this class writes
        /// through it.
        /// </summary>
        protected override string CurrentSynonym => "FactForum";

        /// <summary>
        /// Spliced into every update twice: as the table being updated and as the source of the
        /// forum rows whose ApplicationKey values drive each windowed subquery.
        /// </summary>
        protected override string OldSynonym => "FactForumOld";

        /// <summary>
        /// Declared with only a getter, so this class's constructor is the single place it is set;
        /// the list object itself stays mutable.
        /// </summary>
        protected sealed override IList<Query> UpdateQueries { get; }

        /// <summary>
        /// Needs no parameters, because the only variable part, ApplicationTypeId, is already
        /// formatted into the static text.
        /// </summary>
        protected override Query PopulateQuery => new Query(Name + "-PopulateQuery", PopulateTableQuery, new List<SqlParameter>());

        /// <summary>
        /// Uses a correlated subquery per forum row. For each row of OldSynonym it counts approved
        /// thread content whose ApplicationKey matches, across all dates, and a forum with no
        /// threads gets 0.
        /// </summary>
        private string UpdateTotalThreadCountQuery()
        {
            // The UPDATE targets the alias fForum, and the FROM clause binds that alias to
            // OldSynonym. This SQL Server form lets the subquery refer to fForum.ApplicationKey
            // for the row being updated.
            var query = string.Format(@"
            UPDATE fForum
            SET TotalThreadCount = ISNULL((SELECT COUNT(*)
                                    FROM dbo.FactContent fContent
                                    INNER JOIN dbo.DimContent dContent ON fContent.ContentKey = dContent.ContentKey
                                    INNER JOIN dbo.DimContentType dContentType ON dContent.ContentTypeKey = dContentType.ContentTypeKey
                                    WHERE dContent.IsApproved = 1 AND dContentType.ContentTypeId = '{0}' 
                                        AND fContent.ApplicationKey = fForum.ApplicationKey), 0)
            FROM dbo.{1} fForum
                                    ", 
                                    ThreadContentTypeId,
                                    OldSynonym);
            return query;
        }

        /// <summary>
        /// Same correlated count as the thread total, using ReplyContentTypeId and writing
        /// TotalReplyCount.
        /// </summary>
        private string UpdateTotalReplyCountQuery()
        {
            // The UPDATE-by-alias form matches the thread total; only the content type and target
            // column differ.
            var query = string.Format(@"
            UPDATE fForum
            SET TotalReplyCount = ISNULL((SELECT COUNT(*)
                                    FROM dbo.FactContent fContent
                                    INNER JOIN dbo.DimContent dContent ON fContent.ContentKey = dContent.ContentKey
                                    INNER JOIN dbo.DimContentType dContentType ON dContent.ContentTypeKey = dContentType.ContentTypeKey
                                    WHERE dContent.IsApproved = 1 AND dContentType.ContentTypeId = '{0}'
                                        AND fContent.ApplicationKey = fForum.ApplicationKey), 0)
            FROM dbo.{1} fForum
                                    ",
                                    ReplyContentTypeId,
                                    OldSynonym);
            return query;
        }

        /// <summary>
        /// Writes both windows for one day count in a single statement. Each window is a grouped
        /// subquery LEFT JOINed to every forum row, so a forum with no approved threads in a window
        /// gets 0 through ISNULL instead of dropping out of Results. The outer WHERE then matches
        /// Results back to OldSynonym on ApplicationKey.
        /// </summary>
        private string UpdateNewThreadCountQuery(int daysBack)
        {
            //types
            var tempTable = daysBack == (int)TrendDays.OneDay
                ? $"NewThreadCountLast{daysBack}Day"
                : $"NewThreadCountLast{daysBack}Days";
            // The Day/Days suffix rule appears for every column name in this class. When daysBack
            // equals OneDay's value the name ends in 1Day, otherwise e.g. 7Days, matching the
            // spelling PopulateTableQuery uses.
            var tempTablePrevious = daysBack == (int)TrendDays.OneDay
                ? $"NewThreadCountPrevious{daysBack}Day"
                : $"NewThreadCountPrevious{daysBack}Days";

            // One name serves as the SET target, the derived-table alias and the count alias, so
            // the SELECT reads e.g. NewThreadCountLast7Days.NewThreadCountLast7Days. Adding or
            // moving a placeholder means renumbering every later argument to keep the pairs
            // aligned.
            var query = UpdateQueryStart +
            string.Format(@"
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
                OldSynonym, /*{0}*/
                tempTable, /*{1}*/
                tempTable, /*{2}*/
                tempTablePrevious, /*{3}*/
                tempTablePrevious, /*{4}*/
                tempTable, /*{5}*/
                tempTable, /*{6}*/
                tempTable, /*{7}*/
                tempTablePrevious, /*{8}*/
                tempTablePrevious, /*{9}*/
                tempTablePrevious, /*{10}*/
                OldSynonym, /*{11}*/
                tempTable, /*{12}*/
                ThreadContentTypeId, /*{13}*/
                tempTable, /*{14}*/
                tempTable, /*{15}*/
                tempTablePrevious, /*{16}*/
                ThreadContentTypeId, /*{17}*/
                tempTablePrevious, /*{18}*/
                tempTablePrevious, /*{19}*/
                OldSynonym); /*{20}*/

            return query;
        }

        /// <summary>
        /// Same as the thread count, except that both windows filter on ReplyContentTypeId. It
        /// therefore counts approved replies by their own creation date.
        /// </summary>
        private string UpdateNewReplyCountQuery(int daysBack)
        {
            //types
            var tempTable = daysBack == (int)TrendDays.OneDay
                ? $"NewReplyCountLast{daysBack}Day"
                : $"NewReplyCountLast{daysBack}Days";
            var tempTablePrevious = daysBack == (int)TrendDays.OneDay
                ? $"NewReplyCountPrevious{daysBack}Day"
                : $"NewReplyCountPrevious{daysBack}Days";

            // Last and Previous differ only in which bound pair they read:
            // @LastStartDateInt/@LastEndDateInt or @PreviousStartDateInt/@PreviousEndDateInt.
            var query = UpdateQueryStart +
            string.Format(@"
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
                OldSynonym, /*{0}*/
                tempTable, /*{1}*/
                tempTable, /*{2}*/
                tempTablePrevious, /*{3}*/
                tempTablePrevious, /*{4}*/
                tempTable, /*{5}*/
                tempTable, /*{6}*/
                tempTable, /*{7}*/
                tempTablePrevious, /*{8}*/
                tempTablePrevious, /*{9}*/
                tempTablePrevious, /*{10}*/
                OldSynonym, /*{11}*/
                tempTable, /*{12}*/
                ReplyContentTypeId, /*{13}*/
                tempTable, /*{14}*/
                tempTable, /*{15}*/
                tempTablePrevious, /*{16}*/
                ReplyContentTypeId, /*{17}*/
                tempTablePrevious, /*{18}*/
                tempTablePrevious, /*{19}*/
                OldSynonym); /*{20}*/

            return query;
        }

        /// <summary>
        /// Adds an inner join to FactForumThreadReply and keeps only replies flagged
        /// IsSuggestedAnswer. Because the join is inner, reply content with no FactForumThreadReply
        /// row is not counted.
        /// </summary>
        private string UpdateNewSuggestedAnswerCountQuery(int daysBack)
        {
            //types
            var tempTable = daysBack == (int)TrendDays.OneDay
                ? $"NewSuggestedAnswerCountLast{daysBack}Day"
                : $"NewSuggestedAnswerCountLast{daysBack}Days";
            var tempTablePrevious = daysBack == (int)TrendDays.OneDay
                ? $"NewSuggestedAnswerCountPrevious{daysBack}Day"
                : $"NewSuggestedAnswerCountPrevious{daysBack}Days";

            // The window applies to FactContent.CreatedDateKey of the reply. A suggested answer
            // written inside the window counts there, regardless of when its thread began.
            var query = UpdateQueryStart +
            string.Format(@"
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
                                 INNER JOIN dbo.FactForumThreadReply fForumThreadReply ON fContent.ContentKey = fForumThreadReply.ContentKey
                                 WHERE fContent.CreatedDateKey >= @LastStartDateInt
                                    AND fContent.CreatedDateKey < @LastEndDateInt
                                    AND dContentType.ContentTypeId = '{13}'
                                    AND dContent.IsApproved = 1
                                    AND fForumThreadReply.IsSuggestedAnswer = 1
                                 GROUP BY fContent.ApplicationKey) {14} ON fForum.ApplicationKey = {15}.ApplicationKey
                        LEFT OUTER JOIN 
                                (SELECT fContent.ApplicationKey, COUNT(fContent.ContentKey)  AS {16}
                                 FROM dbo.FactContent fContent
                                 INNER JOIN dbo.DimContent dContent ON fContent.ContentKey = dContent.ContentKey
                                 INNER JOIN dbo.DimContentType dContentType ON dContent.ContentTypeKey = dContentType.ContentTypeKey
                                 INNER JOIN dbo.FactForumThreadReply fForumThreadReply ON fContent.ContentKey = fForumThreadReply.ContentKey
                                 WHERE fContent.CreatedDateKey >= @PreviousStartDateInt
                                    AND fContent.CreatedDateKey < @PreviousEndDateInt
                                    AND dContentType.ContentTypeId = '{17}'
                                    AND dContent.IsApproved = 1
                                    AND fForumThreadReply.IsSuggestedAnswer = 1
                                 GROUP BY fContent.ApplicationKey) {18} ON fForum.ApplicationKey = {19}.ApplicationKey
                   ) AS Results
            WHERE   dbo.{20}.ApplicationKey = Results.ApplicationKey",
                OldSynonym, /*{0}*/
                tempTable, /*{1}*/
                tempTable, /*{2}*/
                tempTablePrevious, /*{3}*/
                tempTablePrevious, /*{4}*/
                tempTable, /*{5}*/
                tempTable, /*{6}*/
                tempTable, /*{7}*/
                tempTablePrevious, /*{8}*/
                tempTablePrevious, /*{9}*/
                tempTablePrevious, /*{10}*/
                OldSynonym, /*{11}*/
                tempTable, /*{12}*/
                ReplyContentTypeId, /*{13}*/
                tempTable, /*{14}*/
                tempTable, /*{15}*/
                tempTablePrevious, /*{16}*/
                ReplyContentTypeId, /*{17}*/
                tempTablePrevious, /*{18}*/
                tempTablePrevious, /*{19}*/
                OldSynonym); /*{20}*/

            return query;
        }

        /// <summary>
        /// Same as the suggested-answer count, with IsVerifiedAnswer in place of IsSuggestedAnswer.
        /// </summary>
        private string UpdateNewAnswerCountQuery(int daysBack)
        {
            //types
            var tempTable = daysBack == (int)TrendDays.OneDay
                ? $"NewAnswerCountLast{daysBack}Day"
                : $"NewAnswerCountLast{daysBack}Days";
            var tempTablePrevious = daysBack == (int)TrendDays.OneDay
                ? $"NewAnswerCountPrevious{daysBack}Day"
                : $"NewAnswerCountPrevious{daysBack}Days";

            // Forums with no approved verified answers created in a window get 0 for that window
            // through the LEFT JOIN and ISNULL.
            var query = UpdateQueryStart +
            string.Format(@"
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
                                 INNER JOIN dbo.FactForumThreadReply fForumThreadReply ON fContent.ContentKey = fForumThreadReply.ContentKey
                                 WHERE fContent.CreatedDateKey >= @LastStartDateInt
                                    AND fContent.CreatedDateKey < @LastEndDateInt
                                    AND dContentType.ContentTypeId = '{13}'
                                    AND dContent.IsApproved = 1
                                    AND fForumThreadReply.IsVerifiedAnswer = 1
                                 GROUP BY fContent.ApplicationKey) {14} ON fForum.ApplicationKey = {15}.ApplicationKey
                        LEFT OUTER JOIN 
                                (SELECT fContent.ApplicationKey, COUNT(fContent.ContentKey)  AS {16}
                                 FROM dbo.FactContent fContent
                                 INNER JOIN dbo.DimContent dContent ON fContent.ContentKey = dContent.ContentKey
                                 INNER JOIN dbo.DimContentType dContentType ON dContent.ContentTypeKey = dContentType.ContentTypeKey
                                 INNER JOIN dbo.FactForumThreadReply fForumThreadReply ON fContent.ContentKey = fForumThreadReply.ContentKey
                                 WHERE fContent.CreatedDateKey >= @PreviousStartDateInt
                                    AND fContent.CreatedDateKey < @PreviousEndDateInt
                                    AND dContentType.ContentTypeId = '{17}'
                                    AND dContent.IsApproved = 1
                                    AND fForumThreadReply.IsVerifiedAnswer = 1
                                 GROUP BY fContent.ApplicationKey) {18} ON fForum.ApplicationKey = {19}.ApplicationKey
                   ) AS Results
            WHERE   dbo.{20}.ApplicationKey = Results.ApplicationKey",
                OldSynonym, /*{0}*/
                tempTable, /*{1}*/
                tempTable, /*{2}*/
                tempTablePrevious, /*{3}*/
                tempTablePrevious, /*{4}*/
                tempTable, /*{5}*/
                tempTable, /*{6}*/
                tempTable, /*{7}*/
                tempTablePrevious, /*{8}*/
                tempTablePrevious, /*{9}*/
                tempTablePrevious, /*{10}*/
                OldSynonym, /*{11}*/
                tempTable, /*{12}*/
                ReplyContentTypeId, /*{13}*/
                tempTable, /*{14}*/
                tempTable, /*{15}*/
                tempTablePrevious, /*{16}*/
                ReplyContentTypeId, /*{17}*/
                tempTablePrevious, /*{18}*/
                tempTablePrevious, /*{19}*/
                OldSynonym); /*{20}*/

            return query;
        }

        /// <summary>
        /// Writes, for Last and Previous, the share of new threads that meet a reply condition.
        /// responseType picks the condition: non-originator reply, suggested answer or verified
        /// answer. A responseTimeDayLimit equal to OneDay, ThreeDays or SevenDays adds a cap on
        /// seconds to that first reply and inserts 1Day, 3Day or 7Day into the column name. The
        /// denominator is the NewThreadCount column already stored on the row.
        /// </summary>
        private string UpdateResponseRateQuery(int daysBack, int responseTimeDayLimit, string responseType)
        {
            // Stays 0 unless one of the three limits below matches. A 0 later removes the time cap
            // from the statement.
            var responseTimeLimit = 0;
            // Empty for uncapped rates, giving e.g. ResponseRateLast7Days; otherwise it yields
            // names such as ResponseRate1DayLast30Days.
            var responseTypeAlias = "";
            var responseTimeFilter = "";
            var responseTimeDayLimitFilter = "";
            var responseTimeString = "";

            // Any limit other than the three cases below leaves both values at their defaults, so
            // the uncapped statement is produced.
            if (responseTimeDayLimit > 0)
            {
                switch (responseTimeDayLimit)
                {
                    // 1 day limit
                    case (int)TrendDays.OneDay:
                        // 86400 is 24 × 60 × 60 seconds, compared against the SecondsToFirst…
                        // columns.
                        responseTimeLimit = 86400;
                        responseTypeAlias = "1Day";
                        break;
                    // 3 day limit
                    case (int)TrendDays.ThreeDays:
                        // 259200 is 3 × 86400 seconds.
                        responseTimeLimit = 259200;
                        responseTypeAlias = "3Day";
                        break;
                    // 7 day limit
                    case (int)TrendDays.SevenDays:
                        // 604800 is 7 × 86400 seconds.
                        responseTimeLimit = 604800;
                        responseTypeAlias = "7Day";
                        break;
                }
            }
            // ToLowerInvariant makes the match case-insensitive. Any other value leaves the
            // filters and the name prefix empty.
            switch (responseType.ToLowerInvariant())
            {
                case "response":
                    // Keeps threads that have at least one reply from someone other than the
                    // originator.
                    responseTimeFilter = "AND fForumThread.HasNonOriginatorReply = 1";
                    // Built even when there is no cap. With responseTimeLimit 0 it would read "<=
                    // 0" and keep only zero-second replies, which is why it is cleared further
                    // down.
                    responseTimeDayLimitFilter =
                        $"AND fForumThread.SecondsToFirstNonOriginatorReply <= {responseTimeLimit}";
                    responseTimeString = "Response";
                    break;
                case "suggestedanswer":
                    // Keeps threads that have a suggested answer, timed by
                    // SecondsToFirstSuggestedAnswer.
                    responseTimeFilter = "AND fForumThread.HasSuggestedAnswer = 1";
                    responseTimeDayLimitFilter =
                        $"AND fForumThread.SecondsToFirstSuggestedAnswer <= {responseTimeLimit}";
                    responseTimeString = "SuggestedAnswer";
                    break;
                case "answer":
                    // Keeps threads that have a verified answer, timed by
                    // SecondsToFirstVerifiedAnswer; the column prefix becomes Answer.
                    responseTimeFilter = "AND fForumThread.HasVerifiedAnswer = 1";
                    responseTimeDayLimitFilter = $"AND fForumThread.SecondsToFirstVerifiedAnswer <= {responseTimeLimit}";
                    responseTimeString = "Answer";
                    break;
            }

            // The denominator column, read from the row being updated inside the Results SELECT,
            // not recomputed here.
            var tempTableLast = daysBack == (int)TrendDays.OneDay
                ? $"NewThreadCountLast{daysBack}Day"
                : $"NewThreadCountLast{daysBack}Days";
            // The WithReply names are used only as derived-table and count aliases inside the
            // statement. No column with these names is read from or written to the table.
            var tempTableLastWithReply = daysBack == (int)TrendDays.OneDay
                ? $"NewThreadWithReplyCountLast{daysBack}Day"
                : $"NewThreadWithReplyCountLast{daysBack}Days";
            var tempTablePrevious = daysBack == (int)TrendDays.OneDay
                ? $"NewThreadCountPrevious{daysBack}Day"
                : $"NewThreadCountPrevious{daysBack}Days";
            var tempTablePreviousWithReply = daysBack == (int)TrendDays.OneDay
                ? $"NewThreadWithReplyCountPrevious{daysBack}Day"
                : $"NewThreadWithReplyCountPrevious{daysBack}Days";
            // Target column. For example, suggestedanswer with ThreeDays' limit and daysBack 90
            // gives SuggestedAnswerRate3DayLast90Days.
            var tempTableFinalLast = daysBack == (int)TrendDays.OneDay
                ? $"{responseTimeString}Rate{responseTypeAlias}Last{daysBack}Day"
                : $"{responseTimeString}Rate{responseTypeAlias}Last{daysBack}Days";
            var tempTableFinalPrevious = daysBack == (int)TrendDays.OneDay
                ? $"{responseTimeString}Rate{responseTypeAlias}Previous{daysBack}Day"
                : $"{responseTimeString}Rate{responseTypeAlias}Previous{daysBack}Days";

            // Drops the cap when no recognised limit was set, because the switch above built the
            // filter text unconditionally.
            responseTimeDayLimitFilter = responseTimeLimit > 0 ? responseTimeDayLimitFilter : "";

            // Rate = matching threads / NewThreadCount column. For example, 3 of 4 new threads
            // gives 3 / (1.0 × 4) = 0.75, stored as NUMERIC(5,4) 0.7500. The 1.0 forces decimal
            // division, where plain integer 3/4 would give 0. NULLIF turns a zero thread count
            // into NULL, so the quotient is NULL and ISNULL reports 0 instead of raising a
            // divide-by-zero error.
            var query = UpdateQueryStart +
            string.Format(@"
            UPDATE  dbo.{0}
            SET     {1} = Results.{2},
                    {3} = Results.{4}
            FROM    (
                        SELECT  fForum.ApplicationKey, 
                                CAST(ISNULL({5}.{6} / (1.0 * NULLIF(fForum.{7}, 0)), 0) AS NUMERIC(5,4)) AS {8},
                                CAST(ISNULL({9}.{10} / (1.0 * NULLIF(fForum.{11}, 0)), 0) AS NUMERIC(5,4)) AS {12}
                        FROM    dbo.{13} fForum
                        LEFT OUTER JOIN 
                                (SELECT fContent.ApplicationKey, COUNT(fContent.ContentKey) AS {14}
                                 FROM dbo.FactContent fContent
                                 INNER JOIN dbo.DimContent dContent ON fContent.ContentKey = dContent.ContentKey
                                 INNER JOIN dbo.DimContentType dContentType ON dContent.ContentTypeKey = dContentType.ContentTypeKey
                                 INNER JOIN dbo.FactForumThread fForumThread ON fContent.ContentKey = fForumThread.ContentKey
                                 WHERE fContent.CreatedDateKey >= @LastStartDateInt
                                    AND fContent.CreatedDateKey < @LastEndDateInt
                                    AND dContentType.ContentTypeId = '{15}'
                                    AND dContent.IsApproved = 1
                                    {16} {17}
                                 GROUP BY fContent.ApplicationKey) {18} ON fForum.ApplicationKey = {19}.ApplicationKey
                        LEFT OUTER JOIN 
                                (SELECT fContent.ApplicationKey, COUNT(fContent.ContentKey)  AS {20}
                                 FROM dbo.FactContent fContent
                                 INNER JOIN dbo.DimContent dContent ON fContent.ContentKey = dContent.ContentKey
                                 INNER JOIN dbo.DimContentType dContentType ON dContent.ContentTypeKey = dContentType.ContentTypeKey
                                 INNER JOIN dbo.FactForumThread fForumThread ON fContent.ContentKey = fForumThread.ContentKey
                                 WHERE fContent.CreatedDateKey >= @PreviousStartDateInt
                                    AND fContent.CreatedDateKey < @PreviousEndDateInt
                                    AND dContentType.ContentTypeId = '{21}'
                                    AND dContent.IsApproved = 1
                                    {22} {23}
                                 GROUP BY fContent.ApplicationKey) {24} ON fForum.ApplicationKey = {25}.ApplicationKey
                   ) AS Results
            WHERE   dbo.{26}.ApplicationKey = Results.ApplicationKey",
                OldSynonym, /*{0}*/
                tempTableFinalLast, /*{1}*/
                tempTableFinalLast, /*{2}*/
                tempTableFinalPrevious, /*{3}*/
                tempTableFinalPrevious, /*{4}*/
                tempTableLastWithReply, /*{5}*/
                tempTableLastWithReply, /*{6}*/
                tempTableLast, /*{7}*/
                tempTableFinalLast, /*{8}*/
                tempTablePreviousWithReply, /*{9}*/
                tempTablePreviousWithReply, /*{10}*/
                tempTablePrevious, /*{11}*/
                tempTableFinalPrevious, /*{12}*/
                OldSynonym, /*{13}*/
                tempTableLastWithReply, /*{14}*/
                ThreadContentTypeId, /*{15}*/
                responseTimeFilter, /*{16}*/
                responseTimeDayLimitFilter, /*{17}*/
                tempTableLastWithReply, /*{18}*/
                tempTableLastWithReply, /*{19}*/
                tempTablePreviousWithReply, /*{20}*/
                ThreadContentTypeId, /*{21}*/
                responseTimeFilter, /*{22}*/
                responseTimeDayLimitFilter, /*{23}*/
                tempTablePreviousWithReply, /*{24}*/
                tempTablePreviousWithReply, /*{25}*/
                OldSynonym); /*{26}*/

            return query;
        }

        /// <summary>
        /// Writes the mean of one FactForumThread SecondsToFirst… column over approved threads
        /// created in each window. Only threads that have the matching reply are included, so
        /// threads without one do not pull the mean toward zero. Forums with no qualifying thread
        /// get 0 through ISNULL.
        /// </summary>
        private string UpdateAverageResponseTimeQuery(int daysBack, string responseType)
        {
            // Spliced verbatim as the aggregate in both subqueries, so one template serves all
            // three reply kinds.
            var responseTimeMetric = "";
            var responseTimeFilter = "";
            var responseTimeString = "";

            // Any other value leaves the metric empty, which would put a bare alias where the
            // aggregate expression belongs.
            switch (responseType.ToLowerInvariant())
            {
                case "response":
                    // The column is cast to BIGINT before AVG so the sum of second counts
                    // accumulates in 64 bits. AVG over BIGINT returns a whole number, so 100 and
                    // 101 seconds average to 100.
                    responseTimeMetric = "AVG(CAST(fForumThread.SecondsToFirstNonOriginatorReply AS BIGINT))";
                    responseTimeFilter = "AND fForumThread.HasNonOriginatorReply = 1";
                    responseTimeString = "AverageResponse";
                    break;
                case "suggestedanswer":
                    // Same BIGINT averaging, over SecondsToFirstSuggestedAnswer.
                    responseTimeMetric = "AVG(CAST(fForumThread.SecondsToFirstSuggestedAnswer AS BIGINT))";
                    responseTimeFilter = "AND fForumThread.HasSuggestedAnswer = 1";
                    responseTimeString = "AverageSuggestedAnswer";
                    break;
                case "answer":
                    // Same BIGINT averaging, over SecondsToFirstVerifiedAnswer.
                    responseTimeMetric = "AVG(CAST(fForumThread.SecondsToFirstVerifiedAnswer AS BIGINT))";
                    responseTimeFilter = "AND fForumThread.HasVerifiedAnswer = 1";
                    responseTimeString = "AverageAnswer";
                    break;
            }

            // The Time infix is added here, giving names such as
            // AverageSuggestedAnswerTimeLast7Days to match PopulateTableQuery.
            var tempTableLast = daysBack == (int)TrendDays.OneDay
                ? $"{responseTimeString}TimeLast{daysBack}Day"
                : $"{responseTimeString}TimeLast{daysBack}Days";
            var tempTablePrevious = daysBack == (int)TrendDays.OneDay
                ? $"{responseTimeString}TimePrevious{daysBack}Day"
                : $"{responseTimeString}TimePrevious{daysBack}Days";

            // Filters on ThreadContentTypeId and joins FactForumThread. The window therefore
            // selects threads by thread creation date, not by the date of the reply being timed.
            var query = UpdateQueryStart +
                        string.Format(@"
            UPDATE  dbo.{0}
            SET     {1} = Results.{2},
                    {3} = Results.{4}
            FROM    (
                        SELECT  fForum.ApplicationKey, ISNULL({5}.{6}, 0) AS {7}, 
                                ISNULL({8}.{9}, 0) AS {10}
                        FROM    dbo.{11} fForum
                        LEFT OUTER JOIN 
                                (SELECT fContent.ApplicationKey, {12} AS {13}
                                 FROM dbo.FactContent fContent
                                 INNER JOIN dbo.DimContent dContent ON fContent.ContentKey = dContent.ContentKey
                                 INNER JOIN dbo.DimContentType dContentType ON dContent.ContentTypeKey = dContentType.ContentTypeKey
                                 INNER JOIN dbo.FactForumThread fForumThread ON fContent.ContentKey = fForumThread.ContentKey
                                 WHERE fContent.CreatedDateKey >= @LastStartDateInt
                                    AND fContent.CreatedDateKey < @LastEndDateInt
                                    AND dContentType.ContentTypeId = '{14}'
                                    AND dContent.IsApproved = 1
                                    {15}
                                 GROUP BY fContent.ApplicationKey) {16} ON fForum.ApplicationKey = {17}.ApplicationKey
                        LEFT OUTER JOIN 
                                (SELECT fContent.ApplicationKey, {18}  AS {19}
                                 FROM dbo.FactContent fContent
                                 INNER JOIN dbo.DimContent dContent ON fContent.ContentKey = dContent.ContentKey
                                 INNER JOIN dbo.DimContentType dContentType ON dContent.ContentTypeKey = dContentType.ContentTypeKey
                                 INNER JOIN dbo.FactForumThread fForumThread ON fContent.ContentKey = fForumThread.ContentKey
                                 WHERE fContent.CreatedDateKey >= @PreviousStartDateInt
                                    AND fContent.CreatedDateKey < @PreviousEndDateInt
                                    AND dContentType.ContentTypeId = '{20}'
                                    AND dContent.IsApproved = 1
                                    {21}
                                 GROUP BY fContent.ApplicationKey) {22} ON fForum.ApplicationKey = {23}.ApplicationKey
                   ) AS Results
            WHERE   dbo.{24}.ApplicationKey = Results.ApplicationKey",
                            OldSynonym, /*{0}*/
                            tempTableLast, /*{1}*/
                            tempTableLast, /*{2}*/
                            tempTablePrevious, /*{3}*/
                            tempTablePrevious, /*{4}*/
                            tempTableLast, /*{5}*/
                            tempTableLast, /*{6}*/
                            tempTableLast, /*{7}*/
                            tempTablePrevious, /*{8}*/
                            tempTablePrevious, /*{9}*/
                            tempTablePrevious, /*{10}*/
                            OldSynonym, /*{11}*/
                            responseTimeMetric, /*{12}*/
                            tempTableLast, /*{13}*/
                            ThreadContentTypeId, /*{14}*/
                            responseTimeFilter, /*{15}*/
                            tempTableLast, /*{16}*/
                            tempTableLast, /*{17}*/
                            responseTimeMetric, /*{18}*/
                            tempTablePrevious, /*{19}*/
                            ThreadContentTypeId,  /*{20}*/
                            responseTimeFilter, /*{21}*/
                            tempTablePrevious, /*{22}*/
                            tempTablePrevious, /*{23}*/
                            OldSynonym); /*{24}*/

            return query;
        }

        /// <summary>
        /// Counts distinct creators of approved threads per forum in each window. A user who starts
        /// several threads counts once: threads by users A, A and B give 2.
        /// </summary>
        private string UpdateThreadAuthorCountQuery(int daysBack)
        {
            //types
            var tempTable = daysBack == (int)TrendDays.OneDay
                ? $"ThreadAuthorCountLast{daysBack}Day"
                : $"ThreadAuthorCountLast{daysBack}Days";
            var tempTablePrevious = daysBack == (int)TrendDays.OneDay
                ? $"ThreadAuthorCountPrevious{daysBack}Day"
                : $"ThreadAuthorCountPrevious{daysBack}Days";

            // Same two-window template as the new-thread count, with COUNT(DISTINCT
            // fContent.CreatedUserKey) in place of COUNT(ContentKey).
            var query = UpdateQueryStart +
            string.Format(@"
            UPDATE  dbo.{0}
            SET     {1} = Results.{2},
                    {3} = Results.{4}
            FROM    (
                        SELECT  fForum.ApplicationKey, ISNULL({5}.{6}, 0) AS {7}, 
                                ISNULL({8}.{9}, 0) AS {10}
                        FROM    dbo.{11} fForum
                        LEFT OUTER JOIN 
                                (SELECT fContent.ApplicationKey, COUNT(DISTINCT fContent.CreatedUserKey) AS {12}
                                 FROM dbo.FactContent fContent
                                 INNER JOIN dbo.DimContent dContent ON fContent.ContentKey = dContent.ContentKey
                                 INNER JOIN dbo.DimContentType dContentType ON dContent.ContentTypeKey = dContentType.ContentTypeKey
                                 WHERE fContent.CreatedDateKey >= @LastStartDateInt
                                    AND fContent.CreatedDateKey < @LastEndDateInt
                                    AND dContentType.ContentTypeId = '{13}'
                                    AND dContent.IsApproved = 1
                                 GROUP BY fContent.ApplicationKey) {14} ON fForum.ApplicationKey = {15}.ApplicationKey
                        LEFT OUTER JOIN 
                                (SELECT fContent.ApplicationKey, COUNT(DISTINCT fContent.CreatedUserKey) AS {16}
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
                OldSynonym, /*{0}*/
                tempTable, /*{1}*/
                tempTable, /*{2}*/
                tempTablePrevious, /*{3}*/
                tempTablePrevious, /*{4}*/
                tempTable, /*{5}*/
                tempTable, /*{6}*/
                tempTable, /*{7}*/
                tempTablePrevious, /*{8}*/
                tempTablePrevious, /*{9}*/
                tempTablePrevious, /*{10}*/
                OldSynonym, /*{11}*/
                tempTable, /*{12}*/
                ThreadContentTypeId, /*{13}*/
                tempTable, /*{14}*/
                tempTable, /*{15}*/
                tempTablePrevious, /*{16}*/
                ThreadContentTypeId, /*{17}*/
                tempTablePrevious, /*{18}*/
                tempTablePrevious, /*{19}*/
                OldSynonym); /*{20}*/

            return query;
        }

        /// <summary>
        /// Counts distinct authors of approved reply content per forum in each window. responseType
        /// narrows this to non-originator replies, suggested answers or verified answers, and the
        /// result is written to the ReplyAuthor, SuggestedAnswerAuthor or AnswerAuthor columns.
        /// </summary>
        private string UpdateReplyAuthorCountQuery(int daysBack, string responseType)
        {
            // Stays empty for an unrecognised responseType. In that case every approved reply with
            // a FactForumThreadReply row is counted.
            var responseFilter = "";
            var responseTypeString = "";
            // This switch picks the column prefix. A second switch below picks the filter, and
            // both test the same lower-cased value.
            switch (responseType.ToLowerInvariant())
            {
                case "response":
                    responseTypeString = "ReplyAuthor";
                    break;
                case "suggestedanswer":
                    responseTypeString = "SuggestedAnswerAuthor";
                    break;
                case "answer":
                    responseTypeString = "AnswerAuthor";
                    break;
            }

            //types
            var tempTable = daysBack == (int)TrendDays.OneDay
                ? $"{responseTypeString}CountLast{daysBack}Day"
                : $"{responseTypeString}CountLast{daysBack}Days";
            var tempTablePrevious = daysBack == (int)TrendDays.OneDay
                ? $"{responseTypeString}CountPrevious{daysBack}Day"
                : $"{responseTypeString}CountPrevious{daysBack}Days";

            // The filter is chosen separately from the prefix. "answer" maps to IsVerifiedAnswer,
            // while its column prefix is AnswerAuthor.
            switch (responseType.ToLowerInvariant())
            {
                case "response":
                    responseFilter = "AND fForumThreadReply.IsNonOriginatorReply = 1";
                    break;
                case "suggestedanswer":
                    responseFilter = "AND fForumThreadReply.IsSuggestedAnswer = 1";
                    break;
                case "answer":
                    responseFilter = "AND fForumThreadReply.IsVerifiedAnswer = 1";
                    break;
            }

            // The author key comes from FactForumThreadReply, and the inner join requires that row
            // to exist for each counted reply. The window still uses FactContent.CreatedDateKey of
            // the reply.
            var query = UpdateQueryStart +
            string.Format(@"
            UPDATE  dbo.{0}
            SET     {1} = Results.{2},
                    {3} = Results.{4}
            FROM    (
                        SELECT  fForum.ApplicationKey, ISNULL({5}.{6}, 0) AS {7}, 
                                ISNULL({8}.{9}, 0) AS {10}
                        FROM    dbo.{11} fForum
                        LEFT OUTER JOIN 
                                (SELECT fContent.ApplicationKey, COUNT(DISTINCT fForumThreadReply.CreatedUserKey) AS {12}
                                 FROM dbo.FactContent fContent
                                 INNER JOIN dbo.DimContent dContent ON fContent.ContentKey = dContent.ContentKey
                                 INNER JOIN dbo.DimContentType dContentType ON dContent.ContentTypeKey = dContentType.ContentTypeKey
                                 INNER JOIN dbo.FactForumThreadReply fForumThreadReply ON fContent.ContentKey = fForumThreadReply.ContentKey
                                 WHERE fContent.CreatedDateKey >= @LastStartDateInt
                                    AND fContent.CreatedDateKey < @LastEndDateInt
                                    AND dContentType.ContentTypeId = '{13}'
                                    AND dContent.IsApproved = 1
                                    {14}
                                 GROUP BY fContent.ApplicationKey) {15} ON fForum.ApplicationKey = {16}.ApplicationKey
                        LEFT OUTER JOIN 
                                (SELECT fContent.ApplicationKey, COUNT(DISTINCT fForumThreadReply.CreatedUserKey) AS {17}
                                 FROM dbo.FactContent fContent
                                 INNER JOIN dbo.DimContent dContent ON fContent.ContentKey = dContent.ContentKey
                                 INNER JOIN dbo.DimContentType dContentType ON dContent.ContentTypeKey = dContentType.ContentTypeKey
                                 INNER JOIN dbo.FactForumThreadReply fForumThreadReply ON fContent.ContentKey = fForumThreadReply.ContentKey
                                 WHERE fContent.CreatedDateKey >= @PreviousStartDateInt
                                    AND fContent.CreatedDateKey < @PreviousEndDateInt
                                    AND dContentType.ContentTypeId = '{18}'
                                    AND dContent.IsApproved = 1
                                    {19}
                                 GROUP BY fContent.ApplicationKey) {20} ON fForum.ApplicationKey = {21}.ApplicationKey
                   ) AS Results
            WHERE   dbo.{22}.ApplicationKey = Results.ApplicationKey",
                OldSynonym, /*{0}*/
                tempTable, /*{1}*/
                tempTable, /*{2}*/
                tempTablePrevious, /*{3}*/
                tempTablePrevious, /*{4}*/
                tempTable, /*{5}*/
                tempTable, /*{6}*/
                tempTable, /*{7}*/
                tempTablePrevious, /*{8}*/
                tempTablePrevious, /*{9}*/
                tempTablePrevious, /*{10}*/
                OldSynonym, /*{11}*/
                tempTable, /*{12}*/
                ReplyContentTypeId, /*{13}*/
                responseFilter, /*{14}*/
                tempTable, /*{15}*/
                tempTable, /*{16}*/
                tempTablePrevious, /*{17}*/
                ReplyContentTypeId, /*{18}*/
                responseFilter, /*{19}*/
                tempTablePrevious, /*{20}*/
                tempTablePrevious, /*{21}*/
                OldSynonym); /*{22}*/

            return query;
        }

        /// <summary>
        /// Static, so it is formatted once per type with ApplicationTypeId. It returns one row per
        /// DimApplication and FactApplication match of the forum type, carrying the application's
        /// container, creator and creation keys plus every metric column the updates write. Count
        /// and author columns start at 0, rate and average columns at NULL, and Trend columns at 0
        /// or NULL. The update statements can only reach forums present in these rows, since each
        /// one matches on ApplicationKey.
        /// </summary>
        private static readonly string PopulateTableQuery = string.Format(@"
            SELECT dApplication.ApplicationKey,
                   fApplication.ContainerKey,
                   fApplication.CreatedUserKey,
                   fApplication.CreatedDateUtc,
                   fApplication.CreatedDateKey,
                   fApplication.CreatedTimeOfDayKey,
                   0 AS TotalThreadCount,
                   0 AS TotalReplyCount,
                   0 AS NewThreadCountLast1Day,
                   0 AS NewThreadCountPrevious1Day,
                   CAST(0.00 AS NUMERIC(9,4)) AS NewThreadCount1DayTrend,
                   0 AS NewThreadCountLast3Days,
                   0 AS NewThreadCountPrevious3Days,
                   CAST(0.00 AS NUMERIC(9,4)) AS NewThreadCount3DayTrend,
                   0 AS NewThreadCountLast7Days,
                   0 AS NewThreadCountPrevious7Days,
                   CAST(0.00 AS NUMERIC(9,4)) AS NewThreadCount7DayTrend,
                   0 AS NewThreadCountLast30Days,
                   0 AS NewThreadCountPrevious30Days,
                   CAST(0.00 AS NUMERIC(9,4)) AS NewThreadCount30DayTrend,
                   0 AS NewThreadCountLast90Days,
                   0 AS NewThreadCountPrevious90Days,
                   CAST(0.00 AS NUMERIC(9,4)) AS NewThreadCount90DayTrend,
                   0 AS NewThreadCountLast180Days,
                   0 AS NewThreadCountPrevious180Days,
                   CAST(0.00 AS NUMERIC(9,4)) AS NewThreadCount180DayTrend,
                   0 AS NewReplyCountLast1Day,
                   0 AS NewReplyCountPrevious1Day,
                   CAST(0.00 AS NUMERIC(9,4)) AS NewReplyCount1DayTrend,
                   0 AS NewReplyCountLast3Days,
                   0 AS NewReplyCountPrevious3Days,
                   CAST(0.00 AS NUMERIC(9,4)) AS NewReplyCount3DayTrend,
                   0 AS NewReplyCountLast7Days,
                   0 AS NewReplyCountPrevious7Days,
                   CAST(0.00 AS NUMERIC(9,4)) AS NewReplyCount7DayTrend,
                   0 AS NewReplyCountLast30Days,
                   0 AS NewReplyCountPrevious30Days,
                   CAST(0.00 AS NUMERIC(9,4)) AS NewReplyCount30DayTrend,
                   0 AS NewReplyCountLast90Days,
                   0 AS NewReplyCountPrevious90Days,
                   CAST(0.00 AS NUMERIC(9,4)) AS NewReplyCount90DayTrend,
                   0 AS NewReplyCountLast180Days,
                   0 AS NewReplyCountPrevious180Days,
                   CAST(0.00 AS NUMERIC(9,4)) AS NewReplyCount180DayTrend,
                   0 AS NewSuggestedAnswerCountLast1Day,
                   0 AS NewSuggestedAnswerCountPrevious1Day,
                   CAST(0.00 AS NUMERIC(9,4)) AS NewSuggestedAnswerCount1DayTrend,
                   0 AS NewSuggestedAnswerCountLast3Days,
                   0 AS NewSuggestedAnswerCountPrevious3Days,
                   CAST(0.00 AS NUMERIC(9,4)) AS NewSuggestedAnswerCount3DayTrend,
                   0 AS NewSuggestedAnswerCountLast7Days,
                   0 AS NewSuggestedAnswerCountPrevious7Days,
                   CAST(0.00 AS NUMERIC(9,4)) AS NewSuggestedAnswerCount7DayTrend,
                   0 AS NewSuggestedAnswerCountLast30Days,
                   0 AS NewSuggestedAnswerCountPrevious30Days,
                   CAST(0.00 AS NUMERIC(9,4)) AS NewSuggestedAnswerCount30DayTrend,
                   0 AS NewSuggestedAnswerCountLast90Days,
                   0 AS NewSuggestedAnswerCountPrevious90Days,
                   CAST(0.00 AS NUMERIC(9,4)) AS NewSuggestedAnswerCount90DayTrend,
                   0 AS NewSuggestedAnswerCountLast180Days,
                   0 AS NewSuggestedAnswerCountPrevious180Days,
                   CAST(0.00 AS NUMERIC(9,4)) AS NewSuggestedAnswerCount180DayTrend,
                   0 AS NewAnswerCountLast1Day,
                   0 AS NewAnswerCountPrevious1Day,
                   CAST(0.00 AS NUMERIC(9,4)) AS NewAnswerCount1DayTrend,
                   0 AS NewAnswerCountLast3Days,
                   0 AS NewAnswerCountPrevious3Days,
                   CAST(0.00 AS NUMERIC(9,4)) AS NewAnswerCount3DayTrend,
                   0 AS NewAnswerCountLast7Days,
                   0 AS NewAnswerCountPrevious7Days,
                   CAST(0.00 AS NUMERIC(9,4)) AS NewAnswerCount7DayTrend,
                   0 AS NewAnswerCountLast30Days,
                   0 AS NewAnswerCountPrevious30Days,
                   CAST(0.00 AS NUMERIC(9,4)) AS NewAnswerCount30DayTrend,
                   0 AS NewAnswerCountLast90Days,
                   0 AS NewAnswerCountPrevious90Days,
                   CAST(0.00 AS NUMERIC(9,4)) AS NewAnswerCount90DayTrend,
                   0 AS NewAnswerCountLast180Days,
                   0 AS NewAnswerCountPrevious180Days,
                   CAST(0.00 AS NUMERIC(9,4)) AS NewAnswerCount180DayTrend,
                   CAST(NULL AS INT) AS ResponseRateLast1Day,
                   CAST(NULL AS INT) AS ResponseRatePrevious1Day,
                   CAST(NULL AS NUMERIC(5,4)) AS ResponseRate1DayTrend,
                   CAST(NULL AS INT) AS ResponseRateLast3Days,
                   CAST(NULL AS INT) AS ResponseRatePrevious3Days,
                   CAST(NULL AS NUMERIC(5,4)) AS ResponseRate3DayTrend,
                   CAST(NULL AS INT) AS ResponseRateLast7Days,
                   CAST(NULL AS INT) AS ResponseRatePrevious7Days,
                   CAST(NULL AS NUMERIC(5,4)) AS ResponseRate7DayTrend,
                   CAST(NULL AS INT) AS ResponseRateLast30Days,
                   CAST(NULL AS INT) AS ResponseRatePrevious30Days,
                   CAST(NULL AS NUMERIC(5,4)) AS ResponseRate30DayTrend,
                   CAST(NULL AS INT) AS ResponseRateLast90Days,
                   CAST(NULL AS INT) AS ResponseRatePrevious90Days,
                   CAST(NULL AS NUMERIC(5,4)) AS ResponseRate90DayTrend,
                   CAST(NULL AS INT) AS ResponseRateLast180Days,
                   CAST(NULL AS INT) AS ResponseRatePrevious180Days,
                   CAST(NULL AS NUMERIC(5,4)) AS ResponseRate180DayTrend,
                   CAST(NULL AS NUMERIC(5,4)) AS ResponseRate1DayLast30Days,
                   CAST(NULL AS NUMERIC(5,4)) AS ResponseRate1DayPrevious30Days,
                   CAST(NULL AS NUMERIC(5,4)) AS ResponseRate1Day30DayTrend,
                   CAST(NULL AS NUMERIC(5,4)) AS ResponseRate3DayLast30Days,
                   CAST(NULL AS NUMERIC(5,4)) AS ResponseRate3DayPrevious30Days,
                   CAST(NULL AS NUMERIC(5,4)) AS ResponseRate3Day30DayTrend,
                   CAST(NULL AS NUMERIC(5,4)) AS ResponseRate7DayLast30Days,
                   CAST(NULL AS NUMERIC(5,4)) AS ResponseRate7DayPrevious30Days,
                   CAST(NULL AS NUMERIC(5,4)) AS ResponseRate7Day30DayTrend,
                   CAST(NULL AS NUMERIC(5,4)) AS ResponseRate1DayLast90Days,
                   CAST(NULL AS NUMERIC(5,4)) AS ResponseRate1DayPrevious90Days,
                   CAST(NULL AS NUMERIC(5,4)) AS ResponseRate1Day90DayTrend,
                   CAST(NULL AS NUMERIC(5,4)) AS ResponseRate3DayLast90Days,
                   CAST(NULL AS NUMERIC(5,4)) AS ResponseRate3DayPrevious90Days,
                   CAST(NULL AS NUMERIC(5,4)) AS ResponseRate3Day90DayTrend,
                   CAST(NULL AS NUMERIC(5,4)) AS ResponseRate7DayLast90Days,
                   CAST(NULL AS NUMERIC(5,4)) AS ResponseRate7DayPrevious90Days,
                   CAST(NULL AS NUMERIC(5,4)) AS ResponseRate7Day90DayTrend,
                   CAST(NULL AS NUMERIC(5,4)) AS ResponseRate1DayLast180Days,
                   CAST(NULL AS NUMERIC(5,4)) AS ResponseRate1DayPrevious180Days,
                   CAST(NULL AS NUMERIC(5,4)) AS ResponseRate1Day180DayTrend,
                   CAST(NULL AS NUMERIC(5,4)) AS ResponseRate3DayLast180Days,
                   CAST(NULL AS NUMERIC(5,4)) AS ResponseRate3DayPrevious180Days,
                   CAST(NULL AS NUMERIC(5,4)) AS ResponseRate3Day180DayTrend,
                   CAST(NULL AS NUMERIC(5,4)) AS ResponseRate7DayLast180Days,
                   CAST(NULL AS NUMERIC(5,4)) AS ResponseRate7DayPrevious180Days,
                   CAST(NULL AS NUMERIC(5,4)) AS ResponseRate7Day180DayTrend,
                   CAST(NULL AS INT) AS SuggestedAnswerRateLast1Day,
                   CAST(NULL AS INT) AS SuggestedAnswerRatePrevious1Day,
                   CAST(NULL AS NUMERIC(5,4)) AS SuggestedAnswerRate1DayTrend,
                   CAST(NULL AS INT) AS SuggestedAnswerRateLast3Days,
                   CAST(NULL AS INT) AS SuggestedAnswerRatePrevious3Days,
                   CAST(NULL AS NUMERIC(5,4)) AS SuggestedAnswerRate3DayTrend,
                   CAST(NULL AS INT) AS SuggestedAnswerRateLast7Days,
                   CAST(NULL AS INT) AS SuggestedAnswerRatePrevious7Days,
                   CAST(NULL AS NUMERIC(5,4)) AS SuggestedAnswerRate7DayTrend,
                   CAST(NULL AS INT) AS SuggestedAnswerRateLast30Days,
                   CAST(NULL AS INT) AS SuggestedAnswerRatePrevious30Days,
                   CAST(NULL AS NUMERIC(5,4)) AS SuggestedAnswerRate30DayTrend,
                   CAST(NULL AS INT) AS SuggestedAnswerRateLast90Days,
                   CAST(NULL AS INT) AS SuggestedAnswerRatePrevious90Days,
                   CAST(NULL AS NUMERIC(5,4)) AS SuggestedAnswerRate90DayTrend,
                   CAST(NULL AS INT) AS SuggestedAnswerRateLast180Days,
                   CAST(NULL AS INT) AS SuggestedAnswerRatePrevious180Days,
                   CAST(NULL AS NUMERIC(5,4)) AS SuggestedAnswerRate180DayTrend,
                   CAST(NULL AS NUMERIC(5,4)) AS SuggestedAnswerRate1DayLast30Days,
                   CAST(NULL AS NUMERIC(5,4)) AS SuggestedAnswerRate1DayPrevious30Days,
                   CAST(NULL AS NUMERIC(5,4)) AS SuggestedAnswerRate1Day30DayTrend,
                   CAST(NULL AS NUMERIC(5,4)) AS SuggestedAnswerRate3DayLast30Days,
                   CAST(NULL AS NUMERIC(5,4)) AS SuggestedAnswerRate3DayPrevious30Days,
                   CAST(NULL AS NUMERIC(5,4)) AS SuggestedAnswerRate3Day30DayTrend,
                   CAST(NULL AS NUMERIC(5,4)) AS SuggestedAnswerRate7DayLast30Days,
                   CAST(NULL AS NUMERIC(5,4)) AS SuggestedAnswerRate7DayPrevious30Days,
                   CAST(NULL AS NUMERIC(5,4)) AS SuggestedAnswerRate7Day30DayTrend,
                   CAST(NULL AS NUMERIC(5,4)) AS SuggestedAnswerRate1DayLast90Days,
                   CAST(NULL AS NUMERIC(5,4)) AS SuggestedAnswerRate1DayPrevious90Days,
                   CAST(NULL AS NUMERIC(5,4)) AS SuggestedAnswerRate1Day90DayTrend,
                   CAST(NULL AS NUMERIC(5,4)) AS SuggestedAnswerRate3DayLast90Days,
                   CAST(NULL AS NUMERIC(5,4)) AS SuggestedAnswerRate3DayPrevious90Days,
                   CAST(NULL AS NUMERIC(5,4)) AS SuggestedAnswerRate3Day90DayTrend,
                   CAST(NULL AS NUMERIC(5,4)) AS SuggestedAnswerRate7DayLast90Days,
                   CAST(NULL AS NUMERIC(5,4)) AS SuggestedAnswerRate7DayPrevious90Days,
                   CAST(NULL AS NUMERIC(5,4)) AS SuggestedAnswerRate7Day90DayTrend,
                   CAST(NULL AS NUMERIC(5,4)) AS SuggestedAnswerRate1DayLast180Days,
                   CAST(NULL AS NUMERIC(5,4)) AS SuggestedAnswerRate1DayPrevious180Days,
                   CAST(NULL AS NUMERIC(5,4)) AS SuggestedAnswerRate1Day180DayTrend,
                   CAST(NULL AS NUMERIC(5,4)) AS SuggestedAnswerRate3DayLast180Days,
                   CAST(NULL AS NUMERIC(5,4)) AS SuggestedAnswerRate3DayPrevious180Days,
                   CAST(NULL AS NUMERIC(5,4)) AS SuggestedAnswerRate3Day180DayTrend,
                   CAST(NULL AS NUMERIC(5,4)) AS SuggestedAnswerRate7DayLast180Days,
                   CAST(NULL AS NUMERIC(5,4)) AS SuggestedAnswerRate7DayPrevious180Days,
                   CAST(NULL AS NUMERIC(5,4)) AS SuggestedAnswerRate7Day180DayTrend,
                   CAST(NULL AS INT) AS AnswerRateLast1Day,
                   CAST(NULL AS INT) AS AnswerRatePrevious1Day,
                   CAST(NULL AS NUMERIC(5,4)) AS AnswerRate1DayTrend,
                   CAST(NULL AS INT) AS AnswerRateLast3Days,
                   CAST(NULL AS INT) AS AnswerRatePrevious3Days,
                   CAST(NULL AS NUMERIC(5,4)) AS AnswerRate3DayTrend,
                   CAST(NULL AS INT) AS AnswerRateLast7Days,
                   CAST(NULL AS INT) AS AnswerRatePrevious7Days,
                   CAST(NULL AS NUMERIC(5,4)) AS AnswerRate7DayTrend,
                   CAST(NULL AS INT) AS AnswerRateLast30Days,
                   CAST(NULL AS INT) AS AnswerRatePrevious30Days,
                   CAST(NULL AS NUMERIC(5,4)) AS AnswerRate30DayTrend,
                   CAST(NULL AS INT) AS AnswerRateLast90Days,
                   CAST(NULL AS INT) AS AnswerRatePrevious90Days,
                   CAST(NULL AS NUMERIC(5,4)) AS AnswerRate90DayTrend,
                   CAST(NULL AS INT) AS AnswerRateLast180Days,
                   CAST(NULL AS INT) AS AnswerRatePrevious180Days,
                   CAST(NULL AS NUMERIC(5,4)) AS AnswerRate180DayTrend,
                   CAST(NULL AS NUMERIC(5,4)) AS AnswerRate1DayLast30Days,
                   CAST(NULL AS NUMERIC(5,4)) AS AnswerRate1DayPrevious30Days,
                   CAST(NULL AS NUMERIC(5,4)) AS AnswerRate1Day30DayTrend,
                   CAST(NULL AS NUMERIC(5,4)) AS AnswerRate3DayLast30Days,
                   CAST(NULL AS NUMERIC(5,4)) AS AnswerRate3DayPrevious30Days,
                   CAST(NULL AS NUMERIC(5,4)) AS AnswerRate3Day30DayTrend,
                   CAST(NULL AS NUMERIC(5,4)) AS AnswerRate7DayLast30Days,
                   CAST(NULL AS NUMERIC(5,4)) AS AnswerRate7DayPrevious30Days,
                   CAST(NULL AS NUMERIC(5,4)) AS AnswerRate7Day30DayTrend,
                   CAST(NULL AS NUMERIC(5,4)) AS AnswerRate1DayLast90Days,
                   CAST(NULL AS NUMERIC(5,4)) AS AnswerRate1DayPrevious90Days,
                   CAST(NULL AS NUMERIC(5,4)) AS AnswerRate1Day90DayTrend,
                   CAST(NULL AS NUMERIC(5,4)) AS AnswerRate3DayLast90Days,
                   CAST(NULL AS NUMERIC(5,4)) AS AnswerRate3DayPrevious90Days,
                   CAST(NULL AS NUMERIC(5,4)) AS AnswerRate3Day90DayTrend,
                   CAST(NULL AS NUMERIC(5,4)) AS AnswerRate7DayLast90Days,
                   CAST(NULL AS NUMERIC(5,4)) AS AnswerRate7DayPrevious90Days,
                   CAST(NULL AS NUMERIC(5,4)) AS AnswerRate7Day90DayTrend,
                   CAST(NULL AS NUMERIC(5,4)) AS AnswerRate1DayLast180Days,
                   CAST(NULL AS NUMERIC(5,4)) AS AnswerRate1DayPrevious180Days,
                   CAST(NULL AS NUMERIC(5,4)) AS AnswerRate1Day180DayTrend,
                   CAST(NULL AS NUMERIC(5,4)) AS AnswerRate3DayLast180Days,
                   CAST(NULL AS NUMERIC(5,4)) AS AnswerRate3DayPrevious180Days,
                   CAST(NULL AS NUMERIC(5,4)) AS AnswerRate3Day180DayTrend,
                   CAST(NULL AS NUMERIC(5,4)) AS AnswerRate7DayLast180Days,
                   CAST(NULL AS NUMERIC(5,4)) AS AnswerRate7DayPrevious180Days,
                   CAST(NULL AS NUMERIC(5,4)) AS AnswerRate7Day180DayTrend,
                   CAST(NULL AS INT) AS AverageResponseTimeLast1Day,
                   CAST(NULL AS INT) AS AverageResponseTimePrevious1Day,
                   CAST(NULL AS NUMERIC(9,4)) AS AverageResponseTime1DayTrend,
                   CAST(NULL AS INT) AS AverageResponseTimeLast3Days,
                   CAST(NULL AS INT) AS AverageResponseTimePrevious3Days,
                   CAST(NULL AS NUMERIC(9,4)) AS AverageResponseTime3DayTrend,
                   CAST(NULL AS INT) AS AverageResponseTimeLast7Days,
                   CAST(NULL AS INT) AS AverageResponseTimePrevious7Days,
                   CAST(NULL AS NUMERIC(9,4)) AS AverageResponseTime7DayTrend,
                   CAST(NULL AS INT) AS AverageResponseTimeLast30Days,
                   CAST(NULL AS INT) AS AverageResponseTimePrevious30Days,
                   CAST(NULL AS NUMERIC(9,4)) AS AverageResponseTime30DayTrend,
                   CAST(NULL AS INT) AS AverageResponseTimeLast90Days,
                   CAST(NULL AS INT) AS AverageResponseTimePrevious90Days,
                   CAST(NULL AS NUMERIC(9,4)) AS AverageResponseTime90DayTrend,
                   CAST(NULL AS INT) AS AverageResponseTimeLast180Days,
                   CAST(NULL AS INT) AS AverageResponseTimePrevious180Days,
                   CAST(NULL AS NUMERIC(9,4)) AS AverageResponseTime180DayTrend,
                   CAST(NULL AS INT) AS AverageSuggestedAnswerTimeLast1Day,
                   CAST(NULL AS INT) AS AverageSuggestedAnswerTimePrevious1Day,
                   CAST(NULL AS NUMERIC(9,4)) AS AverageSuggestedAnswerTime1DayTrend,
                   CAST(NULL AS INT) AS AverageSuggestedAnswerTimeLast3Days,
                   CAST(NULL AS INT) AS AverageSuggestedAnswerTimePrevious3Days,
                   CAST(NULL AS NUMERIC(9,4)) AS AverageSuggestedAnswerTime3DayTrend,
                   CAST(NULL AS INT) AS AverageSuggestedAnswerTimeLast7Days,
                   CAST(NULL AS INT) AS AverageSuggestedAnswerTimePrevious7Days,
                   CAST(NULL AS NUMERIC(9,4)) AS AverageSuggestedAnswerTime7DayTrend,
                   CAST(NULL AS INT) AS AverageSuggestedAnswerTimeLast30Days,
                   CAST(NULL AS INT) AS AverageSuggestedAnswerTimePrevious30Days,
                   CAST(NULL AS NUMERIC(9,4)) AS AverageSuggestedAnswerTime30DayTrend,
                   CAST(NULL AS INT) AS AverageSuggestedAnswerTimeLast90Days,
                   CAST(NULL AS INT) AS AverageSuggestedAnswerTimePrevious90Days,
                   CAST(NULL AS NUMERIC(9,4)) AS AverageSuggestedAnswerTime90DayTrend,
                   CAST(NULL AS INT) AS AverageSuggestedAnswerTimeLast180Days,
                   CAST(NULL AS INT) AS AverageSuggestedAnswerTimePrevious180Days,
                   CAST(NULL AS NUMERIC(9,4)) AS AverageSuggestedAnswerTime180DayTrend,
                   CAST(NULL AS INT) AS AverageAnswerTimeLast1Day,
                   CAST(NULL AS INT) AS AverageAnswerTimePrevious1Day,
                   CAST(NULL AS NUMERIC(9,4)) AS AverageAnswerTime1DayTrend,
                   CAST(NULL AS INT) AS AverageAnswerTimeLast3Days,
                   CAST(NULL AS INT) AS AverageAnswerTimePrevious3Days,
                   CAST(NULL AS NUMERIC(9,4)) AS AverageAnswerTime3DayTrend,
                   CAST(NULL AS INT) AS AverageAnswerTimeLast7Days,
                   CAST(NULL AS INT) AS AverageAnswerTimePrevious7Days,
                   CAST(NULL AS NUMERIC(9,4)) AS AverageAnswerTime7DayTrend,
                   CAST(NULL AS INT) AS AverageAnswerTimeLast30Days,
                   CAST(NULL AS INT) AS AverageAnswerTimePrevious30Days,
                   CAST(NULL AS NUMERIC(9,4)) AS AverageAnswerTime30DayTrend,
                   CAST(NULL AS INT) AS AverageAnswerTimeLast90Days,
                   CAST(NULL AS INT) AS AverageAnswerTimePrevious90Days,
                   CAST(NULL AS NUMERIC(9,4)) AS AverageAnswerTime90DayTrend,
                   CAST(NULL AS INT) AS AverageAnswerTimeLast180Days,
                   CAST(NULL AS INT) AS AverageAnswerTimePrevious180Days,
                   CAST(NULL AS NUMERIC(9,4)) AS AverageAnswerTime180DayTrend,
                   0 AS ThreadAuthorCountLast1Day,
                   0 AS ThreadAuthorCountPrevious1Day,
                   CAST(0.00 AS NUMERIC(9,4)) AS ThreadAuthorCount1DayTrend,
                   0 AS ThreadAuthorCountLast3Days,
                   0 AS ThreadAuthorCountPrevious3Days,
                   CAST(0.00 AS NUMERIC(9,4)) AS ThreadAuthorCount3DayTrend,
                   0 AS ThreadAuthorCountLast7Days,
                   0 AS ThreadAuthorCountPrevious7Days,
                   CAST(0.00 AS NUMERIC(9,4)) AS ThreadAuthorCount7DayTrend,
                   0 AS ThreadAuthorCountLast30Days,
                   0 AS ThreadAuthorCountPrevious30Days,
                   CAST(0.00 AS NUMERIC(9,4)) AS ThreadAuthorCount30DayTrend,
                   0 AS ThreadAuthorCountLast90Days,
                   0 AS ThreadAuthorCountPrevious90Days,
                   CAST(0.00 AS NUMERIC(9,4)) AS ThreadAuthorCount90DayTrend,
                   0 AS ThreadAuthorCountLast180Days,
                   0 AS ThreadAuthorCountPrevious180Days,
                   CAST(0.00 AS NUMERIC(9,4)) AS ThreadAuthorCount180DayTrend,
                   0 AS ReplyAuthorCountLast1Day,
                   0 AS ReplyAuthorCountPrevious1Day,
                   CAST(0.00 AS NUMERIC(9,4)) AS ReplyAuthorCount1DayTrend,
                   0 AS ReplyAuthorCountLast3Days,
                   0 AS ReplyAuthorCountPrevious3Days,
                   CAST(0.00 AS NUMERIC(9,4)) AS ReplyAuthorCount3DayTrend,
                   0 AS ReplyAuthorCountLast7Days,
                   0 AS ReplyAuthorCountPrevious7Days,
                   CAST(0.00 AS NUMERIC(9,4)) AS ReplyAuthorCount7DayTrend,
                   0 AS ReplyAuthorCountLast30Days,
                   0 AS ReplyAuthorCountPrevious30Days,
                   CAST(0.00 AS NUMERIC(9,4)) AS ReplyAuthorCount30DayTrend,
                   0 AS ReplyAuthorCountLast90Days,
                   0 AS ReplyAuthorCountPrevious90Days,
                   CAST(0.00 AS NUMERIC(9,4)) AS ReplyAuthorCount90DayTrend,
                   0 AS ReplyAuthorCountLast180Days,
                   0 AS ReplyAuthorCountPrevious180Days,
                   CAST(0.00 AS NUMERIC(9,4)) AS ReplyAuthorCount180DayTrend,
                   0 AS SuggestedAnswerAuthorCountLast1Day,
                   0 AS SuggestedAnswerAuthorCountPrevious1Day,
                   CAST(0.00 AS NUMERIC(9,4)) AS SuggestedAnswerAuthorCount1DayTrend,
                   0 AS SuggestedAnswerAuthorCountLast3Days,
                   0 AS SuggestedAnswerAuthorCountPrevious3Days,
                   CAST(0.00 AS NUMERIC(9,4)) AS SuggestedAnswerAuthorCount3DayTrend,
                   0 AS SuggestedAnswerAuthorCountLast7Days,
                   0 AS SuggestedAnswerAuthorCountPrevious7Days,
                   CAST(0.00 AS NUMERIC(9,4)) AS SuggestedAnswerAuthorCount7DayTrend,
                   0 AS SuggestedAnswerAuthorCountLast30Days,
                   0 AS SuggestedAnswerAuthorCountPrevious30Days,
                   CAST(0.00 AS NUMERIC(9,4)) AS SuggestedAnswerAuthorCount30DayTrend,
                   0 AS SuggestedAnswerAuthorCountLast90Days,
                   0 AS SuggestedAnswerAuthorCountPrevious90Days,
                   CAST(0.00 AS NUMERIC(9,4)) AS SuggestedAnswerAuthorCount90DayTrend,
                   0 AS SuggestedAnswerAuthorCountLast180Days,
                   0 AS SuggestedAnswerAuthorCountPrevious180Days,
                   CAST(0.00 AS NUMERIC(9,4)) AS SuggestedAnswerAuthorCount180DayTrend,
                   0 AS AnswerAuthorCountLast1Day,
                   0 AS AnswerAuthorCountPrevious1Day,
                   CAST(0.00 AS NUMERIC(9,4)) AS AnswerAuthorCount1DayTrend,
                   0 AS AnswerAuthorCountLast3Days,
                   0 AS AnswerAuthorCountPrevious3Days,
                   CAST(0.00 AS NUMERIC(9,4)) AS AnswerAuthorCount3DayTrend,
                   0 AS AnswerAuthorCountLast7Days,
                   0 AS AnswerAuthorCountPrevious7Days,
                   CAST(0.00 AS NUMERIC(9,4)) AS AnswerAuthorCount7DayTrend,
                   0 AS AnswerAuthorCountLast30Days,
                   0 AS AnswerAuthorCountPrevious30Days,
                   CAST(0.00 AS NUMERIC(9,4)) AS AnswerAuthorCount30DayTrend,
                   0 AS AnswerAuthorCountLast90Days,
                   0 AS AnswerAuthorCountPrevious90Days,
                   CAST(0.00 AS NUMERIC(9,4)) AS AnswerAuthorCount90DayTrend,
                   0 AS AnswerAuthorCountLast180Days,
                   0 AS AnswerAuthorCountPrevious180Days,
                   CAST(0.00 AS NUMERIC(9,4)) AS AnswerAuthorCount180DayTrend
            FROM dbo.DimApplication dApplication
            INNER JOIN dbo.FactApplication fApplication ON dApplication.ApplicationKey = fApplication.ApplicationKey
            INNER JOIN dbo.DimApplicationType dApplicationType ON dApplication.ApplicationTypeKey = dApplicationType.ApplicationTypeKey
            WHERE dApplicationType.ApplicationTypeId = '{0}'", ApplicationTypeId);
    }
}
