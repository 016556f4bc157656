namespace Valbeto.ReportingETL.Data
{
    /// <summary>
    /// Looks up and checks the connection strings of the application configuration file.
    /// </summary>
    public interface IConnectionStringService
    {
        /// <summary>
        /// Each member takes the configured name of a connection string, not the string itself.
        /// </summary>
        bool DoesConnectionStringExist(string connectionStringName);

        string GetConnectionString(string connectionStringName);

        bool IsConnectionStringValid(string connectionStringName, string query);
    }
}
