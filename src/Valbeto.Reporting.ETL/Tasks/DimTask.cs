/*
 * Runs a dimension load in two phases: Update applies staged changes to existing rows with
 * UpdateQuery, then Populate inserts new rows by handing PopulateQuery, DestinationTable and
 * Procedure to a DataLoad. Subclasses supply only those four members, and both phases use one
 * target connection string.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public abstract class DimTask : ReportingTask
    {
        /// <summary>
        /// Static, so it is read from configuration once for all DimTask subclasses, and a later
        /// change to the configuration value is not seen.
        /// </summary>
        private static readonly string ConnectionString = ReportingETLConfiguration.TargetConnectionString;
        private readonly ILogger _log = Log.Logger;
        private readonly SqlDataProvider _dataProvider;

        protected DimTask(SqlDataProvider dataProvider)
        {
            _dataProvider = dataProvider;
        }

        protected abstract string DestinationTable { get; }

        protected abstract Query UpdateQuery { get; }

        protected abstract Query PopulateQuery { get; }

        protected abstract string Procedure { get; }

        public override async Task Execute(CancellationToken cancellationToken)
        {
            await ExecutePhase("Update", UpdateDimData, cancellationToken).ConfigureAwait(false);
            await ExecutePhase("Populate", PopulateDimData, cancellationToken).ConfigureAwait(false);
        }

        private async Task UpdateDimData()
        {
            // A subclass whose update SQL is empty skips this phase and logs nothing.
            if (string.IsNullOrEmpty(UpdateQuery.Sql))
            {
                return;
            }

            var results = await _dataProvider.ExecuteSql(UpdateQuery, ConnectionString).ConfigureAwait(false);
            // A result of -1 from ExecuteSql is logged as 0 rows rather than as a negative count.
            _log.Information("Updated {Rows} rows", results == -1 ? 0 : results);
        }

        private async Task PopulateDimData()
        {
            // The same connection string is passed as both source and target, so the populate
            // query reads from the database that holds DestinationTable.
            var dataLoad = new DataLoad(PopulateQuery, DestinationTable, ConnectionString, ConnectionString, Procedure);
            await _dataProvider.ExecuteDataLoad(dataLoad).ConfigureAwait(false);
            _log.Information("Populated {Rows} rows", dataLoad.TotalRowsInserted);
            if (dataLoad.TotalRowsWithErrors > 0)
            {
                _log.Warning("Failed to populate {Rows} rows", dataLoad.TotalRowsWithErrors);
            }
        }
    }
}
