/*
 * Finds ideas already in DimContent whose staged values differ from their DimContent or
 * FactContent rows. It writes full replacement rows, keyed by ContentKey, to
 * StagingDifferences_ContentIdeas for the ideas dimension and fact update queries. Both connection
 * strings point at the reporting target because only reporting tables are read.
 */
using System.Collections.Generic;

using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageDifferencesContentIdeasTask : StageDifferencesTask
    {
        /// <summary>
        /// Ideas are their own parents, so ParentContentId is the staged ContentId and
        /// ParentContentKey is the DimContent row's own ContentKey. A row whose stored parent
        /// values differ from these, such as a ParentContentKey of 0 where ContentKey is not 0, is
        /// selected and corrected. Any non-null ContentSubType counts as a difference, because NULL
        /// is always staged. Comparisons against NULL, including every fc test when no fact row
        /// exists, are unknown and never select a row on their own.
        /// </summary>
        private const string PopulateQuerySql = @"
            --DimContent FactContent StagingIdeas Differences
            SELECT c.ContentKey,
                ISNULL(a.ApplicationKey,0) AS ApplicationKey,
                ISNULL(container.ContainerKey, 0) AS ContainerKey,
                staging.ContentId AS ParentContentId,
                staging.[Name] AS [Name],
                staging.[Subject] AS [Subject],
                ISNULL(ct.ContentTypeKey, 0) AS ContentTypeKey,
                staging.IsApproved,
                staging.[Status],
                staging.CreatedDateUtc,
                ISNULL(du.UserKey, 0) AS CreatedUserKey,
                CAST(NULL AS NVARCHAR(100)) AS ContentSubType,
                c.ContentKey AS ParentContentKey
            FROM dbo.StagingIdeas staging
            INNER JOIN dbo.DimContent c ON staging.ContentId = c.ContentId
            LEFT OUTER JOIN dbo.FactContent fc ON c.ContentKey = fc.ContentKey
            LEFT OUTER JOIN dbo.DimContentType ct ON staging.ContentTypeId = ct.ContentTypeId AND ct.ParentContentTypeId = '00000000-0000-0000-0000-000000000000'
            LEFT OUTER JOIN dbo.DimApplication a ON staging.ApplicationId = a.ApplicationId
            LEFT OUTER JOIN dbo.DimContainer container ON staging.ContainerId = container.ContainerId
            LEFT OUTER JOIN dbo.DimUser du ON staging.CreatedUserId = du.MembershipId
            WHERE c.ParentContentId      <>    staging.ContentId
                OR c.[Name]              <>    staging.[Name]
                OR c.[Subject]           <>    staging.[Subject]
                OR c.ContentTypeKey      <>    ISNULL(ct.ContentTypeKey, 0)
                OR c.IsApproved          <>    staging.IsApproved
                OR c.[Status]            <>    staging.[Status]
                OR c.CreatedDateUtc      <>    staging.CreatedDateUtc
                OR c.ContentSubType      IS NOT NULL
                OR c.ParentContentKey    <>    c.ContentKey
                OR fc.ContainerKey       <>    ISNULL(container.ContainerKey, 0)
                OR fc.ApplicationKey     <>    ISNULL(a.ApplicationKey, 0)
                OR fc.CreatedUserKey     <>    ISNULL(du.UserKey, 0)
                OR fc.CreatedDateUtc     <>    staging.CreatedDateUtc";

        public StageDifferencesContentIdeasTask() : base(new SqlDataProvider())
        {
        }

        public StageDifferencesContentIdeasTask(SqlDataProvider dataProvider) : base(dataProvider)
        {
        }

        /// <summary>
        /// Runs after the dimensions it resolves keys from and after StageIdeasTask fills
        /// StagingIdeas.
        /// </summary>
        public override IReadOnlyCollection<string> DependsOn => new[]
        {
            "DimContainerGroupsTask", "DimUsersTask", "DimApplicationIdeationsTask", "StageIdeasTask", "DimContentTypesTask"
        };

        protected override string DestinationTable => "StagingDifferences_ContentIdeas";

        protected override string[] KeyColumns => new[] {"ContentKey"};

        protected override string TargetConnectionString => ReportingETLConfiguration.TargetConnectionString;

        protected override string SourceConnectionString => ReportingETLConfiguration.TargetConnectionString;

        protected override Query PopulateQuery => new Query(Name + "-PopulateQuery", PopulateQuerySql);
    }
}
