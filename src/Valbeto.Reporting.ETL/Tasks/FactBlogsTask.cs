/*
 * Builds the SQL that fills and refreshes a per-application blog summary fact table. PopulateQuery
 * yields one row per application of ApplicationTypeId that has a FactApplication row, with every
 * count and trend column set to zero. The UpdateQueries list then overwrites the totals and the
 * windowed counts in the table behind the FactBlogOld synonym. The constructor fills that list
 * once: two total-count queries, then one post query and one comment query for each TrendDays
 * value, each carrying its own @DaysBack and @DateTimeOffSet parameters. The windowed queries
 * share the UpdateQueryStart prefix, which turns those parameters into two adjacent date windows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Valbeto.ReportingETL.Data;

// ReSharper disable once CheckNamespace
namespace Valbeto.ReportingETL.Tasks
{
    /// <summary>
    /// Sealed, so no subclass can replace OldSynonym, which the query builders read while the
    /// constructor is still running.
    /// </summary>
    public sealed class FactBlogsTask : FactSummaryTask
    {
        #region Constructors

        /// <summary>
        /// Delegates to the data-provider overload so the query list is built in one place.
        /// </summary>
        public FactBlogsTask() : this(new SqlDataProvider()) { }

        public FactBlogsTask(SqlDataProvider dataProvider) : base(dataProvider)
        {
            // The two all-time totals come first and take no parameters, because their SQL has the
            // type ids and the synonym written into the text.
            UpdateQueries = new List<Query>
            {
                new Query(Name + "-UpdateTotalPostCountQuery", UpdateTotalPostCountQuery(), new List<SqlParameter>()),
                new Query(Name + "-UpdateTotalCommentCountQuery", UpdateTotalCommentCountQuery(), new List<SqlParameter>())
            };

            // Read once from the batch singleton and shared by every windowed query.
            // UpdateQueryStart adds this value as minutes to the current UTC time before taking
            // the date, so it shifts which day counts as today.
            Int32 dateTimeOffset = Batch.Instance().DateTimeOffSet;
            // Enum.GetValues returns the members in ascending order of their underlying values, so
            // the windowed queries are appended in that order. Each value yields one post query
            // followed by one comment query.
            foreach (int days in Enum.GetValues(typeof(TrendDays)))
            {
                // Each query gets new SqlParameter objects rather than shared ones, since a
                // SqlParameter can belong to only one parameter collection at a time. The days
                // value sets both the window length and the column names, so the value bound to
                // @DaysBack and the one passed to UpdateNewPostCountQuery must be the same.
                UpdateQueries.Add(new Query(String.Format("{0}-UpdateNewPostCount{1}DaysQuery", Name, days),
                    UpdateNewPostCountQuery(days),
                    new List<SqlParameter>
                    {
                        new SqlParameter("@DaysBack", SqlDbType.Int) {Value = days},
                        new SqlParameter("@DateTimeOffSet", SqlDbType.Int) { Value = dateTimeOffset }
                    }));
                // Same parameters as the post query, but with comment column names and the comment
                // filters.
                UpdateQueries.Add(new Query(String.Format("{0}-UpdateNewCommentCount{1}DaysQuery", Name, days),
                    UpdateNewCommentCountQuery(days),
                    new List<SqlParameter>
                    {
                        new SqlParameter("@DaysBack", SqlDbType.Int) {Value = days},
                        new SqlParameter("@DateTimeOffSet", SqlDbType.Int) { Value = dateTimeOffset }
                    }));
            }
        }

        #endregion

        #region OverriddenProperties

        /// <summary>
        /// Ordering only: this task waits for FactForumThreadsTask.
        /// </summary>
        public override IReadOnlyCollection<String> DependsOn
        {
            get { return new[] { "FactForumThreadsTask" }; }
        }

        /// <summary>
        /// Taken from the batch each time it is read, rather than fixed per task.
        /// </summary>
        protected override short IndexPlan
        {
            get
            {
                return Batch.Instance().IndexPlan;
            }
        }

        protected override string CurrentSynonym
        {
            get { return "FactBlog"; }
        }

        /// <summary>
        /// Every update query writes through this synonym rather than through CurrentSynonym.
        /// </summary>
        protected override string OldSynonym
        {
            get { return "FactBlogOld"; }
        }

        /// <summary>
        /// Get-only and assigned once in the constructor. The list itself stays mutable, which the
        /// constructor relies on when it appends the windowed queries.
        /// </summary>
        protected sealed override IList<Query> UpdateQueries { get; }

        /// <summary>
        /// A new Query object is built on each read around the same static SQL.
        /// </summary>
        protected override Query PopulateQuery
        {
            get
            {
                return new Query(Name + "-PopulateQuery", PopulateTableQuery, new List<SqlParameter>());
            }
        }

        #endregion

        #region QueryMembers

        /// <summary>
        /// Counts approved FactContent rows whose content type id equals ContentTypeId, per
        /// ApplicationKey, with no date limit. The count is written into TotalPostCount for every
        /// row of the old table, so an application with no matching content gets 0.
        /// </summary>
        private string UpdateTotalPostCountQuery()
        {
            return 
            $@"
            UPDATE fBlog
            SET TotalPostCount = ISNULL((SELECT COUNT(*)
                                    FROM dbo.FactContent fContent
                                    INNER JOIN dbo.DimContent dContent ON fContent.ContentKey = dContent.ContentKey
                                    INNER JOIN dbo.DimContentType dContentType ON dContent.ContentTypeKey = dContentType.ContentTypeKey
                                    WHERE dContent.IsApproved = 1 AND dContentType.ContentTypeId = '{ContentTypeId}' 
                                        AND fContent.ApplicationKey = fBlog.ApplicationKey), 0)
            FROM dbo.{OldSynonym} fBlog
                                    ";
        }

        /// <summary>
        /// Same shape as the total post count, but filtered on CommentContentTypeId and written to
        /// TotalCommentCount. Unlike the windowed comment query, it applies no application type
        /// filter.
        /// </summary>
        private string UpdateTotalCommentCountQuery()
        {
            return
            $@"
            UPDATE fBlog
            SET TotalCommentCount = ISNULL((SELECT COUNT(*)
                                    FROM dbo.FactContent fContent
                                    INNER JOIN dbo.DimContent dContent ON fContent.ContentKey = dContent.ContentKey
                                    INNER JOIN dbo.DimContentType dContentType ON dContent.ContentTypeKey = dContentType.ContentTypeKey
                                    WHERE dContent.IsApproved = 1 AND dContentType.ContentTypeId = '{CommentContentTypeId}'
                                        AND fContent.ApplicationKey = fBlog.ApplicationKey), 0)
            FROM dbo.{OldSynonym} fBlog
                                    ";
        }

        /// <summary>
        /// Builds one statement that fills a Last/Previous column pair for one window length. Two
        /// grouped subqueries count approved posts per application, one for the last window and one
        /// for the previous window. Each is LEFT OUTER JOINed to every row of the old table, so
        /// applications with no posts in a window get 0 instead of dropping out. The outer UPDATE
        /// then copies both counts back by ApplicationKey.
        /// </summary>
        private string UpdateNewPostCountQuery(int daysBack)
        {
            // Only the OneDay member gets the singular Day suffix; any other value, say 7, gives
            // NewPostCountLast7Days and NewPostCountPrevious7Days. These names must match columns
            // created by PopulateTableQuery, so a TrendDays value without such columns makes the
            // statement fail with an invalid column name.
            var lastColumnName = daysBack == (int)TrendDays.OneDay ? $"NewPostCountLast{daysBack}Day" : $"NewPostCountLast{daysBack}Days";
            var previousColumnName = daysBack == (int)TrendDays.OneDay ? $"NewPostCountPrevious{daysBack}Day" : $"NewPostCountPrevious{daysBack}Days";

            // The prefix must come first because it declares and sets the date-key variables that
            // the subqueries filter on. The column names also serve as the derived-table aliases.
            return UpdateQueryStart +
            $@"
            UPDATE  dbo.{OldSynonym}
            SET     {lastColumnName} = Results.{lastColumnName},
                    {previousColumnName} = Results.{previousColumnName}
            FROM    (
                        SELECT  fBlog.ApplicationKey, ISNULL({lastColumnName}.{lastColumnName}, 0) AS {lastColumnName}, 
                                ISNULL({previousColumnName}.{previousColumnName}, 0) AS {previousColumnName}
                        FROM    dbo.{OldSynonym} fBlog
                        LEFT OUTER JOIN 
                                (SELECT fContent.ApplicationKey, COUNT(fContent.ContentKey) AS {lastColumnName}
                                 FROM dbo.FactContent fContent
                                 INNER JOIN dbo.DimContent dContent ON fContent.ContentKey = dContent.ContentKey
                                 INNER JOIN dbo.DimContentType dContentType ON dContent.ContentTypeKey = dContentType.ContentTypeKey
                                 WHERE fContent.CreatedDateKey >= @LastStartDateInt
                                    AND fContent.CreatedDateKey < @LastEndDateInt
                                    AND dContentType.ContentTypeId = '{ContentTypeId}'
                                    AND dContent.IsApproved = 1
                                 GROUP BY fContent.ApplicationKey) {lastColumnName} ON fBlog.ApplicationKey = {lastColumnName}.ApplicationKey
                        LEFT OUTER JOIN 
                                (SELECT fContent.ApplicationKey, COUNT(fContent.ContentKey)  AS {previousColumnName}
                                 FROM dbo.FactContent fContent
                                 INNER JOIN dbo.DimContent dContent ON fContent.ContentKey = dContent.ContentKey
                                 INNER JOIN dbo.DimContentType dContentType ON dContent.ContentTypeKey = dContentType.ContentTypeKey
                                 WHERE fContent.CreatedDateKey >= @PreviousStartDateInt
                                    AND fContent.CreatedDateKey < @PreviousEndDateInt
                                    AND dContentType.ContentTypeId = '{ContentTypeId}'
                                    AND dContent.IsApproved = 1
                                 GROUP BY fContent.ApplicationKey) {previousColumnName} ON fBlog.ApplicationKey = {previousColumnName}.ApplicationKey
                   ) AS Results
            WHERE   dbo.{OldSynonym}.ApplicationKey = Results.ApplicationKey";
        }

        /// <summary>
        /// Mirrors UpdateNewPostCountQuery for comments, with one addition: each window also joins
        /// DimApplication and DimApplicationType and keeps only content in applications of
        /// ApplicationTypeId.
        /// </summary>
        private string UpdateNewCommentCountQuery(int daysBack)
        {
            // Applies the same singular-for-OneDay rule as the post columns, so the names line up
            // with the NewCommentCount columns of PopulateTableQuery.
            var lastColumnName = daysBack == (int)TrendDays.OneDay ? $"NewCommentCountLast{daysBack}Day" : $"NewCommentCountLast{daysBack}Days";
            var previousColumnName = daysBack == (int)TrendDays.OneDay ? $"NewCommentCountPrevious{daysBack}Day" : $"NewCommentCountPrevious{daysBack}Days";

            return UpdateQueryStart +
            $@"
            UPDATE  dbo.{OldSynonym}
            SET     {lastColumnName} = Results.{lastColumnName},
                    {previousColumnName} = Results.{previousColumnName}
            FROM    (
                        SELECT  fBlog.ApplicationKey, ISNULL({lastColumnName}.{lastColumnName}, 0) AS {lastColumnName}, 
                                ISNULL({previousColumnName}.{previousColumnName}, 0) AS {previousColumnName}
                        FROM    dbo.{OldSynonym} fBlog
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
                                 GROUP BY fContent.ApplicationKey) {lastColumnName} ON fBlog.ApplicationKey = {lastColumnName}.ApplicationKey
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
                                 GROUP BY fContent.ApplicationKey) {previousColumnName} ON fBlog.ApplicationKey = {previousColumnName}.ApplicationKey
                   ) AS Results
            WHERE   dbo.{OldSynonym}.ApplicationKey = Results.ApplicationKey";
        }

        #endregion

        #region PrivateProperties

        /// <summary>
        /// Picks the application type in PopulateTableQuery and in the windowed comment queries. A
        /// new Guid is built on each read.
        /// </summary>
        private static Guid ApplicationTypeId
        {
            get { return new Guid("CA0E7C80-8686-4D2F-A5A8-63B9E212E922"); }
        }

        /// <summary>
        /// Content type matched by the total and windowed post queries.
        /// </summary>
        private static Guid ContentTypeId
        {
            get { return new Guid("F7D226AB-D59F-475C-9D22-4A79E3F0EC07"); }
        }

        /// <summary>
        /// Content type matched by the total and windowed comment queries.
        /// </summary>
        private static Guid CommentContentTypeId
        {
            get { return new Guid("9262536B-49A3-4494-802F-04DFF10424ED"); }
        }

        #endregion

        #region PrivateMembers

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
        /// Static readonly, so it is built once per type with ApplicationTypeId already
        /// interpolated. It yields one row per application of that type that also has a
        /// FactApplication row, carrying the creation details and zero for every count. Each trend
        /// column is cast to NUMERIC(9,4) so the result column takes that type. The update queries
        /// then fill the counts.
        /// </summary>
        private static readonly string PopulateTableQuery =
            $@"
            SELECT dApplication.ApplicationKey,
                   fApplication.ContainerKey,
                   fApplication.CreatedUserKey,
                   fApplication.CreatedDateUtc,
                   fApplication.CreatedDateKey,
                   fApplication.CreatedTimeOfDayKey,
                   0 AS TotalPostCount,
                   0 AS TotalCommentCount,
                   0 AS NewPostCountLast1Day,
                   0 AS NewPostCountPrevious1Day,
                   CAST(0.00 AS NUMERIC(9,4)) AS NewPostCount1DayTrend,
                   0 AS NewPostCountLast3Days,
                   0 AS NewPostCountPrevious3Days,
                   CAST(0.00 AS NUMERIC(9,4)) AS NewPostCount3DayTrend,
                   0 AS NewPostCountLast7Days,
                   0 AS NewPostCountPrevious7Days,
                   CAST(0.00 AS NUMERIC(9,4)) AS NewPostCount7DayTrend,
                   0 AS NewPostCountLast30Days,
                   0 AS NewPostCountPrevious30Days,
                   CAST(0.00 AS NUMERIC(9,4)) AS NewPostCount30DayTrend,
                   0 AS NewPostCountLast90Days,
                   0 AS NewPostCountPrevious90Days,
                   CAST(0.00 AS NUMERIC(9,4)) AS NewPostCount90DayTrend,
                   0 AS NewPostCountLast180Days,
                   0 AS NewPostCountPrevious180Days,
                   CAST(0.00 AS NUMERIC(9,4)) AS NewPostCount180DayTrend,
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

        #endregion
    }
}
