/*
 * Compares staged content with existing DimContent and FactContent rows and writes every changed
 * row to StagingDifferences_Content, keyed by ContentKey. DimContentTask and FactContentTask read
 * that table in their update queries. Both connection strings point at the target database, so the
 * comparison runs entirely there.
 */
using System.Collections.Generic;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageDifferencesContentTask : StageDifferencesTask
    {
        /// <summary>
        /// The INNER join limits output to content already in DimContent. When no FactContent row
        /// exists, the fContent comparisons yield NULL and only dimension columns can mark a row.
        /// Only ContentSubType is compared through ISNULL, so a NULL on one side of the other plain
        /// comparisons does not mark a row by itself. ParentContentKey comes from looking up
        /// staging.ParentContentId in DimContent, or 0. The ParentContentId output takes
        /// staging.ContentId, as DimContentTask's insert does.
        /// </summary>
        private const string PopulateQuerySql = @"
            --DimContent FactContent StagingContent Differences
            SELECT  dContent.ContentKey,
                    staging.ContentId AS ParentContentId,
                    ISNULL(dApplication.ApplicationKey, 0) AS ApplicationKey,
                    ISNULL(dContainer.ContainerKey, 0) AS ContainerKey,
                    staging.[Name],
                    staging.[Subject],
                    ISNULL(ct.ContentTypeKey, 0) AS ContentTypeKey,
                    ISNULL(du.UserKey, 0) AS CreatedUserKey,
                    staging.CreatedDateUtc,
                    staging.IsApproved,
                    staging.[Status],
                    staging.ContentSubType,
                    ISNULL(dContent2.ContentKey, 0) AS ParentContentKey
            FROM dbo.StagingContent staging
            INNER JOIN dbo.DimContent dContent ON staging.ContentId = dContent.ContentId
            LEFT OUTER JOIN dbo.FactContent fContent ON dContent.ContentKey = fContent.ContentKey
            LEFT OUTER JOIN dbo.DimContent dContent2 ON staging.ParentContentId = dContent2.ContentId
            LEFT OUTER JOIN dbo.DimApplication dApplication ON staging.ApplicationId = dApplication.ApplicationId
            LEFT OUTER JOIN dbo.DimContainer dContainer ON staging.ContainerId = dContainer.ContainerId
            LEFT OUTER JOIN dbo.DimContentType ct ON staging.ContentTypeId = ct.ContentTypeId AND staging.ParentContentTypeId = ct.ParentContentTypeId
            LEFT OUTER JOIN dbo.DimUser du ON staging.CreatedUserId = du.MembershipId
            WHERE dContent.ParentContentId          <>    staging.ContentId
                OR dContent.[Name]                  <>    staging.[Name]
                OR dContent.[Subject]               <>    staging.[Subject]
                OR dContent.ContentTypeKey          <>    ISNULL(ct.ContentTypeKey, 0)
                OR dContent.IsApproved              <>    staging.IsApproved
                OR dContent.[Status]                <>    staging.[Status]
                OR dContent.CreatedDateUtc          <>    staging.CreatedDateUtc
                OR ISNULL(dContent.ContentSubType, '') <> ISNULL(staging.ContentSubType, '')
                OR dContent.ParentContentKey        <>    ISNULL(dContent2.ContentKey, 0)
                OR fContent.ContainerKey            <>    ISNULL(dContainer.ContainerKey, 0)
                OR fContent.ApplicationKey          <>    ISNULL(dApplication.ApplicationKey, 0)
                OR fContent.CreatedUserKey          <>    ISNULL(du.UserKey, 0)
                OR fContent.CreatedDateUtc          <>    staging.CreatedDateUtc";

        public StageDifferencesContentTask() : this(new SqlDataProvider())
        {
        }

        public StageDifferencesContentTask(SqlDataProvider dataProvider) : base(dataProvider)
        {
        }

        /// <summary>
        /// Lists StageApplicationsTask and StageDeleteContentTask, so content removed by the delete
        /// task is not compared here.
        /// </summary>
        public override IReadOnlyCollection<string> DependsOn => new[] { "StageApplicationsTask", "StageDeleteContentTask" };

        protected override string DestinationTable => "StagingDifferences_Content";

        protected override string[] KeyColumns => new[] { "ContentKey" };

        protected override string TargetConnectionString => ReportingETLConfiguration.TargetConnectionString;

        /// <summary>
        /// Reads from the target connection, since DimContent, FactContent and StagingContent are
        /// all queried there.
        /// </summary>
        protected override string SourceConnectionString => ReportingETLConfiguration.TargetConnectionString;

        protected override Query PopulateQuery => new Query(Name + "-PopulateQuery", PopulateQuerySql);
    }
}
