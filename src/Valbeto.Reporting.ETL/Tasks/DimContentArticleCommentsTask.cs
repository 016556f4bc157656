/*
 * Loads article comments from StagingArticleComments into the DimContent dimension table. The
 * populate query picks staged comments that have no DimContent row yet and resolves their content
 * type and parent article keys. The update query overwrites existing DimContent rows from
 * StagingDifferences_ContentArticleComments, matched on ContentKey. Both queries and the stored
 * procedure name are handed to the DimTask base class, which runs them.
 */
using System.Collections.Generic;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class DimContentArticleCommentsTask : DimTask
    {
        public DimContentArticleCommentsTask()
            : base(new SqlDataProvider())
        {
        }

        public DimContentArticleCommentsTask(SqlDataProvider dataProvider)
            : base(dataProvider)
        {
        }

        /// <summary>
        /// A new array is returned on each read, so no caller can change a list that another caller
        /// also holds.
        /// </summary>
        public override IReadOnlyCollection<string> DependsOn => new[] { "StageDifferencesContentArticleCommentsTask" };

        protected override string DestinationTable => "DimContent";

        /// <summary>
        /// The IF EXISTS guard skips the UPDATE when the differences table is empty. Otherwise,
        /// each DimContent row whose ContentKey appears there has all nine descriptive columns
        /// replaced, ParentContentKey included.
        /// </summary>
        private const string UpdateQuerySql = @"
            IF EXISTS  (SELECT 1 FROM dbo.StagingDifferences_ContentArticleComments)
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
                FROM dbo.StagingDifferences_ContentArticleComments differences
                WHERE differences.ContentKey = DimContent.ContentKey
            END";

        protected override Query UpdateQuery => new Query(Name + "-UpdateQuery", UpdateQuerySql);
        
        /// <summary>
        /// ContentTypeKey becomes 0 when no DimContentType row matches both the staged type and the
        /// staged parent type. ParentContentKey looks up the parent article's DimContent row and is
        /// 0 if that article has no row yet. The scalar subquery raises an error if more than one
        /// DimContent row shares a ContentId. NOT EXISTS, read under NOLOCK, keeps comments that
        /// are already in DimContent from being selected again.
        /// </summary>
        private const string PopulateQuerySql = @"
            SELECT staging.ContentId AS ContentId,
                   staging.ParentContentId,
                   staging.[Name],
                   staging.[Subject],
                   ISNULL(ct.ContentTypeKey, 0) AS ContentTypeKey,
                   staging.IsApproved,
                   staging.[Status],
                   staging.CreatedDateUtc,
                   staging.ContentSubType,
                   ISNULL((SELECT ContentKey FROM dbo.DimContent WHERE ContentId = staging.ParentContentId), 0) AS ParentContentKey
            FROM dbo.StagingArticleComments staging
            LEFT OUTER JOIN dbo.DimContentType ct ON staging.ContentTypeId = ct.ContentTypeId AND staging.ParentContentTypeId = ct.ParentContentTypeId
            WHERE NOT EXISTS
                    (SELECT 1
                        FROM dbo.DimContent WITH (NOLOCK)
                        WHERE ContentId = staging.ContentId)";

        protected override Query PopulateQuery => new Query(Name + "-PopulateQuery", PopulateQuerySql);

        protected override string Procedure => "DimContent_InsertFromStagingArticleComments";
    }
}
