/*
 * Maintains the first-activity flags on dbo.FactUserActivity once the fact tasks have loaded it,
 * wrapped in the index scripts for the FactUserActivity category. Execute awaits seven phases in
 * order: the stored 'Rebuild' script, four flag updates (active, engager, contributor,
 * originator), the 'Rebuild' script again, and finally the 'Create' script. Each flag update
 * recomputes, per user, which rows of one activity class fall on that user's earliest date for the
 * class, so rerunning it on unchanged data changes nothing. The matching 'Drop' script is run by
 * PreFactUserActivityTask.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class PostFactUserActivityTask : ReportingTask
    {
        /// <summary>
        /// Read once at type initialization; every query in this task runs against this target
        /// connection string.
        /// </summary>
        private static readonly string ConnectionString = ReportingETLConfiguration.TargetConnectionString;
        private readonly SqlDataProvider _dataProvider;

        /// <summary>
        /// Creates and owns its own SqlDataProvider for all phases.
        /// </summary>
        public PostFactUserActivityTask()
        {
            _dataProvider = new SqlDataProvider();
        }

        /// <summary>
        /// Uses the supplied provider as given; it is not checked for null here, so a null provider
        /// fails only when the first phase runs.
        /// </summary>
        public PostFactUserActivityTask(SqlDataProvider dataProvider)
        {
            _dataProvider = dataProvider;
        }

        /// <summary>
        /// Recomputed on each read: the names of every type in this assembly whose direct base
        /// class is FactTask. Indirect subclasses of FactTask are not listed.
        /// </summary>
        public override IReadOnlyCollection<string> DependsOn => Assembly.GetExecutingAssembly().GetTypes().Where(t => t.BaseType == typeof (FactTask))
            .Select(t => t.Name).ToArray();

        /// <summary>
        /// New SqlParameter instances on every read, since one parameter can sit in only one
        /// command's collection. Only the two index-script methods use these; the flag updates send
        /// no parameters.
        /// </summary>
        private static List<SqlParameter> Parameters => new List<SqlParameter>
            {
                new SqlParameter("@IndexPlan", System.Data.SqlDbType.TinyInt) {Value = Batch.Instance().IndexPlanUserActivity},
                new SqlParameter("@Category", System.Data.SqlDbType.NVarChar, 40) {Value = "FactUserActivity"}
            };

        public override async Task Execute(CancellationToken cancellationToken)
        {
            // The first rebuild runs before any flag update touches the table.
            await ExecutePhase("RebuildScriptedFactIndexes", RebuildScriptedIndexes, cancellationToken).ConfigureAwait(false);

            // The four flag phases do not depend on each other. Each reads only its own
            // DimActivityType column and writes only its own flag column, so their order does not
            // change the result.
            await ExecutePhase("UpdateFirstActiveActivity", UpdateFirstActiveActivity, cancellationToken).ConfigureAwait(false);
            await
                ExecutePhase("UpdateFirstEngagerActivity", UpdateFirstEngagerActivity, cancellationToken).ConfigureAwait(false);
            await
                ExecutePhase("UpdateFirstContributorActivity", UpdateFirstContributorActivity, cancellationToken).ConfigureAwait(false);
            await
                ExecutePhase("UpdateFirstOriginatorActivity", UpdateFirstOriginatorActivity, cancellationToken).ConfigureAwait(false);

            // The rebuild script runs a second time, only after all four flag updates have
            // completed.
            await ExecutePhase("RebuildScriptedFactIndexes", RebuildScriptedIndexes, cancellationToken).ConfigureAwait(false);
            // The create script runs last, with the same Category and IndexPlan as both rebuilds.
            await ExecutePhase("CreateScriptedFactIndexes", CreateScriptedIndexes, cancellationToken).ConfigureAwait(false);
        }

        private Task UpdateFirstActiveActivity()
        {
            // Two passes over rows whose activity type has IsActiveActivity = 1. The correlated
            // subquery groups that user's active rows, and HAVING keeps the group only when the
            // outer row's ActivityDateUtc equals the user's earliest active date, so EXISTS means
            // the row lies on that first date. Pass one clears flags of 1 where this is false;
            // pass two sets flags of 0 where it is true. A row is changed by at most one pass.
            // Example: one user's rows at t=10 (flag 0) and t=20 (flag 1) end as 1 and 0. Rows
            // tied on the earliest date all get 1.
            const string sql = @"
                UPDATE fUserActivity
                SET IsFirstActiveActivity = 0
                FROM dbo.FactUserActivity fUserActivity
                INNER JOIN dbo.DimActivityType dActivityType ON fUserActivity.ActivityTypeKey = dActivityType.ActivityTypeKey
                WHERE dActivityType.IsActiveActivity = 1 AND fUserActivity.IsFirstActiveActivity = 1 
                    AND NOT EXISTS (SELECT fUserActivity2.ActivityUserKey, MIN(fUserActivity2.ActivityDateUtc)
                                    FROM dbo.FactUserActivity fUserActivity2
                                    INNER JOIN dbo.DimActivityType dActivityType2 ON fUserActivity2.ActivityTypeKey = dActivityType2.ActivityTypeKey
                                    WHERE dActivityType2.IsActiveActivity = 1
                                    AND fUserActivity.ActivityUserKey = fUserActivity2.ActivityUserKey
                                    GROUP BY fUserActivity2.ActivityUserKey
                                    HAVING fUserActivity.ActivityDateUtc = MIN(fUserActivity2.ActivityDateUtc))

                UPDATE fUserActivity
                SET IsFirstActiveActivity = 1
                FROM dbo.FactUserActivity fUserActivity
                INNER JOIN dbo.DimActivityType dActivityType ON fUserActivity.ActivityTypeKey = dActivityType.ActivityTypeKey
                WHERE dActivityType.IsActiveActivity = 1 AND fUserActivity.IsFirstActiveActivity = 0 
                    AND EXISTS (SELECT fUserActivity2.ActivityUserKey, MIN(fUserActivity2.ActivityDateUtc)
                                FROM dbo.FactUserActivity fUserActivity2
                                INNER JOIN dbo.DimActivityType dActivityType2 ON fUserActivity2.ActivityTypeKey = dActivityType2.ActivityTypeKey
                                WHERE dActivityType2.IsActiveActivity = 1
	                                AND fUserActivity.ActivityUserKey = fUserActivity2.ActivityUserKey
                                GROUP BY fUserActivity2.ActivityUserKey
                                HAVING fUserActivity.ActivityDateUtc = MIN(fUserActivity2.ActivityDateUtc))";

            // Runs without parameters. The query is labelled with the task's Name plus the step
            // name.
            var query = new Query($"{Name}-UpdateFirstActiveActivity", sql);
            return _dataProvider.ExecuteSql(query, ConnectionString);
        }

        private Task UpdateFirstEngagerActivity()
        {
            // Same two-pass scheme on IsEngagerActivity and IsFirstEngagerActivity. A NULL flag
            // matches neither = 1 nor = 0 and is left unchanged. A NULL ActivityDateUtc never
            // equals MIN, so such a row is cleared by the first pass and never set by the second.
            const string sql = @"
                UPDATE fUserActivity
                SET IsFirstEngagerActivity = 0
                FROM dbo.FactUserActivity fUserActivity
                INNER JOIN dbo.DimActivityType dActivityType ON fUserActivity.ActivityTypeKey = dActivityType.ActivityTypeKey
                WHERE dActivityType.IsEngagerActivity = 1 AND fUserActivity.IsFirstEngagerActivity = 1 
                    AND NOT EXISTS (SELECT fUserActivity2.ActivityUserKey, MIN(fUserActivity2.ActivityDateUtc)
                                    FROM dbo.FactUserActivity fUserActivity2
                                    INNER JOIN dbo.DimActivityType dActivityType2 ON fUserActivity2.ActivityTypeKey = dActivityType2.ActivityTypeKey
                                    WHERE dActivityType2.IsEngagerActivity = 1
                                    AND fUserActivity.ActivityUserKey = fUserActivity2.ActivityUserKey
                                    GROUP BY fUserActivity2.ActivityUserKey
                                    HAVING fUserActivity.ActivityDateUtc = MIN(fUserActivity2.ActivityDateUtc))

                UPDATE fUserActivity
                SET IsFirstEngagerActivity = 1
                FROM dbo.FactUserActivity fUserActivity
                INNER JOIN dbo.DimActivityType dActivityType ON fUserActivity.ActivityTypeKey = dActivityType.ActivityTypeKey
                WHERE dActivityType.IsEngagerActivity = 1 AND fUserActivity.IsFirstEngagerActivity = 0 
                    AND EXISTS (SELECT fUserActivity2.ActivityUserKey, MIN(fUserActivity2.ActivityDateUtc)
                                FROM dbo.FactUserActivity fUserActivity2
                                INNER JOIN dbo.DimActivityType dActivityType2 ON fUserActivity2.ActivityTypeKey = dActivityType2.ActivityTypeKey
                                WHERE dActivityType2.IsEngagerActivity = 1
	                                AND fUserActivity.ActivityUserKey = fUserActivity2.ActivityUserKey
                                GROUP BY fUserActivity2.ActivityUserKey
                                HAVING fUserActivity.ActivityDateUtc = MIN(fUserActivity2.ActivityDateUtc))";

            // No parameters are sent; the SQL refers only to table columns.
            var query = new Query($"{Name}-UpdateFirstEngagerActivity", sql);
            return _dataProvider.ExecuteSql(query, ConnectionString);
        }

        private Task UpdateFirstContributorActivity()
        {
            // Same two-pass scheme on IsContributorActivity and IsFirstContributorActivity. Rows
            // whose type is not a contributor activity are skipped by both passes, so their flag
            // keeps whatever value it had.
            const string sql = @"
                UPDATE fUserActivity
                SET IsFirstContributorActivity = 0
                FROM dbo.FactUserActivity fUserActivity
                INNER JOIN dbo.DimActivityType dActivityType ON fUserActivity.ActivityTypeKey = dActivityType.ActivityTypeKey
                WHERE dActivityType.IsContributorActivity = 1 AND fUserActivity.IsFirstContributorActivity = 1 
                    AND NOT EXISTS (SELECT fUserActivity2.ActivityUserKey, MIN(fUserActivity2.ActivityDateUtc)
                                    FROM dbo.FactUserActivity fUserActivity2
                                    INNER JOIN dbo.DimActivityType dActivityType2 ON fUserActivity2.ActivityTypeKey = dActivityType2.ActivityTypeKey
                                    WHERE dActivityType2.IsContributorActivity = 1
                                    AND fUserActivity.ActivityUserKey = fUserActivity2.ActivityUserKey
                                    GROUP BY fUserActivity2.ActivityUserKey
                                    HAVING fUserActivity.ActivityDateUtc = MIN(fUserActivity2.ActivityDateUtc))

                UPDATE fUserActivity
                SET IsFirstContributorActivity = 1
                FROM dbo.FactUserActivity fUserActivity
                INNER JOIN dbo.DimActivityType dActivityType ON fUserActivity.ActivityTypeKey = dActivityType.ActivityTypeKey
                WHERE dActivityType.IsContributorActivity = 1 AND fUserActivity.IsFirstContributorActivity = 0 
                    AND EXISTS (SELECT fUserActivity2.ActivityUserKey, MIN(fUserActivity2.ActivityDateUtc)
                                FROM dbo.FactUserActivity fUserActivity2
                                INNER JOIN dbo.DimActivityType dActivityType2 ON fUserActivity2.ActivityTypeKey = dActivityType2.ActivityTypeKey
                                WHERE dActivityType2.IsContributorActivity = 1
	                                AND fUserActivity.ActivityUserKey = fUserActivity2.ActivityUserKey
                                GROUP BY fUserActivity2.ActivityUserKey
                                HAVING fUserActivity.ActivityDateUtc = MIN(fUserActivity2.ActivityDateUtc))";

            // Labelled with the task's Name plus the step name; it runs on the same target
            // connection as the other phases.
            var query = new Query($"{Name}-UpdateFirstContributorActivity", sql);
            return _dataProvider.ExecuteSql(query, ConnectionString);
        }

        private Task UpdateFirstOriginatorActivity()
        {
            // Same two-pass scheme on IsOriginatorActivity and IsFirstOriginatorActivity. A user
            // with no originator rows is not touched here, since both passes visit only rows of
            // originator types.
            const string sql = @"
                UPDATE fUserActivity
                SET IsFirstOriginatorActivity = 0
                FROM dbo.FactUserActivity fUserActivity
                INNER JOIN dbo.DimActivityType dActivityType ON fUserActivity.ActivityTypeKey = dActivityType.ActivityTypeKey
                WHERE dActivityType.IsOriginatorActivity = 1 AND fUserActivity.IsFirstOriginatorActivity = 1 
                    AND NOT EXISTS (SELECT fUserActivity2.ActivityUserKey, MIN(fUserActivity2.ActivityDateUtc)
                                    FROM dbo.FactUserActivity fUserActivity2
                                    INNER JOIN dbo.DimActivityType dActivityType2 ON fUserActivity2.ActivityTypeKey = dActivityType2.ActivityTypeKey
                                    WHERE dActivityType2.IsOriginatorActivity = 1
                                    AND fUserActivity.ActivityUserKey = fUserActivity2.ActivityUserKey
                                    GROUP BY fUserActivity2.ActivityUserKey
                                    HAVING fUserActivity.ActivityDateUtc = MIN(fUserActivity2.ActivityDateUtc))

                UPDATE fUserActivity
                SET IsFirstOriginatorActivity = 1
                FROM dbo.FactUserActivity fUserActivity
                INNER JOIN dbo.DimActivityType dActivityType ON fUserActivity.ActivityTypeKey = dActivityType.ActivityTypeKey
                WHERE dActivityType.IsOriginatorActivity = 1 AND fUserActivity.IsFirstOriginatorActivity = 0 
                    AND EXISTS (SELECT fUserActivity2.ActivityUserKey, MIN(fUserActivity2.ActivityDateUtc)
                                FROM dbo.FactUserActivity fUserActivity2
                                INNER JOIN dbo.DimActivityType dActivityType2 ON fUserActivity2.ActivityTypeKey = dActivityType2.ActivityTypeKey
                                WHERE dActivityType2.IsOriginatorActivity = 1
	                                AND fUserActivity.ActivityUserKey = fUserActivity2.ActivityUserKey
                                GROUP BY fUserActivity2.ActivityUserKey
                                HAVING fUserActivity.ActivityDateUtc = MIN(fUserActivity2.ActivityDateUtc))";

            // No parameters are sent; the query is labelled with the task's Name plus the step
            // name.
            var query = new Query($"{Name}-UpdateFirstOriginatorActivity", sql);
            return _dataProvider.ExecuteSql(query, ConnectionString);
        }

        private Task RebuildScriptedIndexes()
        {
            // Reads the 'Rebuild' script for this category and index plan and runs it through
            // sp_executesql. Inside that script, @Category is declared NVARCHAR(20);
            // "FactUserActivity" is 16 characters. Execute calls this method twice.
            const string sql = @"
                DECLARE @sql NVARCHAR(MAX)
                SELECT @sql = Script
                FROM dbo.ReportingIndexPlanScript
                WHERE Category = @Category
                    AND IndexPlan = @IndexPlan
                    AND ScriptType = 'Rebuild'

                EXEC sp_executesql @sql, N'@Category NVARCHAR(20), @IndexPlan TINYINT', @Category = @Category, @IndexPlan = @IndexPlan";

            var query = new Query($"{Name}-RebuildScriptedIndexes", sql, Parameters);
            return _dataProvider.ExecuteSql(query, ConnectionString);
        }

        private Task CreateScriptedIndexes()
        {
            // Reads and runs the 'Create' script for the same Category and IndexPlan keys used by
            // the rebuild.
            const string sql = @"
                DECLARE @sql NVARCHAR(MAX)
                SELECT @sql = Script
                FROM dbo.ReportingIndexPlanScript
                WHERE Category = @Category
                    AND IndexPlan = @IndexPlan
                    AND ScriptType = 'Create'

                EXEC sp_executesql @sql, N'@Category NVARCHAR(20), @IndexPlan TINYINT', @Category = @Category, @IndexPlan = @IndexPlan";

            var query = new Query($"{Name}-CreateScriptedIndexes", sql, Parameters);
            return _dataProvider.ExecuteSql(query, ConnectionString);
        }
    }
}
