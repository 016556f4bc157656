/*
 * Finds staged comments that already exist in DimContent and whose attributes differ from
 * DimContent or FactContent, and writes them to StagingDifferences_ContentComments keyed by
 * ContentKey. Both connection strings point at the target database because the query reads only
 * reporting tables. Missing application, container, content type, user or parent keys are resolved
 * to 0 before being compared, so an unresolved key compares equal to a stored 0.
 */
using System.Collections.Generic;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    /// <summary>
    /// Compare StagingComments and DimContent to identify Comments objects that have changed and haven't been loaded to DimContent
    /// 
    /// The changed Comments will be compared to the existing objects found in DimContent, 
    /// only when there are changes the objects are inserted into the StagingDifferences_ContentComments table,
    /// which is used by other tasks to update DimContent as Type 0, 1, 2 slowly changing dimensions.
    /// 
    /// Impacted by Comments Batch Controls.
    /// 
    /// </summary>
    public class StageDifferencesContentCommentsTask : StageDifferencesTask
    {
        /// <summary>
        /// These constructors either create a SqlDataProvider or accept one from the caller.
        /// </summary>
        public StageDifferencesContentCommentsTask() : base( new SqlDataProvider() ) { }
        public StageDifferencesContentCommentsTask( SqlDataProvider dataProvider ) : base( dataProvider ) { }

        protected override string DestinationTable{ get { return "StagingDifferences_ContentComments"; } }

        protected override string[] KeyColumns { get { return new string[] { "ContentKey" }; } }

        protected override string TargetConnectionString { get { return ReportingETLConfiguration.TargetConnectionString; } }
        
        /// <summary>
        /// The source is the target database, since StagingComments and the dimensions live there.
        /// </summary>
        protected override string SourceConnectionString { get { return ReportingETLConfiguration.TargetConnectionString; } }
        
        protected override Query PopulateQuery { get { return new Query(Name + "-PopulateQuery", PopulateQuerySql); } }

        /// <summary>
        /// Ten task names are listed as dependencies, and a new array is built on every read.
        /// </summary>
        public override IReadOnlyCollection<string> DependsOn
        {
            get 
            {
                return new[] { "DimContainerGroupsTask", "DimUsersTask", "DimContentBlogPostsTask", "DimContentMediaGalleryFilesTask", "DimContentWikiPagesTask", "DimContentCalendarEventsTask", "DimContentIdeasTask", "DimContentStatusMessagesTask", "StageDeleteContentCommentsTask", "DimContentTypesTask" };
            }
        }

        #region Private

        /// <summary>
        /// The INNER JOIN to DimContent limits the output to comments already loaded there. The
        /// content type lookup must match both the type and the parent type. FactContent is
        /// left-joined, so when no fact row exists its columns are NULL, those &lt;&gt; tests are
        /// not true, and only a DimContent difference can select the row. The same applies to
        /// nullable columns on either side, except ContentSubType, which ISNULL maps to '' first.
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
            FROM dbo.StagingComments staging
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
        #endregion
    }
}
