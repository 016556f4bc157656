/*
 * Wraps a SqlCommand so that one Dispose call releases both the command and the connection it is
 * bound to. It exposes only the connection, the parameters and the reader and non-query calls. The
 * constructor is internal, so only code in this assembly can build one.
 */
using System;
using System.Data.SqlClient;
using System.Threading.Tasks;

namespace Valbeto.ReportingETL.Data
{
    /// <summary>
    /// A SQL command that disposes its own connection with itself.
    /// </summary>
    public sealed class SqlDbCommand : IDisposable
    {
        #region Private Members
        private readonly SqlCommand _command;
        #endregion

        #region Constructor
        internal SqlDbCommand(SqlCommand command)
        {
            _command = command;
        }
        #endregion

        #region Public Members
        public SqlConnection Connection => _command.Connection;

        public SqlParameterCollection Parameters => _command.Parameters;

        public SqlDataReader ExecuteReader() => _command.ExecuteReader();

        public Task<SqlDataReader> ExecuteReaderAsync() => _command.ExecuteReaderAsync();

        public Task<int> ExecuteNonQueryAsync() => _command.ExecuteNonQueryAsync();

        public void Dispose()
        {
            // The connection is captured before the command is disposed, and the null-conditional
            // call skips a command that has no connection.
            var connection = _command.Connection;
            _command.Dispose();
            connection?.Dispose();
        }
        #endregion
    }
}
