using System.Data;
using System.Data.SqlClient;

namespace Valbeto.ReportingETL.Data
{
    /// <summary>
    /// Creates commands that own their connection.
    /// </summary>
    public static class SqlCommandFactory
    {
        /// <summary>
        /// Creates a text command on a new connection; disposing the command disposes the connection.
        /// </summary>
        /// <param name="sql">The SQL text.</param>
        /// <param name="connectionString">The connection string of the new connection.</param>
        /// <returns>The command, its connection not yet open.</returns>
        public static SqlDbCommand CreateAutoDisposingTextCommand(string sql, string connectionString)
        {
            // A CommandTimeout of 0 means no time limit. The new connection is not opened here,
            // and it belongs to the returned SqlDbCommand.
            var command = new SqlCommand(sql, new SqlConnection(connectionString))
            {
                CommandType = CommandType.Text,
                CommandTimeout = 0
            };

            // Disposing the returned wrapper also disposes the connection, so callers only need
            // one using block.
            return new SqlDbCommand(command);
        }
    }
}
