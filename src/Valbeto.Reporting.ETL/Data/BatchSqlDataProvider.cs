/*
 * Runs the SQL for a reporting batch's lifecycle: it checks the required offset row, inserts a
 * ReportingBatch row, assembles control values, and on close writes new lower bounds into
 * ReportingControl and sets the end date. SetControlValues fills one static list in a fixed order:
 * the source server's current row version and UTC time first, then every ReportingControl row. It
 * then snapshots that list into ReportingBatchControl under the new batch id. Close reads the
 * Batch singleton's fields, so it depends on Batch.CreateBatch having filled them. Each query
 * opens its own connection through SqlCommandFactory.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Threading.Tasks;

namespace Valbeto.ReportingETL.Data
{
    /// <summary>
    /// Provides all SQL access for batch creation and control.
    /// </summary>
    public class BatchSqlDataProvider
    {
        #region Private Members
        /// <summary>
        /// Both connection strings are read once, when this type is first used. Later changes to
        /// ReportingETLConfiguration values are not seen.
        /// </summary>
        private static readonly string TargetConnectionString = ReportingETLConfiguration.TargetConnectionString;
        private static readonly string SourceConnectionString = ReportingETLConfiguration.SourceConnectionString;
        /// <summary>
        /// Static, so every instance shares it. SetControlValues clears and refills this list and
        /// returns the same object, so a list obtained from an earlier call changes under its
        /// holder.
        /// </summary>
        private static readonly IList<BatchControl> BatchControls = new List<BatchControl>();
        #endregion

        /// <summary>
        /// Determines if the reporting datetime offset value is set.
        /// </summary>
        public async Task<bool> HasDateTimeOffset()
        {
            // Only NULL or a missing row count as unset. Any non-NULL text, even an empty string,
            // counts as set.
            const string query = "SELECT ControlValue AS ReportingDateTimeOffset" + "\n" +
                                 "FROM dbo.ReportingControl" + "\n" +
                                 "WHERE ControlName = 'DateTimeOffSet'";

            using (var cmd = SqlCommandFactory.CreateAutoDisposingTextCommand(query, TargetConnectionString))
            {
                await cmd.Connection.OpenAsync();
                using (var dr = await cmd.ExecuteReaderAsync())
                {
                    while (dr.Read())
                    {
                        // Returns inside the loop, so only the first row is examined.
                        return (dr["ReportingDateTimeOffset"] != DBNull.Value);
                    }
                }
            }

            // Reached when no DateTimeOffSet row exists at all.
            return false;
        }
        
        /// <summary>
        /// Creates a new Batch record.
        /// </summary>
        /// <returns>The new BatchId</returns>
        public Task<int> Create(DateTime startDateUtc)
        {
            return CreateBatch(startDateUtc);
        }
                
        /// <summary>
        /// Saves control value(s) to the ReportingControl table and closes the batch.
        /// </summary>
        /// <param name="endDateUtc">The batch end date.</param>
        /// <returns>Task</returns>
        public async Task Close(DateTime endDateUtc)
        {
            // Takes values from the singleton, so the batch being closed is whichever one
            // CreateBatch last opened.
            var batch = Batch.Instance();

            // Control values are written before the end date. If this call throws, the batch row
            // is left without its end date.
            await UpdateControlValues(batch).ConfigureAwait(false);
            await CloseBatch(batch, endDateUtc).ConfigureAwait(false);
        }
        
        public async Task<IList<BatchControl>> SetControlValues(int batchId)
        {
            // Cleared first because the static list still holds the previous batch's values.
            BatchControls.Clear();
            // Source values go in first so that Batch's First lookups find them ahead of any
            // same-named ReportingControl row.
            await GetMaxControlValuesFromSource().ConfigureAwait(false);
            await GetControlValuesFromTarget().ConfigureAwait(false);
            // Snapshots exactly what was just gathered, so the history row set matches what Batch
            // parses.
            await SaveControlValuesToTarget(batchId).ConfigureAwait(false);

            return BatchControls;
        }
        
        /// <summary>
        /// Updates only names already present in ReportingControl. Unknown names are ignored and no
        /// rows are inserted.
        /// </summary>
        public async Task UpdateControlValues(IEnumerable<BatchControl> values)
        {
            const string query = @"
            UPDATE dbo.ReportingControl
            SET ControlValue = cv.ControlValue
            FROM @ControlValues cv
            WHERE ReportingControl.ControlName = cv.ControlName";

            // A null sequence gives an empty table, which updates nothing.
            var dataTable = new ControlValuesTable(values);

            using (var cmd = SqlCommandFactory.CreateAutoDisposingTextCommand(query, TargetConnectionString))
            {
                cmd.Parameters.Add("@BatchId", SqlDbType.Int).Value = Batch.Instance().BatchId;
                // TypeName must name the table type on the server. Table-valued parameter columns
                // bind by position, so ControlValuesTable's column order matters.
                cmd.Parameters.Add(new SqlParameter("@ControlValues", SqlDbType.Structured) { Value = dataTable, TypeName = "dbo.ControlValues" });

                await cmd.Connection.OpenAsync();
                await cmd.ExecuteNonQueryAsync();
            }
        }
        
        /// <summary>
        /// Sets only the end date for the given id, without writing control values as Close does.
        /// </summary>
        public async Task Update(int batchId, DateTime endDateUtc)
        {
            const string query = @"
            UPDATE   dbo.ReportingBatch 
            SET      EndDateUtc =   @EndDateUtc
            WHERE    BatchId    =   @BatchId";
            
            using (var cmd = SqlCommandFactory.CreateAutoDisposingTextCommand(query, TargetConnectionString))
            {
                cmd.Parameters.Add("@BatchId", SqlDbType.Int).Value = batchId; 
                cmd.Parameters.Add("@EndDateUtc", SqlDbType.DateTime2).Value = endDateUtc;

                await cmd.Connection.OpenAsync();
                await cmd.ExecuteNonQueryAsync();
            }
        }
        #region Private Methods
        /// <summary>
        /// Creates a new Batch record.
        /// </summary>
        /// <returns>The new BatchId</returns>
        private async Task<int> CreateBatch(DateTime startDateUtc)
        {
            // SCOPE_IDENTITY returns the identity created by this INSERT in this scope, so
            // identities created by triggers or other sessions are not picked up.
            const string query = @"
                INSERT INTO dbo.ReportingBatch (StartDateUtc)
                SELECT @StartDateUtc

                SELECT @BatchId = SCOPE_IDENTITY()";

            using (var cmd = SqlCommandFactory.CreateAutoDisposingTextCommand(query, TargetConnectionString))
            {
                cmd.Parameters.Add("@StartDateUtc", SqlDbType.DateTime2).Value = startDateUtc;
                cmd.Parameters.Add("@BatchId", SqlDbType.Int).Direction = ParameterDirection.Output;

                await cmd.Connection.OpenAsync();
                await cmd.ExecuteNonQueryAsync();

                // The output value is read after the command has run, when SQL Server has filled
                // it.
                return (int)cmd.Parameters["@BatchId"].Value;
            }
        }

        private async Task CloseBatch(Batch batch, DateTime endDateUtc)
        {
            const string query = @"
                UPDATE dbo.ReportingBatch
                SET EndDateUtc = @EndDateUtc
                WHERE BatchId = @BatchId";

            using (var cmd = SqlCommandFactory.CreateAutoDisposingTextCommand(query, TargetConnectionString))
            {
                cmd.Parameters.Add("@EndDateUtc", SqlDbType.DateTime2).Value = endDateUtc;
                // Takes the id from the passed Batch, which Close always supplies from the
                // singleton.
                cmd.Parameters.Add("@BatchId", SqlDbType.Int).Value = batch.BatchId;

                await cmd.Connection.OpenAsync();
                await cmd.ExecuteNonQueryAsync();
            }
        }

        private async Task UpdateControlValues(Batch batch)
        {
            const string query = @"
            UPDATE dbo.ReportingControl
            SET ControlValue = cv.ControlValue
            FROM @ControlValues cv
            WHERE ReportingControl.ControlName = cv.ControlName";

            // Three controls are written. The start-of-batch maxima become the next run's lower
            // bounds, and IndexPlan is set to "1". The row version is written as "0x" plus
            // uppercase hex of each byte in order, the text GetRowVersionControl parses back. An
            // empty array becomes just "0x", and a null array throws ArgumentNullException.
            var controlValues = new List<BatchControl>
                                {
                                    new BatchControl
                                    {
                                        // Default DateTime.ToString() uses the current culture's
                                        // general pattern, which has no fractional seconds, so the
                                        // next run reads back a time truncated to the whole
                                        // second.
                                        ControlName = "LastUpdatedDateUtcControl",
                                        ControlValue = batch.MaxLastUpdatedDateUtcControl.ToString()
                                    },
                                    new BatchControl
                                    {
                                        ControlName = "RowVersionControl",
                                        ControlValue = "0x" + BitConverter.ToString(batch.MaxRowVersionControl).Replace("-", "")
                                    },
                                    new BatchControl
                                    {
                                        ControlName = "IndexPlan",
                                        ControlValue = "1" //We just store the fact that the Index was executed, not actual interval in days.  For reference only.
                                    }
                                };

            var dataTable = new ControlValuesTable(controlValues);

            using (var cmd = SqlCommandFactory.CreateAutoDisposingTextCommand(query, TargetConnectionString))
            {
                cmd.Parameters.Add("@BatchId", SqlDbType.Int).Value = batch.BatchId;
                cmd.Parameters.Add(new SqlParameter("@ControlValues", SqlDbType.Structured) { Value = dataTable, TypeName = "dbo.ControlValues" });

                await cmd.Connection.OpenAsync();
                await cmd.ExecuteNonQueryAsync();
            }
        }
        
        /// <summary>
        /// Reads the current max control values from the source database.
        /// </summary>
        /// <returns>Task</returns>
        private async Task GetMaxControlValuesFromSource()
        {
            // MIN_ACTIVE_ROWVERSION is the lowest row version still active in the source database,
            // so every row below it is committed. CONVERT style 1 renders it as "0x" hex text, the
            // form Batch parses. Style 121 renders the date with milliseconds.
            const string query = "SELECT 'MaxRowVersionControl' AS ControlName, CONVERT(NVARCHAR(50), MIN_ACTIVE_ROWVERSION(), 1) AS ControlValue " + "\r\n" +
                        "        UNION ALL" + "\r\n" + //Union ALL is much faster than Union in this case. 
                        "        SELECT 'MaxLastUpdatedDateUtcControl' AS ControlName, CONVERT(NVARCHAR(256), GETUTCDATE(), 121) AS ControlValue"; //Get GETUTCDATE in DB vs. caller. 

            using (var cmd = SqlCommandFactory.CreateAutoDisposingTextCommand(query, SourceConnectionString))
            {
                await cmd.Connection.OpenAsync();
                using (var dr = await cmd.ExecuteReaderAsync())
                {
                    while (dr.Read())
                    {
                        PopulateBatchControl(dr);
                    }
                }
            }
        }

        /// <summary>
        /// Gets the control values from the ReportingControl table. 
        /// </summary>
        /// <returns>Task</returns>
        private async Task GetControlValuesFromTarget()
        {
            // Reads every ReportingControl row and appends each one after the source's two rows,
            // in whatever order the server returns them.
            const string query = "\r\n" + 
                         "        SELECT ControlName, ControlValue" + "\r\n" +
                         "        FROM dbo.ReportingControl";

            using (var cmd = SqlCommandFactory.CreateAutoDisposingTextCommand(query, TargetConnectionString))
            {
                await cmd.Connection.OpenAsync();
                using (var dr = await cmd.ExecuteReaderAsync())
                {
                    while (dr.Read())
                    {
                        PopulateBatchControl(dr);
                    }
                }
            }
        }
        
        /// <summary>
        /// Writes the control values to the ReportingBatchControl table. Capture some control state for historical purposes.  
        /// </summary>
        /// <param name="batchId">The Id of the batch.</param>
        /// <returns>Task</returns>
        private async Task SaveControlValuesToTarget(int batchId)
        {
            // NOT EXISTS skips names already stored for this batch id, so running the snapshot
            // twice for one batch does not add those names again.
            const string query = @"
            INSERT INTO  dbo.ReportingBatchControl  
            (
                 BatchId
                ,ControlName
                ,ControlValue
            )
            SELECT   @BatchId
                    ,ControlName
                    ,ControlValue
            FROM     @ControlValues cv
            WHERE    NOT EXISTS
                            (SELECT  1
                             FROM    dbo.ReportingBatchControl
                             WHERE   BatchId            =       @BatchId
                                AND  ControlName        =       cv.ControlName)";

            // Built from the static list as filled by the two reads just before this call.
            var dataTable = new ControlValuesTable(BatchControls);

            using (var cmd = SqlCommandFactory.CreateAutoDisposingTextCommand(query, TargetConnectionString))
            {
                cmd.Parameters.Add("@BatchId", SqlDbType.Int).Value = batchId;
                cmd.Parameters.Add(new SqlParameter("@ControlValues", SqlDbType.Structured) { Value = dataTable, TypeName = "dbo.ControlValues" });

                await cmd.Connection.OpenAsync();
                await cmd.ExecuteNonQueryAsync();
            }
        }
        
        private void PopulateBatchControl(IDataReader dr)
        {
            // ControlName is cast directly, so a NULL name throws InvalidCastException.
            // ControlValue uses "as", so a NULL value becomes a null string.
            BatchControls.Add(new BatchControl
            {   
                ControlName = (string)dr["ControlName"],
                ControlValue = dr["ControlValue"] as string
            });
        }
        #endregion
    }
}
