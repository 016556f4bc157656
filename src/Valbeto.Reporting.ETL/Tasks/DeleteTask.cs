/*
 * Runs a staged delete against the reporting database. When a subclass names a staging table,
 * Execute drops that table's unique index, truncates the table, fills it with the keys the
 * subclass populate query returns, and rebuilds the index. It then runs the subclass delete query.
 * Each step goes through ExecutePhase with the same cancellation token and is awaited before the
 * next starts, so the delete script reads the key set that was just loaded. Every statement and
 * the load use the single target connection string taken from configuration.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using Serilog;
using System.Threading.Tasks;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public abstract class DeleteTask : ReportingTask
    {
	    private readonly ILogger _log = Log.Logger;
        private readonly SqlDataProvider _dataProvider;
        /// <summary>
        /// Being static readonly, this is read from configuration once for the type, not once per
        /// task instance. Every query and both connection arguments of the load use it.
        /// </summary>
        private static readonly string ConnectionString = ReportingETLConfiguration.TargetConnectionString;
        private IDictionary<string, string> _childTables;

        protected DeleteTask(SqlDataProvider dataProvider)
        {
            _dataProvider = dataProvider;
            _childTables = new Dictionary<string, string>();
        }

        protected abstract string DeleteTable { get; }
        protected abstract string[] DeleteTableKeyColumn { get; }
        protected abstract Query DeleteTablePopulateQuery { get; }
        protected abstract Query DeleteQuery { get; }

        public override async Task Execute(CancellationToken cancellationToken)
        {
            // A null or empty DeleteTable skips all four staging phases, and only the delete phase
            // runs.
            if (!string.IsNullOrEmpty(DeleteTable))
            {
                // The index is dropped before the truncate and load and rebuilt only afterwards,
                // so rows go into the table while it has no index. Because the rebuilt index is
                // unique, the CreateDeleteTableIndex phase fails if the populate query returned a
                // duplicate key.
                await ExecutePhase("DropDeleteTableIndex", DropDeleteTableIndex, cancellationToken)
                    .ConfigureAwait(false);
                await ExecutePhase("TruncateDeleteTable", TruncateDeleteTable, cancellationToken)
                    .ConfigureAwait(false);
                await ExecutePhase("PopulateDeleteTable", PopulateDeleteTable, cancellationToken).ConfigureAwait(false);
                await ExecutePhase("CreateDeleteTableIndex", CreateDeleteTableIndex, cancellationToken)
                    .ConfigureAwait(false);
            }

            await ExecutePhase("Delete", DeleteData, cancellationToken)
                .ConfigureAwait(false);
        }

        private Task DropDeleteTableIndex()
        {
            // The name joins the table and key columns with underscores:
            // StagingDelete_ContentUsers with key ContentKey gives
            // UCIX_StagingDelete_ContentUsers_ContentKey before validation. CreateDeleteTableIndex
            // builds the same string, and the two must match for this drop to find the index.
            var constraintName = ValidateConstraintName("UCIX_" + DeleteTable + "_" + string.Join("_", DeleteTableKeyColumn));

            // The IF EXISTS guard turns the drop into a no-op when the index is absent, for
            // example on a first run.
            var query = $@"IF EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID(N'dbo.{DeleteTable}') AND name = N'{constraintName}')
        DROP INDEX {constraintName} ON dbo.{DeleteTable}";

            var dropIndexQuery = new Query($"{Name}-DropDeleteTableIndex", query);

            return _dataProvider.ExecuteSql(dropIndexQuery, ConnectionString);
        }

        private Task TruncateDeleteTable()
        {
            var query = $@"TRUNCATE TABLE dbo.{DeleteTable}";

            var truncateDeleteTable = new Query($"{Name}-TruncateDeleteTable", query);

            return _dataProvider.ExecuteSql(truncateDeleteTable, ConnectionString);
        }

        private async Task PopulateDeleteTable()
        {
            // The same connection string is passed for both arguments, so the rows the populate
            // query returns are loaded into DeleteTable within the same target database.
            var dataLoad = new DataLoad(DeleteTablePopulateQuery, DeleteTable, ConnectionString,
                ConnectionString);

            await _dataProvider.ExecuteDataLoad(dataLoad).ConfigureAwait(false);
            // TotalRowsInserted is read only after the awaited load has completed.
            _log.Information("{Row} records to delete", dataLoad.TotalRowsInserted);
        }

        private Task CreateDeleteTableIndex()
        {
            var constraintName = ValidateConstraintName("UCIX_" + DeleteTable + "_" + string.Join("_", DeleteTableKeyColumn));

            // Key columns are comma-joined for the index, so keys A and B give an index on (A,B).
            // IF NOT EXISTS leaves any existing index with this name untouched.
            var query = $@"IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID(N'dbo.{DeleteTable}') AND name = N'{constraintName}')
        CREATE UNIQUE CLUSTERED INDEX {constraintName} ON dbo.{DeleteTable} ({string.Join(",", DeleteTableKeyColumn)})";

            var createIndexQuery = new Query($"{Name}-CreateDeleteTableIndex", query);

            return _dataProvider.ExecuteSql(createIndexQuery, ConnectionString);
        }

        private async Task DeleteData()
        {
            var result = await _dataProvider.ExecuteSql(DeleteQuery, ConnectionString).ConfigureAwait(false);
            // ExecuteSql returns the number logged here, and a value of -1 is logged as 0 records.
            _log.Information("{Row} records were deleted", result == -1 ? 0 : result);
        }
    }
}
