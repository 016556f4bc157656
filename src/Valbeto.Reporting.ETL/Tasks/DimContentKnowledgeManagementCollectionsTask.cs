/*
 * Does the same for DimContent, treating each knowledge-management collection as a content item.
 * UpdateQuery copies changed columns from the content differences table onto rows matched by
 * ContentKey. PopulateQuery selects collections whose ApplicationId is not yet a ContentId, and
 * those rows feed the procedure named by Procedure. The task runs after the differences-staging
 * task in DependsOn.
 */
using System.Collections.Generic;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class DimContentKnowledgeManagementCollectionsTask : DimTask
    {
        #region SQL queries
        /// <summary>
        /// An empty differences table causes no update. For a matched row, every listed column is
        /// overwritten from the differences row, including ParentContentKey.
        /// </summary>
        private const string UpdateQuerySql = @"
            IF EXISTS  (SELECT 1 FROM dbo.StagingDifferences_ContentKnowledgeManagementCollections)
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
                FROM dbo.StagingDifferences_ContentKnowledgeManagementCollections differences
                WHERE differences.ContentKey = DimContent.ContentKey
            END";

        /// <summary>
        /// The collection's ApplicationId serves as both ContentId and ParentContentId, so a
        /// collection is its own parent. Constant columns are cast so the result set carries typed
        /// values: an empty Subject, a NULL NVARCHAR(100) ContentSubType and a BIGINT
        /// ParentContentKey of 0. The content type join also requires a fixed ParentContentTypeId,
        /// and ContentTypeKey falls back to 0 when nothing matches. The existence check reads
        /// DimContent WITH (NOLOCK), so it does not wait on locks held by concurrent writers.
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
            FROM dbo.StagingKnowledgeManagementCollections staging
            LEFT OUTER JOIN dbo.DimContentType ct ON staging.ApplicationTypeId = ct.ContentTypeId AND ct.ParentContentTypeId = '00000000-0000-0000-0000-000000000000'
            WHERE NOT EXISTS
                    (SELECT 1
                        FROM dbo.DimContent WITH (NOLOCK)
                        WHERE ContentId = staging.ApplicationId)";
        #endregion

        public DimContentKnowledgeManagementCollectionsTask() : base(new Data.SqlDataProvider()) { }

        public DimContentKnowledgeManagementCollectionsTask(Data.SqlDataProvider dataProvider) : base(dataProvider) { }

        public override IReadOnlyCollection<string> DependsOn
        {
            get { return new[] { "StageDifferencesContentKnowledgeManagementCollectionsTask" }; }
        }

        protected override string DestinationTable
        {
            get { return "DimContent"; }
        }

        protected override Query UpdateQuery
        {
            get { return new Query(Name + "-UpdateQuery", UpdateQuerySql); }
        }

        protected override Query PopulateQuery
        {
            get { return new Query(Name + "-PopulateQuery", PopulateQuerySql); }
        }

        protected override string Procedure
        {
            get { return "DimContent_InsertFromStagingKnowledgeManagementCollections"; }
        }
    }
}
