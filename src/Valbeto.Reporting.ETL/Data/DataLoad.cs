namespace Valbeto.ReportingETL.Data
{
    /// <summary>
    /// Takes a source and target connection string and sql data query.  
    /// The DataReader of the SourceData query is passed to the BulkLoad method
    /// and the Load method inserts into the target table.
    /// </summary>
    public class DataLoad
    {        
        #region Constructor
        public DataLoad(Query query, string destination, string sourceConnectionString, string targetConnectionString)
        {
            Query = query;
            Destination = destination;

            SourceConnectionString = sourceConnectionString;
            TargetConnectionString = targetConnectionString;
        }

        /// <summary>
        /// This is the same as the four-argument constructor, plus Procedure; the other one leaves
        /// Procedure null.
        /// </summary>
        public DataLoad(Query query, string destination, string sourceConnectionString, string targetConnectionString, string procedure)
        {
            Query = query;
            Destination = destination;

            SourceConnectionString = sourceConnectionString;
            TargetConnectionString = targetConnectionString;

            Procedure = procedure;
        }
        #endregion

        #region Properties
        public string SourceConnectionString { get; set; }
        public string TargetConnectionString { get; set; }

        public Query Query { get; set; }

        public string Procedure { get; set; }

        public string Destination { get; set; }

        /// <summary>
        /// Neither constructor sets these counts, so they start at zero until the load updates
        /// them.
        /// </summary>
        public int TotalRowsInserted { get; set; }

        public int TotalRowsWithErrors { get; set; }

        #endregion
    }
}
