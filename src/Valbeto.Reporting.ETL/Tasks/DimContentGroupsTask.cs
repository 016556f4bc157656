/*
 * Adds staged groups to DimContent as self-parented content rows through a DimTask base.
 * UpdateQuery copies every tracked column from StagingDifferences_ContentGroups onto rows with the
 * same ContentKey, and skips the work when that table is empty. PopulateQuery returns only groups
 * whose ContainerId is not yet a ContentId.
 */
using System.Collections.Generic;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class DimContentGroupsTask: DimTask
    {
        public DimContentGroupsTask() : base(new SqlDataProvider())
        {

        }
        public DimContentGroupsTask(SqlDataProvider dataProvider) : base(dataProvider)
        {

        }

        private const string UpdateQuerySql =
            @"
            IF EXISTS  (SELECT 1 FROM dbo.StagingDifferences_ContentGroups)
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
                FROM dbo.StagingDifferences_ContentGroups differences
                WHERE differences.ContentKey = DimContent.ContentKey
            END";

        /// <summary>
        /// Each group uses its ContainerId as both ContentId and ParentContentId, so a group is
        /// recorded as its own parent. Subject is empty, ContentSubType is a typed NULL and
        /// ParentContentKey is 0 cast to BIGINT, so these constant columns have fixed types. The
        /// content type is matched only among DimContentType rows with the given
        /// ParentContentTypeId, with 0 when none match. The existence check reads DimContent under
        /// NOLOCK, so it can see uncommitted rows.
        /// </summary>
        private const string PopulateQuerySql =
            @"
            SELECT staging.ContainerId AS ContentId,
                   staging.ContainerId AS ParentContentId,
                   staging.[Name],
                   '' AS [Subject],
                   ISNULL(ct.ContentTypeKey, 0) AS ContentTypeKey,
                   staging.IsApproved,
                   staging.[Status],
                   staging.CreatedDateUtc,
                   CAST(NULL AS NVARCHAR(100)) AS ContentSubType,
                   CAST(0 AS BIGINT) AS ParentContentKey
            FROM dbo.StagingGroups staging
            LEFT OUTER JOIN dbo.DimContentType ct ON staging.ContainerTypeId = ct.ContentTypeId AND ct.ParentContentTypeId = '00000000-0000-0000-0000-000000000000'
            WHERE NOT EXISTS
                    (SELECT 1
                        FROM dbo.DimContent WITH (NOLOCK)
                        WHERE ContentId = staging.ContainerId)";

        public override IReadOnlyCollection<string> DependsOn => new[] { "StageDifferencesContentGroupsTask" };

        protected override string DestinationTable => "DimContent";
        protected override Query UpdateQuery => new Query($"{Name}-UpdateQuery", UpdateQuerySql);
        protected override Query PopulateQuery => new Query($"{Name}-PopulateQuery", PopulateQuerySql);
        protected override string Procedure => "DimContent_InsertFromStagingGroups";
    }
}
