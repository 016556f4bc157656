/*
 * Declares the DimContent load for forum thread replies as SQL and names handed to the DimTask
 * base. It supplies an update that copies changed columns from
 * StagingDifferences_ContentForumThreadReplies onto matching DimContent rows, a select of staged
 * replies not yet in DimContent, and the insert procedure name. It runs only after the differences
 * staging task named in DependsOn, which fills the table the update reads.
 */
using System.Collections.Generic;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class DimContentForumThreadRepliesTask : DimTask
    {
        /// <summary>
        /// Does nothing when the differences table is empty. Otherwise every listed column of each
        /// DimContent row that shares a ContentKey with a difference row is overwritten, including
        /// ParentContentKey.
        /// </summary>
        private const string UpdateQuerySql = @"
            IF EXISTS  (SELECT 1 FROM dbo.StagingDifferences_ContentForumThreadReplies)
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
                FROM dbo.StagingDifferences_ContentForumThreadReplies differences
                WHERE differences.ContentKey = DimContent.ContentKey
            END";

        /// <summary>
        /// Only replies whose ContentId is absent from DimContent are returned, so a rerun adds no
        /// duplicates. A missing content type gives ContentTypeKey 0, a parent thread not yet in
        /// DimContent gives ParentContentKey 0, and ContentSubType is always NULL.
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
                   CAST(NULL AS NVARCHAR(100)) AS ContentSubType,
                   ISNULL((SELECT ContentKey FROM dbo.DimContent WITH (NOLOCK) WHERE ContentId = staging.ParentContentId), 0) AS ParentContentKey
            FROM dbo.StagingForumThreadReplies staging
            LEFT OUTER JOIN dbo.DimContentType ct ON staging.ContentTypeId = ct.ContentTypeId AND ct.ParentContentTypeId = '00000000-0000-0000-0000-000000000000'
            WHERE NOT EXISTS
                    (SELECT 1
                        FROM dbo.DimContent WITH (NOLOCK)
                        WHERE ContentId = staging.ContentId)";

        /// <summary>
        /// Builds its own SqlDataProvider; the other constructor takes one from the caller.
        /// </summary>
        public DimContentForumThreadRepliesTask() : base(new SqlDataProvider())
        {
        }

        public DimContentForumThreadRepliesTask(SqlDataProvider dataProvider) : base(dataProvider)
        {
        }

        /// <summary>
        /// Returns a new array on each read.
        /// </summary>
        public override IReadOnlyCollection<string> DependsOn => new[]
        {
            "StageDifferencesContentForumThreadRepliesTask"
        };

        protected override string DestinationTable => "DimContent";

        /// <summary>
        /// The query name is the task Name with a suffix, so each query can be told apart by name.
        /// </summary>
        protected override Query UpdateQuery => new Query(Name + "-UpdateQuery", UpdateQuerySql);

        protected override Query PopulateQuery => new Query(Name + "-PopulateQuery", PopulateQuerySql);

        protected override string Procedure => "DimContent_InsertFromStagingForumThreadReplies";
    }
}
