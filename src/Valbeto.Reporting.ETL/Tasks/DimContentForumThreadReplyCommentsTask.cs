/*
 * Keeps DimContent in step with the forum thread reply comments held in
 * StagingForumThreadReplyComments. UpdateQuerySql rewrites existing DimContent rows from the
 * differences table that the task named in DependsOn fills. PopulateQuerySql selects only staged
 * comments whose ContentId has no DimContent row yet. Both queries are handed to DimTask together
 * with DestinationTable and Procedure.
 */
namespace Valbeto.ReportingETL.Tasks
{
    public class DimContentForumThreadReplyCommentsTask : DimTask
    {
        /// <summary>
        /// Skips the UPDATE entirely when the differences table is empty. Rows are matched on
        /// ContentKey, so neither ContentKey nor ContentId is ever changed by this statement.
        /// </summary>
        private const string UpdateQuerySql = @"
            IF EXISTS  (SELECT 1 FROM dbo.StagingDifferences_ContentForumThreadReplyComments)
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
                FROM dbo.StagingDifferences_ContentForumThreadReplyComments differences
                WHERE differences.ContentKey = DimContent.ContentKey
            END";

        /// <summary>
        /// Content type is matched on both ContentTypeId and ParentContentTypeId, and an unmatched
        /// type gives key 0. The parent key is read from DimContent at query time, so a parent with
        /// no DimContent row yet also gets 0. The scalar subquery fails if a ContentId appears in
        /// DimContent more than once. NOT EXISTS keeps a rerun from selecting comments that are
        /// already loaded.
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
            FROM dbo.StagingForumThreadReplyComments staging
            LEFT OUTER JOIN dbo.DimContentType ct ON staging.ContentTypeId = ct.ContentTypeId AND staging.ParentContentTypeId = ct.ParentContentTypeId
            WHERE NOT EXISTS
                    (SELECT 1
                        FROM dbo.DimContent WITH (NOLOCK)
                        WHERE ContentId = staging.ContentId)";

        public DimContentForumThreadReplyCommentsTask()
            : base(new Data.SqlDataProvider())
        {
        }

        public DimContentForumThreadReplyCommentsTask(Data.SqlDataProvider dataProvider)
            : base(dataProvider)
        {
        }

        /// <inheritdoc />
        public override System.Collections.Generic.IReadOnlyCollection<string> DependsOn => new string[] { "StageDifferencesContentForumThreadReplyCommentsTask" };

        /// <inheritdoc />
        protected override string DestinationTable => "DimContent";

        /// <inheritdoc />
        protected override Data.Query UpdateQuery => new Data.Query($"{Name}-UpdateQuery", UpdateQuerySql);

        /// <inheritdoc />
        protected override Data.Query PopulateQuery => new Data.Query($"{Name}-PopulateQuery", PopulateQuerySql);

        /// <inheritdoc />
        protected override string Procedure => "DimContent_InsertFromStagingForumThreadReplyComments";

    }
}
