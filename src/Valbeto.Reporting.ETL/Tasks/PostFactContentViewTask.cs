/*
 * Rebuilds and then recreates the indexes of the FactContentView category after fact loading,
 * using scripts stored in dbo.ReportingIndexPlanScript. Execute awaits two phases in order. Each
 * phase reads one script row, keyed by Category, IndexPlan and ScriptType, and runs it through
 * sp_executesql on the target connection. The matching 'Drop' script is run by
 * PreFactContentViewTask for the same keys.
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
    public class PostFactContentViewTask : ReportingTask
    {
        /// <summary>
        /// Read once when the type is first initialized, so every later query uses the target
        /// connection string in effect at that moment.
        /// </summary>
        private static readonly string ConnectionString = ReportingETLConfiguration.TargetConnectionString;
        private readonly SqlDataProvider _dataProvider;

        public PostFactContentViewTask()
        {
            _dataProvider = new SqlDataProvider();
        }

        public PostFactContentViewTask(SqlDataProvider dataProvider)
        {
            _dataProvider = dataProvider;
        }

        /// <summary>
        /// Recomputed on each read: the names of every type in this assembly whose direct base
        /// class is FactTask. A class that derives from FactTask through another base class is not
        /// listed.
        /// </summary>
        public override IReadOnlyCollection<string> DependsOn => Assembly.GetExecutingAssembly().GetTypes().Where(t => t.BaseType == typeof (FactTask)).Select(t => t.Name).ToArray();

        /// <summary>
        /// Builds new SqlParameter objects on every read, because one SqlParameter can belong to
        /// only one command's collection at a time. The index plan is taken from the current batch
        /// at the moment of the read.
        /// </summary>
        private static List<SqlParameter> Parameters => new List<SqlParameter>
            {
                new SqlParameter("@IndexPlan", System.Data.SqlDbType.TinyInt) {Value = Batch.Instance().IndexPlanContentView},
                new SqlParameter("@Category", System.Data.SqlDbType.NVarChar, 40) {Value = "FactContentView"}
            };

        public override async Task Execute(CancellationToken cancellationToken)
        {
            // The rebuild phase is awaited to completion before the create script starts.
            await ExecutePhase("RebuildScriptedFactIndexes", RebuildScriptedIndexes, cancellationToken).ConfigureAwait(false);
            await ExecutePhase("CreateScriptedFactIndexes", CreateScriptedIndexes, cancellationToken).ConfigureAwait(false);
        }

        private Task RebuildScriptedIndexes()
        {
            // The dynamic script receives @Category declared as NVARCHAR(20), so any category
            // passed through must fit 20 characters; "FactContentView" is 15.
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
