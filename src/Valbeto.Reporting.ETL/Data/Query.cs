/*
 * Holds a query's name, used in logs, its SQL text and the parameters that SqlDataProvider
 * attaches to the command it runs.
 */
using System.Collections.Generic;
using System.Data.SqlClient;

namespace Valbeto.ReportingETL.Data
{
    /// <summary>
    /// A named SQL statement and its parameters.
    /// </summary>
    public class Query
    {
        #region Constructor
        public Query(string name, string sql, List<SqlParameter> parameters = null)
        {
            Name = name;
            Sql = sql;
            // A null list becomes an empty one, so Parameters is never null.
            Parameters = parameters ?? new List<SqlParameter>();
        }
        #endregion

        #region Properties
        public string Name { get; }

        public string Sql { get; }

        public List<SqlParameter> Parameters { get; }
        #endregion
    }
}
