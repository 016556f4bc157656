/*
 * Runs the shared load pipeline for fact tables; derived tasks supply only table names, key
 * columns, SQL and a procedure name. Execute runs up to four kinds of phase in a fixed order:
 * orphan removal, in-place update, a staging rebuild, and the final load into the destination
 * table. Each phase runs only when its SQL is non-empty. The staging rebuild drops the staging
 * table's unique clustered index, truncates the table, reloads it and then recreates the index
 * before the final load reads from it. Every statement goes through the injected SqlDataProvider
 * against the target connection string.
 */
namespace Valbeto.ReportingETL.Tasks
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SqlClient;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Data;
    using Serilog;

    public abstract class FactTask : ReportingTask
    {
        private readonly ILogger _log = Log.Logger;
        /// <summary>
        /// Read once per type; it is also passed as both connection strings to each DataLoad.
        /// </summary>
        private static readonly string ConnectionString = ReportingETLConfiguration.TargetConnectionString;

        private readonly SqlDataProvider _dataProvider;

        protected FactTask(SqlDataProvider dataProvider)
        {
            _dataProvider = dataProvider;
        }

        /// <summary>
        /// Builds "UCIX_&lt;staging table&gt;_&lt;key columns joined by _&gt;". For example,
        /// StagingNew_FactApplicationUsers keyed by ApplicationKey gives
        /// "UCIX_StagingNew_FactApplicationUsers_ApplicationKey". Names over 128 characters are cut
        /// to 128.
        /// </summary>
        private string ConstraintName
        {
            get
            {
                const int maxLength = 128;

                var constraintName = $"UCIX_{StagingNewTable}_{string.Join("_", StagingNewKeyColumns)}";
                return constraintName.Length <= maxLength
                    ? constraintName
                    : constraintName.Substring(0, Math.Min(maxLength, constraintName.Length));
            }
        }

        protected abstract string DestinationTable { get; }

        protected abstract string StagingNewTable { get; }

        protected abstract string[] StagingNewKeyColumns { get; }

        protected abstract Query UpdateQuery { get; }

        protected abstract Query PopulateStagingNewQuery { get; }

        protected abstract Query PopulateQuery { get; }

        protected abstract string Procedure { get; }

        protected abstract List<BatchControl> Controls { get; }

        /// <summary>
        /// Builds a new list on every access, so each Query gets its own SqlParameter instance,
        /// because ADO.NET lets a parameter belong to only one collection. The value is read from
        /// the batch each time.
        /// </summary>
        protected virtual List<SqlParameter> Parameters => new List<SqlParameter>
        {
            new SqlParameter("@DateTimeOffSet", SqlDbType.Int)
            {
                Value = Batch.Instance().DateTimeOffSet
            }
        };

        /// <summary>
        /// A phase runs only when its SQL is present. Orphan removal runs only for tasks that also
        /// implement IRemoveOrphanedDataTask.
        /// </summary>
        public override async Task Execute(CancellationToken cancellationToken)
        {
            if (this is IRemoveOrphanedDataTask removeOrphansTask)
            {
                await ExecutePhase("RemoveOrphanedData",
                        async () => await RemoveOrphanedData(removeOrphansTask.RemoveOrphanedDataQuery),
                        cancellationToken)
                    .ConfigureAwait(false);
            }

            if (!string.IsNullOrEmpty(UpdateQuery?.Sql))
            {
                await ExecutePhase("Update",
                        async () => await UpdateFactData(),
                        cancellationToken)
                    .ConfigureAwait(false);
            }

            if (!string.IsNullOrEmpty(PopulateStagingNewQuery?.Sql))
            {
                // The index is dropped before the truncate and the reload and recreated
                // afterwards. The existence checks make a repeat run harmless.
                await ExecutePhase("DropIndex",
                        async () => await DropStagingIndex(),
                        cancellationToken)
                    .ConfigureAwait(false);

                await ExecutePhase("TruncateTable",
                        async () => await TruncateStageTable(),
                        cancellationToken)
                    .ConfigureAwait(false);

                await ExecutePhase("PopulateStagingNew",
                        async () => await PopulateStagingNewData(),
                        cancellationToken)
                    .ConfigureAwait(false);

                await ExecutePhase("CreateIndex",
                        async () => await CreateStagingIndex(),
                        cancellationToken)
                    .ConfigureAwait(false);
            }

            // Runs after the staging rebuild, so the populate query reads the freshly loaded and
            // indexed staging rows.
            if (!string.IsNullOrEmpty(PopulateQuery?.Sql))
            {
                await ExecutePhase("Populate",
                        async () => await PopulateFactData(),
                        cancellationToken)
                    .ConfigureAwait(false);
            }

            // Controls is read twice, so an override that builds a new list each time gets
            // evaluated twice.
            if (Controls != null && Controls.Any())
            {
                await Batch.Instance().UpdateControlValues(Controls).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// A result of -1 from ExecuteSql is logged as 0 rows.
        /// </summary>
        private async Task UpdateFactData()
        {
            var rows = await _dataProvider.ExecuteSql(UpdateQuery, ConnectionString).ConfigureAwait(false);

            _log.Information("Updated {Rows} rows", rows == -1 ? 0 : rows);
        }

        protected virtual Task DropStagingIndex()
        {
            string sql = $@"IF EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID(N'dbo.{StagingNewTable}') AND name = N'{ConstraintName}')
        DROP INDEX {ConstraintName} ON dbo.{StagingNewTable}";

            Query sqlQuery = new Query(Name + "-DropStagingIndex", sql);

            return _dataProvider.ExecuteSql(sqlQuery, ConnectionString);
        }

        protected virtual Task TruncateStageTable()
        {
            string sql = $"TRUNCATE TABLE dbo.{StagingNewTable}";

            Query sqlQuery = new Query(Name + "-TruncateStageTable", sql);

            return _dataProvider.ExecuteSql(sqlQuery, ConnectionString);
        }

        protected virtual Task CreateStagingIndex()
        {
            // The unique index covers all key columns in the order StagingNewKeyColumns gives
            // them. Creating it fails if the staging load produced duplicate keys.
            string sql = $@"IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID(N'dbo.{StagingNewTable}') AND name = N'{ConstraintName}')
        CREATE UNIQUE CLUSTERED INDEX {ConstraintName} ON dbo.{StagingNewTable} ({string.Join(",", StagingNewKeyColumns)})";

            Query sqlQuery = new Query(Name + "-CreateStagingIndex", sql);

            return _dataProvider.ExecuteSql(sqlQuery, ConnectionString);
        }

        private async Task PopulateStagingNewData()
        {
            // No procedure is passed here, unlike the final load, which names Procedure.
            var dataLoad = new DataLoad(PopulateStagingNewQuery,
                StagingNewTable,
                ConnectionString,
                ConnectionString);

            await _dataProvider.ExecuteDataLoad(dataLoad).ConfigureAwait(false);

            _log.Information("Staged {Rows} rows", dataLoad.TotalRowsInserted);
            // Rows with errors are only logged as a warning; the phase does not fail because of
            // them.
            if (dataLoad.TotalRowsWithErrors > 0)
            {
                _log.Warning("Failed to stage {Rows} rows", dataLoad.TotalRowsWithErrors);
            }
        }

        private async Task PopulateFactData()
        {
            var dataLoad = new DataLoad(PopulateQuery, DestinationTable, ConnectionString, ConnectionString, Procedure);
            await _dataProvider.ExecuteDataLoad(dataLoad).ConfigureAwait(false);

            _log.Information("Populated {Rows} rows", dataLoad.TotalRowsInserted);

            if (dataLoad.TotalRowsWithErrors > 0)
            {
                _log.Warning("Failed to populate {Rows} rows", dataLoad.TotalRowsWithErrors);
            }
        }

        /// <summary>
        /// Returns without touching the database when the query or its SQL is null or empty. It
        /// logs only when at least one row was removed.
        /// </summary>
        private async Task RemoveOrphanedData(Query removeOrphanDataQuery)
        {
            if (string.IsNullOrEmpty(removeOrphanDataQuery?.Sql))
                return;

            var rows = await _dataProvider.ExecuteSql(removeOrphanDataQuery, ConnectionString)
                .ConfigureAwait(false);

            if (rows > 0)
            {
                _log.Information("Removed {Rows} orphaned records", rows);
            }
        }
    }
}
