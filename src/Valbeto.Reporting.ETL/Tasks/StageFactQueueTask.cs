/*
 * Abstract base for tasks that rebuild a staging queue table. It drops the table's unique
 * clustered index and truncates it. It then either bulk-loads the table from PopulateQuery or,
 * when RunPopulate is false, truncates the fact table instead. Finally it recreates the index.
 * Subclasses supply the table names, key columns, connection string and query. Each step uses
 * ConnectionString as both source and target. DropIndex and CreateStagingIndex build the index
 * name the same way, so a recreated index is found and dropped on the next run.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public abstract class StageFactQueueTask : ReportingTask
    {
        private readonly ILogger _log = Log.Logger;
        private readonly SqlDataProvider _dataProvider;

        protected StageFactQueueTask(SqlDataProvider dataProvider)
        {
            _dataProvider = dataProvider;
        }

        protected abstract bool RunPopulate { get; }
        protected abstract string StagingQueueTable { get; }
        protected abstract string FactTable { get; }
        protected abstract string[] KeyColumns { get; }
        protected abstract string ConnectionString { get; }
        protected abstract List<SqlParameter> Parameters { get; }
        protected abstract Query PopulateQuery { get; }

        /// <summary>
        /// The phases run in sequence. The index is gone while the table is truncated and loaded,
        /// and is rebuilt only at the end.
        /// </summary>
        public override async Task Execute(CancellationToken cancellationToken)
        {
            await ExecutePhase("DropIndex", DropIndex, cancellationToken).ConfigureAwait(false);
            await ExecutePhase("TruncateStageTable", TruncateStageTable, cancellationToken).ConfigureAwait(false);

            // When RunPopulate is false, the staging table stays empty and the fact table is
            // emptied as well.
            if (RunPopulate)
                await ExecutePhase("Populate", ScheduleThreadsForRecalculation, cancellationToken).ConfigureAwait(false);
            else
            {
                _log.Information("Skipping {Task} - PopulateTask as RunPopulate was set to false. Truncate Fact Table will run instead.", Name);
                await ExecutePhase("TruncateFactTable", TruncateFactTable, cancellationToken).ConfigureAwait(false);
            }

            await ExecutePhase("CreateIndex", CreateStagingIndex, cancellationToken).ConfigureAwait(false);
        }

        protected virtual Task DropIndex()
        {
            // The name joins the table and the key columns with underscores. For example, table Q
            // with keys A and B gives UCIX_Q_A_B.
            var indexName = "UCIX_" + StagingQueueTable + "_" + string.Join(@"_", KeyColumns);
            // The IF EXISTS guard makes the drop a no-op when the index is absent, for example on
            // a first run or after a failed CreateIndex phase.
            var sql = $@"IF EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID(N'dbo.{StagingQueueTable}') AND name = N'{indexName}')
        DROP INDEX {indexName} ON dbo.{StagingQueueTable}";
            var query = new Query($"{Name}-DropIndex", sql);

            return _dataProvider.ExecuteSql(query, ConnectionString);
        }

        protected virtual Task TruncateStageTable()
        {
            // TRUNCATE removes every row, so the table always starts empty before a load.
            var sql = $"TRUNCATE TABLE dbo.{StagingQueueTable}";
            var query = new Query($"{Name}-TruncateStageTable", sql);

            return _dataProvider.ExecuteSql(query, ConnectionString);
        }

        protected virtual Task CreateStagingIndex()
        {
            var indexName = "UCIX_" + StagingQueueTable + "_" + string.Join(@"_", KeyColumns);
            // The index is unique over the key columns in the order given. Its creation fails if
            // the loaded rows repeat a key combination.
            var sql = $@"IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID(N'dbo.{StagingQueueTable}') AND name = N'{indexName}')
        CREATE UNIQUE CLUSTERED INDEX {indexName} ON dbo.{StagingQueueTable} ({string.Join(",", KeyColumns)})";
            var query = new Query($"{Name}-CreateStagingIndex", sql);

            return _dataProvider.ExecuteSql(query, ConnectionString);
        }

        protected virtual Task ScheduleThreadsForRecalculation()
        {
            // Rows from PopulateQuery go straight into the staging queue table, with the same
            // connection used on both sides.
            var load = new DataLoad(PopulateQuery, StagingQueueTable, ConnectionString, ConnectionString);

            return _dataProvider.ExecuteDataLoad(load);
        }

        protected virtual Task TruncateFactTable()
        {
            // The whole fact table is emptied. This runs only on the branch where no populate
            // takes place.
            var sql = $"TRUNCATE TABLE dbo.{FactTable}";
            var query = new Query($"{Name}-TruncateFactTable", sql);
            return _dataProvider.ExecuteSql(query, ConnectionString);
        }
    }
}
