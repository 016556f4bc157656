/*
 * Builds one summary row per application of a single application type, then fills that row with
 * approved idea and comment counts. PopulateQuery copies each matching application's keys and
 * creation fields and sets every counter to zero. The constructor builds UpdateQueries once. The
 * list starts with two all-time total queries, then adds an idea query and a comment query for
 * each TrendDays value. Every update query writes to dbo.{OldSynonym}, not to the current synonym.
 * Each windowed query begins with the shared UpdateQueryStart preamble, which works out the date
 * windows from the bound @DaysBack and @DateTimeOffSet parameters.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public sealed class FactIdeationsTask : FactSummaryTask
    {
        /// <summary>
        /// Inlined into the SQL as a quoted literal. It selects which applications get a row in
        /// PopulateTableQuery, and it also limits the windowed comment counts. Each access creates
        /// a new Guid from the string, so the value never changes.
        /// </summary>
        private static Guid ApplicationTypeId => new Guid("3D64F7EA-7F9A-4950-B4B5-29D104474601");
        /// <summary>
        /// Content type that is counted as an idea, both in TotalIdeaCount and in every
        /// NewIdeaCount window.
        /// </summary>
        private static Guid ContentTypeId => new Guid("FB5D84B1-0A57-4544-8A7A-45DAFC1FAA43");
        /// <summary>
        /// Content type that is counted as a comment, both in TotalCommentCount and in every
        /// NewCommentCount window.
        /// </summary>
        private static Guid CommentContentTypeId => new Guid("9262536B-49A3-4494-802F-04DFF10424ED");

        public override IReadOnlyCollection<string> DependsOn => new[] { nameof(FactForumThreadsTask) };
        protected override short IndexPlan => Batch.Instance().IndexPlan;
        /// <summary>
        /// Every update query here is aimed at dbo.FactIdeationOld, so renaming OldSynonym changes
        /// the table that the counts are written to.
        /// </summary>
        protected override string CurrentSynonym => "FactIdeation";
        protected override string OldSynonym => "FactIdeationOld";

        /// <summary>
        /// Assigned only in the constructor. The order is the two total queries first, then one
        /// idea/comment pair for each TrendDays value, in the order Enum.GetValues returns them.
        /// </summary>
        protected sealed override IList<Query> UpdateQueries { get; }

        /// <summary>
        /// No parameters are needed because the application type id is written into the SQL text
        /// itself.
        /// </summary>
        protected override Query PopulateQuery => new Query($"{Name}-PopulateQuery", PopulateTableQuery, new List<SqlParameter>());

        public FactIdeationsTask()
            : this(new SqlDataProvider())
        { }

        public FactIdeationsTask(SqlDataProvider dataProvider)
            : base(dataProvider)
        {
            UpdateQueries = new List<Query>
            {
                new Query($"{Name}-UpdateTotalIdeaCountQuery", UpdateTotalIdeaCountQuery(), new List<SqlParameter>()),
                new Query($"{Name}-UpdateTotalCommentCountQuery", UpdateTotalCommentCountQuery(), new List<SqlParameter>()),
            };

            // Each enum value is used directly as a day count and as part of a column name. Every
            // TrendDays value must therefore match a column set in PopulateTableQuery (1, 3, 7,
            // 30, 90, 180); otherwise the generated UPDATE names a column that does not exist.
            var daysBackArray = Enum.GetValues(typeof(TrendDays));
            // Read once, at construction, and shared by every windowed query. The preamble adds it
            // as minutes to GETUTCDATE() before taking the date.
            var dateTimeOffSet = Batch.Instance().DateTimeOffSet;

            // Casts each boxed enum value to int. For example, 7 produces queries named
            // "…-UpdateNewIdeaCount7DaysQuery" and "…-UpdateNewCommentCount7DaysQuery".
            foreach (int daysBack in daysBackArray)
            {
                // daysBack is used twice: once in the SQL text to choose the column names, and
                // again as @DaysBack, which the preamble uses to size the windows.
                UpdateQueries.Add(new Query($"{Name}-UpdateNewIdeaCount{daysBack}DaysQuery", UpdateNewIdeaCountQuery(daysBack), new List<SqlParameter>
                {
                    new SqlParameter("@DaysBack", SqlDbType.Int) {Value = daysBack},
                    new SqlParameter("@DateTimeOffSet", SqlDbType.Int) {Value = dateTimeOffSet},
                }));
                UpdateQueries.Add(new Query($"{Name}-UpdateNewCommentCount{daysBack}DaysQuery", UpdateNewCommentCountQuery(daysBack), new List<SqlParameter>
                {
                    new SqlParameter("@DaysBack", SqlDbType.Int) {Value = daysBack},
                    new SqlParameter("@DateTimeOffSet", SqlDbType.Int) {Value = dateTimeOffSet},
                }));
            }
        }

        /// <summary>
        /// Static readonly instead of const, because it interpolates ApplicationTypeId. Its column
        /// list sets the shape of the summary table. The inner join to FactApplication leaves out
        /// applications that have no FactApplication row. No query in this class writes the
        /// NUMERIC(9,4) trend columns.
        /// </summary>
        private static readonly string PopulateTableQuery = $@"
            SELECT dApplication.ApplicationKey,
                   fApplication.ContainerKey,
                   fApplication.CreatedUserKey,
                   fApplication.CreatedDateUtc,
                   fApplication.CreatedDateKey,
                   fApplication.CreatedTimeOfDayKey,
                   0 AS TotalIdeaCount,
                   0 AS TotalCommentCount,
                   0 AS NewIdeaCountLast1Day,
                   0 AS NewIdeaCountPrevious1Day,
                   CAST(0.00 AS NUMERIC(9,4)) AS NewIdeaCount1DayTrend,
                   0 AS NewIdeaCountLast3Days,
                   0 AS NewIdeaCountPrevious3Days,
                   CAST(0.00 AS NUMERIC(9,4)) AS NewIdeaCount3DayTrend,
                   0 AS NewIdeaCountLast7Days,
                   0 AS NewIdeaCountPrevious7Days,
                   CAST(0.00 AS NUMERIC(9,4)) AS NewIdeaCount7DayTrend,
                   0 AS NewIdeaCountLast30Days,
                   0 AS NewIdeaCountPrevious30Days,
                   CAST(0.00 AS NUMERIC(9,4)) AS NewIdeaCount30DayTrend,
                   0 AS NewIdeaCountLast90Days,
                   0 AS NewIdeaCountPrevious90Days,
                   CAST(0.00 AS NUMERIC(9,4)) AS NewIdeaCount90DayTrend,
                   0 AS NewIdeaCountLast180Days,
                   0 AS NewIdeaCountPrevious180Days,
                   CAST(0.00 AS NUMERIC(9,4)) AS NewIdeaCount180DayTrend,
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
        /// Correlated subquery per summary row that counts all approved idea content for that
        /// ApplicationKey, with no date limit. Applications with no ideas end up with 0.
        /// </summary>
        private string UpdateTotalIdeaCountQuery()
        {
            return $@"
            UPDATE fIdeation
            SET TotalIdeaCount = ISNULL((SELECT COUNT(*)
                                    FROM dbo.FactContent fContent
                                    INNER JOIN dbo.DimContent dContent ON fContent.ContentKey = dContent.ContentKey
                                    INNER JOIN dbo.DimContentType dContentType ON dContent.ContentTypeKey = dContentType.ContentTypeKey
                                    WHERE dContent.IsApproved = 1 AND dContentType.ContentTypeId = '{ContentTypeId}' 
                                        AND fContent.ApplicationKey = fIdeation.ApplicationKey), 0)
            FROM dbo.{OldSynonym} fIdeation
                                    ";
        }

        /// <summary>
        /// Same as the idea total but for the comment type. There is no application-type filter
        /// here, because the rows being updated were already limited to ApplicationTypeId when the
        /// table was populated.
        /// </summary>
        private string UpdateTotalCommentCountQuery()
        {
            return $@"
            UPDATE fIdeation
            SET TotalCommentCount = ISNULL((SELECT COUNT(*)
                                    FROM dbo.FactContent fContent
                                    INNER JOIN dbo.DimContent dContent ON fContent.ContentKey = dContent.ContentKey
                                    INNER JOIN dbo.DimContentType dContentType ON dContent.ContentTypeKey = dContentType.ContentTypeKey
                                    WHERE dContent.IsApproved = 1 AND dContentType.ContentTypeId = '{CommentContentTypeId}'
                                        AND fContent.ApplicationKey = fIdeation.ApplicationKey), 0)
            FROM dbo.{OldSynonym} fIdeation
                                    ";
        }

        /// <summary>
        /// Each window count is a grouped subquery that is LEFT JOINed to the summary rows, so
        /// applications with no content in a window are kept and ISNULL turns their missing count
        /// into 0. Each subquery alias is the same as its column name, which is why the outer
        /// SELECT reads {column}.{column}.
        /// </summary>
        private string UpdateNewIdeaCountQuery(int daysBack)
        {
            // Only TrendDays.OneDay uses the singular suffix. For example, 1 →
            // "NewIdeaCountLast1Day" and 30 → "NewIdeaCountLast30Days", matching the aliases in
            // PopulateTableQuery.
            var lastColumnName = daysBack == (int)TrendDays.OneDay ? $"NewIdeaCountLast{daysBack}Day" : $"NewIdeaCountLast{daysBack}Days";
            var previousColumnName = daysBack == (int)TrendDays.OneDay ? $"NewIdeaCountPrevious{daysBack}Day" : $"NewIdeaCountPrevious{daysBack}Days";

            // The preamble is prepended so that its variables are declared in the same batch as
            // the UPDATE that reads them.
            return UpdateQueryStart + $@"
            UPDATE  dbo.{OldSynonym}
            SET     {lastColumnName} = Results.{lastColumnName},
                    {previousColumnName} = Results.{previousColumnName}
            FROM    (
                        SELECT  fIdeation.ApplicationKey, ISNULL({lastColumnName}.{lastColumnName}, 0) AS {lastColumnName}, 
                                ISNULL({previousColumnName}.{previousColumnName}, 0) AS {previousColumnName}
                        FROM    dbo.{OldSynonym} fIdeation
                        LEFT OUTER JOIN 
                                (SELECT fContent.ApplicationKey, COUNT(fContent.ContentKey) AS {lastColumnName}
                                 FROM dbo.FactContent fContent
                                 INNER JOIN dbo.DimContent dContent ON fContent.ContentKey = dContent.ContentKey
                                 INNER JOIN dbo.DimContentType dContentType ON dContent.ContentTypeKey = dContentType.ContentTypeKey
                                 WHERE fContent.CreatedDateKey >= @LastStartDateInt
                                    AND fContent.CreatedDateKey < @LastEndDateInt
                                    AND dContentType.ContentTypeId = '{ContentTypeId}'
                                    AND dContent.IsApproved = 1
                                 GROUP BY fContent.ApplicationKey) {lastColumnName} ON fIdeation.ApplicationKey = {lastColumnName}.ApplicationKey
                        LEFT OUTER JOIN 
                                (SELECT fContent.ApplicationKey, COUNT(fContent.ContentKey)  AS {previousColumnName}
                                 FROM dbo.FactContent fContent
                                 INNER JOIN dbo.DimContent dContent ON fContent.ContentKey = dContent.ContentKey
                                 INNER JOIN dbo.DimContentType dContentType ON dContent.ContentTypeKey = dContentType.ContentTypeKey
                                 WHERE fContent.CreatedDateKey >= @PreviousStartDateInt
                                    AND fContent.CreatedDateKey < @PreviousEndDateInt
                                    AND dContentType.ContentTypeId = '{ContentTypeId}'
                                    AND dContent.IsApproved = 1
                                 GROUP BY fContent.ApplicationKey) {previousColumnName} ON fIdeation.ApplicationKey = {previousColumnName}.ApplicationKey
                   ) AS Results
            WHERE   dbo.{OldSynonym}.ApplicationKey = Results.ApplicationKey";
        }

        /// <summary>
        /// Same shape as UpdateNewIdeaCountQuery, but each window subquery also joins
        /// DimApplication and DimApplicationType. That way only comments under applications of
        /// ApplicationTypeId are counted before grouping.
        /// </summary>
        private string UpdateNewCommentCountQuery(int daysBack)
        {
            var lastColumnName = daysBack == (int)TrendDays.OneDay ? $"NewCommentCountLast{daysBack}Day" : $"NewCommentCountLast{daysBack}Days";
            var previousColumnName = daysBack == (int)TrendDays.OneDay ? $"NewCommentCountPrevious{daysBack}Day" : $"NewCommentCountPrevious{daysBack}Days";

            return UpdateQueryStart + $@"
            UPDATE  dbo.{OldSynonym}
            SET     {lastColumnName} = Results.{lastColumnName},
                    {previousColumnName} = Results.{previousColumnName}
            FROM    (
                        SELECT  fIdeation.ApplicationKey, ISNULL({lastColumnName}.{lastColumnName}, 0) AS {lastColumnName}, 
                                ISNULL({previousColumnName}.{previousColumnName}, 0) AS {previousColumnName}
                        FROM    dbo.{OldSynonym} fIdeation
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
                                 GROUP BY fContent.ApplicationKey) {lastColumnName} ON fIdeation.ApplicationKey = {lastColumnName}.ApplicationKey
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
                                 GROUP BY fContent.ApplicationKey) {previousColumnName} ON fIdeation.ApplicationKey = {previousColumnName}.ApplicationKey
                   ) AS Results
            WHERE   dbo.{OldSynonym}.ApplicationKey = Results.ApplicationKey";
        }
    }
}
