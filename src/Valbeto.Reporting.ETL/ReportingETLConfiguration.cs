using System.Collections.Specialized;
using System.Configuration;
using System.Reflection;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL
{
    /// <summary>
    /// Configuration helper
    /// </summary>
    public static class ReportingETLConfiguration
    {
        private static readonly IConnectionStringService _connectionStringService;
        private static NameValueCollection _logFileSettings;

        static ReportingETLConfiguration()
        {
            _connectionStringService = new ConnectionStringService();
            // The logFileSettings section must be present: the log-file getters index it directly.
            _logFileSettings = ConfigurationManager.GetSection("logFileSettings") as NameValueCollection;
        }

        /// <summary>
        /// Gets the current assembly version
        /// </summary>
        public static System.Version ProductVersion
        {
            get
            {
                return Assembly.GetExecutingAssembly().GetName().Version;
            }
        }


        /// <summary>
        /// These are connection string names looked up in configuration, not connection strings
        /// themselves.
        /// </summary>
        public const string DefaultSourceETLConnectionString = "SiteSqlServer";
        public const string DefaultTargetETLConnectionString = "Reporting";

        /// <summary>
        /// Each probe returns one bit column named Valid. The source probe checks that a known
        /// stored procedure exists and the target probe checks for a known table, so a connection
        /// to the wrong database fails the test.
        /// </summary>
        private const string DefaultSourceETLConnectionStringTest = "IF OBJECT_ID(N'dbo.ta_Staging_FactContentView_Get', N'P') IS NOT NULL SELECT CAST(1 AS BIT) AS Valid ELSE SELECT CAST(0 AS BIT) AS Valid";
        private const string DefaultTargetETLConnectionStringTest = "IF OBJECT_ID(N'dbo.ReportingSchemaVersion', N'U') IS NOT NULL SELECT CAST(1 AS BIT) AS Valid ELSE SELECT CAST(0 AS BIT) AS Valid";

        /// <summary>
        /// Gets the defined community source database connection string
        /// </summary>
        public static string SourceConnectionString
        {
            get{ return _connectionStringService.GetConnectionString(DefaultSourceETLConnectionString); } 
        }

        /// <summary>
        /// Gets whether the defined source connection string exists in the application configuration file
        /// </summary>
        public static bool DoesSourceConnectionStringExist
        {
            get { return _connectionStringService.DoesConnectionStringExist(DefaultSourceETLConnectionString); }
        }

        /// <summary>
        /// Gets whether the community source connection string is valid when tested
        /// </summary>
        public static bool IsSourceConnectionStringValid 
        {
            get { return _connectionStringService.IsConnectionStringValid(DefaultSourceETLConnectionString, DefaultSourceETLConnectionStringTest);  }
        }

        /// <summary>
        /// Gets the defined destination reporting database connection string
        /// </summary>
        public static string TargetConnectionString
        {
            get { return _connectionStringService.GetConnectionString(DefaultTargetETLConnectionString); }
        }

        /// <summary>
        /// Gets whether the defined target reporting connection string exists in the application configuration file
        /// </summary>
        public static bool DoesTargetConnectionStringExist
        {
            get { return _connectionStringService.DoesConnectionStringExist(DefaultTargetETLConnectionString); }
        }

        /// <summary>
        /// Gets whether the target reporting connection string is valid when tested
        /// </summary>
        public static bool IsTargetConnectionStringValid
        {
            get { return _connectionStringService.IsConnectionStringValid(DefaultTargetETLConnectionString, DefaultTargetETLConnectionStringTest); }
        }

        public static int GetBatchSize()
        {
            int batchSize;

            // TryParse sets the out value to 0 on failure, so a missing or non-numeric setting
            // yields 0.
            int.TryParse(ConfigurationManager.AppSettings["BulkSqlCopyBatchSize"], out batchSize);

            return batchSize;
        }

        public static int GetLogFilesMaxToKeep()
        {
            var maxFilesToKeep = 0;

            // Missing or unparsable yields 0, which makes log cleanup keep no files by count.
            int.TryParse(_logFileSettings["MaxFilesToKeep"], out maxFilesToKeep);

            return maxFilesToKeep;
        }

        public static int GetLogFilesMaxDaysToKeep()
        {
            var maxDaysToKeep = 0;

            // Missing or unparsable yields 0, which puts the cleanup cutoff at the current time.
            int.TryParse(_logFileSettings["MaxDaysToKeep"], out maxDaysToKeep);

            return maxDaysToKeep;
        }
    }
}
