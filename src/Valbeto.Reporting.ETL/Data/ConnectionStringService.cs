/*
 * Looks up named connection strings in the application's configuration and tests them by running a
 * query supplied by the caller. DoesConnectionStringExist and IsConnectionStringValid both go
 * through GetConnectionString and turn any exception into false. GetConnectionString logs what is
 * missing and then lets the failure reach its caller.
 */
using Serilog;
using System;
using System.Configuration;
using System.Data.Common;

namespace Valbeto.ReportingETL.Data
{
    public class ConnectionStringService : IConnectionStringService
    {
        private readonly ILogger _log = Log.Logger;

        #region Public Methods

        /// <summary>
        /// Returns whether a connection string with the name specified exists.
        /// </summary>
        /// <param name="connectionStringName">The name of the connection string to look for.</param>
        /// <returns>A value indicating if the connection string exists or not.</returns>
        public bool DoesConnectionStringExist(string connectionStringName)
        {
            try
            {
                // True only for a non-empty string. A missing name throws inside
                // GetConnectionString and is caught below.
                return (!string.IsNullOrEmpty(GetConnectionString(connectionStringName)));
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Helper method to look up the connection string in the configuration file
        /// </summary>
        public string GetConnectionString(string connectionStringName)
        {
            try
            {
                // The ConnectionStrings indexer returns null for an unknown name, so this line
                // throws NullReferenceException and control moves to the diagnostics below.
                return ConfigurationManager.ConnectionStrings[connectionStringName].ConnectionString;
            }
            catch (Exception)
            {
                var connectionStringSettingsCollection = ConfigurationManager.ConnectionStrings;
                if (connectionStringSettingsCollection == null)
                {
                    _log.Error("There are no connection strings defined");
                }
                if (connectionStringSettingsCollection[connectionStringName] == null)
                {
                    _log.Error("There is no '" + connectionStringName + "' connection string defined");
                }
                // For an unknown name the previous check logs, then this line dereferences the
                // null entry and throws, so the exception still propagates after logging.
                if (string.IsNullOrEmpty(connectionStringSettingsCollection[connectionStringName].ConnectionString))
                {
                    _log.Error("There is no '" + connectionStringName + "' connection string");
                }

                return ConfigurationManager.ConnectionStrings[connectionStringName].ConnectionString;
            }
        }

        /// <summary>
        /// The query must return a column named Valid holding a bit. No rows leaves the result
        /// false, and a missing connection string, a failed connection or a wrong column type all
        /// become false through the catch.
        /// </summary>
        public bool IsConnectionStringValid(string connectionStringName, string query)
        {
            bool isValid = false;
            try
            {
                using (SqlDbCommand connQuery = SqlCommandFactory.CreateAutoDisposingTextCommand(query, GetConnectionString(connectionStringName)))
                {
                    // Opens synchronously, blocking the calling thread until the connection is
                    // made or fails.
                    connQuery.Connection.Open();

                    using (DbDataReader dr = connQuery.ExecuteReader())
                    {   
                        if (dr.Read())
                        {
                            isValid = (bool)dr["Valid"];
                        }
                    }
                }
                return isValid;
            }
            catch (Exception)
            {
                return false;
            }
        }

        #endregion
    }
}
