/*
 * Builds the FactArticleCollection summary. PopulateTableQuery selects one row per application of
 * the type held in ApplicationTypeId, with every counter set to zero. The constructor assembles
 * UpdateQueries, which then write those counters in dbo.FactArticleCollectionOld. Three queries
 * set all-time totals. For each TrendDays member, three more set new-article, edited-article and
 * new-comment counts for a "last" window and for the equally long "previous" window just before
 * it. Each trend query is the shared UpdateQueryStart date prologue followed by a per-metric
 * UPDATE built by string.Format, so the column names these methods produce must match the ones
 * aliased in PopulateTableQuery.
 */
using System;
using Valbeto.ReportingETL.Data;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace Valbeto.ReportingETL.Tasks
{
    public sealed class FactArticleCollectionsTask : FactSummaryTask
    {
        /// <summary>
        /// Delegates to the main constructor with a fresh SqlDataProvider.
        /// </summary>
        public FactArticleCollectionsTask() : this(new SqlDataProvider())
        {

        }

        public FactArticleCollectionsTask(SqlDataProvider dataProvider) : base(dataProvider)
        {
            // In list order, the three totals come first, then the new-article, edit-article and
            // new-comment queries for each TrendDays member in enum order. The totals take no
            // parameters because they don't use UpdateQueryStart.
            UpdateQueries = new List<Query>
            {
                new Query(Name + "-UpdateTotalArticleCountQuery", UpdateTotalArticleCountQuery(), new List<SqlParameter>()),
                new Query(Name + "-UpdateTotalPublishedArticleCountQuery", UpdateTotalPublishedArticleCountQuery(), new List<SqlParameter>()),
                new Query(Name + "-UpdateTotalCommentCountQuery", UpdateTotalCommentCountQuery(), new List<SqlParameter>())
            };

            // Read once here, so every trend query built by this instance shares the value even if
            // the Batch singleton changes later. It is bound as @DateTimeOffSet, which
            // UpdateQueryStart adds to GETUTCDATE() as minutes.
            var dateTimeOffSet = Batch.Instance().DateTimeOffSet;

            // The member's integer value is both the @DaysBack parameter and the number in the
            // query name and target columns. For example, a member valued 30 yields
            // "-UpdateNewArticleCount30DaysQuery", which writes NewArticleCountLast30Days and
            // NewArticleCountPrevious30Days.
            foreach (TrendDays td in Enum.GetValues(typeof(TrendDays)))
            {
                // The SQL text embeds this window's column names, while @DaysBack sizes the date
                // window at run time; both come from the same td, so they stay in step.
                UpdateQueries.Add(new Query(string.Format("{0}-UpdateNewArticleCount{1}DaysQuery", Name, (int)td), UpdateNewArticleCountQuery((int)td), new List<SqlParameter>
                {
                    new SqlParameter("@DaysBack", SqlDbType.Int){Value= (int)td },
                    new SqlParameter("@DateTimeOffSet", SqlDbType.Int){ Value= dateTimeOffSet }
                }));

                UpdateQueries.Add(new Query(string.Format("{0}-UpdateEditArticleCount{1}DaysQuery", Name, (int)td), UpdateEditArticleCountQuery((int)td), new List<SqlParameter>
                {
                    new SqlParameter("@DaysBack", SqlDbType.Int){Value= (int)td },
                    new SqlParameter("@DateTimeOffSet", SqlDbType.Int){ Value= dateTimeOffSet }
                }));

                UpdateQueries.Add(new Query(string.Format("{0}-UpdateNewCommentCount{1}DaysQuery", Name, (int)td), UpdateNewCommentCountQuery((int)td), new List<SqlParameter>
                {
                    new SqlParameter("@DaysBack", SqlDbType.Int){Value= (int)td },
                    new SqlParameter("@DateTimeOffSet", SqlDbType.Int){ Value= dateTimeOffSet }
                }));
            }
        }

        /// <summary>
        /// Each GUID is created anew on every access and interpolated into SQL text as a quoted
        /// string. ApplicationTypeId picks which applications get a row; ContentTypeId and
        /// CommentContentTypeId pick which content rows are counted.
        /// </summary>
        private static Guid ApplicationTypeId { get { return new Guid("3EBF0D38-BB20-4BCA-BF65-88981D550E67"); } }

        private static Guid ContentTypeId { get { return new Guid("D6391DAB-5520-42D8-95A6-6E62D1C6394E"); } }

        private static Guid CommentContentTypeId { get { return new Guid("9262536B-49A3-4494-802F-04DFF10424ED"); } }


        /// <summary>
        /// Declares a dependency on FactForumThreadsTask by name; a new array is returned on each
        /// read.
        /// </summary>
        public override System.Collections.Generic.IReadOnlyCollection<string> DependsOn => new[] { "FactForumThreadsTask" };

        const string UpdateQueryStart = @"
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
        /// Built once per process from ApplicationTypeId. It yields one row per FactApplication row
        /// whose DimApplication row has that type, carrying the keys and creation columns with
        /// every counter at 0. An application lacking a matching dimension or type row produces no
        /// row. The counter columns cover 1, 3, 7, 30, 90 and 180 days, singular "Day" only for 1,
        /// so a TrendDays value outside that set has no column to update.
        /// </summary>
        private static readonly string PopulateTableQuery = $@"
            SELECT dApplication.ApplicationKey,
                   fApplication.ContainerKey,
                   fApplication.CreatedUserKey,
                   fApplication.CreatedDateUtc,
                   fApplication.CreatedDateKey,
                   fApplication.CreatedTimeOfDayKey,
                   0 AS TotalArticleCount,
                   0 AS TotalPublishedArticleCount,
                   0 AS TotalCommentCount,
                   0 AS NewArticleCountLast1Day,
                   0 AS NewArticleCountPrevious1Day,
                   0 AS NewArticleCountLast3Days,
                   0 AS NewArticleCountPrevious3Days,
                   0 AS NewArticleCountLast7Days,
                   0 AS NewArticleCountPrevious7Days,
                   0 AS NewArticleCountLast30Days,
                   0 AS NewArticleCountPrevious30Days,
                   0 AS NewArticleCountLast90Days,
                   0 AS NewArticleCountPrevious90Days,
                   0 AS NewArticleCountLast180Days,
                   0 AS NewArticleCountPrevious180Days,
                   0 AS EditArticleCountLast1Day,
                   0 AS EditArticleCountPrevious1Day,
                   0 AS EditArticleCountLast3Days,
                   0 AS EditArticleCountPrevious3Days,
                   0 AS EditArticleCountLast7Days,
                   0 AS EditArticleCountPrevious7Days,
                   0 AS EditArticleCountLast30Days,
                   0 AS EditArticleCountPrevious30Days,
                   0 AS EditArticleCountLast90Days,
                   0 AS EditArticleCountPrevious90Days,
                   0 AS EditArticleCountLast180Days,
                   0 AS EditArticleCountPrevious180Days,
                   0 AS NewCommentCountLast1Day,
                   0 AS NewCommentCountPrevious1Day,
                   0 AS NewCommentCountLast3Days,
                   0 AS NewCommentCountPrevious3Days,
                   0 AS NewCommentCountLast7Days,
                   0 AS NewCommentCountPrevious7Days,
                   0 AS NewCommentCountLast30Days,
                   0 AS NewCommentCountPrevious30Days,
                   0 AS NewCommentCountLast90Days,
                   0 AS NewCommentCountPrevious90Days,
                   0 AS NewCommentCountLast180Days,
                   0 AS NewCommentCountPrevious180Days
            FROM dbo.DimApplication dApplication
            INNER JOIN dbo.FactApplication fApplication ON dApplication.ApplicationKey = fApplication.ApplicationKey
            INNER JOIN dbo.DimApplicationType dApplicationType ON dApplication.ApplicationTypeKey = dApplicationType.ApplicationTypeKey
            WHERE dApplicationType.ApplicationTypeId = '{ApplicationTypeId}'";

        /// <summary>
        /// Taken from the Batch singleton on every read rather than stored per task.
        /// </summary>
        protected override short IndexPlan
        {
            get { return Batch.Instance().IndexPlan; }
        }

        /// <summary>
        /// Fixed names; every update query in this class targets dbo.FactArticleCollectionOld
        /// through OldSynonym.
        /// </summary>
        protected override string CurrentSynonym => "FactArticleCollection";
        protected override string OldSynonym => "FactArticleCollectionOld";

        protected override sealed IList<Query> UpdateQueries { get; }


        /// <summary>
        /// A new Query is built on each read, with no parameters, since the SQL interpolates its
        /// only value.
        /// </summary>
        protected override Query PopulateQuery
        {
            get { return new Query(Name + "-PopulateQuery", PopulateTableQuery, new List<SqlParameter>()); }
        }

        /// <summary>
        /// Sets TotalArticleCount on every row of the Old table to a correlated count of
        /// FactContent rows of ContentTypeId in that application, approved or not. An application
        /// with no such content gets 0.
        /// </summary>
        private string UpdateTotalArticleCountQuery()
        {
            return $@"
            UPDATE fArticleCollection
            SET TotalArticleCount = ISNULL((SELECT COUNT(*)
                                    FROM dbo.FactContent fContent
                                    INNER JOIN dbo.DimContent dContent ON fContent.ContentKey = dContent.ContentKey
                                    INNER JOIN dbo.DimContentType dContentType ON dContent.ContentTypeKey = dContentType.ContentTypeKey
                                    WHERE dContentType.ContentTypeId = '{ContentTypeId}' 
                                        AND fContent.ApplicationKey = fArticleCollection.ApplicationKey), 0)
            FROM dbo.{OldSynonym} fArticleCollection
                                    ";
        }
        /// <summary>
        /// Counts like the total above, but only content with IsApproved = 1.
        /// </summary>
        private string UpdateTotalPublishedArticleCountQuery()
        {
            return $@"
            UPDATE fArticleCollection
            SET TotalPublishedArticleCount = ISNULL((SELECT COUNT(*)
                                    FROM dbo.FactContent fContent
                                    INNER JOIN dbo.DimContent dContent ON fContent.ContentKey = dContent.ContentKey
                                    INNER JOIN dbo.DimContentType dContentType ON dContent.ContentTypeKey = dContentType.ContentTypeKey
                                    WHERE dContent.IsApproved = 1 AND dContentType.ContentTypeId = '{ContentTypeId}' 
                                        AND fContent.ApplicationKey = fArticleCollection.ApplicationKey), 0)
            FROM dbo.{OldSynonym} fArticleCollection
                                    ";
        }

        /// <summary>
        /// Counts approved content of CommentContentTypeId per application; unlike the trend
        /// comment query, it has no application-type join.
        /// </summary>
        private string UpdateTotalCommentCountQuery()
        {
            return $@"
            UPDATE fArticleCollection
            SET TotalCommentCount = ISNULL((SELECT COUNT(*)
                                    FROM dbo.FactContent fContent
                                    INNER JOIN dbo.DimContent dContent ON fContent.ContentKey = dContent.ContentKey
                                    INNER JOIN dbo.DimContentType dContentType ON dContent.ContentTypeKey = dContentType.ContentTypeKey
                                    WHERE dContent.IsApproved = 1 AND dContentType.ContentTypeId = '{CommentContentTypeId}'
                                        AND fContent.ApplicationKey = fArticleCollection.ApplicationKey), 0)
            FROM dbo.{OldSynonym} fArticleCollection
                                    ";
        }

        /// <summary>
        /// Sets the Last/Previous new-article columns from approved ContentTypeId content whose
        /// CreatedDateKey falls in each window. Results starts from every Old row and LEFT JOINs
        /// two grouped counts. An application with nothing in a window therefore gets 0 through
        /// ISNULL instead of NULL, and its row is still updated.
        /// </summary>
        private string UpdateNewArticleCountQuery(int daysBack)
        {
            // The suffix follows the PopulateTableQuery names: "Day" for the OneDay member, "Days"
            // otherwise. For example, a value of 7 gives NewArticleCountLast7Days and
            // NewArticleCountPrevious7Days.
            string lastColumnToUpdate = daysBack == (int)TrendDays.OneDay ? string.Format("NewArticleCountLast{0}Day", daysBack) : string.Format("NewArticleCountLast{0}Days", daysBack);
            string previousColumnToUpdate = daysBack == (int)TrendDays.OneDay ? string.Format("NewArticleCountPrevious{0}Day", daysBack) : string.Format("NewArticleCountPrevious{0}Days", daysBack);

            // The 21 positional arguments fill {0} to {20} in order. Each column name doubles as
            // the alias of its grouped subquery and of that subquery's count column. OldSynonym
            // appears as the update target, the source of Results and in the final WHERE. Adding
            // or removing a placeholder shifts every later argument, so the text and the list must
            // change together.
            return UpdateQueryStart + string.Format(@"
            UPDATE  dbo.{0}
            SET     {1} = Results.{2},
                    {3} = Results.{4}
            FROM    (
                        SELECT  fArticleCollection.ApplicationKey, ISNULL({5}.{6}, 0) AS {7}, 
                                ISNULL({8}.{9}, 0) AS {10}
                        FROM    dbo.{11} fArticleCollection
                        LEFT OUTER JOIN 
                                (SELECT fContent.ApplicationKey, COUNT(fContent.ContentKey) AS {12}
                                 FROM dbo.FactContent fContent
                                 INNER JOIN dbo.DimContent dContent ON fContent.ContentKey = dContent.ContentKey
                                 INNER JOIN dbo.DimContentType dContentType ON dContent.ContentTypeKey = dContentType.ContentTypeKey
                                 WHERE fContent.CreatedDateKey >= @LastStartDateInt
                                    AND fContent.CreatedDateKey < @LastEndDateInt
                                    AND dContentType.ContentTypeId = '{13}'
                                    AND dContent.IsApproved = 1
                                 GROUP BY fContent.ApplicationKey) {14} ON fArticleCollection.ApplicationKey = {15}.ApplicationKey
                        LEFT OUTER JOIN 
                                (SELECT fContent.ApplicationKey, COUNT(fContent.ContentKey)  AS {16}
                                 FROM dbo.FactContent fContent
                                 INNER JOIN dbo.DimContent dContent ON fContent.ContentKey = dContent.ContentKey
                                 INNER JOIN dbo.DimContentType dContentType ON dContent.ContentTypeKey = dContentType.ContentTypeKey
                                 WHERE fContent.CreatedDateKey >= @PreviousStartDateInt
                                    AND fContent.CreatedDateKey < @PreviousEndDateInt
                                    AND dContentType.ContentTypeId = '{17}'
                                    AND dContent.IsApproved = 1
                                 GROUP BY fContent.ApplicationKey) {18} ON fArticleCollection.ApplicationKey = {19}.ApplicationKey
                   ) AS Results
            WHERE   dbo.{20}.ApplicationKey = Results.ApplicationKey"
                , OldSynonym, lastColumnToUpdate, lastColumnToUpdate, previousColumnToUpdate, previousColumnToUpdate,
                lastColumnToUpdate, lastColumnToUpdate, lastColumnToUpdate, previousColumnToUpdate, previousColumnToUpdate,
                previousColumnToUpdate, OldSynonym, lastColumnToUpdate, ContentTypeId, lastColumnToUpdate, lastColumnToUpdate, previousColumnToUpdate,
                ContentTypeId, previousColumnToUpdate, previousColumnToUpdate, OldSynonym);
        }

        /// <summary>
        /// Counts activity rows, not distinct articles. Each FactUserActivity row of ActivityTypeId
        /// 49 whose ActivityDateKey is in the window, on approved ContentTypeId content, adds one
        /// to that content's application. An article with three such rows in a window counts 3. The
        /// shape and argument order match UpdateNewArticleCountQuery.
        /// </summary>
        private string UpdateEditArticleCountQuery(int daysBack)
        {
            string lastColumnToUpdate = daysBack == (int)TrendDays.OneDay ? string.Format("EditArticleCountLast{0}Day", daysBack) : string.Format("EditArticleCountLast{0}Days", daysBack);
            string previousColumnToUpdate = daysBack == (int)TrendDays.OneDay ? string.Format("EditArticleCountPrevious{0}Day", daysBack) : string.Format("EditArticleCountPrevious{0}Days", daysBack);

            return UpdateQueryStart + string.Format(@"
            UPDATE  dbo.{0}
            SET     {1} = Results.{2},
                    {3} = Results.{4}
            FROM    (
                        SELECT  fArticleCollection.ApplicationKey, ISNULL({5}.{6}, 0) AS {7}, 
                                ISNULL({8}.{9}, 0) AS {10}
                        FROM    dbo.{11} fArticleCollection
                        LEFT OUTER JOIN 
                                (SELECT fContent.ApplicationKey, COUNT(fContent.ContentKey) AS {12}
                                 FROM dbo.FactUserActivity fUserActivity
                                 INNER JOIN dbo.DimActivityType dActivityType ON fUserActivity.ActivityTypeKey = dActivityType.ActivityTypeKey
                                 INNER JOIN dbo.FactContent fContent ON fUserActivity.PrimaryContentKey = fContent.ContentKey
                                 INNER JOIN dbo.DimContent dContent ON fContent.ContentKey = dContent.ContentKey
                                 INNER JOIN dbo.DimContentType dContentType ON dContent.ContentTypeKey = dContentType.ContentTypeKey
                                 WHERE fUserActivity.ActivityDateKey >= @LastStartDateInt
                                    AND fUserActivity.ActivityDateKey < @LastEndDateInt
                                    AND dContentType.ContentTypeId = '{13}'
                                    AND dContent.IsApproved = 1
                                    AND dActivityType.ActivityTypeId = 49
                                 GROUP BY fContent.ApplicationKey) {14} ON fArticleCollection.ApplicationKey = {15}.ApplicationKey
                        LEFT OUTER JOIN 
                                (SELECT fContent.ApplicationKey, COUNT(fContent.ContentKey)  AS {16}
                                 FROM dbo.FactUserActivity fUserActivity
                                 INNER JOIN dbo.DimActivityType dActivityType ON fUserActivity.ActivityTypeKey = dActivityType.ActivityTypeKey
                                 INNER JOIN dbo.FactContent fContent ON fUserActivity.PrimaryContentKey = fContent.ContentKey
                                 INNER JOIN dbo.DimContent dContent ON fContent.ContentKey = dContent.ContentKey
                                 INNER JOIN dbo.DimContentType dContentType ON dContent.ContentTypeKey = dContentType.ContentTypeKey
                                 WHERE fUserActivity.ActivityDateKey >= @PreviousStartDateInt
                                    AND fUserActivity.ActivityDateKey < @PreviousEndDateInt
                                    AND dContentType.ContentTypeId = '{17}'
                                    AND dContent.IsApproved = 1
                                    AND dActivityType.ActivityTypeId = 49
                                 GROUP BY fContent.ApplicationKey) {18} ON fArticleCollection.ApplicationKey = {19}.ApplicationKey
                   ) AS Results
            WHERE   dbo.{20}.ApplicationKey = Results.ApplicationKey"
               , OldSynonym, lastColumnToUpdate, lastColumnToUpdate, previousColumnToUpdate, previousColumnToUpdate,
               lastColumnToUpdate, lastColumnToUpdate, lastColumnToUpdate, previousColumnToUpdate, previousColumnToUpdate,
               previousColumnToUpdate, OldSynonym, lastColumnToUpdate, ContentTypeId, lastColumnToUpdate, lastColumnToUpdate, previousColumnToUpdate,
               ContentTypeId, previousColumnToUpdate, previousColumnToUpdate, OldSynonym);
        }

        /// <summary>
        /// Counts approved CommentContentTypeId content created in each window. It is further
        /// restricted, through DimApplication, to content whose own application has the
        /// ApplicationTypeId type. Grouped counts for applications not present in the Old table
        /// find no match in the LEFT JOIN and are dropped.
        /// </summary>
        private string UpdateNewCommentCountQuery(int daysBack)
        {
            string lastColumnToUpdate = daysBack == (int)TrendDays.OneDay ? string.Format("NewCommentCountLast{0}Day", daysBack) : string.Format("NewCommentCountLast{0}Days", daysBack);
            string previousColumnToUpdate = daysBack == (int)TrendDays.OneDay ? string.Format("NewCommentCountPrevious{0}Day", daysBack) : string.Format("NewCommentCountPrevious{0}Days", daysBack);

            // Has 23 placeholders because the application-type GUID appears once per subquery
            // ({14} and {19}), shifting later indexes relative to the article queries.
            return UpdateQueryStart + string.Format(@"
            UPDATE  dbo.{0}
            SET     {1} = Results.{2},
                    {3} = Results.{4}
            FROM    (
                        SELECT  fArticleCollection.ApplicationKey, ISNULL({5}.{6}, 0) AS {7}, 
                                ISNULL({8}.{9}, 0) AS {10}
                        FROM    dbo.{11} fArticleCollection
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
                                 GROUP BY fContent.ApplicationKey) {15} ON fArticleCollection.ApplicationKey = {16}.ApplicationKey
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
                                 GROUP BY fContent.ApplicationKey) {20} ON fArticleCollection.ApplicationKey = {21}.ApplicationKey
                   ) AS Results
            WHERE   dbo.{22}.ApplicationKey = Results.ApplicationKey"
               , OldSynonym, lastColumnToUpdate, lastColumnToUpdate, previousColumnToUpdate, previousColumnToUpdate,
               lastColumnToUpdate, lastColumnToUpdate, lastColumnToUpdate, previousColumnToUpdate, previousColumnToUpdate,
               previousColumnToUpdate, OldSynonym, lastColumnToUpdate, CommentContentTypeId, ApplicationTypeId, lastColumnToUpdate, lastColumnToUpdate, previousColumnToUpdate,
               CommentContentTypeId, ApplicationTypeId, previousColumnToUpdate, previousColumnToUpdate, OldSynonym);
        }
    }
}
