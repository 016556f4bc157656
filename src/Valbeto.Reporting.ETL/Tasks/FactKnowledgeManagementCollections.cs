/*
 * Builds the SQL for a per-application summary table of knowledge management collections. The
 * populate query selects one zero-filled row per application of one application type, and the
 * update queries fill in counts on the table named by OldSynonym. The constructor builds the
 * update list: two all-time totals first, then a document query and a comment query for each
 * TrendDays value. Each of those counts approved content created in the last N days and in the N
 * days before that. The trend queries share the UpdateQueryStart prelude, which turns @DaysBack
 * and @DateTimeOffSet into integer date-key bounds; the totals take no parameters.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    /// <summary>
    /// Every query here matches table rows to content or application data on ApplicationKey, which
    /// is the key of the summary rows.
    /// </summary>
    public sealed class FactKnowledgeManagementCollectionsTask : FactSummaryTask
    {
		#region Constructor
        /// <summary>
        /// Creates its own SqlDataProvider and defers to the other overload, so both paths build
        /// the same query list.
        /// </summary>
        public FactKnowledgeManagementCollectionsTask()
            : this(new SqlDataProvider())
		{
		}

		/// <summary>
		/// Builds UpdateQueries in a fixed order: the two totals, then a document/comment pair per
		/// trend period. Each name is prefixed with Name and, for trends, carries the period, e.g.
		/// 7 yields Name + "-UpdateNewCommentCount7DaysQuery".
		/// </summary>
		public FactKnowledgeManagementCollectionsTask(SqlDataProvider dataProvider)
            : base(dataProvider)
		{
		    //set up update queries for trends
		    UpdateQueries = new List<Query>
		    {
		        new Query(Name + "-UpdateTotalKnowledgeManagementDocumentCountQuery",
		            UpdateTotalKnowledgeManagementDocumentCountQuery(), 
                    new List<SqlParameter>()),
                new Query(Name + "-UpdateTotalCommentCountQuery",
                    UpdateTotalCommentCountQuery(),
                    new List<SqlParameter>())
		    };

		    // Each enum value is used as its integer day count and must have a Last/Previous
		    // column pair in PopulateTableQuery, e.g. 30 needs NewDocumentCountLast30Days and
		    // NewDocumentCountPrevious30Days; without them the generated UPDATE refers to a column
		    // that does not exist.
		    var days = Enum.GetValues(typeof(TrendDays));
		    // Read once at construction, so every trend query built here carries the same offset;
		    // the prelude adds it as minutes to UTC now.
		    var dateTimeOffSet = Batch.Instance().DateTimeOffSet;
		    foreach (int day in days)
		    {
		        // Each query gets its own parameter objects: @DaysBack sizes both windows and
		        // @DateTimeOffSet shifts the clock before today's date is taken.
		        UpdateQueries.Add(new Query($"{Name}-UpdateNewKnowledgeManagementDocumentCount{day}DaysQuery",
		            UpdateNewKnowledgeManagementDocumentCountQuery(day),
                    new List<SqlParameter>
                    {
                        new SqlParameter("@DaysBack", System.Data.SqlDbType.Int) {Value = day},
                        new SqlParameter("@DateTimeOffSet", System.Data.SqlDbType.Int) {Value = dateTimeOffSet}
                    }));
		        // The comment query takes the same two parameters because it begins with the same
		        // UpdateQueryStart prelude.
		        UpdateQueries.Add(new Query($"{Name}-UpdateNewCommentCount{day}DaysQuery",
		            UpdateNewCommentCountQuery(day),
		            new List<SqlParameter>
		            {
		                new SqlParameter("@DaysBack", System.Data.SqlDbType.Int) { Value = day },
                        new SqlParameter("@DateTimeOffSet", System.Data.SqlDbType.Int) { Value = dateTimeOffSet }
		            }));
            }
		}
		#endregion

		#region Private Properties
        /// <summary>
        /// Application type of a collection; filters the populate query and the new-comment counts.
        /// Each read builds a new Guid, which is interpolated into SQL in its default hyphenated
        /// lowercase form.
        /// </summary>
        private static Guid ApplicationTypeId => new Guid("146b2fe3-48ee-4a87-9085-f95ee9254bee");
        /// <summary>
        /// Content type counted as a document by the total and new-document queries.
        /// </summary>
        private static Guid ContentTypeId => new Guid("AB51A545-F7A4-4570-8125-283B303F9082");
        /// <summary>
        /// Content type counted as a comment by the total and new-comment queries.
        /// </summary>
        private static Guid CommentContentTypeId => new Guid("9262536B-49A3-4494-802F-04DFF10424ED");
		#endregion

        #region Protected Properties
        /// <summary>
        /// The index plan is read from the shared Batch instance.
        /// </summary>
        protected override short IndexPlan => Batch.Instance().IndexPlan;
        /// <summary>
        /// OldSynonym names the object every update query writes to; the SQL built here does not
        /// reference CurrentSynonym.
        /// </summary>
        protected override string CurrentSynonym => "FactKnowledgeManagementCollection";
        protected override string OldSynonym => "FactKnowledgeManagementCollectionOld";

        /// <summary>
        /// Get-only and assigned only in the constructor; the list stays mutable, which lets the
        /// constructor append trend queries after the initializer.
        /// </summary>
        protected sealed override IList<Query> UpdateQueries { get; }
        /// <summary>
        /// A new Query is built on each read around the static populate SQL, with no parameters.
        /// </summary>
        protected override Query PopulateQuery => new Query(Name + "-PopulateQuery", PopulateTableQuery, new List<SqlParameter>());

        #endregion

        #region Private Methods

        /// <summary>
        /// Sets TotalDocumentCount on each row to the all-time count of approved document-type
        /// content with the same ApplicationKey, using a correlated subquery; rows with no match
        /// get 0.
        /// </summary>
        private string UpdateTotalKnowledgeManagementDocumentCountQuery()
        {
            return $@"
            UPDATE fKnowledgeManagementCollection
            SET TotalDocumentCount = ISNULL((SELECT COUNT(*)
                                    FROM dbo.FactContent fContent
                                    INNER JOIN dbo.DimContent dContent ON fContent.ContentKey = dContent.ContentKey
                                    INNER JOIN dbo.DimContentType dContentType ON dContent.ContentTypeKey = dContentType.ContentTypeKey
                                    WHERE dContent.IsApproved = 1 AND dContentType.ContentTypeId = '{ContentTypeId}' 
                                        AND fContent.ApplicationKey = fKnowledgeManagementCollection.ApplicationKey), 0)
            FROM dbo.{OldSynonym} fKnowledgeManagementCollection
                                    ";

        }

        /// <summary>
        /// Same shape as the document total, counting approved comment-type content into
        /// TotalCommentCount.
        /// </summary>
        private string UpdateTotalCommentCountQuery()
        {
            return $@"
            UPDATE fKnowledgeManagementCollection
            SET TotalCommentCount = ISNULL((SELECT COUNT(*)
                                    FROM dbo.FactContent fContent
                                    INNER JOIN dbo.DimContent dContent ON fContent.ContentKey = dContent.ContentKey
                                    INNER JOIN dbo.DimContentType dContentType ON dContent.ContentTypeKey = dContentType.ContentTypeKey
                                    WHERE dContent.IsApproved = 1 AND dContentType.ContentTypeId = '{CommentContentTypeId}'
                                        AND fContent.ApplicationKey = fKnowledgeManagementCollection.ApplicationKey), 0)
            FROM dbo.{OldSynonym} fKnowledgeManagementCollection
                                    ";

        }
        
        private string UpdateNewKnowledgeManagementDocumentCountQuery(int daysBack)
        {
            // The OneDay value takes the singular suffix to match the populate query's
            // NewDocumentCountLast1Day, while e.g. 7 gives NewDocumentCountLast7Days.
            var currentColumn = daysBack == (int)TrendDays.OneDay ?
                $"NewDocumentCountLast{daysBack}Day" :
                $"NewDocumentCountLast{daysBack}Days";

            var previousColumn = daysBack == (int)TrendDays.OneDay ?
                $"NewDocumentCountPrevious{daysBack}Day" :
                $"NewDocumentCountPrevious{daysBack}Days";

            // Each derived table is aliased by its own column name. The LEFT OUTER JOINs plus
            // ISNULL ensure that applications with no content in a window are still updated, to 0,
            // rather than keeping their earlier value.
            return UpdateQueryStart + $@"
            UPDATE  dbo.{OldSynonym}
            SET     {currentColumn} = Results.{currentColumn},
                    {previousColumn} = Results.{previousColumn}
            FROM    (
                        SELECT  fCollection.ApplicationKey, ISNULL({currentColumn}.{currentColumn}, 0) AS {currentColumn}, 
                                ISNULL({previousColumn}.{previousColumn}, 0) AS {previousColumn}
                        FROM    dbo.{OldSynonym} fCollection
                        LEFT OUTER JOIN 
                                (SELECT fContent.ApplicationKey, COUNT(fContent.ContentKey) AS {currentColumn}
                                 FROM dbo.FactContent fContent
                                 INNER JOIN dbo.DimContent dContent ON fContent.ContentKey = dContent.ContentKey
                                 INNER JOIN dbo.DimContentType dContentType ON dContent.ContentTypeKey = dContentType.ContentTypeKey
                                 WHERE fContent.CreatedDateKey >= @LastStartDateInt
                                    AND fContent.CreatedDateKey < @LastEndDateInt
                                    AND dContentType.ContentTypeId = '{ContentTypeId}'
                                    AND dContent.IsApproved = 1
                                 GROUP BY fContent.ApplicationKey) {currentColumn} ON fCollection.ApplicationKey = {currentColumn}.ApplicationKey
                        LEFT OUTER JOIN 
                                (SELECT fContent.ApplicationKey, COUNT(fContent.ContentKey)  AS {previousColumn}
                                 FROM dbo.FactContent fContent
                                 INNER JOIN dbo.DimContent dContent ON fContent.ContentKey = dContent.ContentKey
                                 INNER JOIN dbo.DimContentType dContentType ON dContent.ContentTypeKey = dContentType.ContentTypeKey
                                 WHERE fContent.CreatedDateKey >= @PreviousStartDateInt
                                    AND fContent.CreatedDateKey < @PreviousEndDateInt
                                    AND dContentType.ContentTypeId = '{ContentTypeId}'
                                    AND dContent.IsApproved = 1
                                 GROUP BY fContent.ApplicationKey) {previousColumn} ON fCollection.ApplicationKey = {previousColumn}.ApplicationKey
                   ) AS Results
            WHERE   dbo.{OldSynonym}.ApplicationKey = Results.ApplicationKey";
        }

        /// <summary>
        /// Comment counterpart of the document trend query. It also joins DimApplication and
        /// DimApplicationType, so it counts only content of applications whose type is
        /// ApplicationTypeId.
        /// </summary>
        private string UpdateNewCommentCountQuery(int daysBack)
        {
            var currentColumn = daysBack == (int)TrendDays.OneDay ?
                $"NewCommentCountLast{daysBack}Day" :
                $"NewCommentCountLast{daysBack}Days";

            var previousColumn = daysBack == (int)TrendDays.OneDay ?
                $"NewCommentCountPrevious{daysBack}Day" :
                $"NewCommentCountPrevious{daysBack}Days";

            return UpdateQueryStart + $@"
            UPDATE  dbo.{OldSynonym}
            SET     {currentColumn} = Results.{currentColumn},
                    {previousColumn} = Results.{previousColumn}
            FROM    (
                        SELECT  FCollection.ApplicationKey, ISNULL({currentColumn}.{currentColumn}, 0) AS {currentColumn}, 
                                ISNULL({previousColumn}.{previousColumn}, 0) AS {previousColumn}
                        FROM    dbo.{OldSynonym} FCollection
                        LEFT OUTER JOIN 
                                (SELECT fContent.ApplicationKey, COUNT(fContent.ContentKey) AS {currentColumn}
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
                                 GROUP BY fContent.ApplicationKey) {currentColumn} ON FCollection.ApplicationKey = {currentColumn}.ApplicationKey
                        LEFT OUTER JOIN 
                                (SELECT fContent.ApplicationKey, COUNT(fContent.ContentKey)  AS {previousColumn}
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
                                 GROUP BY fContent.ApplicationKey) {previousColumn} ON FCollection.ApplicationKey = {previousColumn}.ApplicationKey
                   ) AS Results
            WHERE   dbo.{OldSynonym}.ApplicationKey = Results.ApplicationKey";
        }


        #endregion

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
        /// Yields one row per application of type ApplicationTypeId that also has a FactApplication
        /// row, carrying its container, creator and creation keys. Counts start at 0 and Trend
        /// columns at NUMERIC(9,4) zero. The update queries here write the Total, Last and Previous
        /// columns but not the Trend columns. Because the field is static readonly, the Guid is
        /// interpolated once, at type initialization.
        /// </summary>
        private static readonly string PopulateTableQuery = $@"
            SELECT dApplication.ApplicationKey,
                   fApplication.ContainerKey,
                   fApplication.CreatedUserKey,
                   fApplication.CreatedDateUtc,
                   fApplication.CreatedDateKey,
                   fApplication.CreatedTimeOfDayKey,
                   0 AS TotalDocumentCount,
                   0 AS TotalCommentCount,
                   0 AS NewDocumentCountLast1Day,
                   0 AS NewDocumentCountPrevious1Day,
                   CAST(0.00 AS NUMERIC(9,4)) AS NewDocumentCount1DayTrend,
                   0 AS NewDocumentCountLast3Days,
                   0 AS NewDocumentCountPrevious3Days,
                   CAST(0.00 AS NUMERIC(9,4)) AS NewDocumentCount3DayTrend,
                   0 AS NewDocumentCountLast7Days,
                   0 AS NewDocumentCountPrevious7Days,
                   CAST(0.00 AS NUMERIC(9,4)) AS NewDocumentCount7DayTrend,
                   0 AS NewDocumentCountLast30Days,
                   0 AS NewDocumentCountPrevious30Days,
                   CAST(0.00 AS NUMERIC(9,4)) AS NewDocumentCount30DayTrend,
                   0 AS NewDocumentCountLast90Days,
                   0 AS NewDocumentCountPrevious90Days,
                   CAST(0.00 AS NUMERIC(9,4)) AS NewDocumentCount90DayTrend,
                   0 AS NewDocumentCountLast180Days,
                   0 AS NewDocumentCountPrevious180Days,
                   CAST(0.00 AS NUMERIC(9,4)) AS NewDocumentCount180DayTrend,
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
