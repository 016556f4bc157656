/*
 * Runs after the fact-loading tasks to recompute rollup columns on the content and application
 * fact tables, then applies stored index scripts and, on some batches, refreshes statistics.
 * Execute drives a fixed sequence of phases, each a private method that builds one SQL command and
 * hands it to the shared data provider against the target connection. Later phases read columns
 * written by earlier ones: the application-level content phase takes its latest-activity values
 * from FactContent columns set by the first phase, so the order in Execute must be kept. The batch
 * singleton supplies the index plan, the load state and the batch number that decide what runs.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
	/// <summary>
	/// Its work enters through Execute; each private query method issues one command and is awaited
	/// in turn from there.
	/// </summary>
	public class PostFactTask : ReportingTask
    {
        /// <summary>
        /// Read once when the type is initialized and shared by all instances, so a configuration
        /// change made after that point is not seen by this task.
        /// </summary>
        private static readonly string ConnectionString = ReportingETLConfiguration.TargetConnectionString;
        /// <summary>
        /// Executes every command built in this class; set by one of the constructors and, being
        /// readonly, never replaced afterwards.
        /// </summary>
        private readonly SqlDataProvider _dataProvider;

        #region Constructors

        /// <summary>
        /// Creates its own SqlDataProvider for the commands.
        /// </summary>
        public PostFactTask()
        {
            _dataProvider = new SqlDataProvider();
        }

        /// <summary>
        /// Accepts a provider from the caller so the commands can go through a substitute; the
        /// argument is stored as given.
        /// </summary>
        public PostFactTask(SqlDataProvider dataProvider)
        {
            _dataProvider = dataProvider;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Found by reflection over the executing assembly on every read, since the expression body
        /// is not cached. A type qualifies when its direct base type is FactTask, so a class
        /// deriving from a FactTask subclass is not picked up, or when its simple name is one of
        /// the two listed names, whatever its namespace. Only names are returned, so whatever
        /// schedules tasks must match them by name.
        /// </summary>
        public override IReadOnlyCollection<string> DependsOn => Assembly.GetExecutingAssembly().GetTypes()
            .Where(t => t.BaseType == typeof(FactTask) || t.Name == "PostFactContentViewTask" || t.Name == "PostFactUserActivityTask")
            .Select(t => t.Name).ToArray();

        /// <summary>
        /// Binds the two scripted-index commands to the batch's current index plan and to the
        /// 'Fact' category of stored scripts.
        /// </summary>
        private static List<SqlParameter> Parameters
        {
            get
            {
                // A new list holding new SqlParameter objects is built on every read, so the
                // rebuild and create commands never share parameter instances; ADO.NET refuses to
                // add one SqlParameter to a second parameter collection. IndexPlan is read from
                // the batch at that moment, not when the task was constructed.
                return new List<SqlParameter>
                {
                    new SqlParameter("@IndexPlan", SqlDbType.TinyInt) {Value = Batch.Instance().IndexPlan},
                    new SqlParameter("@Category", SqlDbType.NVarChar, 40) {Value = "Fact"}
                };
            }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Each phase is awaited before the next begins, so no two phases run at once. The query
        /// methods take no token themselves; the token reaches only ExecutePhase, together with the
        /// phase name and the method group.
        /// </summary>
        public override async Task Execute(CancellationToken cancellationToken)
        {
            // Must precede UpdateFactApplicationContentFacts, which reads
            // FactContent.LatestActivityDateUtc and its date and time-of-day keys as written here.
            await ExecutePhase("UpdateFactContentLatestActivityFacts", UpdateFactContentLatestActivityFacts, cancellationToken).ConfigureAwait(false);
            await ExecutePhase("UpdateFactContentActivityFacts", UpdateFactContentActivityFacts, cancellationToken).ConfigureAwait(false);
            await ExecutePhase("UpdateFactContentViewFacts", UpdateFactContentViewFacts, cancellationToken).ConfigureAwait(false);
            // Rolls content up to applications and relies on the latest-activity columns filled in
            // by the first phase.
            await ExecutePhase("UpdateFactApplicationContentFacts", UpdateFactApplicationContentFacts, cancellationToken).ConfigureAwait(false);
            await ExecutePhase("UpdateFactApplicationActivityFacts", UpdateFactApplicationActivityFacts, cancellationToken).ConfigureAwait(false);
            await ExecutePhase("UpdateFactApplicationViewFacts", UpdateFactApplicationViewFacts, cancellationToken).ConfigureAwait(false);
            // Index work runs only after all six update phases have written to the fact tables.
            // The phase is named RebuildScriptedFactIndexes while the method is
            // RebuildScriptedIndexes, so anything keyed on the phase name sees the former.
            await ExecutePhase("RebuildScriptedFactIndexes", RebuildScriptedIndexes, cancellationToken).ConfigureAwait(false);
            // Runs after the rebuild phase has finished, so a create script for this plan follows
            // the rebuild script for the same plan.
            await ExecutePhase("CreateScriptedFactIndexes", CreateScriptedIndexes, cancellationToken).ConfigureAwait(false);

            // Update stats on first load, then every seventh batch
            if (Batch.Instance().RowVersionControl == null || Batch.Instance().RowVersionControl.Length == 0 ||
                Batch.Instance().BatchId % 7 == 0)
            {
                // With BatchId 14 or 21 the remainder is 0 and statistics are refreshed. With 15
                // they are not, unless RowVersionControl is null or empty. A BatchId of 0 also
                // passes the test.
                await ExecutePhase("UpdateStatistics", UpdateStatistics, cancellationToken).ConfigureAwait(false);
            }
        }

        #region Query

        /// <summary>
        /// Sets the latest-activity date, date key and time-of-day key on each FactContent row
        /// whose content type is content and whose key is not 0. The 'latest' derived table finds,
        /// per content item, the newest ActivityDateUtc among active-activity rows from qualifying
        /// users. The second derived table joins back to activity rows at exactly that instant to
        /// fetch the matching keys.
        /// </summary>
        private Task UpdateFactContentLatestActivityFacts()
        {
            // Qualifying users are those with AccountStatus 'Approved', the row with UserKey 0, or
            // either of two specific usernames; the same filter recurs in most queries below. No
            // ISNULL is applied, so content with no qualifying active activity gets NULL in all
            // three columns, replacing any earlier value. INNER MERGE JOIN forces a merge join
            // and, like any join hint in SQL Server, fixes the join order for the whole statement.
            var query = new Query($"{Name}-UpdateFactContentLatestActivityFacts", @"
                UPDATE fContent
                SET LatestActivityDateUtc = fUserActivity.ActivityDateUtc,
                    LatestActivityDateKey = fUserActivity.ActivityDateKey,
                    LatestActivityTimeOfDayKey = fUserActivity.ActivityTimeOfDayKey
                FROM dbo.DimContent dContent
                INNER JOIN dbo.DimContentType dContentType ON dContent.ContentTypeKey = dContentType.ContentTypeKey
                INNER MERGE JOIN dbo.FactContent fContent ON dContent.ContentKey = fContent.ContentKey
                LEFT OUTER JOIN
                    (SELECT fUserActivity.PrimaryContentKey, MAX(fUserActivity.ActivityDateUtc) AS LatestActivityDateUtc, 
                            COUNT(fUserActivity.ActivityKey) AS ActiveActivitiesTotal, COUNT(DISTINCT fUserActivity.ActivityUserKey) AS ActiveUsersTotal
                     FROM dbo.DimContent dContent
                     INNER JOIN dbo.FactUserActivity fUserActivity ON dContent.ContentKey = fUserActivity.PrimaryContentKey
                     INNER JOIN dbo.DimActivityType dActivityType ON fUserActivity.ActivityTypeKey = dActivityType.ActivityTypeKey
                     INNER JOIN dbo.DimUser dUser ON fUserActivity.ActivityUserKey = dUser.UserKey
                     WHERE dActivityType.IsActiveActivity = 1
                        AND (dUser.AccountStatus = 'Approved' OR dUser.UserKey = 0 OR dUser.Username = 'FormerMember' OR dUser.Username = '__CommunityServer__Service__')
                     GROUP BY fUserActivity.PrimaryContentKey) latest ON dContent.ContentKey = latest.PrimaryContentKey
                LEFT OUTER JOIN 
                    (SELECT DISTINCT fUserActivity.PrimaryContentKey, fUserActivity.ActivityDateUtc, fUserActivity.ActivityDateKey, fUserActivity.ActivityTimeOfDayKey
                     FROM dbo.FactUserActivity fUserActivity
                     INNER JOIN dbo.DimUser dUser ON fUserActivity.ActivityUserKey = dUser.UserKey
                     WHERE (dUser.AccountStatus = 'Approved' OR dUser.UserKey = 0 OR dUser.Username = 'FormerMember' OR dUser.Username = '__CommunityServer__Service__')) fUserActivity ON latest.PrimaryContentKey = fUserActivity.PrimaryContentKey AND latest.LatestActivityDateUtc = fUserActivity.ActivityDateUtc                
                WHERE dContentType.IsContent = 1 AND dContent.ContentKey <> 0
                    ");

            // The provider's task is returned unawaited, the pattern that ends every query method
            // here, and completion is left to the awaiting caller.
            return _dataProvider.ExecuteSql(query, ConnectionString);
        }

        /// <summary>
        /// Recomputes five counters per content row: activity counts for the active, engager,
        /// contributor and originator flags on DimActivityType, plus the distinct users with any
        /// activity on that content. Each counter comes from its own grouped derived table
        /// left-joined on content key, and ISNULL turns a missing group into 0. For example,
        /// content with three qualifying activity rows from two users, two of them engager
        /// activities, gets EngagerActivitiesTotal 2 and ActiveUsersTotal 2.
        /// </summary>
        private Task UpdateFactContentActivityFacts()
        {
            // Each flag is tested in its own subquery, so one activity row adds to several totals
            // when its type carries more than one flag. The activeUsers derived table has no
            // activity-type filter, so users count toward it for any activity, and it reads
            // FactUserActivity without joining DimContent.
            var query = new Query($"{Name}-UpdateFactContentLatestActivityFacts", @"
                UPDATE fContent
                SET ActiveActivitiesTotal = ISNULL(activeActivities.ActiveActivitiesTotal, 0),
                    EngagerActivitiesTotal = ISNULL(engagments.EngagerActivitiesTotal, 0),
                    ContributorActivitiesTotal = ISNULL(contributions.ContributorActivitiesTotal, 0),
                    OriginatorActivitiesTotal = ISNULL(originations.OriginatorActivitiesTotal, 0),
                    ActiveUsersTotal = ISNULL(activeUsers.ActiveUsersTotal, 0)
                FROM dbo.DimContent dContent
                INNER JOIN dbo.DimContentType dContentType ON dContent.ContentTypeKey = dContentType.ContentTypeKey
                INNER MERGE JOIN dbo.FactContent fContent ON dContent.ContentKey = fContent.ContentKey
                LEFT OUTER JOIN
                    (SELECT fUserActivity.PrimaryContentKey, COUNT(fUserActivity.ActivityKey) AS ActiveActivitiesTotal
                     FROM dbo.DimContent dContent
                     INNER JOIN dbo.FactUserActivity fUserActivity ON dContent.ContentKey = fUserActivity.PrimaryContentKey
                     INNER JOIN dbo.DimActivityType dActivityType ON fUserActivity.ActivityTypeKey = dActivityType.ActivityTypeKey
                     INNER JOIN dbo.DimUser dUser ON fUserActivity.ActivityUserKey = dUser.UserKey
                     WHERE dActivityType.IsActiveActivity = 1
                        AND (dUser.AccountStatus = 'Approved' OR dUser.UserKey = 0 OR dUser.Username = 'FormerMember' OR dUser.Username = '__CommunityServer__Service__')
                     GROUP BY fUserActivity.PrimaryContentKey) activeActivities ON dContent.ContentKey = activeActivities.PrimaryContentKey
                LEFT OUTER JOIN
                    (SELECT fUserActivity.PrimaryContentKey, COUNT(fUserActivity.ActivityKey) AS EngagerActivitiesTotal
                     FROM dbo.DimContent dContent
                     INNER JOIN dbo.FactUserActivity fUserActivity ON dContent.ContentKey = fUserActivity.PrimaryContentKey
                     INNER JOIN dbo.DimActivityType dActivityType ON fUserActivity.ActivityTypeKey = dActivityType.ActivityTypeKey
                     INNER JOIN dbo.DimUser dUser ON fUserActivity.ActivityUserKey = dUser.UserKey
                     WHERE dActivityType.IsEngagerActivity = 1
                        AND (dUser.AccountStatus = 'Approved' OR dUser.UserKey = 0 OR dUser.Username = 'FormerMember' OR dUser.Username = '__CommunityServer__Service__')
                     GROUP BY fUserActivity.PrimaryContentKey) engagments ON dContent.ContentKey = engagments.PrimaryContentKey
                LEFT OUTER JOIN
                    (SELECT fUserActivity.PrimaryContentKey, COUNT(fUserActivity.ActivityKey) AS ContributorActivitiesTotal
                     FROM dbo.DimContent dContent
                     INNER JOIN dbo.FactUserActivity fUserActivity ON dContent.ContentKey = fUserActivity.PrimaryContentKey
                     INNER JOIN dbo.DimActivityType dActivityType ON fUserActivity.ActivityTypeKey = dActivityType.ActivityTypeKey
                     INNER JOIN dbo.DimUser dUser ON fUserActivity.ActivityUserKey = dUser.UserKey
                     WHERE dActivityType.IsContributorActivity = 1
                        AND (dUser.AccountStatus = 'Approved' OR dUser.UserKey = 0 OR dUser.Username = 'FormerMember' OR dUser.Username = '__CommunityServer__Service__')
                     GROUP BY fUserActivity.PrimaryContentKey) contributions ON dContent.ContentKey = contributions.PrimaryContentKey
                LEFT OUTER JOIN
                    (SELECT fUserActivity.PrimaryContentKey, COUNT(fUserActivity.ActivityKey) AS OriginatorActivitiesTotal
                     FROM dbo.DimContent dContent
                     INNER JOIN dbo.FactUserActivity fUserActivity ON dContent.ContentKey = fUserActivity.PrimaryContentKey
                     INNER JOIN dbo.DimActivityType dActivityType ON fUserActivity.ActivityTypeKey = dActivityType.ActivityTypeKey
                     INNER JOIN dbo.DimUser dUser ON fUserActivity.ActivityUserKey = dUser.UserKey
                     WHERE dActivityType.IsOriginatorActivity = 1
                        AND (dUser.AccountStatus = 'Approved' OR dUser.UserKey = 0 OR dUser.Username = 'FormerMember' OR dUser.Username = '__CommunityServer__Service__')
                     GROUP BY fUserActivity.PrimaryContentKey) originations ON dContent.ContentKey = originations.PrimaryContentKey
                LEFT OUTER JOIN
                    (SELECT fUserActivity.PrimaryContentKey, COUNT(DISTINCT dUser.UserKey) AS ActiveUsersTotal
                     FROM dbo.DimUser dUser
                     INNER JOIN dbo.FactUserActivity fUserActivity ON dUser.UserKey = fUserActivity.ActivityUserKey
                     WHERE (dUser.AccountStatus = 'Approved' OR dUser.UserKey = 0 OR dUser.Username = 'FormerMember' OR dUser.Username = '__CommunityServer__Service__')
                     GROUP BY fUserActivity.PrimaryContentKey) activeUsers ON dContent.ContentKey = activeUsers.PrimaryContentKey
                WHERE dContentType.IsContent = 1 AND dContent.ContentKey <> 0
                    ");

            return _dataProvider.ExecuteSql(query, ConnectionString);
        }

        /// <summary>
        /// Sets ViewsTotal as the sum of ViewCount and ViewersTotal as the count of distinct
        /// viewing users, both limited to qualifying users. For example, user A with rows of
        /// ViewCount 3 and 2 and user B with ViewCount 1 give ViewsTotal 6 and ViewersTotal 2. The
        /// user with key 0 counts as a single viewer however many views it carries.
        /// </summary>
        private Task UpdateFactContentViewFacts()
        {
            // Both derived tables are left-joined and wrapped in ISNULL, so content with no
            // qualifying views gets 0 for both totals rather than NULL.
            var query = new Query($"{Name}-UpdateFactContentLatestActivityFacts", @"
                UPDATE fContent
                SET ViewsTotal = ISNULL([views].ViewsTotal, 0),
                    ViewersTotal = ISNULL(viewers.ViewersTotal, 0)
                FROM dbo.DimContent dContent
                INNER JOIN dbo.DimContentType dContentType ON dContent.ContentTypeKey = dContentType.ContentTypeKey
                INNER MERGE JOIN dbo.FactContent fContent ON dContent.ContentKey = fContent.ContentKey
                LEFT OUTER JOIN
                    (SELECT fContentView.ContentKey, SUM(ViewCount) AS ViewsTotal
                     FROM dbo.DimContent dContent
                     INNER JOIN dbo.FactContentView fContentView ON dContent.ContentKey = fContentView.ContentKey
                     INNER JOIN dbo.DimUser dUser ON fContentView.ViewUserKey = dUser.UserKey
                     WHERE (dUser.AccountStatus = 'Approved' OR dUser.UserKey = 0 OR dUser.Username = 'FormerMember' OR dUser.Username = '__CommunityServer__Service__')
                     GROUP BY fContentView.ContentKey) [views] ON dContent.ContentKey = [views].ContentKey
                LEFT OUTER JOIN
                    (SELECT fContentView.ContentKey, COUNT(DISTINCT dUser.UserKey) AS ViewersTotal
                     FROM dbo.DimUser dUser
                     INNER JOIN dbo.FactContentView fContentView ON dUser.UserKey = fContentView.ViewUserKey
                     WHERE (dUser.AccountStatus = 'Approved' OR dUser.UserKey = 0 OR dUser.Username = 'FormerMember' OR dUser.Username = '__CommunityServer__Service__')
                     GROUP BY fContentView.ContentKey) viewers ON dContent.ContentKey = viewers.ContentKey
                WHERE dContentType.IsContent = 1 AND dContent.ContentKey <> 0
                    ");

            return _dataProvider.ExecuteSql(query, ConnectionString);
        }

        /// <summary>
        /// Updates each FactApplication row whose application type has IsApplication set. It writes
        /// the newest creation time of the application's approved content, the newest
        /// latest-activity time of that content and the approved content count. Both timestamps
        /// come from MAX in a grouped derived table and are joined back to FactContent rows at that
        /// exact time to pick up the matching date key and time-of-day key.
        /// </summary>
        private Task UpdateFactApplicationContentFacts()
        {
            // LatestActivityDateUtc on FactContent is the value written by
            // UpdateFactContentLatestActivityFacts. MAX skips NULLs, so content without activity
            // does not affect the result, and an application whose approved content all has NULL
            // gets NULL in the three activity columns. Without approved content both groups are
            // missing: the date fields become NULL and ContentTotal becomes 0. The DimUser joins
            // keep only content whose creator row exists in DimUser, and no account-status filter
            // applies here.
            var query = new Query($"{Name}-UpdateFactApplicationContentFacts", @"
                UPDATE fApplication
                SET LatestContentCreatedDateUtc = fContentCreated.CreatedDateUtc,
                    LatestContentCreatedDateKey = fContentCreated.CreatedDateKey,
                    LatestContentCreatedTimeOfDayKey = fContentCreated.CreatedTimeOfDayKey,
                    LatestContentActivityDateUtc = fContentActivity.LatestActivityDateUtc,
                    LatestContentActivityDateKey = fContentActivity.LatestActivityDateKey,
                    LatestContentActivityTimeOfDayKey = fContentActivity.LatestActivityTimeOfDayKey,
                    ContentTotal = ISNULL(latestCreated.ContentTotal, 0)
                FROM dbo.DimApplication dApplication
                INNER JOIN dbo.DimApplicationType dApplicationType ON dApplication.ApplicationTypeKey = dApplicationType.ApplicationTypeKey
                INNER MERGE JOIN dbo.FactApplication fApplication ON dApplication.ApplicationKey = fApplication.ApplicationKey
                LEFT OUTER JOIN
                    (SELECT fContent.ApplicationKey, MAX(fContent.CreatedDateUtc) AS LatestContentCreatedDateUtc,
                            COUNT(dContent.ContentKey) AS ContentTotal
                     FROM dbo.DimContent dContent
                     INNER JOIN dbo.DimContentType dContentType ON dContent.ContentTypeKey = dContentType.ContentTypeKey
                     INNER MERGE JOIN dbo.FactContent fContent ON dContent.ContentKey = fContent.ContentKey
                     INNER JOIN dbo.DimUser dUser ON fContent.CreatedUserKey = dUser.UserKey
                     WHERE dContentType.IsContent = 1 AND dContent.IsApproved = 1
                     GROUP BY fContent.ApplicationKey) latestCreated ON fApplication.ApplicationKey = latestCreated.ApplicationKey
                LEFT OUTER JOIN 
                    (SELECT DISTINCT fContent.ApplicationKey, fContent.CreatedDateUtc, fContent.CreatedDateKey, fContent.CreatedTimeOfDayKey
                     FROM dbo.FactContent fContent) fContentCreated ON latestCreated.ApplicationKey = fContentCreated.ApplicationKey AND latestCreated.LatestContentCreatedDateUtc = fContentCreated.CreatedDateUtc
                LEFT OUTER JOIN
                    (SELECT fContent.ApplicationKey, MAX(fContent.LatestActivityDateUtc) AS LatestActivityDateUtc
                     FROM dbo.DimContent dContent
                     INNER JOIN dbo.DimContentType dContentType ON dContent.ContentTypeKey = dContentType.ContentTypeKey
                     INNER MERGE JOIN dbo.FactContent fContent ON dContent.ContentKey = fContent.ContentKey
                     INNER JOIN dbo.DimUser dUser ON fContent.CreatedUserKey = dUser.UserKey
                     WHERE dContentType.IsContent = 1 AND dContent.IsApproved = 1
                     GROUP BY fContent.ApplicationKey) latestActivity ON fApplication.ApplicationKey = latestActivity.ApplicationKey
                LEFT OUTER JOIN 
                    (SELECT DISTINCT fContent.ApplicationKey, fContent.LatestActivityDateUtc, fContent.LatestActivityDateKey, fContent.LatestActivityTimeOfDayKey
                     FROM dbo.FactContent fContent) fContentActivity ON latestActivity.ApplicationKey = fContentActivity.ApplicationKey AND latestActivity.LatestActivityDateUtc = fContentActivity.LatestActivityDateUtc
                WHERE dApplicationType.IsApplication = 1
                    ");

            return _dataProvider.ExecuteSql(query, ConnectionString);
        }

        /// <summary>
        /// Rolls the activity counters up from content to applications by joining activity rows
        /// through FactContent.ApplicationKey, counting only activity on approved content. Besides
        /// the four flag counts and the distinct active users, it sets ActiveContentTotal, the
        /// number of distinct approved content items with at least one activity row. For example,
        /// an application whose two approved items have 4 and 0 activity rows gets
        /// ActiveContentTotal 1.
        /// </summary>
        private Task UpdateFactApplicationActivityFacts()
        {
            // activeUsers has neither the approval check nor a content-type filter. activeContent
            // has no user-status filter, and its DimUser join only requires the acting user's row
            // to exist. The four flag subqueries do not check IsContent, so approved items of any
            // content type count toward them. Missing groups become 0 through ISNULL.
            var query = new Query($"{Name}-UpdateFactApplicationActivityFacts", @"
                UPDATE fApplication
                SET ActiveActivitiesTotal = ISNULL(activeActivities.ActiveActivitiesTotal, 0),
                    EngagerActivitiesTotal = ISNULL(engagments.EngagerActivitiesTotal, 0),
                    ContributorActivitiesTotal = ISNULL(contributions.ContributorActivitiesTotal, 0),
                    OriginatorActivitiesTotal = ISNULL(originations.OriginatorActivitiesTotal, 0),
                    ActiveUsersTotal = ISNULL(activeUsers.ActiveUsersTotal, 0),
                    ActiveContentTotal = ISNULL(activeContent.ActiveContentTotal, 0)
                FROM dbo.DimApplication dApplication
                INNER JOIN dbo.DimApplicationType dApplicationType ON dApplication.ApplicationTypeKey = dApplicationType.ApplicationTypeKey
                INNER MERGE JOIN dbo.FactApplication fApplication ON dApplication.ApplicationKey = fApplication.ApplicationKey
                LEFT OUTER JOIN
                    (SELECT fContent.ApplicationKey, COUNT(fUserActivity.ActivityKey) AS ActiveActivitiesTotal
                     FROM dbo.DimContent dContent
                     INNER MERGE JOIN dbo.FactContent fContent ON dContent.ContentKey = fContent.ContentKey
                     INNER JOIN dbo.FactUserActivity fUserActivity ON dContent.ContentKey = fUserActivity.PrimaryContentKey
                     INNER JOIN dbo.DimActivityType dActivityType ON fUserActivity.ActivityTypeKey = dActivityType.ActivityTypeKey
                     INNER JOIN dbo.DimUser dUser ON fUserActivity.ActivityUserKey = dUser.UserKey
                     WHERE dActivityType.IsActiveActivity = 1
                        AND dContent.IsApproved = 1
                        AND (dUser.AccountStatus = 'Approved' OR dUser.UserKey = 0 OR dUser.Username = 'FormerMember' OR dUser.Username = '__CommunityServer__Service__')
                     GROUP BY fContent.ApplicationKey) activeActivities ON dApplication.ApplicationKey = activeActivities.ApplicationKey
                LEFT OUTER JOIN
                    (SELECT fContent.ApplicationKey, COUNT(fUserActivity.ActivityKey) AS EngagerActivitiesTotal
                     FROM dbo.DimContent dContent
                     INNER MERGE JOIN dbo.FactContent fContent ON dContent.ContentKey = fContent.ContentKey
                     INNER JOIN dbo.FactUserActivity fUserActivity ON dContent.ContentKey = fUserActivity.PrimaryContentKey
                     INNER JOIN dbo.DimActivityType dActivityType ON fUserActivity.ActivityTypeKey = dActivityType.ActivityTypeKey
                     INNER JOIN dbo.DimUser dUser ON fUserActivity.ActivityUserKey = dUser.UserKey
                     WHERE dActivityType.IsEngagerActivity = 1
                        AND dContent.IsApproved = 1
                        AND (dUser.AccountStatus = 'Approved' OR dUser.UserKey = 0 OR dUser.Username = 'FormerMember' OR dUser.Username = '__CommunityServer__Service__')
                     GROUP BY fContent.ApplicationKey) engagments ON dApplication.ApplicationKey = engagments.ApplicationKey
                LEFT OUTER JOIN
                    (SELECT fContent.ApplicationKey, COUNT(fUserActivity.ActivityKey) AS ContributorActivitiesTotal
                     FROM dbo.DimContent dContent
                     INNER MERGE JOIN dbo.FactContent fContent ON dContent.ContentKey = fContent.ContentKey
                     INNER JOIN dbo.FactUserActivity fUserActivity ON dContent.ContentKey = fUserActivity.PrimaryContentKey
                     INNER JOIN dbo.DimActivityType dActivityType ON fUserActivity.ActivityTypeKey = dActivityType.ActivityTypeKey
                     INNER JOIN dbo.DimUser dUser ON fUserActivity.ActivityUserKey = dUser.UserKey
                     WHERE dActivityType.IsContributorActivity = 1
                        AND dContent.IsApproved = 1
                        AND (dUser.AccountStatus = 'Approved' OR dUser.UserKey = 0 OR dUser.Username = 'FormerMember' OR dUser.Username = '__CommunityServer__Service__')
                     GROUP BY fContent.ApplicationKey) contributions ON dApplication.ApplicationKey = contributions.ApplicationKey
                LEFT OUTER JOIN
                    (SELECT fContent.ApplicationKey, COUNT(fUserActivity.ActivityKey) AS OriginatorActivitiesTotal
                     FROM dbo.DimContent dContent
                     INNER MERGE JOIN dbo.FactContent fContent ON dContent.ContentKey = fContent.ContentKey
                     INNER JOIN dbo.FactUserActivity fUserActivity ON dContent.ContentKey = fUserActivity.PrimaryContentKey
                     INNER JOIN dbo.DimActivityType dActivityType ON fUserActivity.ActivityTypeKey = dActivityType.ActivityTypeKey
                     INNER JOIN dbo.DimUser dUser ON fUserActivity.ActivityUserKey = dUser.UserKey
                     WHERE dActivityType.IsOriginatorActivity = 1
                        AND dContent.IsApproved = 1
                        AND (dUser.AccountStatus = 'Approved' OR dUser.UserKey = 0 OR dUser.Username = 'FormerMember' OR dUser.Username = '__CommunityServer__Service__')
                     GROUP BY fContent.ApplicationKey) originations ON dApplication.ApplicationKey = originations.ApplicationKey
                LEFT OUTER JOIN
                    (SELECT fContent.ApplicationKey, COUNT(DISTINCT dUser.UserKey) AS ActiveUsersTotal
                     FROM dbo.DimUser dUser
                     INNER JOIN dbo.FactUserActivity fUserActivity ON dUser.UserKey = fUserActivity.ActivityUserKey
                     INNER MERGE JOIN dbo.FactContent fContent ON fUserActivity.PrimaryContentKey = fContent.ContentKey
                     INNER JOIN dbo.DimContent dContent ON fContent.ContentKey = dContent.ContentKey
                     WHERE (dUser.AccountStatus = 'Approved' OR dUser.UserKey = 0 OR dUser.Username = 'FormerMember' OR dUser.Username = '__CommunityServer__Service__')
                     GROUP BY fContent.ApplicationKey) activeUsers ON dApplication.ApplicationKey = activeUsers.ApplicationKey
                LEFT OUTER JOIN
                    (SELECT fContent.ApplicationKey, COUNT(DISTINCT fUserActivity.PrimaryContentKey) AS ActiveContentTotal
                     FROM dbo.DimContent dContent
                     INNER JOIN dbo.DimContentType dContentType ON dContent.ContentTypeKey = dContentType.ContentTypeKey
                     INNER MERGE JOIN dbo.FactUserActivity fUserActivity ON dContent.ContentKey = fUserActivity.PrimaryContentKey
                     INNER MERGE JOIN dbo.FactContent fContent ON dContent.ContentKey = fContent.ContentKey
                     INNER JOIN dbo.DimUser dUser ON fUserActivity.ActivityUserKey = dUser.UserKey
                     WHERE dContentType.IsContent = 1 AND dContent.IsApproved = 1
                     GROUP BY fContent.ApplicationKey) activeContent ON dApplication.ApplicationKey = activeContent.ApplicationKey
                WHERE dApplicationType.IsApplication = 1
                    ");

            return _dataProvider.ExecuteSql(query, ConnectionString);
        }

        /// <summary>
        /// Rolls view totals up to applications. ViewsTotal sums ViewCount over approved content
        /// viewed by qualifying users. ViewersTotal counts distinct qualifying users who viewed any
        /// of the application's content, without the approval check. Applications with no matching
        /// views get 0 for both.
        /// </summary>
        private Task UpdateFactApplicationViewFacts()
        {
            var query = new Query($"{Name}-UpdateFactApplicationViewFacts", @"
                UPDATE fApplication
                SET ViewsTotal = ISNULL([views].ViewsTotal, 0),
                    ViewersTotal = ISNULL(viewers.ViewersTotal, 0)
                FROM dbo.DimApplication dApplication
                INNER JOIN dbo.DimApplicationType dApplicationType ON dApplication.ApplicationTypeKey = dApplicationType.ApplicationTypeKey
                INNER MERGE JOIN dbo.FactApplication fApplication ON dApplication.ApplicationKey = fApplication.ApplicationKey
                LEFT OUTER JOIN
                    (SELECT fContent.ApplicationKey, SUM(ViewCount) AS ViewsTotal
                     FROM dbo.DimContent dContent
                     INNER JOIN dbo.FactContentView fContentView ON dContent.ContentKey = fContentView.ContentKey
                     INNER MERGE JOIN dbo.FactContent fContent ON fContentView.ContentKey = fContent.ContentKey
                     INNER JOIN dbo.DimUser dUser ON fContentView.ViewUserKey = dUser.UserKey
                     WHERE dContent.IsApproved = 1
                        AND (dUser.AccountStatus = 'Approved' OR dUser.UserKey = 0 OR dUser.Username = 'FormerMember' OR dUser.Username = '__CommunityServer__Service__')
                     GROUP BY fContent.ApplicationKey) [views] ON dApplication.ApplicationKey = [views].ApplicationKey
                LEFT OUTER JOIN
                    (SELECT fContent.ApplicationKey, COUNT(DISTINCT dUser.UserKey) AS ViewersTotal
                     FROM dbo.DimUser dUser
                     INNER JOIN dbo.FactContentView fContentView ON dUser.UserKey = fContentView.ViewUserKey
                     INNER MERGE JOIN dbo.FactContent fContent ON fContentView.ContentKey = fContent.ContentKey
                     INNER JOIN dbo.DimContent dContent ON fContent.ContentKey = dContent.ContentKey
                     WHERE (dUser.AccountStatus = 'Approved' OR dUser.UserKey = 0 OR dUser.Username = 'FormerMember' OR dUser.Username = '__CommunityServer__Service__')
                     GROUP BY fContent.ApplicationKey) viewers ON dApplication.ApplicationKey = viewers.ApplicationKey
                WHERE dApplicationType.IsApplication = 1
                    ");

            return _dataProvider.ExecuteSql(query, ConnectionString);
        }

        private Task RebuildScriptedIndexes()
        {
            // If several rows match, assigning a variable from a multi-row SELECT keeps only one
            // row's value, so only one script runs; the lookup expects one script per category,
            // plan and script type.
            var query = new Query($"{Name}-RebuildScriptedIndexes", @"
                DECLARE @sql NVARCHAR(MAX)
                SELECT @sql = Script
                FROM dbo.ReportingIndexPlanScript
                WHERE Category = @Category
                    AND IndexPlan = @IndexPlan
                    AND ScriptType = 'Rebuild'

                EXEC sp_executesql @sql, N'@Category NVARCHAR(20), @IndexPlan TINYINT', @Category = @Category, @IndexPlan = @IndexPlan",
                Parameters);

            return _dataProvider.ExecuteSql(query, ConnectionString);
        }

        /// <summary>
        /// Same lookup as RebuildScriptedIndexes, but for ScriptType 'Create'. Execute runs it
        /// after the rebuild phase completes.
        /// </summary>
        private Task CreateScriptedIndexes()
        {
            var query = new Query($"{Name}-CreateScriptedIndexes", @"
                DECLARE @sql NVARCHAR(MAX)
                SELECT @sql = Script
                FROM dbo.ReportingIndexPlanScript
                WHERE Category = @Category
                    AND IndexPlan = @IndexPlan
                    AND ScriptType = 'Create'

                EXEC sp_executesql @sql, N'@Category NVARCHAR(20), @IndexPlan TINYINT', @Category = @Category, @IndexPlan = @IndexPlan",
                Parameters);

            return _dataProvider.ExecuteSql(query, ConnectionString);
        }

        /// <summary>
        /// Runs UPDATE STATISTICS on each user table whose name starts with Dim or Fact, one table
        /// at a time through a cursor, and reports progress through informational messages. Execute
        /// calls it only when its first-load or every-seventh-batch check passes.
        /// </summary>
        private Task UpdateStatistics()
        {
            // Table names pass through QUOTENAME, which brackets them as identifiers before they
            // are placed in the dynamic statement. RAISERROR with severity 0 and NOWAIT sends each
            // message at once instead of buffering it. The duration is the DATEDIFF in
            // milliseconds between two GETUTCDATE readings, so a table that takes two and a half
            // seconds reports Duration = 2500(ms). The cursor is closed and deallocated at the
            // end; if it were left allocated, declaring StatsCur again on the same connection
            // would fail.
            var query = new Query($"{Name}-UpdateStatistics", @"
                DECLARE @TableName NVARCHAR(256), 
		                @SchemaName NVARCHAR(256) = N'dbo',
		                @StartTime DATETIME,
		                @Sql NVARCHAR(MAX),
		                @Message NVARCHAR(MAX);

                DECLARE StatsCur CURSOR FOR

                SELECT name
                FROM sys.objects o
                WHERE o.type = N'U'
	                AND (name like 'Dim%' OR name like 'Fact%');

                OPEN StatsCur;
                FETCH NEXT FROM StatsCur
                INTO @TableName;

                WHILE @@FETCH_STATUS = 0
                BEGIN
	                SELECT @StartTime = GETUTCDATE();

	                SELECT @Sql = N'UPDATE STATISTICS ' + QUOTENAME(@SchemaName) + N'.' + QUOTENAME(@TableName) + N';';
	
	                SELECT @Message = 'Updating statistics on ' + @SchemaName + N'.' + @TableName + N'.';

	                RAISERROR(@Message, 0, 1) WITH NOWAIT;
	                RAISERROR('', 0, 1) WITH NOWAIT;

	                EXEC sp_executesql @Sql;

	                SELECT @Message = 'Finished updating statistics on ' + @SchemaName + N'.' + @TableName + N'. Duration = ' + CAST(DATEDIFF(ms,@StartTime,GETUTCDATE()) AS NVARCHAR(25)) + N'(ms).';

	                RAISERROR(@Message, 0, 1) WITH NOWAIT;

	                FETCH NEXT FROM StatsCur
	                INTO @TableName;
                END

                CLOSE StatsCur;
                DEALLOCATE StatsCur;");

            return _dataProvider.ExecuteSql(query, ConnectionString);
        }
        #endregion

        #endregion
    }
}
