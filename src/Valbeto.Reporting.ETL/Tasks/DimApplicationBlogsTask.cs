/*
 * Loads blog applications from StagingBlogs into the DimApplication dimension. The update query
 * overwrites existing dimension rows from StagingDifferences_ApplicationBlogs, matched on
 * ApplicationKey. The populate query picks out staged blogs whose ApplicationId is not yet in
 * DimApplication. Both queries, the destination table and a procedure name are handed to the
 * DimTask base.
 */
namespace Valbeto.ReportingETL.Tasks
{
    public class DimApplicationBlogsTask : DimTask
    {
        #region StagingDifferences - Update - Query
        /// <summary>
        /// The IF EXISTS guard skips the UPDATE when the differences table is empty. When it has
        /// rows, only Name, ApplicationTypeKey, CreatedDateUtc and Status are overwritten, so every
        /// other DimApplication column keeps its value.
        /// </summary>
        private const string UpdateQuerySql = @"
            IF EXISTS  (SELECT 1 FROM dbo.StagingDifferences_ApplicationBlogs)
            BEGIN
                UPDATE dbo.DimApplication
                SET [Name]                 =    differences.[Name],
                    ApplicationTypeKey     =    differences.ApplicationTypeKey,
                    CreatedDateUtc         =    differences.CreatedDateUtc,
                    [Status]               =    differences.[Status]
                FROM dbo.StagingDifferences_ApplicationBlogs differences
                WHERE differences.ApplicationKey = DimApplication.ApplicationKey
            END";
        #endregion

        #region StagingDifferences Populate - Query
        /// <summary>
        /// A staged blog whose ApplicationTypeId has no DimApplicationType match still passes the
        /// LEFT join, with ApplicationTypeKey 0 instead of NULL.
        /// </summary>
        private const string PopulateQuerySql = @"
            SELECT staging.ApplicationId,
                   staging.[Name],
                   ISNULL(dat.ApplicationTypeKey, 0) AS ApplicationTypeKey,
                   staging.CreatedDateUtc,
                   staging.[Status]
            FROM dbo.StagingBlogs staging
            LEFT OUTER JOIN dbo.DimApplicationType dat ON staging.ApplicationTypeId = dat.ApplicationTypeId
            WHERE  NOT EXISTS
                        (SELECT 1
                         FROM dbo.DimApplication
                         WHERE staging.ApplicationId = ApplicationId)";
        #endregion

        #region Constructors
        public DimApplicationBlogsTask() : base(new Data.SqlDataProvider())
        {
        }

        public DimApplicationBlogsTask(Data.SqlDataProvider dataProvider) : base(dataProvider)
        {
        }
        #endregion

        public override System.Collections.Generic.IReadOnlyCollection<string> DependsOn => new[] { "StageDifferencesApplicationBlogsTask" };

        #region Properties
        protected override string DestinationTable => "DimApplication";

        protected override Valbeto.ReportingETL.Data.Query UpdateQuery =>
            new Valbeto.ReportingETL.Data.Query(Name + "-UpdateQuery", UpdateQuerySql);

        protected override Valbeto.ReportingETL.Data.Query PopulateQuery =>
            new Valbeto.ReportingETL.Data.Query(Name + "-PopulateQuery", PopulateQuerySql);

        protected override string Procedure => "DimApplication_InsertFromStagingBlogs";
        #endregion
    }
}
