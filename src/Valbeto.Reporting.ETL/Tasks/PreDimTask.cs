/*
 * Prepares the dimension load in two phases run in order. The first is a stored procedure call for
 * the batch's index plan under category Dim. The second runs, through sp_executesql, the 'Drop'
 * script stored in ReportingIndexPlanScript for that category and plan. Both phases use the target
 * connection and the same parameter values.
 */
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
    public class PreDimTask : ReportingTask
    {
        private static readonly string ConnectionString = ReportingETLConfiguration.TargetConnectionString;
        private readonly SqlDataProvider _dataProvider;

        public PreDimTask()
        {
            _dataProvider = new SqlDataProvider();
        }

        public PreDimTask(SqlDataProvider dataProvider)
        {
            _dataProvider = dataProvider;
        }

        /// <summary>
        /// Collects the names of types whose direct base type is StageTask, minus the three listed.
        /// Subclasses of StageDifferencesTask, such as StageDifferencesUsersTask, do not qualify
        /// because their base type is StageDifferencesTask, while StageGroupsTask does.
        /// </summary>
        public override IReadOnlyCollection<string> DependsOn => Assembly
            .GetExecutingAssembly()
            .GetTypes()
            .Where(t =>
                t.BaseType == typeof(StageTask) &&
                t != typeof(StageDifferencesTask) &&
                t != typeof(StageContentViewsTask) &&
                t != typeof(StageActivitiesTask)
            )
            .Select(t => t.Name)
            .ToArray();


        /// <summary>
        /// Built anew on each read, so each phase gets its own SqlParameter objects carrying the
        /// batch's current IndexPlan.
        /// </summary>
        private static List<SqlParameter> Parameters => new List<SqlParameter>
        {
            new SqlParameter("@IndexPlan", SqlDbType.TinyInt) { Value = Batch.Instance().IndexPlan },
            new SqlParameter("@Category", SqlDbType.NVarChar, 40) { Value = "Dim" }
        };

        public override async Task Execute(CancellationToken cancellationToken)
        {
            await ExecutePhase("ScriptOutDimIndexes", ScriptOutIndexes, cancellationToken).ConfigureAwait(false);

            await ExecutePhase("DropScriptedDimIndexes", DropScriptedIndexes, cancellationToken).ConfigureAwait(false);
        }
        private Task ScriptOutIndexes()
        {
            return _dataProvider.ExecuteProcedure(
                "IndexPlan_ScriptOutIndexes",
                ConnectionString,
                Parameters
            );
        }
        private Task DropScriptedIndexes()
        {
            // If several script rows match, @sql holds only one of them after the assignment
            // SELECT.
            const string sql
                = @"
                DECLARE @sql NVARCHAR(MAX)
                SELECT @sql = Script
                FROM dbo.ReportingIndexPlanScript
                WHERE Category = @Category
                    AND IndexPlan = @IndexPlan
                    AND ScriptType = 'Drop'

                EXEC sp_executesql @sql, N'@Category NVARCHAR(20), @IndexPlan TINYINT', @Category = @Category, @IndexPlan = @IndexPlan";

            var dropScriptedIndexesQuery = new Query(Name + "-DropScriptedIndexes", sql, Parameters);

            return _dataProvider.ExecuteSql(dropScriptedIndexesQuery, ConnectionString);
        }

    }
}
