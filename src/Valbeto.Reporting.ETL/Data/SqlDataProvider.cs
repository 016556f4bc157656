/*
 * Runs the SQL of the reporting tasks: statements and procedures that return only a row count, a
 * control-value query read into BatchControl rows, and data loads that stream a source query's
 * rows into a target database. Each call opens its own connection and builds, through
 * CreateCommand, a command with no timeout that carries the caller's SqlParameter objects, then
 * clears them from the command even on failure. Query names are logged at Debug level and their
 * SQL only at Verbose level.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Threading.Tasks;
using Serilog;

namespace Valbeto.ReportingETL.Data
{
    /// <summary>
    /// Executes the SQL of the reporting tasks.
    /// </summary>
    public class SqlDataProvider
    {
        #region Public Methods
        /// <summary>
        /// Executes a query that returns no rows.
        /// </summary>
        /// <param name="query">The query; its parameters receive any output values.</param>
        /// <param name="connectionString">The database to run it on.</param>
        /// <returns>The number of rows affected.</returns>
        public Task<int> ExecuteSql(Query query, string connectionString)
        {
            LogQuery(query);

            // The caller's parameter objects are attached directly, so output values can be read
            // from the query once the task completes.
            return ExecuteNonQuery(query.Sql, CommandType.Text, connectionString, query.Parameters);
        }

        /// <summary>
        /// Executes a stored procedure.
        /// </summary>
        /// <param name="procedure">The name of the stored procedure.</param>
        /// <param name="connectionString">The database to run it on.</param>
        /// <param name="parameters">The parameters of the procedure.</param>
        /// <returns>The number of rows affected.</returns>
        public Task<int> ExecuteProcedure(string procedure, string connectionString, List<SqlParameter> parameters)
        {
            Log.Debug("Executing procedure {Procedure}", procedure);

            return ExecuteNonQuery(procedure, CommandType.StoredProcedure, connectionString, parameters);
        }

        /// <summary>
        /// Reads the ControlName and ControlValue rows that a query returns.
        /// </summary>
        /// <param name="query">The query.</param>
        /// <param name="connectionString">The database to run it on.</param>
        /// <returns>The control values.</returns>
        public async Task<IList<BatchControl>> GetMaxControlValues(Query query, string connectionString)
        {
            LogQuery(query);

            var controlValues = new List<BatchControl>();
            using (var connection = new SqlConnection(connectionString))
            using (var command = CreateCommand(query.Sql, CommandType.Text, connection, query.Parameters))
            {
                try
                {
                    await connection.OpenAsync().ConfigureAwait(false);
                    using (var reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
                    {
                        while (await reader.ReadAsync().ConfigureAwait(false))
                        {
                            // Convert.ToString turns a database NULL into an empty string, so a
                            // control with no value arrives as "".
                            controlValues.Add(new BatchControl
                            {
                                ControlName = Convert.ToString(reader["ControlName"]),
                                ControlValue = Convert.ToString(reader["ControlValue"])
                            });
                        }
                    }
                }
                finally
                {
                    // Detaching the parameters lets the same SqlParameter objects join another
                    // command later; a parameter can belong to only one collection at a time.
                    command.Parameters.Clear();
                }
            }

            return controlValues;
        }

        /// <summary>
        /// Reads the rows of the load's query on the source database and writes them to the target:
        /// bulk copied into the destination table, or passed row by row to the load's stored procedure.
        /// </summary>
        /// <param name="dataLoad">The load; its row totals are set.</param>
        /// <returns>Awaitable</returns>
        public async Task ExecuteDataLoad(DataLoad dataLoad)
        {
            LogQuery(dataLoad.Query);

            using (var connection = new SqlConnection(dataLoad.SourceConnectionString))
            using (var command = CreateCommand(dataLoad.Query.Sql, CommandType.Text, connection, dataLoad.Query.Parameters))
            {
                try
                {
                    await connection.OpenAsync().ConfigureAwait(false);
                    using (var reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
                    {
                        // A query that returns no rows leaves the target untouched and both row
                        // totals unchanged.
                        if (reader.HasRows)
                        {
                            // An empty or null procedure name selects the bulk copy; any other
                            // name is called once per row.
                            if (string.IsNullOrEmpty(dataLoad.Procedure))
                                await BulkCopy(dataLoad, reader).ConfigureAwait(false);
                            else
                                await ExecuteProcedurePerRow(dataLoad, reader).ConfigureAwait(false);
                        }
                    }
                }
                finally
                {
                    command.Parameters.Clear();
                }
            }
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Returns the count that ExecuteNonQueryAsync reports on a fresh connection.
        /// </summary>
        private static async Task<int> ExecuteNonQuery(string commandText, CommandType commandType, string connectionString, IEnumerable<SqlParameter> parameters)
        {
            using (var connection = new SqlConnection(connectionString))
            using (var command = CreateCommand(commandText, commandType, connection, parameters))
            {
                try
                {
                    await connection.OpenAsync().ConfigureAwait(false);
                    return await command.ExecuteNonQueryAsync().ConfigureAwait(false);
                }
                finally
                {
                    command.Parameters.Clear();
                }
            }
        }

        /// <summary>
        /// CommandTimeout 0 removes the command's time limit; a null parameter list adds nothing.
        /// </summary>
        private static SqlCommand CreateCommand(string commandText, CommandType commandType, SqlConnection connection, IEnumerable<SqlParameter> parameters)
        {
            var command = new SqlCommand(commandText, connection)
            {
                CommandType = commandType,
                CommandTimeout = 0
            };

            if (parameters != null)
            {
                foreach (var parameter in parameters)
                {
                    command.Parameters.Add(parameter);
                }
            }

            return command;
        }

        /// <summary>
        /// Copies from the open source reader straight into the destination table over its own
        /// target connection.
        /// </summary>
        private static async Task BulkCopy(DataLoad dataLoad, SqlDataReader reader)
        {
            using (var bulkCopy = new SqlBulkCopy(dataLoad.TargetConnectionString))
            {
                bulkCopy.DestinationTableName = dataLoad.Destination;
                // The batch size comes from configuration; a timeout of 0 means the copy is never
                // cut off.
                bulkCopy.BatchSize = ReportingETLConfiguration.GetBatchSize();
                bulkCopy.BulkCopyTimeout = 0;
                // NotifyAfter 1 raises SqlRowsCopied after every row, so TotalRowsInserted holds
                // the running count of copied rows.
                bulkCopy.NotifyAfter = 1;
                bulkCopy.SqlRowsCopied += (sender, args) => dataLoad.TotalRowsInserted = (int)args.RowsCopied;

                await bulkCopy.WriteToServerAsync(reader).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Calls the procedure once per source row over a single target connection, kept open
        /// alongside the source reader.
        /// </summary>
        private static async Task ExecuteProcedurePerRow(DataLoad dataLoad, SqlDataReader reader)
        {
            Log.Debug("Executing procedure {Procedure} for each row", dataLoad.Procedure);

            using (var connection = new SqlConnection(dataLoad.TargetConnectionString))
            {
                await connection.OpenAsync().ConfigureAwait(false);
                while (await reader.ReadAsync().ConfigureAwait(false))
                {
                    using (var command = CreateCommand(dataLoad.Procedure, CommandType.StoredProcedure, connection, null))
                    {
                        // Each column becomes a parameter named after it: a column ApplicationId
                        // holding 102 is passed as @ApplicationId = 102.
                        for (var i = 0; i < reader.FieldCount; i++)
                        {
                            command.Parameters.AddWithValue("@" + reader.GetName(i), reader.GetValue(i));
                        }

                        // A SqlException fails only its own row: it is logged and counted and the
                        // loop goes on, so two rows with one failure end as 1 inserted and 1 with
                        // errors. Any other exception ends the load.
                        try
                        {
                            await command.ExecuteNonQueryAsync().ConfigureAwait(false);
                            dataLoad.TotalRowsInserted++;
                        }
                        catch (SqlException ex)
                        {
                            Log.Warning(ex, "Procedure {Procedure} failed for a row of {Query}", dataLoad.Procedure, dataLoad.Query.Name);
                            dataLoad.TotalRowsWithErrors++;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The SQL text is logged only at Verbose level, which is below Debug.
        /// </summary>
        private static void LogQuery(Query query)
        {
            Log.Debug("Executing query {Query}", query.Name);
            Log.Verbose("{Sql}", query.Sql);
        }
        #endregion
    }
}
