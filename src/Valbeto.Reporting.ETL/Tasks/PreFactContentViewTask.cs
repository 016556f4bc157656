/*
 * Prepares the FactContentView category for loading once the DimTask types have run. It first
 * calls the IndexPlan_ScriptOutIndexes procedure with the category and index plan. It then reads
 * the 'Drop' script for those keys from dbo.ReportingIndexPlanScript and runs it with
 * sp_executesql. PostFactContentViewTask later runs the 'Rebuild' and 'Create' scripts for the
 * same keys.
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
    public class PreFactContentViewTask : ReportingTask
    {
        private static readonly string ConnectionString = ReportingETLConfiguration.TargetConnectionString;
        private readonly SqlDataProvider _dataProvider;

        public PreFactContentViewTask()
        {
            _dataProvider = new SqlDataProvider();
        }

        public PreFactContentViewTask(SqlDataProvider dataProvider)
        {
            _dataProvider = dataProvider;
        }

        /// <summary>
        /// Recomputed on each read: the names of every type in this assembly whose direct base
        /// class is DimTask.
        /// </summary>
        public override IReadOnlyCollection<string> DependsOn => Assembly.GetExecutingAssembly().GetTypes().Where(t => t.BaseType == typeof (DimTask)).Select(t => t.Name).ToArray();

        /// <summary>
        /// New instances on every read, so the procedure call and the drop query never share a
        /// SqlParameter. Both phases get the same Category and the batch's current IndexPlan.
        /// </summary>
        private static List<SqlParameter> Parameters => new List<SqlParameter>
            {
                new SqlParameter("@IndexPlan", System.Data.SqlDbType.TinyInt) {Value = Batch.Instance().IndexPlanContentView},
                new SqlParameter("@Category", System.Data.SqlDbType.NVarChar, 40) {Value = "FactContentView"}
            };

        public override async Task Execute(CancellationToken cancellationToken)
        {
            // Script-out is awaited to completion before the drop script is read and run.
            await ExecutePhase("ScriptOutFactIndexes", ScriptOutIndexes, cancellationToken).ConfigureAwait(false);
            await ExecutePhase("DropScriptedFactIndexes", DropScriptedIndexes, cancellationToken).ConfigureAwait(false);
        }

        private Task ScriptOutIndexes()
        {
            return _dataProvider.ExecuteProcedure("IndexPlan_ScriptOutIndexes", ConnectionString, Parameters);
        }

        private Task DropScriptedIndexes()
        {
            // The dynamic script receives @Category declared as NVARCHAR(20); "FactContentView" is
            // 15 characters and fits.
            const string sql = @"
                DECLARE @sql NVARCHAR(MAX)
                SELECT @sql = Script
                FROM dbo.ReportingIndexPlanScript
                WHERE Category = @Category
                    AND IndexPlan = @IndexPlan
                    AND ScriptType = 'Drop'

                EXEC sp_executesql @sql, N'@Category NVARCHAR(20), @IndexPlan TINYINT', @Category = @Category, @IndexPlan = @IndexPlan";

            var query = new Query($"{Name}-DropScriptedIndexes", sql, Parameters);
            return _dataProvider.ExecuteSql(query, ConnectionString);
        }
    }
}
