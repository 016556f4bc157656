/*
 * Loads general staged content into dbo.DimContent. Changed rows found in
 * dbo.StagingDifferences_Content are copied onto matching ContentKeys by the update query. Staging
 * rows without a DimContent entry are selected for the insert procedure. The DimTask base receives
 * the SQL and the procedure name through overridden properties.
 */
using System.Collections.Generic;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class DimContentTask : DimTask
    {
        /// <summary>
        /// Nothing is updated when StagingDifferences_Content is empty. Rows are joined on
        /// ContentKey, which StageDifferencesContentTask takes from existing DimContent rows, so
        /// every differences row points at a loaded dimension row.
        /// </summary>
        private const string UpdateQuerySql = @"
            IF EXISTS(SELECT 1 FROM dbo.StagingDifferences_Content)
            BEGIN
                UPDATE dbo.DimContent
                SET [Name]                      =    differences.[Name],
                    [Subject]                   =    differences.[Subject],
                    ContentTypeKey              =    differences.ContentTypeKey,
                    CreatedDateUtc              =    differences.CreatedDateUtc,
                    [Status]                    =    differences.[Status],
                    IsApproved                  =    differences.IsApproved,
                    ContentSubType              =    differences.ContentSubType,
                    ParentContentId             =    differences.ParentContentId,
                    ParentContentKey            =    differences.ParentContentKey
                FROM dbo.StagingDifferences_Content differences
                WHERE differences.ContentKey = DimContent.ContentKey
            END";

        /// <summary>
        /// Staging rows flagged with HasError are skipped. The content type must match on both
        /// ContentTypeId and ParentContentTypeId, or ContentTypeKey becomes 0. ParentContentKey
        /// starts at 0 for every inserted row. Rows come back in ascending staging Id order.
        /// </summary>
        private const string PopulateQuerySql = @"
            SELECT  staging.ContentId,
                    staging.ContentId AS ParentContentId,
                    staging.[Name],
                    staging.[Subject],
                    ISNULL(ct.ContentTypeKey, 0) AS ContentTypeKey,
                    staging.CreatedDateUtc,
                    staging.IsApproved,
                    staging.[Status],
                    staging.ContentSubType,
                    CAST(0 AS BIGINT) AS ParentContentKey
            FROM     dbo.StagingContent staging
            LEFT OUTER JOIN dbo.DimContentType ct ON staging.ContentTypeId = ct.ContentTypeId AND staging.ParentContentTypeId = ct.ParentContentTypeId
            WHERE   HasError = 0
                AND NOT EXISTS
                        (SELECT  1
                         FROM dbo.DimContent WITH (NOLOCK)
                         WHERE staging.ContentId = ContentId)
            ORDER BY Id ASC";

        public DimContentTask() : this(new SqlDataProvider())
        {
        }

        public DimContentTask(SqlDataProvider dataProvider) : base(dataProvider)
        {
        }

        /// <summary>
        /// Lists StageDifferencesContentTask, whose output table the update query reads.
        /// </summary>
        public override IReadOnlyCollection<string> DependsOn => new[] { "StageDifferencesContentTask" };

        protected override string DestinationTable => "DimContent";

        protected override Query UpdateQuery => new Query(Name + "-UpdateQuery", UpdateQuerySql);

        protected override Query PopulateQuery => new Query(Name + "-PopulateQuery", PopulateQuerySql);

        /// <summary>
        /// Stored procedure that receives the rows selected by PopulateQuery.
        /// </summary>
        protected override string Procedure => "DimContent_InsertFromStagingContent";
    }
}
