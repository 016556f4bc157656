/*
 * Loads reporting data in two phases, first into a group table and then into a bridge table. Each
 * phase builds a DataLoad from a subclass-supplied query and table, runs it through the
 * SqlDataProvider, then logs the inserted and failed row counts. Subclasses supply the table
 * names, both queries and the one procedure name that both phases share, while Execute fixes the
 * order.
 */
using System.Threading;
using System.Threading.Tasks;

using Serilog;

using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public abstract class BridgeTask : ReportingTask
    {
        #region Constants

        /// <summary>
        /// Read once when the type initializes, so later changes to the configured target
        /// connection string are not seen by this class; both connection arguments of each DataLoad
        /// here receive this same value.
        /// </summary>
        private static readonly string ConnectionString = ReportingETLConfiguration.TargetConnectionString;

        #endregion

        #region Constructors

        /// <summary>
        /// Captures the global Serilog logger at construction, so reassigning Log.Logger afterwards
        /// does not change the logger of an existing instance.
        /// </summary>
        private readonly ILogger _log = Log.Logger;

        private readonly SqlDataProvider _dataProvider;

        protected BridgeTask(SqlDataProvider dataProvider)
        {
            _dataProvider = dataProvider;
        }
        #endregion

        #region Private Properties

        #endregion

        #region Protected Properties

        protected abstract string GroupTable { get; }

        protected abstract string BridgeTable { get; }

        protected abstract Query PopulateGroupQuery { get; }

        protected abstract Query PopulateBridgeQuery { get; }

        protected abstract string Procedure { get; }

        #endregion

        #region Private Methods

        #endregion

        #region Protected Methods

        #endregion

        #region Public Methods

        public override async Task Execute(CancellationToken cancellationToken)
        {
            // The phases are awaited one after the other: the bridge phase starts only after the
            // group phase completes, and an exception from the group phase keeps the bridge phase
            // from running.
            await ExecutePhase("PopulateGroupData", PopulateGroupData, cancellationToken).ConfigureAwait(false);
            await ExecutePhase("PopulateBridgeData", PopulateBridgeData, cancellationToken).ConfigureAwait(false);
        }

        private async Task PopulateGroupData()
        {
            // Procedure is the same for both phases; only the query and destination table differ.
            var dataLoad = new DataLoad(PopulateGroupQuery, GroupTable, ConnectionString, ConnectionString, Procedure);
            await _dataProvider.ExecuteDataLoad(dataLoad).ConfigureAwait(false);
            _log.Information("Populated {Rows} rows", dataLoad.TotalRowsInserted);
            // Warns only when at least one row failed; a load with zero errors logs just the
            // inserted count.
            if (dataLoad.TotalRowsWithErrors > 0)
                _log.Warning("Failed to populate {Rows} rows", dataLoad.TotalRowsWithErrors);
        }

        private async Task PopulateBridgeData()
        {
            var dataLoad = new DataLoad(PopulateBridgeQuery, BridgeTable, ConnectionString, ConnectionString, Procedure);
            await _dataProvider.ExecuteDataLoad(dataLoad).ConfigureAwait(false);
            _log.Information("Populated {Rows} rows", dataLoad.TotalRowsInserted);
            if (dataLoad.TotalRowsWithErrors > 0)
                _log.Warning("Failed to populate {Rows} rows", dataLoad.TotalRowsWithErrors);
        }

        #endregion
    }
}
