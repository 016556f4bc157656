/*
 * Empties a pair of summary tables when the batch starts from scratch. That means the subclass's
 * row version control is null, empty or all zeros, and its last-updated control equals
 * Batch.DefaultControlDate. Subclasses name the two tables and supply both controls, and the task
 * runs after BatchStartTask. If either condition fails, Execute does nothing.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Threading;
using System.Threading.Tasks;

using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public abstract class ResetFactSummaryTask : ReportingTask
    {
        private static readonly string ConnectionString = ReportingETLConfiguration.TargetConnectionString;
        private readonly SqlDataProvider _dataProvider;

        protected abstract string TableA { get; }
        protected abstract string TableB { get; }
        protected abstract byte[] RowVersionControl { get; }
        protected abstract DateTime LastUpdatedDateUtcControl { get; }

        protected ResetFactSummaryTask(SqlDataProvider dataProvider)
        {
            _dataProvider = dataProvider;
        }

        public override IReadOnlyCollection<string> DependsOn => new[] { "BatchStartTask" };

        public override async Task Execute(CancellationToken cancellationToken)
        {
            //Reset is true if RowVersionId is null or are all zeros e.g. 0x00000000000000000000000000000000
            //and LastUpdatedDateUtc is the minimum date.
            if (Reset(RowVersionControl) && LastUpdatedDateUtcControl == Batch.DefaultControlDate)
            {
                await ExecutePhase("TruncateTable", TruncateTable, cancellationToken);
            }
        }

        private Task TruncateTable()
        {
            // Both TRUNCATE statements are sent in a single command, TableA first, then TableB.
            string sql =
                "TRUNCATE TABLE dbo." + TableA + ";\n" +
                "TRUNCATE TABLE dbo." + TableB + ";";

            var query = new Query($"{Name}-TruncateSummaryTables", sql);

            return _dataProvider.ExecuteSql(query, ConnectionString);
        }

        /// <summary>
        /// Returns false at the first non-zero byte. For example, {0x00, 0x00, 0x01} gives false,
        /// while null, an empty array or all-zero bytes give true.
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
