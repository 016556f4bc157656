namespace Valbeto.ReportingETL.Tasks
{
    using System;
    using System.Linq;
    using System.Text;
    using System.Data.SqlClient;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Collections.Generic;
    using System.Reflection;
    using Serilog;
    using Valbeto.ReportingETL.Data;

    /// <summary>
    /// A task responsible for retrieving the "master" data.
    /// Typically uses all 5 passes:
    ///     1) Drops the staging index
    ///     2) Truncates the staging table 
    ///     3) Populate the staging table and create the staging index
    ///     4) Remove any orphaned data
    ///     5) Get the high watermark data
    ///     
    /// Derivatives can override:
    /// - 1) Dropping the staging index
    /// - 2) Truncating or cleaning the staging table
    /// - 3) Populating the staging table and/or creating the staging index
    /// - 4) Remove any orphaned data
    /// - 5) Retrieving the high watermark data
    /// </summary>
    public abstract class StageTask : ReportingTask
    {
        /// <summary>
        /// All SQL in this class runs through this provider. Staging, index and cleanup statements
        /// always use TargetConnectionString.
        /// </summary>
        private readonly SqlDataProvider _dataProvider;
        private readonly ILogger _log = Log.Logger;

        /// <summary>
        /// Name of the table into which the data will be staged.
        /// </summary>
        protected abstract string DestinationTable { get; }

        /// <summary>
        /// Contains the Key columns in the table to build a unique clustered index on. 
        /// </summary>
        protected abstract string[] KeyColumns { get; }

        /// <summary>
        /// Connection string for the target database, where the staging table will be created.
        /// </summary>
        protected abstract string TargetConnectionString { get; }

        /// <summary>
        /// Connection string for the source database, where master data can be retrieved.
        /// </summary>
        protected abstract string SourceConnectionString { get; }

        /// <summary>
        /// Query to populate the staging table.
        /// Note: If extracting data from a data service, this query should instead be the insert statement into the table.
        /// </summary>
        protected abstract Query PopulateQuery { get; }

        /// <summary>
        /// Query to get the current maximum row version from the staging table. 
        /// </summary>
        protected virtual Query GetMaxControlValuesQuery { get; }

        /// <summary>
        /// Create and instance of StageTask.
        /// </summary>
        /// <param name="dataProvider">Data provider user to execute SQL commands.</param>
        protected StageTask(SqlDataProvider dataProvider)
        {
            _dataProvider = dataProvider;
        }

        /// <inheritdoc />
        public override IReadOnlyCollection<string> DependsOn => Assembly.GetExecutingAssembly().GetTypes()
            .Where(t => t.BaseType == typeof(ResetFactTask) || t.BaseType == typeof(ResetFactSummaryTask))
            .Select(t => t.Name)
            .ToArray();
        
        /// <inheritdoc />
        public override async Task Execute(CancellationToken cancellationToken)
        {
            // The index is dropped before truncate and load, and rebuilt only after the load.
            // Duplicate keys therefore surface at index creation rather than failing the load.
            await ExecutePhase("DropIndex", DropStagingIndex, cancellationToken).ConfigureAwait(false);
            await ExecutePhase("TruncateTable", TruncateStageTable, cancellationToken).ConfigureAwait(false);
            await ExecutePhase("Populate", PopulateStageData, cancellationToken).ConfigureAwait(false);
            await ExecutePhase("CreateIndex", CreateStagingIndex, cancellationToken).ConfigureAwait(false);
            // Only tasks implementing IRemoveOrphanedDataTask get this phase.
            if (this is IRemoveOrphanedDataTask removeOrphansTask)
                await ExecutePhase("RemoveOrphanedData", () => RemoveOrphanedData(removeOrphansTask.RemoveOrphanedDataQuery), cancellationToken).ConfigureAwait(false);
            // The watermark is read last, so it reflects the loaded, de-duplicated and
            // orphan-cleaned table.
            await ExecutePhase("GetMaxControlValues", GetMaxControlValues, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Drop the staging index.
        /// </summary>
        /// <returns>Awaitable</returns>
        protected virtual Task DropStagingIndex()
        {
            // Example: StagingForums with key ApplicationId gives
            // UCIX_StagingForums_ApplicationId, and multiple keys are joined with "_".
            // CreateStagingIndex builds the same name, so both must change together. IF EXISTS
            // keeps the drop harmless when no index exists yet.
            string constraintName = ValidateConstraintName($"UCIX_{DestinationTable}_{string.Join("_", KeyColumns)}");
            var sql =
                $@"IF EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID(N'dbo.{DestinationTable}') AND name = N'{constraintName}')
        DROP INDEX {constraintName} ON dbo.{DestinationTable}";

            var query = new Query($"{Name}-DropStagingIndex", sql);
            return _dataProvider.ExecuteSql(query, TargetConnectionString);
        }

        /// <summary>
        /// Truncates the staging table.
        /// </summary>
        /// <returns>Awaitable</returns>
        protected virtual Task TruncateStageTable()
        {
            // TRUNCATE empties the table whatever the watermark, so each run holds only rows from
            // the current windows.
            string sql = $"TRUNCATE TABLE dbo.{DestinationTable}";

            var query = new Query($"{Name}-TruncateStageTable", sql);
            return _dataProvider.ExecuteSql(query, TargetConnectionString);
        }

        /// <summary>
        /// Creates the staging index
        /// </summary>
        /// <returns>Awaitable</returns>
        protected virtual async Task CreateStagingIndex()
        {
            // This name must match the one built in DropStagingIndex, or the next run will not
            // drop this index.
            string constraintName = ValidateConstraintName($"UCIX_{DestinationTable}_{string.Join("_", KeyColumns)}");

            var sql =
                $@"IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID(N'dbo.{DestinationTable}') AND name = N'{constraintName}')
        CREATE UNIQUE CLUSTERED INDEX {constraintName} ON dbo.{DestinationTable} ({string.Join(",", KeyColumns)})";

            var query = new Query($"{Name}-CreateStagingIndex", sql);

            // With maxRetries = 1 there is at most one clean and one retry. A second duplicate-key
            // failure is rethrown.
            var cleanTable = false;
            var retryCount = 0;
            var maxRetries = 1;
            do
            {
                try
                {
                    await _dataProvider.ExecuteSql(query, TargetConnectionString).ConfigureAwait(false);
                    cleanTable = false;
                }
                catch (SqlException ex) when (ex.Number == 1505)
                {
                    // Error 1505 is SQL Server's duplicate-key failure when creating a unique
                    // index. Every other SqlException propagates at once.
                    _log.Warning("Duplicate keys detected in staged data from {Name}. Attempting to clean...", Name);
                    if (retryCount < maxRetries)
                    {
                        await CleanStagingTable().ConfigureAwait(false);
                        cleanTable = true;
                        retryCount++;
                    }
                    else
                    {
                        throw; //Propagate
                    }
                }
            } while (cleanTable && retryCount <= maxRetries);
        }

        /// <summary>
        /// Populates the staging table.
        /// </summary>
        /// <returns>Awaitable</returns>
        protected virtual async Task PopulateStageData()
        {
            // With no query, the phase is skipped and the table stays empty after the truncate.
            if (PopulateQuery == null)
                return;

            // The getter is read again here, so the query parameters take the Batch values as of
            // this call.
            var dataLoad = new DataLoad(PopulateQuery, DestinationTable, SourceConnectionString, TargetConnectionString);
            await _dataProvider.ExecuteDataLoad(dataLoad).ConfigureAwait(false);

            _log.Information("Populated {Rows} rows", dataLoad.TotalRowsInserted);
        }

        /// <summary>
        /// Gets the high watermark of the staging table.
        /// The watermark value is represented in the form of a <see cref="DateTime" />
        /// or a <see cref="byte" />[0].
        /// </summary>
        /// <returns>Awaitable</returns>
        protected virtual async Task GetMaxControlValues()
        {
            // A null query, or one with empty SQL, means the task keeps no watermark.
            if (string.IsNullOrEmpty(GetMaxControlValuesQuery?.Sql))
                return;

            var controlValues = await _dataProvider.GetMaxControlValues(GetMaxControlValuesQuery, TargetConnectionString).ConfigureAwait(false);
            if (controlValues == null) return;

            var batch = Batch.Instance();
            // GetFields returns only public fields, so each ControlName must equal a public Batch
            // field name exactly.
            var fieldInfos = batch.GetType().GetFields();
            foreach (var controlValue in controlValues)
            {
                // An empty value (a NULL MAX over an empty table) ends the method, so any later
                // control rows are not applied either.
                if (string.IsNullOrEmpty(controlValue.ControlValue))
                {
                    return;
                }

                // "0x" marks a row version string from CONVERT style 1. Anything else is tried as
                // a DateTime, and values that fail both tests are ignored.
                if (controlValue.ControlValue.StartsWith("0x"))
                {
                    var rowVersion = batch.GetRowVersionControl(controlValue.ControlValue);
                    var fieldInfo = fieldInfos.FirstOrDefault(f => f.Name == controlValue.ControlName);
                    fieldInfo?.SetValue(batch, rowVersion);
                }
                else if (DateTime.TryParse(controlValue.ControlValue, out var controlDateTime))
                {
                    var fieldInfo = fieldInfos.FirstOrDefault(f => f.Name == controlValue.ControlName);
                    fieldInfo?.SetValue(batch, controlDateTime);
                }
            }
        }

        /// <summary>
        /// Deletes all but one row for each key value that occurs more than once, so the unique
        /// index can be built.
        /// </summary>
        private async Task CleanStagingTable()
        {
            const string compareTableAlias = "s1";
            // ROW_NUMBER orders by the partition keys themselves, so which duplicate survives is
            // arbitrary. Example for key ContentId: PARTITION BY ContentId ORDER BY ContentId.
            var sql = new StringBuilder($@"DELETE dups
FROM (
        SELECT ROW_NUMBER() OVER(PARTITION BY {string.Join(",", KeyColumns)} ORDER BY {string.Join(",", KeyColumns)}) AS RowId,
            {string.Join(",", KeyColumns)}
        FROM dbo.{DestinationTable} {compareTableAlias}
        WHERE EXISTS (SELECT 1
                        FROM dbo.{DestinationTable}");

            // Builds the correlation clause. Unqualified columns resolve to the inner table, for
            // example "s1.ContentId = ContentId".
            var firstCol = true;
            foreach (var keyCol in KeyColumns)
            {
                if (firstCol)
                {
                    sql.Append($@"
                        WHERE ");
                    firstCol = false;
                }
                else
                {
                    sql.Append($@"
                            AND ");
                }
                sql.Append($"{compareTableAlias}.{keyCol} = {keyCol}");
            }

            sql.Append(@"
                        GROUP BY");

            firstCol = true;
            foreach (var keyCol in KeyColumns)
            {
                if (firstCol)
                {
                    sql.Append($" {keyCol}");
                    firstCol = false;
                }
                else
                {
                    sql.Append($@",
                                {keyCol} ");
                }
            }
            // HAVING keeps only duplicated keys, and RowId > 1 deletes every row after the first
            // in each key.
            sql.Append(
                @"
                    HAVING COUNT(1) > 1)
        ) dups
WHERE RowId > 1");

            var query = new Query($"{Name}-CleanStagingTable", sql.ToString());
            await _dataProvider.ExecuteSql(query, TargetConnectionString).ConfigureAwait(false);
        }

        private async Task RemoveOrphanedData(Query removeOrphanDataQuery)
        {
            // A null query, or one with empty SQL, skips the phase.
            if (string.IsNullOrEmpty(removeOrphanDataQuery?.Sql))
                return;

            var removed = await _dataProvider.ExecuteSql(removeOrphanDataQuery, TargetConnectionString).ConfigureAwait(false);
            // Logs only when at least one row was deleted.
            if (removed > 0)
                _log.Information("Removed {Rows} orphaned records", removed);
        }
    }
}
