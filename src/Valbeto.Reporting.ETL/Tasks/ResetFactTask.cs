/*
 * Resets one fact table when the batch's row version control shows no prior load. Every run first
 * scripts out the table's references through a stored procedure. Only on reset does it drop those
 * references, truncate the table, recreate the references and, if the subclass supplies SQL,
 * insert a base record. Each step goes through ExecutePhase and the shared data provider, using
 * the target connection string and a single @Table parameter.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public abstract class ResetFactTask : ReportingTask
    {
        private static readonly string ConnectionString = ReportingETLConfiguration.TargetConnectionString;
        private readonly SqlDataProvider _dataProvider;

        protected abstract string Table { get; }
        protected abstract byte[] RowVersionControl { get; }
        protected abstract string PopulateSql { get; }

        protected ResetFactTask(SqlDataProvider dataProvider)
        {
            _dataProvider = dataProvider;
        }

        public override IReadOnlyCollection<string> DependsOn => new[] { "BatchStartTask" };

        public override async Task Execute(CancellationToken cancellationToken)
        {
            // Runs on every execution, before the reset test, so the references are scripted out
            // even when nothing is truncated.
            await ExecutePhase("ScriptOutReferences", ScriptOutReferences, cancellationToken).ConfigureAwait(false);
            
            //Reset is true if RowVersionId is null or are all zeros e.g. 0x00000000000000000000000000000000
            if (Reset(RowVersionControl))
            {
                // References are dropped before TRUNCATE TABLE and recreated afterwards. The base
                // record is written only after the table has been emptied and its references
                // restored.
                await ExecutePhase("DropReferences", DropReferences, cancellationToken).ConfigureAwait(false);
                await ExecutePhase("TruncateTable", TruncateTable, cancellationToken).ConfigureAwait(false);
                await ExecutePhase("CreateReferences", CreateReferences, cancellationToken).ConfigureAwait(false);

                if (!string.IsNullOrEmpty(PopulateSql))
                {
                    await ExecutePhase("Populate base record", PopulateBaseRecord, cancellationToken).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Built anew on each read because an ADO.NET SqlParameter can belong to only one parameter
        /// collection, so each procedure call gets its own list.
        /// </summary>
        private List<SqlParameter> Parameters => new List<SqlParameter>
        {
            new SqlParameter("@Table", SqlDbType.NVarChar, 100) {Value = Table}
        };

        private Task ScriptOutReferences()
        {
            string sprocName = "ReportingTableReferences_ScriptOutReferences";

            return _dataProvider.ExecuteProcedure(sprocName, ConnectionString, Parameters);
        }

        private Task DropReferences()
        {
            string sprocName = "ReportingTableReferences_DropReferences";

            return _dataProvider.ExecuteProcedure(sprocName, ConnectionString, Parameters);
        }

        private Task TruncateTable()
        {
            string sql = $"TRUNCATE TABLE dbo.{Table}";

            var query = new Query($"{Name}-TruncateTable", sql);

            return _dataProvider.ExecuteSql(query, ConnectionString);
        }

        private Task CreateReferences()
        {
            string sprocName = "ReportingTableReferences_CreateReferences";

            return _dataProvider.ExecuteProcedure(sprocName, ConnectionString, Parameters);
        }

        private Task PopulateBaseRecord()
        {
            var query = new Query($"{Name}-PopulateBaseRecord", PopulateSql);

            return _dataProvider.ExecuteSql(query, ConnectionString);
        }

        /// <summary>
        /// Null, empty or all-zero bytes mean reset; any non-zero byte ends the scan with false.
        /// </summary>
        private bool Reset(byte[] rowVersionId)
        {
            if (rowVersionId == null || rowVersionId.Length == 0)
            {
                return true;
            }

            for (int i = 0, length = rowVersionId.Length; i < length; i++)
            {
                if (rowVersionId[i] > 0)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
