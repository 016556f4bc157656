/*
 * Loads blog applications from StagingBlogs into the DimContent dimension as content rows.
 * Existing rows are overwritten from StagingDifferences_ContentBlogs by ContentKey. New rows are
 * the staged blogs whose ApplicationId is not yet a ContentId in DimContent. Both queries, the
 * destination table and a procedure name are supplied to the DimTask base.
 */
namespace Valbeto.ReportingETL.Tasks
{
    public class DimContentBlogsTask : DimTask
    {
        #region StagingDifferences - Update - Query
        /// <summary>
        /// Runs only when StagingDifferences_ContentBlogs has rows, and replaces all nine listed
        /// columns on each DimContent row whose ContentKey matches.
        /// </summary>
        private const string UpdateQuerySql = @"
            IF EXISTS  (SELECT 1 FROM dbo.StagingDifferences_ContentBlogs)
            BEGIN
                UPDATE dbo.DimContent
                SET ParentContentId = differences.ParentContentId,
                    [Name] = differences.[Name],
                    [Subject] = differences.[Subject],
                    ContentTypeKey = differences.ContentTypeKey,
                    IsApproved = differences.IsApproved,
                    [Status] = differences.[Status],
                    CreatedDateUtc = differences.CreatedDateUtc,
                    ContentSubType = differences.ContentSubType,
                    ParentContentKey = differences.ParentContentKey
                FROM dbo.StagingDifferences_ContentBlogs differences
                WHERE differences.ContentKey = DimContent.ContentKey
            END";
        #endregion

        #region StagingDifferences Populate - Query
        /// <summary>
        /// Each blog becomes its own content row: ContentId and ParentContentId both take the
        /// ApplicationId, Subject is empty, ContentSubType is NULL and ParentContentKey is 0. The
        /// content type join must match both the type id and the fixed ParentContentTypeId value,
        /// and a miss gives ContentTypeKey 0. The existence check reads DimContent WITH (NOLOCK),
        /// so it takes no shared locks.
        /// </summary>
        private const string PopulateQuerySql = @"
            SELECT staging.ApplicationId AS ContentId,
                   staging.ApplicationId AS ParentContentId,
                   staging.[Name],
                   '' AS [Subject],
                   ISNULL(ct.ContentTypeKey, 0) AS ContentTypeKey,
                   staging.IsApproved,
                   staging.[Status],
                   staging.CreatedDateUtc,
                   CAST(NULL AS NVARCHAR(100)) AS ContentSubType,
                   CAST(0 AS BIGINT) AS ParentContentKey
            FROM dbo.StagingBlogs staging
            LEFT OUTER JOIN dbo.DimContentType ct ON staging.ApplicationTypeId = ct.ContentTypeId AND ct.ParentContentTypeId = '00000000-0000-0000-0000-000000000000'
            WHERE NOT EXISTS
                    (SELECT 1
                        FROM dbo.DimContent WITH (NOLOCK)
                        WHERE ContentId = staging.ApplicationId)";
        #endregion

        #region Constructors
        public DimContentBlogsTask() : base(new Data.SqlDataProvider())
        {
        }

        public DimContentBlogsTask(Data.SqlDataProvider dataProvider) : base(dataProvider)
        {
        }
        #endregion

        public override System.Collections.Generic.IReadOnlyCollection<string> DependsOn => new[] { "StageDifferencesContentBlogsTask" };

        #region Properties
        protected override string DestinationTable => "DimContent";

        protected override Valbeto.ReportingETL.Data.Query UpdateQuery =>
            new Valbeto.ReportingETL.Data.Query(Name + "-UpdateQuery", UpdateQuerySql);

        protected override Valbeto.ReportingETL.Data.Query PopulateQuery =>
            new Valbeto.ReportingETL.Data.Query(Name + "-PopulateQuery", PopulateQuerySql);

        protected override string Procedure => "DimContent_InsertFromStagingBlogs";
        #endregion
    }
}
