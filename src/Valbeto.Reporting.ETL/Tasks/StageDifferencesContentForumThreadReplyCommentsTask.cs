/*
 * Fills StagingDifferences_ContentForumThreadReplyComments, keyed by ContentKey, with the forum
 * thread reply comments whose staged values no longer match DimContent or FactContent. The Dim and
 * Fact comment tasks read this table for their UPDATE statements. Both connection strings point at
 * the target database, so the query reads warehouse and staging tables in one place. DependsOn
 * lists the dimension and staging tasks whose keys the query resolves, so those keys exist before
 * comparison.
 */
namespace Valbeto.ReportingETL.Tasks
{
    /// <summary>
    /// Comments not yet in DimContent never produce a row here; those are picked up by the Dim
    /// comment task's populate query instead.
    /// </summary>
    public class StageDifferencesContentForumThreadReplyCommentsTask : StageDifferencesTask
    {
        /// <summary>
        /// The inner join limits the result to comments already in DimContent, while a missing
        /// FactContent row leaves the fc columns NULL. Plain &lt;&gt; against NULL is never true,
        /// so a comment without a fact row is picked only when a DimContent column differs. A
        /// column whose value is NULL on either side likewise never triggers selection on its own.
        /// ContentSubType alone is wrapped in ISNULL, so NULL against 'x' becomes '' &lt;&gt; 'x'
        /// and counts as a change. Keys that find no dimension row compare as 0, matching what the
        /// Dim and Fact queries store.
        /// </summary>
        private const string PopulateQuerySql = @"
            --DimContent FactContent StagingComments Differences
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
                staging.ContentSubType AS ContentSubType,
                ISNULL(pc.ContentKey, 0) AS ParentContentKey
            FROM dbo.StagingForumThreadReplyComments staging
            INNER JOIN dbo.DimContent c ON staging.ContentId = c.ContentId
            LEFT OUTER JOIN dbo.FactContent fc ON c.ContentKey = fc.ContentKey
            LEFT OUTER JOIN dbo.DimContentType ct ON staging.ContentTypeId = ct.ContentTypeId AND staging.ParentContentTypeId = ct.ParentContentTypeId
            LEFT OUTER JOIN dbo.DimApplication a ON staging.ApplicationId = a.ApplicationId
            LEFT OUTER JOIN dbo.DimContainer container ON staging.ContainerId = container.ContainerId
            LEFT OUTER JOIN dbo.DimUser du ON staging.CreatedUserId = du.MembershipId
            LEFT OUTER JOIN dbo.DimContent pc ON staging.ParentContentId = pc.ContentId
            WHERE c.ParentContentId             <>    staging.ParentContentId
                OR c.[Name]                     <>    staging.[Name]
                OR c.[Subject]                  <>    staging.[Subject]
                OR c.ContentTypeKey             <>    ISNULL(ct.ContentTypeKey, 0)
                OR c.IsApproved                 <>    staging.IsApproved
                OR c.[Status]                   <>    staging.[Status]
                OR c.CreatedDateUtc             <>    staging.CreatedDateUtc
                OR ISNULL(c.ContentSubType,'')  <>    ISNULL(staging.ContentSubType, '')
                OR c.ParentContentKey           <>    ISNULL(pc.ContentKey, 0)
                OR fc.ContainerKey              <>    ISNULL(container.ContainerKey, 0)
                OR fc.ApplicationKey            <>    ISNULL(a.ApplicationKey, 0)
                OR fc.CreatedUserKey            <>    ISNULL(du.UserKey, 0)
                OR fc.CreatedDateUtc            <>    staging.CreatedDateUtc";

        /// <summary>
        /// Initializes a new instance of the <see cref="StageDifferencesContentForumThreadReplyCommentsTask"/> class.
        /// </summary>
        public StageDifferencesContentForumThreadReplyCommentsTask()
            : base(new Data.SqlDataProvider())
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="StageDifferencesContentForumThreadReplyCommentsTask"/> class.
        /// </summary>
        /// <param name="dataProvider">The Data Provider.</param>
        public StageDifferencesContentForumThreadReplyCommentsTask(Data.SqlDataProvider dataProvider)
            : base(dataProvider)
        {
        }

        /// <inheritdoc />
        public override System.Collections.Generic.IReadOnlyCollection<string> DependsOn => new string[] {
            "DimContainerGroupsTask",
            "DimUsersTask",
            "DimContentBlogPostsTask",
            "DimContentMediaGalleryFilesTask",
            "DimContentWikiPagesTask",
            "DimContentCalendarEventsTask",
            "DimContentIdeasTask",
            "DimContentStatusMessagesTask",
            "StageDeleteContentCommentsTask",
            "DimContentTypesTask",
            "StageForumThreadReplyCommentsTask"
        };

        /// <inheritdoc />
        protected override string DestinationTable => "StagingDifferences_ContentForumThreadReplyComments";

        /// <inheritdoc />
        protected override string[] KeyColumns => new string[] { "ContentKey" };

        /// <inheritdoc />
        protected override string TargetConnectionString => ReportingETLConfiguration.TargetConnectionString;

        /// <inheritdoc />
        protected override string SourceConnectionString => ReportingETLConfiguration.TargetConnectionString;

        /// <inheritdoc />
        protected override Data.Query PopulateQuery => new Data.Query($"{Name}-PopulateQuery", PopulateQuerySql);
    }
}
