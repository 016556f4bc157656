/*
 * Finds forum thread replies already in DimContent whose staged values no longer match DimContent
 * or FactContent. It writes their full recomputed rows, keyed by ContentKey, to
 * StagingDifferences_ContentForumThreadReplies, which both the dimension and the fact update
 * queries for replies read. Source and target are both the reporting connection, because the query
 * reads only reporting tables.
 */
using System.Collections.Generic;

using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageDifferencesContentForumThreadRepliesTask : StageDifferencesTask
    {
        /// <summary>
        /// A row is picked when any compared column differs. A &lt;&gt; test against NULL is
        /// unknown rather than true, so a value that changes to or from NULL does not select the
        /// row through that test. When no FactContent row exists, every fc test is unknown and only
        /// DimContent differences can select the row. ContentSubType is always staged as NULL, so
        /// any stored non-null value counts as a change. The parent key comes from a second
        /// DimContent join and falls back to 0.
        /// </summary>
        private const string PopulateQuerySql = @"
            --DimContent FactContent StagingForumThreadReplies Differences
            SELECT c.ContentKey,
                ISNULL(a.ApplicationKey,0) AS ApplicationKey,
                ISNULL(container.ContainerKey, 0) AS ContainerKey,
                staging.ParentContentId,
                staging.[Name] AS [Name],
                staging.[Subject] AS [Subject],
                ISNULL(ct.ContentTypeKey, 0) AS ContentTypeKey,
                staging.IsApproved,
                staging.[Status],
                staging.CreatedDateUtc,
                ISNULL(du.UserKey, 0) AS CreatedUserKey,
                CAST(NULL AS NVARCHAR(100)) AS ContentSubType,
                ISNULL(pc.ContentKey,0) AS ParentContentKey
            FROM dbo.StagingForumThreadReplies staging
            INNER JOIN dbo.DimContent c ON staging.ContentId = c.ContentId
            LEFT OUTER JOIN dbo.FactContent fc ON c.ContentKey = fc.ContentKey
            LEFT OUTER JOIN dbo.DimContentType ct ON staging.ContentTypeId = ct.ContentTypeId AND ct.ParentContentTypeId = '00000000-0000-0000-0000-000000000000'
            LEFT OUTER JOIN dbo.DimApplication a ON staging.ApplicationId = a.ApplicationId
            LEFT OUTER JOIN dbo.DimContainer container ON staging.ContainerId = container.ContainerId
            LEFT OUTER JOIN dbo.DimUser du ON staging.CreatedUserId = du.MembershipId
            LEFT OUTER JOIN dbo.DimContent pc ON staging.ParentContentId = pc.ContentId
            WHERE c.ParentContentId      <>    staging.ParentContentId
                OR c.[Name]              <>    staging.[Name]
                OR c.[Subject]           <>    staging.[Subject]
                OR c.ContentTypeKey      <>    ISNULL(ct.ContentTypeKey, 0)
                OR c.IsApproved          <>    staging.IsApproved
                OR c.[Status]            <>    staging.[Status]
                OR c.CreatedDateUtc      <>    staging.CreatedDateUtc
                OR c.ContentSubType      IS NOT NULL
                OR c.ParentContentKey    <>    ISNULL(pc.ContentKey, 0)
                OR fc.ContainerKey       <>    ISNULL(container.ContainerKey, 0)
                OR fc.ApplicationKey     <>    ISNULL(a.ApplicationKey, 0)
                OR fc.CreatedUserKey     <>    ISNULL(du.UserKey, 0)
                OR fc.CreatedDateUtc     <>    staging.CreatedDateUtc";

        public StageDifferencesContentForumThreadRepliesTask() : base(new SqlDataProvider())
        {
        }

        public StageDifferencesContentForumThreadRepliesTask(SqlDataProvider dataProvider) : base(dataProvider)
        {
        }

        /// <summary>
        /// Waits for the dimensions it looks up, the parent thread content, the reply staging and
        /// the delete staging task.
        /// </summary>
        public override IReadOnlyCollection<string> DependsOn => new[]
        {
            "DimContainerGroupsTask", "DimUsersTask", "DimApplicationForumsTask", "DimContentForumThreadsTask", "StageForumThreadRepliesTask", 
            "StageDeleteContentForumThreadRepliesTask", "DimContentTypesTask"
        };

        protected override string DestinationTable => "StagingDifferences_ContentForumThreadReplies";

        protected override string[] KeyColumns => new[] {"ContentKey"};

        protected override string TargetConnectionString => ReportingETLConfiguration.TargetConnectionString;

        protected override string SourceConnectionString => ReportingETLConfiguration.TargetConnectionString;

        protected override Query PopulateQuery => new Query(Name + "-PopulateQuery", PopulateQuerySql);
    }
}
