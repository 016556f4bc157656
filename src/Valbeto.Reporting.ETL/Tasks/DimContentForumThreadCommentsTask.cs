/*
 * Loads forum thread comments from the staging table into the DimContent dimension. The populate
 * query selects rows whose ContentId is not yet there, and the update query rewrites comments
 * already present that the stage-differences task flagged. The named procedure and destination
 * table are handed to the DimTask base alongside these queries, and DependsOn names the
 * differences task so that its table is filled before this one runs.
 */
using System.Collections.Generic;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class DimContentForumThreadCommentsTask : DimTask
    {
        public DimContentForumThreadCommentsTask()
            : base(new SqlDataProvider())
        {
        }

        public DimContentForumThreadCommentsTask(SqlDataProvider dataProvider)
            : base(dataProvider)
        {
        }

        /// <summary>
        /// The name must match the class name of the task it refers to, here
        /// StageDifferencesContentForumThreadCommentsTask.
        /// </summary>
        public override IReadOnlyCollection<string> DependsOn
        {
            get { return new[]
                         {
                             "StageDifferencesContentForumThreadCommentsTask"
                         }; }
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
            get { return "DimContent_InsertFromStagingForumThreadComments"; }
        }

        /// <summary>
        /// The IF EXISTS guard skips the UPDATE entirely when the differences table is empty; rows
        /// are matched by ContentKey, so only comments already in DimContent change.
        /// </summary>
        private const string UpdateQuerySql =
                @"
            IF EXISTS  (SELECT 1 FROM dbo.StagingDifferences_ContentForumThreadComments)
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
                FROM dbo.StagingDifferences_ContentForumThreadComments differences
                WHERE differences.ContentKey = DimContent.ContentKey
            END";

        /// <summary>
        /// ContentTypeKey falls back to 0 when no DimContentType row matches both type ids, and
        /// ParentContentKey falls back to 0 when no DimContent row holds the parent's ContentId.
        /// The NOT EXISTS filter keeps a rerun from selecting comments already inserted.
        /// </summary>
        private const string PopulateQuerySql =
               @"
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
            FROM dbo.StagingForumThreadComments staging
            LEFT OUTER JOIN dbo.DimContentType ct ON staging.ContentTypeId = ct.ContentTypeId AND staging.ParentContentTypeId = ct.ParentContentTypeId
            WHERE NOT EXISTS
                    (SELECT 1
                        FROM dbo.DimContent WITH (NOLOCK)
                        WHERE ContentId = staging.ContentId)";
    }
}
