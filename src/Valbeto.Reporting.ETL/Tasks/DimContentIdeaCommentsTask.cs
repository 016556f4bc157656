/*
 * Loads idea-comment rows into DimContent. PopulateQuerySql selects staged comments whose
 * ContentId is not yet in DimContent and resolves their content type key and their parent's
 * ContentKey. UpdateQuerySql copies changed attribute values from
 * StagingDifferences_ContentIdeaComments onto existing DimContent rows, matched by ContentKey. The
 * queries, the destination table and the insert procedure name are handed to the DimTask base,
 * which decides when each runs. DependsOn names the task whose DestinationTable is that
 * differences table.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class DimContentIdeaCommentsTask : DimTask
    {
        /// <summary>
        /// The IF EXISTS guard skips the UPDATE entirely when the differences table is empty.
        /// Otherwise each differences row overwrites all nine listed columns of the DimContent row
        /// with the same ContentKey.
        /// </summary>
        private const string UpdateQuerySql = @"
            IF EXISTS  (SELECT 1 FROM dbo.StagingDifferences_ContentIdeaComments)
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
                FROM dbo.StagingDifferences_ContentIdeaComments differences
                WHERE differences.ContentKey = DimContent.ContentKey
            END";

        /// <summary>
        /// Unmatched lookups become 0. A comment whose ContentTypeId and ParentContentTypeId pair
        /// has no DimContentType row gets ContentTypeKey 0, and a comment whose parent is not yet
        /// in DimContent gets ParentContentKey 0. The NOT EXISTS filter, read WITH NOLOCK, returns
        /// no row for a ContentId already in DimContent, so rerunning on the same staging data
        /// selects nothing new.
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
            FROM dbo.StagingIdeaComments staging
            LEFT OUTER JOIN dbo.DimContentType ct ON staging.ContentTypeId = ct.ContentTypeId AND staging.ParentContentTypeId = ct.ParentContentTypeId
            WHERE NOT EXISTS
                    (SELECT 1
                        FROM dbo.DimContent WITH (NOLOCK)
                        WHERE ContentId = staging.ContentId)";

        public DimContentIdeaCommentsTask() : base(new SqlDataProvider())
        {
        }

        public DimContentIdeaCommentsTask(SqlDataProvider dataProvider) : base(dataProvider)
        {
        }

        public override IReadOnlyCollection<string> DependsOn => new[]
                                                                  {
                                                                      "StageDifferencesContentIdeaCommentsTask"
                                                           };

        protected override string DestinationTable => "DimContent";

        protected override Query UpdateQuery => new Query(Name + "-UpdateQuery", UpdateQuerySql);

        protected override Query PopulateQuery => new Query(Name + "-PopulateQuery", PopulateQuerySql);

        protected override string Procedure => "DimContent_InsertFromStagingIdeaComments";
    }
}
