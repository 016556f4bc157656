/*
 * Builds the per-group summary load from SQL strings. A populate select seeds one row per
 * container of a single fixed container type, with every windowed counter set to zero, and a list
 * of UPDATE statements then fills those counters in. The constructor assembles UpdateQueries once
 * and in a fixed order: membership totals, all-time content, activity and view totals, then
 * seventeen windowed count queries for each TrendDays value. Each windowed query comes from one of
 * the private builder methods, which splice column names and an activity-type condition into a
 * shared template and bind @DaysBack and @DateTimeOffSet. Every UPDATE writes to the table named
 * by OldSynonym and matches group rows by ContainerKey.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    /// <summary>
    /// Gives the base summary task its table names, index plan, populate query and update queries.
    /// Nothing in this class executes SQL; it only builds Query objects holding text and
    /// parameters. All of the group-specific logic lives in the SQL strings and builder methods
    /// below.
    /// </summary>
    public sealed class FactGroupsTask : FactSummaryTask
    {
        /// <summary>
        /// Parameterless entry point that creates its own SqlDataProvider and hands it to the other
        /// constructor, so both paths build exactly the same query list.
        /// </summary>
        public FactGroupsTask() : this(new SqlDataProvider())
        {
        }

        /// <summary>
        /// Passes the data provider to the base class and then fills UpdateQueries. Name, used in
        /// every query label, comes from the base class. Batch.Instance() must already be usable
        /// when this runs, because its DateTimeOffSet is read during construction; the offset is
        /// therefore fixed for the life of this task object rather than read again when the queries
        /// execute.
        /// </summary>
        public FactGroupsTask(SqlDataProvider dataProvider)
            : base(dataProvider)
        {
            // The four all-time queries are added first, ahead of every windowed query. They take
            // no parameters, so each gets an empty parameter list. The member-totals entry reads
            // the UpdateFactGroupMemberTotals property, which builds its text from OldSynonym at
            // the moment the constructor runs.
            UpdateQueries = new List<Query>
            {
                new Query($"{Name}-UpdateFactGroupMemberTotals", UpdateFactGroupMemberTotals, new List<SqlParameter>()),
                new Query($"{Name}-UpdateFactGroupLatestDatesAndTotals", UpdateFactGroupContentFacts, new List<SqlParameter>()),
                new Query($"{Name}-UpdateFactGroupLatestDatesAndTotals", UpdateFactGroupActivityFacts, new List<SqlParameter>()),
                new Query($"{Name}-UpdateFactGroupLatestDatesAndTotals", UpdateFactGroupViewFacts, new List<SqlParameter>())
            };

            // Enum.GetValues returns the TrendDays members sorted by the binary magnitude of their
            // values, so the windowed queries are appended from the shortest window to the
            // longest. Each underlying value is used both as the day count bound to @DaysBack and
            // as the number inside column names. Adding a member therefore also needs matching
            // Last and Previous columns in the target table, like the 1, 3, 7, 30, 90 and 180 day
            // columns that PopulateQuerySql creates.
            var trendDays = (TrendDays[])Enum.GetValues(typeof(TrendDays));

            // Read once here and shared by every windowed query built in the loop. It is bound to
            // @DateTimeOffSet as an Int and added to GETUTCDATE() in minutes before the result is
            // cut to a date. For example, -300 moves the clock back five hours, so at 03:00 UTC
            // the adjusted date is the previous calendar day.
            var dateTimeOffSet = Batch.Instance().DateTimeOffSet;

            // The foreach converts each TrendDays value to int. Each pass appends seventeen
            // queries in the same order: new members; active, engaging, contributing and
            // originating users; viewers; new content; active, engaged, contributed and originated
            // content; viewed content; four activity counts; and total views.
            foreach (int item in trendDays)
            {
                // Every windowed query gets its own parameter list with the same two values; the
                // SQL reads @DaysBack for the window length and @DateTimeOffSet for the local day
                // boundary. New-member counts are the only windowed figures taken from FactRole
                // membership dates rather than from activity or view rows.
                UpdateQueries.Add(new Query($"{Name}-UpdateNewMemberCount{item}DaysQuery", UpdateNewMemberCountQuery(item) , new List<SqlParameter>
                {
                    new SqlParameter("@DaysBack", System.Data.SqlDbType.Int){Value = item},
                    new SqlParameter("@DateTimeOffSet", System.Data.SqlDbType.Int) { Value = dateTimeOffSet }
                }));

                // The activityType string picks both the DimActivityType flag that is tested and
                // the column prefix. Here Active fills the ActiveUserCount columns, which hold
                // distinct users with at least one active-flagged activity in each window.
                UpdateQueries.Add(new Query($"{Name}-UpdateActiveUserCount{item}DaysQuery", UpdateActiveUserCountQuery(item, "Active"), new List<SqlParameter>
                {
                    new SqlParameter("@DaysBack", System.Data.SqlDbType.Int){Value = item},
                    new SqlParameter("@DateTimeOffSet", System.Data.SqlDbType.Int) { Value = dateTimeOffSet }
                }));

                // Engagement fills the EngagerCount columns. A user is counted once per group when
                // at least one of their activities in the window has IsEngagerActivity set.
                UpdateQueries.Add(new Query($"{Name}-UpdateActiveUserCount{item}DaysQuery", UpdateActiveUserCountQuery(item, "Engagement"), new List<SqlParameter>
                {
                    new SqlParameter("@DaysBack", System.Data.SqlDbType.Int){Value = item},
                    new SqlParameter("@DateTimeOffSet", System.Data.SqlDbType.Int) { Value = dateTimeOffSet }
                }));

                // Contribution fills the ContributorCount columns, filtered on
                // IsContributorActivity.
                UpdateQueries.Add(new Query($"{Name}-UpdateActiveUserCount{item}DaysQuery", UpdateActiveUserCountQuery(item, "Contribution"), new List<SqlParameter>
                {
                    new SqlParameter("@DaysBack", System.Data.SqlDbType.Int){Value = item},
                    new SqlParameter("@DateTimeOffSet", System.Data.SqlDbType.Int) { Value = dateTimeOffSet }
                }));

                // Origination fills the OriginatorCount columns, filtered on IsOriginatorActivity.
                // It is the last of the four distinct-user variants built for this window.
                UpdateQueries.Add(new Query($"{Name}-UpdateActiveUserCount{item}DaysQuery", UpdateActiveUserCountQuery(item, "Origination"), new List<SqlParameter>
                {
                    new SqlParameter("@DaysBack", System.Data.SqlDbType.Int){Value = item},
                    new SqlParameter("@DateTimeOffSet", System.Data.SqlDbType.Int) { Value = dateTimeOffSet }
                }));

                // Counts distinct viewing users from FactContentView instead of activity rows. A
                // user who has view rows is counted here whether or not they have any
                // FactUserActivity row in the window.
                UpdateQueries.Add(new Query($"{Name}-UpdateViewerCount{item}DaysQuery", UpdateViewerCountQuery(item), new List<SqlParameter>
                {
                    new SqlParameter("@DaysBack", System.Data.SqlDbType.Int){Value = item},
                    new SqlParameter("@DateTimeOffSet", System.Data.SqlDbType.Int) { Value = dateTimeOffSet }
                }));

                // Counts approved content items whose creation date key falls in each window.
                UpdateQueries.Add(new Query($"{Name}-UpdateNewContentCount{item}DaysQuery", UpdateNewContentCountQuery(item), new List<SqlParameter>
                {
                    new SqlParameter("@DaysBack", System.Data.SqlDbType.Int){Value = item},
                    new SqlParameter("@DateTimeOffSet", System.Data.SqlDbType.Int) { Value = dateTimeOffSet }
                }));

                // Counts distinct content items that received at least one active-flagged activity
                // in the window; Active yields the ActiveContentCount columns.
                UpdateQueries.Add(new Query($"{Name}-UpdateActiveContentCount{item}DaysQuery", UpdateActiveContentCountQuery(item, "Active"), new List<SqlParameter>
                {
                    new SqlParameter("@DaysBack", System.Data.SqlDbType.Int){Value = item},
                    new SqlParameter("@DateTimeOffSet", System.Data.SqlDbType.Int) { Value = dateTimeOffSet }
                }));

                // In this builder Engagement maps to the EngagedContentCount prefix, not the
                // Engager prefix used for user counts, because each builder keeps its own mapping
                // from activityType to column names.
                UpdateQueries.Add(new Query($"{Name}-UpdateActiveContentCount{item}DaysQuery", UpdateActiveContentCountQuery(item, "Engagement"), new List<SqlParameter>
                {
                    new SqlParameter("@DaysBack", System.Data.SqlDbType.Int){Value = item},
                    new SqlParameter("@DateTimeOffSet", System.Data.SqlDbType.Int) { Value = dateTimeOffSet }
                }));

                // Contribution maps to the ContributedContentCount columns here.
                UpdateQueries.Add(new Query($"{Name}-UpdateActiveContentCount{item}DaysQuery", UpdateActiveContentCountQuery(item, "Contribution"), new List<SqlParameter>
                {
                    new SqlParameter("@DaysBack", System.Data.SqlDbType.Int){Value = item},
                    new SqlParameter("@DateTimeOffSet", System.Data.SqlDbType.Int) { Value = dateTimeOffSet }
                }));

                // Origination maps to the OriginatedContentCount columns here.
                UpdateQueries.Add(new Query($"{Name}-UpdateActiveContentCount{item}DaysQuery", UpdateActiveContentCountQuery(item, "Origination"), new List<SqlParameter>
                {
                    new SqlParameter("@DaysBack", System.Data.SqlDbType.Int){Value = item},
                    new SqlParameter("@DateTimeOffSet", System.Data.SqlDbType.Int) { Value = dateTimeOffSet }
                }));

                // Counts distinct content items that have at least one view row in the window. A
                // single item viewed 50 times by 10 users adds 1 to this count.
                UpdateQueries.Add(new Query($"{Name}-UpdateViewedContentCount{item}DaysQuery", UpdateViewedContentCountQuery(item), new List<SqlParameter>
                {
                    new SqlParameter("@DaysBack", System.Data.SqlDbType.Int){Value = item},
                    new SqlParameter("@DateTimeOffSet", System.Data.SqlDbType.Int) { Value = dateTimeOffSet }
                }));

                // Counts activity rows, not users or items. One user doing three active-flagged
                // actions on one item in the window adds 3 here, but only 1 to ActiveUserCount and
                // 1 to ActiveContentCount.
                UpdateQueries.Add(new Query($"{Name}-UpdateActivityCount{item}DaysQuery", UpdateActivityCountQuery(item, "Active"), new List<SqlParameter>
                {
                    new SqlParameter("@DaysBack", System.Data.SqlDbType.Int){Value = item},
                    new SqlParameter("@DateTimeOffSet", System.Data.SqlDbType.Int) { Value = dateTimeOffSet }
                }));

                // Engagement is used as the prefix unchanged, giving the EngagementActivityCount
                // columns.
                UpdateQueries.Add(new Query($"{Name}-UpdateActivityCount{item}DaysQuery", UpdateActivityCountQuery(item, "Engagement"), new List<SqlParameter>
                {
                    new SqlParameter("@DaysBack", System.Data.SqlDbType.Int){Value = item},
                    new SqlParameter("@DateTimeOffSet", System.Data.SqlDbType.Int) { Value = dateTimeOffSet }
                }));

                // Contribution gives the ContributionActivityCount columns.
                UpdateQueries.Add(new Query($"{Name}-UpdateActivityCount{item}DaysQuery", UpdateActivityCountQuery(item, "Contribution"), new List<SqlParameter>
                {
                    new SqlParameter("@DaysBack", System.Data.SqlDbType.Int){Value = item},
                    new SqlParameter("@DateTimeOffSet", System.Data.SqlDbType.Int) { Value = dateTimeOffSet }
                }));

                // Origination gives the OriginationActivityCount columns; this is the last
                // activity-flag variant for the window.
                UpdateQueries.Add(new Query($"{Name}-UpdateActivityCount{item}DaysQuery", UpdateActivityCountQuery(item, "Origination"), new List<SqlParameter>
                {
                    new SqlParameter("@DaysBack", System.Data.SqlDbType.Int){Value = item},
                    new SqlParameter("@DateTimeOffSet", System.Data.SqlDbType.Int) { Value = dateTimeOffSet }
                }));

                // Sums the stored ViewCount of each view row instead of counting rows, so one row
                // holding ViewCount 4 adds 4.
                UpdateQueries.Add(new Query($"{Name}-UpdateViewCount{item}DaysQuery", UpdateViewCountQuery(item), new List<SqlParameter>
                {
                    new SqlParameter("@DaysBack", System.Data.SqlDbType.Int){Value = item},
                    new SqlParameter("@DateTimeOffSet", System.Data.SqlDbType.Int) { Value = dateTimeOffSet }
                }));
            }
        }

        /// <summary>
        /// Reads the batch-wide value on every access, so this task reports whatever index plan the
        /// shared Batch instance holds when the property is read.
        /// </summary>
        protected override short IndexPlan => Batch.Instance().IndexPlan;

        /// <summary>
        /// The table name the base class receives as current. None of the SQL in this class writes
        /// to it.
        /// </summary>
        protected override string CurrentSynonym => "FactGroup";

        /// <summary>
        /// Every update in this class targets this name. The three const SQL strings spell out
        /// dbo.FactGroupOld literally, because a const cannot read a property, so changing this
        /// value also means editing those strings.
        /// </summary>
        protected override string OldSynonym => "FactGroupOld";

        /// <summary>
        /// Getter-only auto-property assigned once in the constructor. Callers get the same List
        /// instance, with the queries in the order they were added.
        /// </summary>
        protected sealed override IList<Query> UpdateQueries { get; }

        /// <summary>
        /// Creates a new Query on every read, using the two-argument constructor because the
        /// populate SQL takes no parameters.
        /// </summary>
        protected override Query PopulateQuery => new Query($"{Name}-PopulateQuery", PopulateQuerySql);

        private const string SqlStart = @"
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
        /// Returns one row per container whose type has the fixed ContainerTypeId, with creator and
        /// creation timestamps taken from FactContainer; the inner join leaves out containers that
        /// have no FactContainer row. Every windowed count, trend and membership column starts at
        /// 0, and each trend is typed NUMERIC(5,4), which holds values from -9.9999 to 9.9999. The
        /// builders recreate these column names as strings, so the Day and Days spellings and the
        /// prefixes here must stay in step with them.
        /// </summary>
        private const string PopulateQuerySql = @"
            SELECT dContainer.ContainerKey,
                   fContainer.CreatedUserKey,
                   fContainer.CreatedDateUtc,
                   fContainer.CreatedDateKey,
                   fContainer.CreatedTimeOfDayKey,
                   0 AS NewMemberCountLast1Day,
                   0 AS NewMemberCountPrevious1Day,
                   CAST(0.00 AS NUMERIC(5,4)) AS NewMemberCount1DayTrend,
                   0 AS NewMemberCountLast3Days,
                   0 AS NewMemberCountPrevious3Days,
                   CAST(0.00 AS NUMERIC(5,4)) AS NewMemberCount3DayTrend,
                   0 AS NewMemberCountLast7Days,
                   0 AS NewMemberCountPrevious7Days,
                   CAST(0.00 AS NUMERIC(5,4)) AS NewMemberCount7DayTrend,
                   0 AS NewMemberCountLast30Days,
                   0 AS NewMemberCountPrevious30Days,
                   CAST(0.00 AS NUMERIC(5,4)) AS NewMemberCount30DayTrend,
                   0 AS NewMemberCountLast90Days,
                   0 AS NewMemberCountPrevious90Days,
                   CAST(0.00 AS NUMERIC(5,4)) AS NewMemberCount90DayTrend,
                   0 AS NewMemberCountLast180Days,
                   0 AS NewMemberCountPrevious180Days,
                   CAST(0.00 AS NUMERIC(5,4)) AS NewMemberCount180DayTrend,
                   0 AS ActiveUserCountLast1Day,
                   0 AS ActiveUserCountPrevious1Day,
                   CAST(0.00 AS NUMERIC(5,4)) AS ActiveUserCount1DayTrend,
                   0 AS ActiveUserCountLast3Days,
                   0 AS ActiveUserCountPrevious3Days,
                   CAST(0.00 AS NUMERIC(5,4)) AS ActiveUserCount3DayTrend,
                   0 AS ActiveUserCountLast7Days,
                   0 AS ActiveUserCountPrevious7Days,
                   CAST(0.00 AS NUMERIC(5,4)) AS ActiveUserCount7DayTrend,
                   0 AS ActiveUserCountLast30Days,
                   0 AS ActiveUserCountPrevious30Days,
                   CAST(0.00 AS NUMERIC(5,4)) AS ActiveUserCount30DayTrend,
                   0 AS ActiveUserCountLast90Days,
                   0 AS ActiveUserCountPrevious90Days,
                   CAST(0.00 AS NUMERIC(5,4)) AS ActiveUserCount90DayTrend,
                   0 AS ActiveUserCountLast180Days,
                   0 AS ActiveUserCountPrevious180Days,
                   CAST(0.00 AS NUMERIC(5,4)) AS ActiveUserCount180DayTrend,
                   0 AS EngagerCountLast1Day,
                   0 AS EngagerCountPrevious1Day,
                   CAST(0.00 AS NUMERIC(5,4)) AS EngagerCount1DayTrend,
                   0 AS EngagerCountLast3Days,
                   0 AS EngagerCountPrevious3Days,
                   CAST(0.00 AS NUMERIC(5,4)) AS EngagerCount3DayTrend,
                   0 AS EngagerCountLast7Days,
                   0 AS EngagerCountPrevious7Days,
                   CAST(0.00 AS NUMERIC(5,4)) AS EngagerCount7DayTrend,
                   0 AS EngagerCountLast30Days,
                   0 AS EngagerCountPrevious30Days,
                   CAST(0.00 AS NUMERIC(5,4)) AS EngagerCount30DayTrend,
                   0 AS EngagerCountLast90Days,
                   0 AS EngagerCountPrevious90Days,
                   CAST(0.00 AS NUMERIC(5,4)) AS EngagerCount90DayTrend,
                   0 AS EngagerCountLast180Days,
                   0 AS EngagerCountPrevious180Days,
                   CAST(0.00 AS NUMERIC(5,4)) AS EngagerCount180DayTrend,
                   0 AS ContributorCountLast1Day,
                   0 AS ContributorCountPrevious1Day,
                   CAST(0.00 AS NUMERIC(5,4)) AS ContributorCount1DayTrend,
                   0 AS ContributorCountLast3Days,
                   0 AS ContributorCountPrevious3Days,
                   CAST(0.00 AS NUMERIC(5,4)) AS ContributorCount3DayTrend,
                   0 AS ContributorCountLast7Days,
                   0 AS ContributorCountPrevious7Days,
                   CAST(0.00 AS NUMERIC(5,4)) AS ContributorCount7DayTrend,
                   0 AS ContributorCountLast30Days,
                   0 AS ContributorCountPrevious30Days,
                   CAST(0.00 AS NUMERIC(5,4)) AS ContributorCount30DayTrend,
                   0 AS ContributorCountLast90Days,
                   0 AS ContributorCountPrevious90Days,
                   CAST(0.00 AS NUMERIC(5,4)) AS ContributorCount90DayTrend,
                   0 AS ContributorCountLast180Days,
                   0 AS ContributorCountPrevious180Days,
                   CAST(0.00 AS NUMERIC(5,4)) AS ContributorCount180DayTrend,
                   0 AS OriginatorCountLast1Day,
                   0 AS OriginatorCountPrevious1Day,
                   CAST(0.00 AS NUMERIC(5,4)) AS OriginatorCount1DayTrend,
                   0 AS OriginatorCountLast3Days,
                   0 AS OriginatorCountPrevious3Days,
                   CAST(0.00 AS NUMERIC(5,4)) AS OriginatorCount3DayTrend,
                   0 AS OriginatorCountLast7Days,
                   0 AS OriginatorCountPrevious7Days,
                   CAST(0.00 AS NUMERIC(5,4)) AS OriginatorCount7DayTrend,
                   0 AS OriginatorCountLast30Days,
                   0 AS OriginatorCountPrevious30Days,
                   CAST(0.00 AS NUMERIC(5,4)) AS OriginatorCount30DayTrend,
                   0 AS OriginatorCountLast90Days,
                   0 AS OriginatorCountPrevious90Days,
                   CAST(0.00 AS NUMERIC(5,4)) AS OriginatorCount90DayTrend,
                   0 AS OriginatorCountLast180Days,
                   0 AS OriginatorCountPrevious180Days,
                   CAST(0.00 AS NUMERIC(5,4)) AS OriginatorCount180DayTrend,
                   0 AS ViewerCountLast1Day,
                   0 AS ViewerCountPrevious1Day,
                   CAST(0.00 AS NUMERIC(5,4)) AS ViewerCount1DayTrend,
                   0 AS ViewerCountLast3Days,
                   0 AS ViewerCountPrevious3Days,
                   CAST(0.00 AS NUMERIC(5,4)) AS ViewerCount3DayTrend,
                   0 AS ViewerCountLast7Days,
                   0 AS ViewerCountPrevious7Days,
                   CAST(0.00 AS NUMERIC(5,4)) AS ViewerCount7DayTrend,
                   0 AS ViewerCountLast30Days,
                   0 AS ViewerCountPrevious30Days,
                   CAST(0.00 AS NUMERIC(5,4)) AS ViewerCount30DayTrend,
                   0 AS ViewerCountLast90Days,
                   0 AS ViewerCountPrevious90Days,
                   CAST(0.00 AS NUMERIC(5,4)) AS ViewerCount90DayTrend,
                   0 AS ViewerCountLast180Days,
                   0 AS ViewerCountPrevious180Days,
                   CAST(0.00 AS NUMERIC(5,4)) AS ViewerCount180DayTrend,
                   0 AS NewContentCountLast1Day,
                   0 AS NewContentCountPrevious1Day,
                   CAST(0.00 AS NUMERIC(5,4)) AS NewContentCount1DayTrend,
                   0 AS NewContentCountLast3Days,
                   0 AS NewContentCountPrevious3Days,
                   CAST(0.00 AS NUMERIC(5,4)) AS NewContentCount3DayTrend,
                   0 AS NewContentCountLast7Days,
                   0 AS NewContentCountPrevious7Days,
                   CAST(0.00 AS NUMERIC(5,4)) AS NewContentCount7DayTrend,
                   0 AS NewContentCountLast30Days,
                   0 AS NewContentCountPrevious30Days,
                   CAST(0.00 AS NUMERIC(5,4)) AS NewContentCount30DayTrend,
                   0 AS NewContentCountLast90Days,
                   0 AS NewContentCountPrevious90Days,
                   CAST(0.00 AS NUMERIC(5,4)) AS NewContentCount90DayTrend,
                   0 AS NewContentCountLast180Days,
                   0 AS NewContentCountPrevious180Days,
                   CAST(0.00 AS NUMERIC(5,4)) AS NewContentCount180DayTrend,
                   0 AS ActiveContentCountLast1Day,
                   0 AS ActiveContentCountPrevious1Day,
                   CAST(0.00 AS NUMERIC(5,4)) AS ActiveContentCount1DayTrend,
                   0 AS ActiveContentCountLast3Days,
                   0 AS ActiveContentCountPrevious3Days,
                   CAST(0.00 AS NUMERIC(5,4)) AS ActiveContentCount3DayTrend,
                   0 AS ActiveContentCountLast7Days,
                   0 AS ActiveContentCountPrevious7Days,
                   CAST(0.00 AS NUMERIC(5,4)) AS ActiveContentCount7DayTrend,
                   0 AS ActiveContentCountLast30Days,
                   0 AS ActiveContentCountPrevious30Days,
                   CAST(0.00 AS NUMERIC(5,4)) AS ActiveContentCount30DayTrend,
                   0 AS ActiveContentCountLast90Days,
                   0 AS ActiveContentCountPrevious90Days,
                   CAST(0.00 AS NUMERIC(5,4)) AS ActiveContentCount90DayTrend,
                   0 AS ActiveContentCountLast180Days,
                   0 AS ActiveContentCountPrevious180Days,
                   CAST(0.00 AS NUMERIC(5,4)) AS ActiveContentCount180DayTrend,
                   0 AS EngagedContentCountLast1Day,
                   0 AS EngagedContentCountPrevious1Day,
                   CAST(0.00 AS NUMERIC(5,4)) AS EngagedContentCount1DayTrend,
                   0 AS EngagedContentCountLast3Days,
                   0 AS EngagedContentCountPrevious3Days,
                   CAST(0.00 AS NUMERIC(5,4)) AS EngagedContentCount3DayTrend,
                   0 AS EngagedContentCountLast7Days,
                   0 AS EngagedContentCountPrevious7Days,
                   CAST(0.00 AS NUMERIC(5,4)) AS EngagedContentCount7DayTrend,
                   0 AS EngagedContentCountLast30Days,
                   0 AS EngagedContentCountPrevious30Days,
                   CAST(0.00 AS NUMERIC(5,4)) AS EngagedContentCount30DayTrend,
                   0 AS EngagedContentCountLast90Days,
                   0 AS EngagedContentCountPrevious90Days,
                   CAST(0.00 AS NUMERIC(5,4)) AS EngagedContentCount90DayTrend,
                   0 AS EngagedContentCountLast180Days,
                   0 AS EngagedContentCountPrevious180Days,
                   CAST(0.00 AS NUMERIC(5,4)) AS EngagedContentCount180DayTrend,
                   0 AS ContributedContentCountLast1Day,
                   0 AS ContributedContentCountPrevious1Day,
                   CAST(0.00 AS NUMERIC(5,4)) AS ContributedContentCount1DayTrend,
                   0 AS ContributedContentCountLast3Days,
                   0 AS ContributedContentCountPrevious3Days,
                   CAST(0.00 AS NUMERIC(5,4)) AS ContributedContentCount3DayTrend,
                   0 AS ContributedContentCountLast7Days,
                   0 AS ContributedContentCountPrevious7Days,
                   CAST(0.00 AS NUMERIC(5,4)) AS ContributedContentCount7DayTrend,
                   0 AS ContributedContentCountLast30Days,
                   0 AS ContributedContentCountPrevious30Days,
                   CAST(0.00 AS NUMERIC(5,4)) AS ContributedContentCount30DayTrend,
                   0 AS ContributedContentCountLast90Days,
                   0 AS ContributedContentCountPrevious90Days,
                   CAST(0.00 AS NUMERIC(5,4)) AS ContributedContentCount90DayTrend,
                   0 AS ContributedContentCountLast180Days,
                   0 AS ContributedContentCountPrevious180Days,
                   CAST(0.00 AS NUMERIC(5,4)) AS ContributedContentCount180DayTrend,
                   0 AS OriginatedContentCountLast1Day,
                   0 AS OriginatedContentCountPrevious1Day,
                   CAST(0.00 AS NUMERIC(5,4)) AS OriginatedContentCount1DayTrend,
                   0 AS OriginatedContentCountLast3Days,
                   0 AS OriginatedContentCountPrevious3Days,
                   CAST(0.00 AS NUMERIC(5,4)) AS OriginatedContentCount3DayTrend,
                   0 AS OriginatedContentCountLast7Days,
                   0 AS OriginatedContentCountPrevious7Days,
                   CAST(0.00 AS NUMERIC(5,4)) AS OriginatedContentCount7DayTrend,
                   0 AS OriginatedContentCountLast30Days,
                   0 AS OriginatedContentCountPrevious30Days,
                   CAST(0.00 AS NUMERIC(5,4)) AS OriginatedContentCount30DayTrend,
                   0 AS OriginatedContentCountLast90Days,
                   0 AS OriginatedContentCountPrevious90Days,
                   CAST(0.00 AS NUMERIC(5,4)) AS OriginatedContentCount90DayTrend,
                   0 AS OriginatedContentCountLast180Days,
                   0 AS OriginatedContentCountPrevious180Days,
                   CAST(0.00 AS NUMERIC(5,4)) AS OriginatedContentCount180DayTrend,
                   0 AS ViewedContentCountLast1Day,
                   0 AS ViewedContentCountPrevious1Day,
                   CAST(0.00 AS NUMERIC(5,4)) AS ViewedContentCount1DayTrend,
                   0 AS ViewedContentCountLast3Days,
                   0 AS ViewedContentCountPrevious3Days,
                   CAST(0.00 AS NUMERIC(5,4)) AS ViewedContentCount3DayTrend,
                   0 AS ViewedContentCountLast7Days,
                   0 AS ViewedContentCountPrevious7Days,
                   CAST(0.00 AS NUMERIC(5,4)) AS ViewedContentCount7DayTrend,
                   0 AS ViewedContentCountLast30Days,
                   0 AS ViewedContentCountPrevious30Days,
                   CAST(0.00 AS NUMERIC(5,4)) AS ViewedContentCount30DayTrend,
                   0 AS ViewedContentCountLast90Days,
                   0 AS ViewedContentCountPrevious90Days,
                   CAST(0.00 AS NUMERIC(5,4)) AS ViewedContentCount90DayTrend,
                   0 AS ViewedContentCountLast180Days,
                   0 AS ViewedContentCountPrevious180Days,
                   CAST(0.00 AS NUMERIC(5,4)) AS ViewedContentCount180DayTrend,
                   0 AS ActiveActivityCountLast1Day,
                   0 AS ActiveActivityCountPrevious1Day,
                   CAST(0.00 AS NUMERIC(5,4)) AS ActiveActivityCount1DayTrend,
                   0 AS ActiveActivityCountLast3Days,
                   0 AS ActiveActivityCountPrevious3Days,
                   CAST(0.00 AS NUMERIC(5,4)) AS ActiveActivityCount3DayTrend,
                   0 AS ActiveActivityCountLast7Days,
                   0 AS ActiveActivityCountPrevious7Days,
                   CAST(0.00 AS NUMERIC(5,4)) AS ActiveActivityCount7DayTrend,
                   0 AS ActiveActivityCountLast30Days,
                   0 AS ActiveActivityCountPrevious30Days,
                   CAST(0.00 AS NUMERIC(5,4)) AS ActiveActivityCount30DayTrend,
                   0 AS ActiveActivityCountLast90Days,
                   0 AS ActiveActivityCountPrevious90Days,
                   CAST(0.00 AS NUMERIC(5,4)) AS ActiveActivityCount90DayTrend,
                   0 AS ActiveActivityCountLast180Days,
                   0 AS ActiveActivityCountPrevious180Days,
                   CAST(0.00 AS NUMERIC(5,4)) AS ActiveActivityCount180DayTrend,
                   0 AS EngagementActivityCountLast1Day,
                   0 AS EngagementActivityCountPrevious1Day,
                   CAST(0.00 AS NUMERIC(5,4)) AS EngagementActivityCount1DayTrend,
                   0 AS EngagementActivityCountLast3Days,
                   0 AS EngagementActivityCountPrevious3Days,
                   CAST(0.00 AS NUMERIC(5,4)) AS EngagementActivityCount3DayTrend,
                   0 AS EngagementActivityCountLast7Days,
                   0 AS EngagementActivityCountPrevious7Days,
                   CAST(0.00 AS NUMERIC(5,4)) AS EngagementActivityCount7DayTrend,
                   0 AS EngagementActivityCountLast30Days,
                   0 AS EngagementActivityCountPrevious30Days,
                   CAST(0.00 AS NUMERIC(5,4)) AS EngagementActivityCount30DayTrend,
                   0 AS EngagementActivityCountLast90Days,
                   0 AS EngagementActivityCountPrevious90Days,
                   CAST(0.00 AS NUMERIC(5,4)) AS EngagementActivityCount90DayTrend,
                   0 AS EngagementActivityCountLast180Days,
                   0 AS EngagementActivityCountPrevious180Days,
                   CAST(0.00 AS NUMERIC(5,4)) AS EngagementActivityCount180DayTrend,
                   0 AS ContributionActivityCountLast1Day,
                   0 AS ContributionActivityCountPrevious1Day,
                   CAST(0.00 AS NUMERIC(5,4)) AS ContributionActivityCount1DayTrend,
                   0 AS ContributionActivityCountLast3Days,
                   0 AS ContributionActivityCountPrevious3Days,
                   CAST(0.00 AS NUMERIC(5,4)) AS ContributionActivityCount3DayTrend,
                   0 AS ContributionActivityCountLast7Days,
                   0 AS ContributionActivityCountPrevious7Days,
                   CAST(0.00 AS NUMERIC(5,4)) AS ContributionActivityCount7DayTrend,
                   0 AS ContributionActivityCountLast30Days,
                   0 AS ContributionActivityCountPrevious30Days,
                   CAST(0.00 AS NUMERIC(5,4)) AS ContributionActivityCount30DayTrend,
                   0 AS ContributionActivityCountLast90Days,
                   0 AS ContributionActivityCountPrevious90Days,
                   CAST(0.00 AS NUMERIC(5,4)) AS ContributionActivityCount90DayTrend,
                   0 AS ContributionActivityCountLast180Days,
                   0 AS ContributionActivityCountPrevious180Days,
                   CAST(0.00 AS NUMERIC(5,4)) AS ContributionActivityCount180DayTrend,
                   0 AS OriginationActivityCountLast1Day,
                   0 AS OriginationActivityCountPrevious1Day,
                   CAST(0.00 AS NUMERIC(5,4)) AS OriginationActivityCount1DayTrend,
                   0 AS OriginationActivityCountLast3Days,
                   0 AS OriginationActivityCountPrevious3Days,
                   CAST(0.00 AS NUMERIC(5,4)) AS OriginationActivityCount3DayTrend,
                   0 AS OriginationActivityCountLast7Days,
                   0 AS OriginationActivityCountPrevious7Days,
                   CAST(0.00 AS NUMERIC(5,4)) AS OriginationActivityCount7DayTrend,
                   0 AS OriginationActivityCountLast30Days,
                   0 AS OriginationActivityCountPrevious30Days,
                   CAST(0.00 AS NUMERIC(5,4)) AS OriginationActivityCount30DayTrend,
                   0 AS OriginationActivityCountLast90Days,
                   0 AS OriginationActivityCountPrevious90Days,
                   CAST(0.00 AS NUMERIC(5,4)) AS OriginationActivityCount90DayTrend,
                   0 AS OriginationActivityCountLast180Days,
                   0 AS OriginationActivityCountPrevious180Days,
                   CAST(0.00 AS NUMERIC(5,4)) AS OriginationActivityCount180DayTrend,
                   0 AS ViewCountLast1Day,
                   0 AS ViewCountPrevious1Day,
                   CAST(0.00 AS NUMERIC(5,4)) AS ViewCount1DayTrend,
                   0 AS ViewCountLast3Days,
                   0 AS ViewCountPrevious3Days,
                   CAST(0.00 AS NUMERIC(5,4)) AS ViewCount3DayTrend,
                   0 AS ViewCountLast7Days,
                   0 AS ViewCountPrevious7Days,
                   CAST(0.00 AS NUMERIC(5,4)) AS ViewCount7DayTrend,
                   0 AS ViewCountLast30Days,
                   0 AS ViewCountPrevious30Days,
                   CAST(0.00 AS NUMERIC(5,4)) AS ViewCount30DayTrend,
                   0 AS ViewCountLast90Days,
                   0 AS ViewCountPrevious90Days,
                   CAST(0.00 AS NUMERIC(5,4)) AS ViewCount90DayTrend,
                   0 AS ViewCountLast180Days,
                   0 AS ViewCountPrevious180Days,
                   CAST(0.00 AS NUMERIC(5,4)) AS ViewCount180DayTrend,
                   0 AS Owners,
                   0 AS Managers,
                   0 AS Members,
                   0 AS MembersTotal
            FROM dbo.DimContainer dContainer
            INNER JOIN dbo.FactContainer fContainer ON dContainer.ContainerKey = fContainer.ContainerKey
            INNER JOIN dbo.DimContainerType dContainerType ON dContainer.ContainerTypeKey = dContainerType.ContainerTypeKey
            WHERE dContainerType.ContainerTypeId = '23B05A61-C3E5-4451-90D9-BFA00453BCE4'";
        /// <summary>
        /// Fills the latest-content and latest-activity timestamps plus ContentTotal for each group
        /// row. latestCreated takes, per container, the newest CreatedDateUtc and the count of
        /// approved items whose type has IsContent set. Joining back to FactContent on that exact
        /// timestamp recovers the matching date key and time-of-day key. latestActivity does the
        /// same for active-flagged activity on approved content. All joins after FactGroupOld are
        /// left outer joins, so a group with no content gets ContentTotal 0 and NULL latest dates.
        /// </summary>
        private const string UpdateFactGroupContentFacts = @"
                UPDATE fGroup
                SET LatestContentCreatedDateUtc = fContentCreated.CreatedDateUtc,
                    LatestContentCreatedDateKey = fContentCreated.CreatedDateKey,
                    LatestContentCreatedTimeOfDayKey = fContentCreated.CreatedTimeOfDayKey,
                    LatestContentActivityDateUtc = fContentActivity.ActivityDateUtc,
                    LatestContentActivityDateKey = fContentActivity.ActivityDateKey,
                    LatestContentActivityTimeOfDayKey = fContentActivity.ActivityTimeOfDayKey,
                    ContentTotal = ISNULL(latestCreated.ContentTotal, 0)
                FROM dbo.DimContainer dContainer
                INNER JOIN dbo.DimContainerType dContainerType ON dContainer.ContainerTypeKey = dContainerType.ContainerTypeKey
                INNER MERGE JOIN dbo.FactGroupOld fGroup ON dContainer.ContainerKey = fGroup.ContainerKey
                LEFT OUTER JOIN
                    (SELECT fContent.ContainerKey, MAX(fContent.CreatedDateUtc) AS LatestContentCreatedDateUtc,
                            COUNT(1) AS ContentTotal
                     FROM dbo.DimContent dContent
                     INNER JOIN dbo.DimContentType dContentType ON dContent.ContentTypeKey = dContentType.ContentTypeKey
                     INNER MERGE JOIN dbo.FactContent fContent ON dContent.ContentKey = fContent.ContentKey
                     WHERE dContentType.IsContent = 1 AND dContent.IsApproved = 1
                     GROUP BY fContent.ContainerKey) latestCreated ON fGroup.ContainerKey = latestCreated.ContainerKey
                LEFT OUTER JOIN 
                    (SELECT DISTINCT fContent.ContainerKey, fContent.CreatedDateUtc, fContent.CreatedDateKey, fContent.CreatedTimeOfDayKey
                     FROM dbo.FactContent fContent) fContentCreated ON latestCreated.ContainerKey = fContentCreated.ContainerKey AND latestCreated.LatestContentCreatedDateUtc = fContentCreated.CreatedDateUtc
                LEFT OUTER JOIN
                    (SELECT fContent.ContainerKey, MAX(fUserActivity.ActivityDateUtc) AS LatestActivityDateUtc
                     FROM dbo.FactUserActivity fUserActivity
                     INNER JOIN dbo.DimActivityType dActivityType ON fUserActivity.ActivityTypeKey = dActivityType.ActivityTypeKey
                     INNER JOIN dbo.DimContent dContent ON fUserActivity.PrimaryContentKey = dContent.ContentKey
                     INNER MERGE JOIN dbo.FactContent fContent ON dContent.ContentKey = fContent.ContentKey
                     WHERE dContent.IsApproved = 1 AND dActivityType.IsActiveActivity = 1
                     GROUP BY fContent.ContainerKey) latestActivity ON fGroup.ContainerKey = latestActivity.ContainerKey
                LEFT OUTER JOIN 
                    (SELECT DISTINCT fContent.ContainerKey, fUserActivity.ActivityDateUtc, fUserActivity.ActivityDateKey, fUserActivity.ActivityTimeOfDayKey
                     FROM dbo.FactUserActivity fUserActivity
					 INNER JOIN dbo.DimActivityType dActivityType ON fUserActivity.ActivityTypeKey = dActivityType.ActivityTypeKey
					 INNER JOIN dbo.FactContent fContent ON fUserActivity.PrimaryContentKey = fContent.ContentKey
					 WHERE dActivityType.IsActiveActivity = 1) fContentActivity ON latestActivity.ContainerKey = fContentActivity.ContainerKey AND latestActivity.LatestActivityDateUtc = fContentActivity.ActivityDateUtc
                WHERE dContainerType.ContainerTypeId = '23B05A61-C3E5-4451-90D9-BFA00453BCE4'
                    ";
        /// <summary>
        /// Sets six all-time totals per group, each from its own grouped derived table left-joined
        /// on ContainerKey and wrapped in ISNULL so unmatched groups get 0. The four activity
        /// totals count rows on approved content, filtered by one DimActivityType flag and a user
        /// filter that accepts approved accounts, UserKey 0 and two fixed usernames.
        /// ActiveUsersTotal counts distinct users with any activity on the container's content.
        /// ActiveContentTotal counts distinct approved IsContent items with any activity. In SQL
        /// Server the INNER MERGE JOIN hints force merge joins and keep the written join order for
        /// the whole statement.
        /// </summary>
        private const string UpdateFactGroupActivityFacts = @"
                UPDATE fGroup
                SET ActiveActivitiesTotal = ISNULL(activeActivities.ActiveActivitiesTotal, 0),
                    EngagerActivitiesTotal = ISNULL(engagments.EngagerActivitiesTotal, 0),
                    ContributorActivitiesTotal = ISNULL(contributions.ContributorActivitiesTotal, 0),
                    OriginatorActivitiesTotal = ISNULL(originations.OriginatorActivitiesTotal, 0),
                    ActiveContentTotal = ISNULL(activeContent.ActiveContentTotal, 0),
                    ActiveUsersTotal = ISNULL(activeUsers.ActiveUsersTotal, 0)
                FROM dbo.DimContainer dContainer
                INNER JOIN dbo.DimContainerType dContainerType ON dContainer.ContainerTypeKey = dContainerType.ContainerTypeKey
                INNER MERGE JOIN dbo.FactGroupOld fGroup ON dContainer.ContainerKey = fGroup.ContainerKey
                LEFT OUTER JOIN
                    (SELECT fContent.ContainerKey, COUNT(fUserActivity.ActivityKey) AS ActiveActivitiesTotal
                     FROM dbo.DimContent dContent
                     INNER MERGE JOIN dbo.FactContent fContent ON dContent.ContentKey = fContent.ContentKey
                     INNER JOIN dbo.FactUserActivity fUserActivity ON dContent.ContentKey = fUserActivity.PrimaryContentKey
                     INNER JOIN dbo.DimActivityType dActivityType ON fUserActivity.ActivityTypeKey = dActivityType.ActivityTypeKey
                     INNER JOIN dbo.DimUser dUser ON fUserActivity.ActivityUserKey = dUser.UserKey
                     WHERE dActivityType.IsActiveActivity = 1
                        AND dContent.IsApproved = 1
                        AND (dUser.AccountStatus = 'Approved' OR dUser.UserKey = 0 OR dUser.Username = 'FormerMember' OR dUser.Username = '__CommunityServer__Service__')
                     GROUP BY fContent.ContainerKey) activeActivities ON dContainer.ContainerKey = activeActivities.ContainerKey
                LEFT OUTER JOIN
                    (SELECT fContent.ContainerKey, COUNT(fUserActivity.ActivityKey) AS EngagerActivitiesTotal
                     FROM dbo.DimContent dContent
                     INNER MERGE JOIN dbo.FactContent fContent ON dContent.ContentKey = fContent.ContentKey
                     INNER JOIN dbo.FactUserActivity fUserActivity ON dContent.ContentKey = fUserActivity.PrimaryContentKey
                     INNER JOIN dbo.DimActivityType dActivityType ON fUserActivity.ActivityTypeKey = dActivityType.ActivityTypeKey
                     INNER JOIN dbo.DimUser dUser ON fUserActivity.ActivityUserKey = dUser.UserKey
                     WHERE dActivityType.IsEngagerActivity = 1
                        AND dContent.IsApproved = 1
                        AND (dUser.AccountStatus = 'Approved' OR dUser.UserKey = 0 OR dUser.Username = 'FormerMember' OR dUser.Username = '__CommunityServer__Service__')
                     GROUP BY fContent.ContainerKey) engagments ON dContainer.ContainerKey = engagments.ContainerKey
                LEFT OUTER JOIN
                    (SELECT fContent.ContainerKey, COUNT(fUserActivity.ActivityKey) AS ContributorActivitiesTotal
                     FROM dbo.DimContent dContent
                     INNER MERGE JOIN dbo.FactContent fContent ON dContent.ContentKey = fContent.ContentKey
                     INNER JOIN dbo.FactUserActivity fUserActivity ON dContent.ContentKey = fUserActivity.PrimaryContentKey
                     INNER JOIN dbo.DimActivityType dActivityType ON fUserActivity.ActivityTypeKey = dActivityType.ActivityTypeKey
                     INNER JOIN dbo.DimUser dUser ON fUserActivity.ActivityUserKey = dUser.UserKey
                     WHERE dActivityType.IsContributorActivity = 1
                        AND dContent.IsApproved = 1
                        AND (dUser.AccountStatus = 'Approved' OR dUser.UserKey = 0 OR dUser.Username = 'FormerMember' OR dUser.Username = '__CommunityServer__Service__')
                     GROUP BY fContent.ContainerKey) contributions ON dContainer.ContainerKey = contributions.ContainerKey
                LEFT OUTER JOIN
                    (SELECT fContent.ContainerKey, COUNT(fUserActivity.ActivityKey) AS OriginatorActivitiesTotal
                     FROM dbo.DimContent dContent
                     INNER MERGE JOIN dbo.FactContent fContent ON dContent.ContentKey = fContent.ContentKey
                     INNER JOIN dbo.FactUserActivity fUserActivity ON dContent.ContentKey = fUserActivity.PrimaryContentKey
                     INNER JOIN dbo.DimActivityType dActivityType ON fUserActivity.ActivityTypeKey = dActivityType.ActivityTypeKey
                     INNER JOIN dbo.DimUser dUser ON fUserActivity.ActivityUserKey = dUser.UserKey
                     WHERE dActivityType.IsOriginatorActivity = 1
                        AND dContent.IsApproved = 1
                        AND (dUser.AccountStatus = 'Approved' OR dUser.UserKey = 0 OR dUser.Username = 'FormerMember' OR dUser.Username = '__CommunityServer__Service__')
                     GROUP BY fContent.ContainerKey) originations ON dContainer.ContainerKey = originations.ContainerKey
                LEFT OUTER JOIN
                    (SELECT fContent.ContainerKey, COUNT(DISTINCT dUser.UserKey) AS ActiveUsersTotal
                     FROM dbo.DimUser dUser
                     INNER JOIN dbo.FactUserActivity fUserActivity ON dUser.UserKey = fUserActivity.ActivityUserKey
                     INNER MERGE JOIN dbo.FactContent fContent ON fUserActivity.PrimaryContentKey = fContent.ContentKey
                     INNER JOIN dbo.DimContent dContent ON fContent.ContentKey = dContent.ContentKey
                     WHERE (dUser.AccountStatus = 'Approved' OR dUser.UserKey = 0 OR dUser.Username = 'FormerMember' OR dUser.Username = '__CommunityServer__Service__')
                     GROUP BY fContent.ContainerKey) activeUsers ON dContainer.ContainerKey = activeUsers.ContainerKey
                LEFT OUTER JOIN
                    (SELECT fContent.ContainerKey, COUNT(DISTINCT fUserActivity.PrimaryContentKey) AS ActiveContentTotal
                     FROM dbo.DimContent dContent
                     INNER JOIN dbo.DimContentType dContentType ON dContent.ContentTypeKey = dContentType.ContentTypeKey
                     INNER MERGE JOIN dbo.FactUserActivity fUserActivity ON dContent.ContentKey = fUserActivity.PrimaryContentKey
                     INNER MERGE JOIN dbo.FactContent fContent ON dContent.ContentKey = fContent.ContentKey
                     INNER JOIN dbo.DimUser dUser ON fUserActivity.ActivityUserKey = dUser.UserKey
                     WHERE dContentType.IsContent = 1 AND dContent.IsApproved = 1
                     GROUP BY fContent.ContainerKey) activeContent ON dContainer.ContainerKey = activeContent.ContainerKey
                WHERE dContainerType.ContainerTypeId = '23B05A61-C3E5-4451-90D9-BFA00453BCE4'
                    ";
        /// <summary>
        /// Sets ViewsTotal to the sum of ViewCount over approved content viewed by accepted users,
        /// and ViewersTotal to the number of distinct accepted users with any view row on the
        /// container's content. For example, two users whose view rows hold ViewCount 3 and 5 give
        /// ViewsTotal 8 and ViewersTotal 2. Groups with no view rows get 0 in both columns through
        /// ISNULL.
        /// </summary>
        private const string UpdateFactGroupViewFacts = @"
                UPDATE fGroup
                SET ViewsTotal = ISNULL([views].ViewsTotal, 0),
                    ViewersTotal = ISNULL(viewers.ViewersTotal, 0)
                FROM dbo.DimContainer dContainer
                INNER JOIN dbo.DimContainerType dContainerType ON dContainer.ContainerTypeKey = dContainerType.ContainerTypeKey
                INNER MERGE JOIN dbo.FactGroupOld fGroup ON dContainer.ContainerKey = fGroup.ContainerKey
                LEFT OUTER JOIN
                    (SELECT fContent.ContainerKey, SUM(ViewCount) AS ViewsTotal
                     FROM dbo.DimContent dContent
                     INNER JOIN dbo.FactContentView fContentView ON dContent.ContentKey = fContentView.ContentKey
                     INNER MERGE JOIN dbo.FactContent fContent ON fContentView.ContentKey = fContent.ContentKey
                     INNER JOIN dbo.DimUser dUser ON fContentView.ViewUserKey = dUser.UserKey
                     WHERE dContent.IsApproved = 1
                        AND (dUser.AccountStatus = 'Approved' OR dUser.UserKey = 0 OR dUser.Username = 'FormerMember' OR dUser.Username = '__CommunityServer__Service__')
                     GROUP BY fContent.ContainerKey) [views] ON dContainer.ContainerKey = [views].ContainerKey
                LEFT OUTER JOIN
                    (SELECT fContent.ContainerKey, COUNT(DISTINCT dUser.UserKey) AS ViewersTotal
                     FROM dbo.DimUser dUser
                     INNER JOIN dbo.FactContentView fContentView ON dUser.UserKey = fContentView.ViewUserKey
                     INNER MERGE JOIN dbo.FactContent fContent ON fContentView.ContentKey = fContent.ContentKey
                     INNER JOIN dbo.DimContent dContent ON fContent.ContentKey = dContent.ContentKey
                     WHERE (dUser.AccountStatus = 'Approved' OR dUser.UserKey = 0 OR dUser.Username = 'FormerMember' OR dUser.Username = '__CommunityServer__Service__')
                     GROUP BY fContent.ContainerKey) viewers ON dContainer.ContainerKey = viewers.ContainerKey
                WHERE dContainerType.ContainerTypeId = '23B05A61-C3E5-4451-90D9-BFA00453BCE4'
                    ";
        /// <summary>
        /// A property rather than a const because it is built by concatenating OldSynonym. It
        /// counts distinct approved users per container from FactRole, overall and separately for
        /// the Owner, Manager and Member membership types. A user holding both an Owner row and a
        /// Member row counts once in MembersTotal and once in each of Owners and Members, so the
        /// three role counts can add up to more than MembersTotal. Only AccountStatus 'Approved'
        /// qualifies here; the special accounts accepted by the activity filters do not.
        /// </summary>
        private string UpdateFactGroupMemberTotals => @"
                UPDATE fGroup
                SET MembersTotal = ISNULL(membersTotal.MembersTotal, 0),
                    Owners = ISNULL(owners.Owners, 0),
                    Managers = ISNULL(managers.Managers, 0),
                    Members = ISNULL(members.Members, 0)
                FROM dbo.DimContainer dContainer
                INNER JOIN dbo.DimContainerType dContainerType ON dContainer.ContainerTypeKey = dContainerType.ContainerTypeKey
                INNER MERGE JOIN dbo." + OldSynonym + @" fGroup ON dContainer.ContainerKey = fGroup.ContainerKey
                LEFT OUTER JOIN 
                    (SELECT fRole.ContainerKey, COUNT(DISTINCT fRole.UserKey) AS MembersTotal
                     FROM dbo.FactRole fRole
                     INNER JOIN dbo.DimUser dUser ON fRole.UserKey = dUser.UserKey
                     WHERE dUser.AccountStatus = 'Approved'
                     GROUP BY fRole.ContainerKey) membersTotal ON dContainer.ContainerKey = membersTotal.ContainerKey
                LEFT OUTER JOIN 
                    (SELECT fRole.ContainerKey, COUNT(DISTINCT fRole.UserKey) AS Owners
                     FROM dbo.FactRole fRole
                     INNER JOIN dbo.DimUser dUser ON fRole.UserKey = dUser.UserKey
                     INNER JOIN dbo.DimGroupMembershipType dGroupMembershipType ON fRole.MembershipTypeKey = dGroupMembershipType.MembershipTypeKey
                     WHERE dUser.AccountStatus = 'Approved'
                        AND dGroupMembershipType.MembershipType = 'Owner'
                     GROUP BY fRole.ContainerKey) owners ON dContainer.ContainerKey = owners.ContainerKey
                LEFT OUTER JOIN 
                    (SELECT fRole.ContainerKey, COUNT(DISTINCT fRole.UserKey) AS Managers
                     FROM dbo.FactRole fRole
                     INNER JOIN dbo.DimUser dUser ON fRole.UserKey = dUser.UserKey
                     INNER JOIN dbo.DimGroupMembershipType dGroupMembershipType ON fRole.MembershipTypeKey = dGroupMembershipType.MembershipTypeKey
                     WHERE dUser.AccountStatus = 'Approved'
                        AND dGroupMembershipType.MembershipType = 'Manager'
                     GROUP BY fRole.ContainerKey) managers ON dContainer.ContainerKey = managers.ContainerKey
                LEFT OUTER JOIN 
                    (SELECT fRole.ContainerKey, COUNT(DISTINCT fRole.UserKey) AS Members
                     FROM dbo.FactRole fRole
                     INNER JOIN dbo.DimUser dUser ON fRole.UserKey = dUser.UserKey
                     INNER JOIN dbo.DimGroupMembershipType dGroupMembershipType ON fRole.MembershipTypeKey = dGroupMembershipType.MembershipTypeKey
                     WHERE dUser.AccountStatus = 'Approved'
                        AND dGroupMembershipType.MembershipType = 'Member'
                     GROUP BY fRole.ContainerKey) members ON dContainer.ContainerKey = members.ContainerKey
                WHERE dContainerType.ContainerTypeId = '23B05A61-C3E5-4451-90D9-BFA00453BCE4'
                    ";

        private string UpdateNewMemberCountQuery(int daysBack)
        {
            // A daysBack equal to TrendDays.OneDay takes the singular suffix Day, giving
            // NewMemberCountLast1Day; any other value takes Days, so 7 gives
            // NewMemberCountLast7Days. The result must name a column that PopulateQuerySql
            // creates.
            var lastDaysName = daysBack == (int)TrendDays.OneDay
                ? $"NewMemberCountLast{daysBack}Day"
                : $"NewMemberCountLast{daysBack}Days";

            // Same suffix rule for the comparison window, giving for example
            // NewMemberCountPrevious7Days.
            var previousDaysName = daysBack == (int)TrendDays.OneDay
                ? $"NewMemberCountPrevious{daysBack}Day"
                : $"NewMemberCountPrevious{daysBack}Days";

            // With @DaysBack 7 and an offset-adjusted current date D, the last window runs from
            // D-7 up to but not including D, and the previous window from D-14 up to but not
            // including D-7. The current partial day is never counted and the two windows never
            // overlap. The Results table starts from every group row, so both columns are
            // rewritten for all groups, with 0 wherever nothing matched. The derived tables are
            // aliased with the column names, which is why the text reads name.name.
            return $@"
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
                    @PreviousEndDateInt = CAST(CONVERT(VARCHAR(8),@PreviousEndDate,112) AS INT)
            UPDATE  dbo.{OldSynonym}
            SET     {lastDaysName} = Results.{lastDaysName},
                    {previousDaysName} = Results.{previousDaysName}
            FROM    (
                        SELECT  fGroup.ContainerKey, ISNULL({lastDaysName}.{lastDaysName}, 0) AS {lastDaysName}, 
                                ISNULL({previousDaysName}.{previousDaysName}, 0) AS {previousDaysName}
                        FROM    dbo.{OldSynonym} fGroup
                        LEFT OUTER JOIN 
                                (SELECT ContainerKey, COUNT(DISTINCT fRole.UserKey) AS {lastDaysName}
                                 FROM dbo.FactRole fRole
                                 INNER JOIN dbo.DimUser dUser ON fRole.UserKey = dUser.UserKey
                                 WHERE fRole.ContainerKey <> 0
                                    AND fRole.GroupMemberDateKey >= @LastStartDateInt
                                    AND fRole.GroupMemberDateKey < @LastEndDateInt
                                    AND dUser.AccountStatus = 'Approved'
                                 GROUP BY ContainerKey) {lastDaysName} ON fGroup.ContainerKey = {lastDaysName}.ContainerKey
                        LEFT OUTER JOIN 
                                (SELECT ContainerKey, COUNT(DISTINCT fRole.UserKey) AS {previousDaysName}
                                 FROM dbo.FactRole fRole
                                 INNER JOIN dbo.DimUser dUser ON fRole.UserKey = dUser.UserKey
                                 WHERE fRole.ContainerKey <> 0
                                    AND fRole.GroupMemberDateKey >= @PreviousStartDateInt
                                    AND fRole.GroupMemberDateKey < @PreviousEndDateInt
                                    AND dUser.AccountStatus = 'Approved'
                                 GROUP BY ContainerKey) {previousDaysName} ON fGroup.ContainerKey = {previousDaysName}.ContainerKey
                   ) AS Results
            WHERE   dbo.{OldSynonym}.ContainerKey = Results.ContainerKey";
        }

        /// <summary>
        /// Builds the SQL for one of four distinct-user counts per window. activityType chooses the
        /// flag and the column prefix; the constructor passes Active, Engagement, Contribution and
        /// Origination.
        /// </summary>
        private string UpdateActiveUserCountQuery(int daysBack, string activityType)
        {
            // Both strings start empty. A value outside the four cases leaves them empty, and they
            // are spliced into the SQL text unchanged.
            var activityFactor = "";
            var daysName = "";

            // The prefixes here name people, so Engagement becomes the Engager prefix and
            // Contribution becomes Contributor, matching the EngagerCount and ContributorCount
            // columns in PopulateQuerySql.
            switch (activityType)
            {
                // Active pairs IsActiveActivity with the ActiveUser prefix, giving names such as
                // ActiveUserCountLast30Days.
                case "Active":
                    activityFactor = "dActivityType.IsActiveActivity = 1";
                    daysName = "ActiveUser";
                    break;
                // Engagement tests IsEngagerActivity and writes the EngagerCount columns.
                case "Engagement":
                    activityFactor = "dActivityType.IsEngagerActivity = 1";
                    daysName = "Engager";
                    break;
                // Contribution tests IsContributorActivity and writes the ContributorCount
                // columns.
                case "Contribution":
                    activityFactor = "dActivityType.IsContributorActivity = 1";
                    daysName = "Contributor";
                    break;
                // Origination tests IsOriginatorActivity and writes the OriginatorCount columns.
                case "Origination":
                    activityFactor = "dActivityType.IsOriginatorActivity = 1";
                    daysName = "Originator";
                    break;
            }

            // Combines the chosen prefix with the window length; Contribution with daysBack 3
            // gives ContributorCountLast3Days.
            var lastDaysName = daysBack == (int)TrendDays.OneDay
                ? $"{daysName}CountLast{daysBack}Day"
                : $"{daysName}CountLast{daysBack}Days";

            // The matching comparison column, for example ContributorCountPrevious3Days.
            var previousDaysName = daysBack == (int)TrendDays.OneDay
                ? $"{daysName}CountPrevious{daysBack}Day"
                : $"{daysName}CountPrevious{daysBack}Days";

            // Each derived table counts distinct ActivityUserKey per container. FactContent
            // supplies the container, DimUser the account filter, DimActivityType the flag and
            // DimContent the approval check. Because these are inner joins, activity with no
            // matching content, user or type row drops out. A user active on five items of one
            // group in the window adds 1 to that group, and rows in container 0 are skipped.
            return $@"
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
                    @PreviousEndDateInt = CAST(CONVERT(VARCHAR(8),@PreviousEndDate,112) AS INT)
            UPDATE  dbo.{OldSynonym}
            SET     {lastDaysName} = Results.{lastDaysName},
                    {previousDaysName} = Results.{previousDaysName}
            FROM    (
                        SELECT  fGroup.ContainerKey, ISNULL({lastDaysName}.{lastDaysName}, 0) AS {lastDaysName}, 
                                ISNULL({previousDaysName}.{previousDaysName}, 0) AS {previousDaysName}
                        FROM    dbo.{OldSynonym} fGroup
                        LEFT OUTER JOIN 
                                (SELECT ContainerKey, COUNT(DISTINCT ActivityUserKey) AS {lastDaysName}
                                 FROM dbo.FactUserActivity fUserActivity
                                 INNER JOIN dbo.FactContent fContent ON fUserActivity.PrimaryContentKey = fContent.ContentKey
                                 INNER JOIN dbo.DimUser dUser ON fUserActivity.ActivityUserKey = dUser.UserKey
                                 INNER JOIN dbo.DimActivityType dActivityType ON fUserActivity.ActivityTypeKey = dActivityType.ActivityTypeKey
                                 INNER JOIN dbo.DimContent dContent ON fUserActivity.PrimaryContentKey = dContent.ContentKey
                                 WHERE fContent.ContainerKey <> 0
                                    AND fUserActivity.ActivityDateKey >= @LastStartDateInt
                                    AND fUserActivity.ActivityDateKey < @LastEndDateInt
                                    AND (dUser.AccountStatus = 'Approved' OR dUser.UserKey = 0 OR dUser.Username = 'FormerMember' OR dUser.Username = '__CommunityServer__Service__')
                                    AND dContent.IsApproved = 1
                                    AND {activityFactor}
                                 GROUP BY ContainerKey) {lastDaysName} ON fGroup.ContainerKey = {lastDaysName}.ContainerKey
                        LEFT OUTER JOIN 
                                (SELECT ContainerKey, COUNT(DISTINCT ActivityUserKey) AS {previousDaysName}
                                 FROM dbo.FactUserActivity fUserActivity
                                 INNER JOIN dbo.FactContent fContent ON fUserActivity.PrimaryContentKey = fContent.ContentKey
                                 INNER JOIN dbo.DimUser dUser ON fUserActivity.ActivityUserKey = dUser.UserKey
                                 INNER JOIN dbo.DimActivityType dActivityType ON fUserActivity.ActivityTypeKey = dActivityType.ActivityTypeKey
                                 INNER JOIN dbo.DimContent dContent ON fUserActivity.PrimaryContentKey = dContent.ContentKey
                                 WHERE fContent.ContainerKey <> 0
                                    AND fUserActivity.ActivityDateKey >= @PreviousStartDateInt
                                    AND fUserActivity.ActivityDateKey < @PreviousEndDateInt
                                    AND (dUser.AccountStatus = 'Approved' OR dUser.UserKey = 0 OR dUser.Username = 'FormerMember' OR dUser.Username = '__CommunityServer__Service__')
                                    AND dContent.IsApproved = 1
                                    AND {activityFactor}
                                 GROUP BY ContainerKey) {previousDaysName} ON fGroup.ContainerKey = {previousDaysName}.ContainerKey
                   ) AS Results
            WHERE   dbo.{OldSynonym}.ContainerKey = Results.ContainerKey";
        }

        /// <summary>
        /// Builds the distinct-viewer SQL for one window, counting ViewUserKey per container from
        /// FactContentView instead of from activity rows.
        /// </summary>
        private string UpdateViewerCountQuery(int daysBack)
        {
            // Same Day or Days suffix rule, giving ViewerCountLast1Day or, for example,
            // ViewerCountLast90Days.
            var lastDaysName = daysBack == (int)TrendDays.OneDay
                ? $"ViewerCountLast{daysBack}Day"
                : $"ViewerCountLast{daysBack}Days";

            var previousDaysName = daysBack == (int)TrendDays.OneDay
                ? $"ViewerCountPrevious{daysBack}Day"
                : $"ViewerCountPrevious{daysBack}Days";

            // ViewDateKey is compared with the window bounds, and there is no activity-type
            // condition. A user with views in both windows counts once in each column, and once
            // per group even after viewing several items there.
            return $@"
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
                    @PreviousEndDateInt = CAST(CONVERT(VARCHAR(8),@PreviousEndDate,112) AS INT)
            UPDATE  dbo.{OldSynonym}
            SET     {lastDaysName} = Results.{lastDaysName},
                    {previousDaysName} = Results.{previousDaysName}
            FROM    (
                        SELECT  fGroup.ContainerKey, ISNULL({lastDaysName}.{lastDaysName}, 0) AS {lastDaysName}, 
                                ISNULL({previousDaysName}.{previousDaysName}, 0) AS {previousDaysName}
                        FROM    dbo.{OldSynonym} fGroup
                        LEFT OUTER JOIN 
                                (SELECT ContainerKey, COUNT(DISTINCT ViewUserKey) AS {lastDaysName}
                                 FROM dbo.FactContentView fContentView
                                 INNER JOIN dbo.FactContent fContent ON fContentView.ContentKey = fContent.ContentKey
                                 INNER JOIN dbo.DimUser dUser ON fContentView.ViewUserKey = dUser.UserKey
                                 INNER JOIN dbo.DimContent dContent ON fContentView.ContentKey = dContent.ContentKey
                                 WHERE fContent.ContainerKey <> 0
                                    AND fContentView.ViewDateKey >= @LastStartDateInt
                                    AND fContentView.ViewDateKey < @LastEndDateInt
                                    AND (dUser.AccountStatus = 'Approved' OR dUser.UserKey = 0 OR dUser.Username = 'FormerMember' OR dUser.Username = '__CommunityServer__Service__')
                                    AND dContent.IsApproved = 1
                                 GROUP BY ContainerKey) {lastDaysName} ON fGroup.ContainerKey = {lastDaysName}.ContainerKey
                        LEFT OUTER JOIN 
                                (SELECT ContainerKey, COUNT(DISTINCT ViewUserKey) AS {previousDaysName}
                                 FROM dbo.FactContentView fContentView
                                 INNER JOIN dbo.FactContent fContent ON fContentView.ContentKey = fContent.ContentKey
                                 INNER JOIN dbo.DimUser dUser ON fContentView.ViewUserKey = dUser.UserKey
                                 INNER JOIN dbo.DimContent dContent ON fContentView.ContentKey = dContent.ContentKey
                                 WHERE fContent.ContainerKey <> 0
                                    AND fContentView.ViewDateKey >= @PreviousStartDateInt
                                    AND fContentView.ViewDateKey < @PreviousEndDateInt
                                    AND (dUser.AccountStatus = 'Approved' OR dUser.UserKey = 0 OR dUser.Username = 'FormerMember' OR dUser.Username = '__CommunityServer__Service__')
                                    AND dContent.IsApproved = 1
                                 GROUP BY ContainerKey) {previousDaysName} ON fGroup.ContainerKey = {previousDaysName}.ContainerKey
                   ) AS Results
            WHERE   dbo.{OldSynonym}.ContainerKey = Results.ContainerKey";
        }

        /// <summary>
        /// Builds the new-content SQL for one window. It counts distinct approved content items per
        /// container by creation date key, and applies the user filter to the item's creator rather
        /// than to any viewer or actor.
        /// </summary>
        private string UpdateNewContentCountQuery(int daysBack)
        {
            // Column names follow the same suffix rule, for example NewContentCountLast30Days.
            var lastDaysName = daysBack == (int)TrendDays.OneDay
                ? $"NewContentCountLast{daysBack}Day"
                : $"NewContentCountLast{daysBack}Days";

            var previousDaysName = daysBack == (int)TrendDays.OneDay
                ? $"NewContentCountPrevious{daysBack}Day"
                : $"NewContentCountPrevious{daysBack}Days";

            // The windows cover only whole days before the offset-adjusted current date. An item
            // created earlier today is not counted in any window until a run on a later day. With
            // @DaysBack 1 the last window is just the previous day and the comparison window is
            // the day before that.
            return $@"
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
                    @PreviousEndDateInt = CAST(CONVERT(VARCHAR(8),@PreviousEndDate,112) AS INT)
            UPDATE  dbo.{OldSynonym}
            SET     {lastDaysName} = Results.{lastDaysName},
                    {previousDaysName} = Results.{previousDaysName}
            FROM    (
                        SELECT  fGroup.ContainerKey, ISNULL({lastDaysName}.{lastDaysName}, 0) AS {lastDaysName}, 
                                ISNULL({previousDaysName}.{previousDaysName}, 0) AS {previousDaysName}
                        FROM    dbo.{OldSynonym} fGroup
                        LEFT OUTER JOIN 
                                (SELECT ContainerKey, COUNT(DISTINCT fContent.ContentKey) AS {lastDaysName}
                                 FROM dbo.FactContent fContent
                                 INNER JOIN dbo.DimContent dContent ON fContent.ContentKey = dContent.ContentKey
                                 INNER JOIN dbo.DimUser dUser ON fContent.CreatedUserKey = dUser.UserKey
                                 WHERE fContent.ContainerKey <> 0
                                    AND fContent.CreatedDateKey >= @LastStartDateInt
                                    AND fContent.CreatedDateKey < @LastEndDateInt
                                    AND (dUser.AccountStatus = 'Approved' OR dUser.UserKey = 0 OR dUser.Username = 'FormerMember' OR dUser.Username = '__CommunityServer__Service__')
                                    AND dContent.IsApproved = 1
                                 GROUP BY ContainerKey) {lastDaysName} ON fGroup.ContainerKey = {lastDaysName}.ContainerKey
                        LEFT OUTER JOIN 
                                (SELECT ContainerKey, COUNT(DISTINCT fContent.ContentKey) AS {previousDaysName}
                                 FROM dbo.FactContent fContent
                                 INNER JOIN dbo.DimContent dContent ON fContent.ContentKey = dContent.ContentKey
                                 INNER JOIN dbo.DimUser dUser ON fContent.CreatedUserKey = dUser.UserKey
                                 WHERE fContent.ContainerKey <> 0
                                    AND fContent.CreatedDateKey >= @PreviousStartDateInt
                                    AND fContent.CreatedDateKey < @PreviousEndDateInt
                                    AND (dUser.AccountStatus = 'Approved' OR dUser.UserKey = 0 OR dUser.Username = 'FormerMember' OR dUser.Username = '__CommunityServer__Service__')
                                    AND dContent.IsApproved = 1
                                 GROUP BY ContainerKey) {previousDaysName} ON fGroup.ContainerKey = {previousDaysName}.ContainerKey
                   ) AS Results
            WHERE   dbo.{OldSynonym}.ContainerKey = Results.ContainerKey";
        }

        /// <summary>
        /// Builds the distinct-content SQL for one window and one activity flag: the number of
        /// different approved items in a container that received at least one activity with that
        /// flag.
        /// </summary>
        private string UpdateActiveContentCountQuery(int daysBack, string activityType)
        {
            // Both strings start empty; only the four values passed by the constructor reach a
            // case.
            var activityFactor = "";
            var daysName = "";

            // The prefixes describe content, so they differ from UpdateActiveUserCountQuery:
            // Engaged, Contributed and Originated instead of Engager, Contributor and Originator.
            switch (activityType)
            {
                // Active keeps the plain prefix, giving names such as ActiveContentCountLast1Day.
                case "Active":
                    activityFactor = "dActivityType.IsActiveActivity = 1";
                    daysName = "Active";
                    break;
                // Engagement tests IsEngagerActivity and writes the EngagedContentCount columns.
                case "Engagement":
                    activityFactor = "dActivityType.IsEngagerActivity = 1";
                    daysName = "Engaged";
                    break;
                // Contribution tests IsContributorActivity and writes the ContributedContentCount
                // columns.
                case "Contribution":
                    activityFactor = "dActivityType.IsContributorActivity = 1";
                    daysName = "Contributed";
                    break;
                // Origination tests IsOriginatorActivity and writes the OriginatedContentCount
                // columns.
                case "Origination":
                    activityFactor = "dActivityType.IsOriginatorActivity = 1";
                    daysName = "Originated";
                    break;
            }

            // With Origination and daysBack 90 this gives OriginatedContentCountLast90Days.
            var lastDaysName = daysBack == (int)TrendDays.OneDay
                ? $"{daysName}ContentCountLast{daysBack}Day"
                : $"{daysName}ContentCountLast{daysBack}Days";

            // The comparison column, for example OriginatedContentCountPrevious90Days.
            var previousDaysName = daysBack == (int)TrendDays.OneDay
                ? $"{daysName}ContentCountPrevious{daysBack}Day"
                : $"{daysName}ContentCountPrevious{daysBack}Days";

            // Counts DISTINCT PrimaryContentKey, so ten qualifying activities on one post add 1.
            // An activity is credited to the group through its primary content's ContainerKey in
            // FactContent. Each statement reads GETUTCDATE() when it runs, so two queries that run
            // on either side of the offset-adjusted midnight use windows one day apart.
            return $@"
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
                    @PreviousEndDateInt = CAST(CONVERT(VARCHAR(8),@PreviousEndDate,112) AS INT)
            UPDATE  dbo.{OldSynonym}
            SET     {lastDaysName} = Results.{lastDaysName},
                    {previousDaysName} = Results.{previousDaysName}
            FROM    (
                        SELECT  fGroup.ContainerKey, ISNULL({lastDaysName}.{lastDaysName}, 0) AS {lastDaysName}, 
                                ISNULL({previousDaysName}.{previousDaysName}, 0) AS {previousDaysName}
                        FROM    dbo.{OldSynonym} fGroup
                        LEFT OUTER JOIN 
                                (SELECT ContainerKey, COUNT(DISTINCT fUserActivity.PrimaryContentKey) AS {lastDaysName}
                                 FROM dbo.FactUserActivity fUserActivity
                                 INNER JOIN dbo.FactContent fContent ON fUserActivity.PrimaryContentKey = fContent.ContentKey
                                 INNER JOIN dbo.DimUser dUser ON fUserActivity.ActivityUserKey = dUser.UserKey
                                 INNER JOIN dbo.DimActivityType dActivityType ON fUserActivity.ActivityTypeKey = dActivityType.ActivityTypeKey
                                 INNER JOIN dbo.DimContent dContent ON fUserActivity.PrimaryContentKey = dContent.ContentKey
                                 WHERE fContent.ContainerKey <> 0
                                    AND fUserActivity.ActivityDateKey >= @LastStartDateInt
                                    AND fUserActivity.ActivityDateKey < @LastEndDateInt
                                    AND (dUser.AccountStatus = 'Approved' OR dUser.UserKey = 0 OR dUser.Username = 'FormerMember' OR dUser.Username = '__CommunityServer__Service__')
                                    AND dContent.IsApproved = 1
                                    AND {activityFactor}
                                 GROUP BY ContainerKey) {lastDaysName} ON fGroup.ContainerKey = {lastDaysName}.ContainerKey
                        LEFT OUTER JOIN 
                                (SELECT ContainerKey, COUNT(DISTINCT fUserActivity.PrimaryContentKey) AS {previousDaysName}
                                 FROM dbo.FactUserActivity fUserActivity
                                 INNER JOIN dbo.FactContent fContent ON fUserActivity.PrimaryContentKey = fContent.ContentKey
                                 INNER JOIN dbo.DimUser dUser ON fUserActivity.ActivityUserKey = dUser.UserKey
                                 INNER JOIN dbo.DimActivityType dActivityType ON fUserActivity.ActivityTypeKey = dActivityType.ActivityTypeKey
                                 INNER JOIN dbo.DimContent dContent ON fUserActivity.PrimaryContentKey = dContent.ContentKey
                                 WHERE fContent.ContainerKey <> 0
                                    AND fUserActivity.ActivityDateKey >= @PreviousStartDateInt
                                    AND fUserActivity.ActivityDateKey < @PreviousEndDateInt
                                    AND (dUser.AccountStatus = 'Approved' OR dUser.UserKey = 0 OR dUser.Username = 'FormerMember' OR dUser.Username = '__CommunityServer__Service__')
                                    AND dContent.IsApproved = 1
                                    AND {activityFactor}
                                 GROUP BY ContainerKey) {previousDaysName} ON fGroup.ContainerKey = {previousDaysName}.ContainerKey
                   ) AS Results
            WHERE   dbo.{OldSynonym}.ContainerKey = Results.ContainerKey";
        }

        /// <summary>
        /// Builds the distinct-viewed-content SQL for one window. It counts the different content
        /// keys that have view rows, rather than summing views or counting viewers.
        /// </summary>
        private string UpdateViewedContentCountQuery(int daysBack)
        {
            // Same suffix rule, for example ViewedContentCountLast7Days.
            var lastDaysName = daysBack == (int)TrendDays.OneDay
                ? $"ViewedContentCountLast{daysBack}Day"
                : $"ViewedContentCountLast{daysBack}Days";

            var previousDaysName = daysBack == (int)TrendDays.OneDay
                ? $"ViewedContentCountPrevious{daysBack}Day"
                : $"ViewedContentCountPrevious{daysBack}Days";

            // This template joins DimContent before FactContent, the reverse of the viewer and
            // view-count builders. All of them are inner joins on the same content key, so the
            // rows that qualify are the same. Approval and the viewer's account filter both have
            // to pass for a view row to count.
            return $@"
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
                    @PreviousEndDateInt = CAST(CONVERT(VARCHAR(8),@PreviousEndDate,112) AS INT)
            UPDATE  dbo.{OldSynonym}
            SET     {lastDaysName} = Results.{lastDaysName},
                    {previousDaysName} = Results.{previousDaysName}
            FROM    (
                        SELECT  fGroup.ContainerKey, ISNULL({lastDaysName}.{lastDaysName}, 0) AS {lastDaysName}, 
                                ISNULL({previousDaysName}.{previousDaysName}, 0) AS {previousDaysName}
                        FROM    dbo.{OldSynonym} fGroup
                        LEFT OUTER JOIN 
                                (SELECT ContainerKey, COUNT(DISTINCT fContentView.ContentKey) AS {lastDaysName}
                                 FROM dbo.FactContentView fContentView
                                 INNER JOIN dbo.DimContent dContent ON fContentView.ContentKey = dContent.ContentKey
                                 INNER JOIN dbo.FactContent fContent ON dContent.ContentKey = fContent.ContentKey
                                 INNER JOIN dbo.DimUser dUser ON fContentView.ViewUserKey = dUser.UserKey
                                 WHERE fContent.ContainerKey <> 0
                                    AND fContentView.ViewDateKey >= @LastStartDateInt
                                    AND fContentView.ViewDateKey < @LastEndDateInt
                                    AND (dUser.AccountStatus = 'Approved' OR dUser.UserKey = 0 OR dUser.Username = 'FormerMember' OR dUser.Username = '__CommunityServer__Service__')
                                    AND dContent.IsApproved = 1
                                 GROUP BY ContainerKey) {lastDaysName} ON fGroup.ContainerKey = {lastDaysName}.ContainerKey
                        LEFT OUTER JOIN 
                                (SELECT ContainerKey, COUNT(DISTINCT fContentView.ContentKey) AS {previousDaysName}
                                 FROM dbo.FactContentView fContentView
                                 INNER JOIN dbo.DimContent dContent ON fContentView.ContentKey = dContent.ContentKey
                                 INNER JOIN dbo.FactContent fContent ON dContent.ContentKey = fContent.ContentKey
                                 INNER JOIN dbo.DimUser dUser ON fContentView.ViewUserKey = dUser.UserKey
                                 WHERE fContent.ContainerKey <> 0
                                    AND fContentView.ViewDateKey >= @PreviousStartDateInt
                                    AND fContentView.ViewDateKey < @PreviousEndDateInt
                                    AND (dUser.AccountStatus = 'Approved' OR dUser.UserKey = 0 OR dUser.Username = 'FormerMember' OR dUser.Username = '__CommunityServer__Service__')
                                    AND dContent.IsApproved = 1
                                 GROUP BY ContainerKey) {previousDaysName} ON fGroup.ContainerKey = {previousDaysName}.ContainerKey
                   ) AS Results
            WHERE   dbo.{OldSynonym}.ContainerKey = Results.ContainerKey";
        }

        /// <summary>
        /// Builds the raw activity-count SQL for one window and one activity flag. It counts
        /// activity rows rather than distinct users or items.
        /// </summary>
        private string UpdateActivityCountQuery(int daysBack, string activityType)
        {
            // Both strings start empty; any activityType other than the four handled below leaves
            // them empty.
            var activityFactor = "";
            var daysName = "";

            // Here each prefix is the activityType string itself, so the columns read
            // ActiveActivityCount, EngagementActivityCount, ContributionActivityCount and
            // OriginationActivityCount.
            switch (activityType)
            {
                // Active tests IsActiveActivity.
                case "Active":
                    activityFactor = "dActivityType.IsActiveActivity = 1";
                    daysName = "Active";
                    break;
                // Engagement tests IsEngagerActivity.
                case "Engagement":
                    activityFactor = "dActivityType.IsEngagerActivity = 1";
                    daysName = "Engagement";
                    break;
                // Contribution tests IsContributorActivity.
                case "Contribution":
                    activityFactor = "dActivityType.IsContributorActivity = 1";
                    daysName = "Contribution";
                    break;
                // Origination tests IsOriginatorActivity.
                case "Origination":
                    activityFactor = "dActivityType.IsOriginatorActivity = 1";
                    daysName = "Origination";
                    break;
            }

            // Origination with daysBack 180 gives OriginationActivityCountLast180Days.
            var lastDaysName = daysBack == (int)TrendDays.OneDay
                ? $"{daysName}ActivityCountLast{daysBack}Day"
                : $"{daysName}ActivityCountLast{daysBack}Days";

            // The comparison column, for example OriginationActivityCountPrevious180Days.
            var previousDaysName = daysBack == (int)TrendDays.OneDay
                ? $"{daysName}ActivityCountPrevious{daysBack}Day"
                : $"{daysName}ActivityCountPrevious{daysBack}Days";

            // COUNT(fUserActivity.ActivityKey) counts each qualifying row whose key is not NULL.
            // With the same filters as the distinct-user query, a group whose only activity in the
            // window is one user posting four times gets 4 here and 1 in the matching user count.
            return $@"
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
                    @PreviousEndDateInt = CAST(CONVERT(VARCHAR(8),@PreviousEndDate,112) AS INT)
            UPDATE  dbo.{OldSynonym}
            SET     {lastDaysName} = Results.{lastDaysName},
                    {previousDaysName} = Results.{previousDaysName}
            FROM    (
                        SELECT  fGroup.ContainerKey, ISNULL({lastDaysName}.{lastDaysName}, 0) AS {lastDaysName}, 
                                ISNULL({previousDaysName}.{previousDaysName}, 0) AS {previousDaysName}
                        FROM    dbo.{OldSynonym} fGroup
                        LEFT OUTER JOIN 
                                (SELECT ContainerKey, COUNT(fUserActivity.ActivityKey) AS {lastDaysName}
                                 FROM dbo.FactUserActivity fUserActivity
                                 INNER JOIN dbo.FactContent fContent ON fUserActivity.PrimaryContentKey = fContent.ContentKey
                                 INNER JOIN dbo.DimUser dUser ON fUserActivity.ActivityUserKey = dUser.UserKey
                                 INNER JOIN dbo.DimActivityType dActivityType ON fUserActivity.ActivityTypeKey = dActivityType.ActivityTypeKey
                                 INNER JOIN dbo.DimContent dContent ON fUserActivity.PrimaryContentKey = dContent.ContentKey
                                 WHERE fContent.ContainerKey <> 0
                                    AND fUserActivity.ActivityDateKey >= @LastStartDateInt
                                    AND fUserActivity.ActivityDateKey < @LastEndDateInt
                                    AND (dUser.AccountStatus = 'Approved' OR dUser.UserKey = 0 OR dUser.Username = 'FormerMember' OR dUser.Username = '__CommunityServer__Service__')
                                    AND dContent.IsApproved = 1
                                    AND {activityFactor}
                                 GROUP BY ContainerKey) {lastDaysName} ON fGroup.ContainerKey = {lastDaysName}.ContainerKey
                        LEFT OUTER JOIN 
                                (SELECT ContainerKey, COUNT(fUserActivity.ActivityKey) AS {previousDaysName}
                                 FROM dbo.FactUserActivity fUserActivity
                                 INNER JOIN dbo.FactContent fContent ON fUserActivity.PrimaryContentKey = fContent.ContentKey
                                 INNER JOIN dbo.DimUser dUser ON fUserActivity.ActivityUserKey = dUser.UserKey
                                 INNER JOIN dbo.DimActivityType dActivityType ON fUserActivity.ActivityTypeKey = dActivityType.ActivityTypeKey
                                 INNER JOIN dbo.DimContent dContent ON fUserActivity.PrimaryContentKey = dContent.ContentKey
                                 WHERE fContent.ContainerKey <> 0
                                    AND fUserActivity.ActivityDateKey >= @PreviousStartDateInt
                                    AND fUserActivity.ActivityDateKey < @PreviousEndDateInt
                                    AND (dUser.AccountStatus = 'Approved' OR dUser.UserKey = 0 OR dUser.Username = 'FormerMember' OR dUser.Username = '__CommunityServer__Service__')
                                    AND dContent.IsApproved = 1
                                    AND {activityFactor}
                                 GROUP BY ContainerKey) {previousDaysName} ON fGroup.ContainerKey = {previousDaysName}.ContainerKey
                   ) AS Results
            WHERE   dbo.{OldSynonym}.ContainerKey = Results.ContainerKey";
        }

        /// <summary>
        /// Builds the SQL that totals view counts per group for one window, using the same window
        /// and filters as the viewer query.
        /// </summary>
        private string UpdateViewCountQuery(int daysBack)
        {
            // Same suffix rule, for example ViewCountLast3Days.
            var lastDaysName = daysBack == (int)TrendDays.OneDay
                ? $"ViewCountLast{daysBack}Day"
                : $"ViewCountLast{daysBack}Days";

            var previousDaysName = daysBack == (int)TrendDays.OneDay
                ? $"ViewCountPrevious{daysBack}Day"
                : $"ViewCountPrevious{daysBack}Days";

            // SUM(ViewCount) adds the stored count of each view row in the window, so rows holding
            // 2 and 6 give 8. A container with no qualifying view rows forms no group, so the left
            // join leaves NULL and ISNULL turns it into 0.
            return $@"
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
                    @PreviousEndDateInt = CAST(CONVERT(VARCHAR(8),@PreviousEndDate,112) AS INT)
            UPDATE  dbo.{OldSynonym}
            SET     {lastDaysName} = Results.{lastDaysName},
                    {previousDaysName} = Results.{previousDaysName}
            FROM    (
                        SELECT  fGroup.ContainerKey, ISNULL({lastDaysName}.{lastDaysName}, 0) AS {lastDaysName}, 
                                ISNULL({previousDaysName}.{previousDaysName}, 0) AS {previousDaysName}
                        FROM    dbo.{OldSynonym} fGroup
                        LEFT OUTER JOIN 
                                (SELECT ContainerKey, SUM(ViewCount) AS {lastDaysName}
                                 FROM dbo.FactContentView fContentView
                                 INNER JOIN dbo.FactContent fContent ON fContentView.ContentKey = fContent.ContentKey
                                 INNER JOIN dbo.DimUser dUser ON fContentView.ViewUserKey = dUser.UserKey
                                 INNER JOIN dbo.DimContent dContent ON fContentView.ContentKey = dContent.ContentKey
                                 WHERE fContent.ContainerKey <> 0
                                    AND fContentView.ViewDateKey >= @LastStartDateInt
                                    AND fContentView.ViewDateKey < @LastEndDateInt
                                    AND (dUser.AccountStatus = 'Approved' OR dUser.UserKey = 0 OR dUser.Username = 'FormerMember' OR dUser.Username = '__CommunityServer__Service__')
                                    AND dContent.IsApproved = 1
                                 GROUP BY ContainerKey) {lastDaysName} ON fGroup.ContainerKey = {lastDaysName}.ContainerKey
                        LEFT OUTER JOIN 
                                (SELECT ContainerKey, SUM(ViewCount) AS {previousDaysName}
                                 FROM dbo.FactContentView fContentView
                                 INNER JOIN dbo.FactContent fContent ON fContentView.ContentKey = fContent.ContentKey
                                 INNER JOIN dbo.DimUser dUser ON fContentView.ViewUserKey = dUser.UserKey
                                 INNER JOIN dbo.DimContent dContent ON fContentView.ContentKey = dContent.ContentKey
                                 WHERE fContent.ContainerKey <> 0
                                    AND fContentView.ViewDateKey >= @PreviousStartDateInt
                                    AND fContentView.ViewDateKey < @PreviousEndDateInt
                                    AND (dUser.AccountStatus = 'Approved' OR dUser.UserKey = 0 OR dUser.Username = 'FormerMember' OR dUser.Username = '__CommunityServer__Service__')
                                    AND dContent.IsApproved = 1
                                 GROUP BY ContainerKey) {previousDaysName} ON fGroup.ContainerKey = {previousDaysName}.ContainerKey
                   ) AS Results
            WHERE   dbo.{OldSynonym}.ContainerKey = Results.ContainerKey";
        }
    }
}
