/*
 * Finds forums whose DimContent or FactContent row no longer matches the staged forum values. It
 * writes one row per ContentKey to StagingDifferences_ContentForums, the table
 * FactContentForumsTask's update reads. Both connection strings are the target one, so the query
 * reads and writes the same database.
 */
namespace Valbeto.ReportingETL.Tasks
{
    public class StageDifferencesContentForumsTask : StageDifferencesTask
    {
        #region Populate-Query
        /// <summary>
        /// The expected values for forum content rows are fixed: ParentContentId equals the
        /// ApplicationId, Subject is empty, ContentSubType is NULL and ParentContentKey equals the
        /// row's own ContentKey. Any row breaking one of these is flagged. FactContent is LEFT
        /// joined, so a content row without a fact row has NULL fact columns, and with &lt;&gt;
        /// those columns never flag it. Only the DimContent comparisons can flag such a row.
        /// Unmatched type, application, container and user lookups compare as 0.
        /// </summary>
        private const string PopulateQuerySql = @"
            --DimContent FactContent StagingForums Differences
            SELECT c.ContentKey,
                ISNULL(a.ApplicationKey,0) AS ApplicationKey,
                ISNULL(container.ContainerKey, 0) AS ContainerKey,
                staging.ApplicationId AS ParentContentId,
                staging.[Name] AS [Name],
                '' AS [Subject],
                ISNULL(ct.ContentTypeKey, 0) AS ContentTypeKey,
                staging.IsApproved,
                staging.[Status],
                staging.CreatedDateUtc,
                ISNULL(du.UserKey, 0) AS CreatedUserKey,
                CAST(NULL AS NVARCHAR(100)) AS ContentSubType,
                c.ContentKey AS ParentContentKey
            FROM dbo.StagingForums staging
            INNER JOIN dbo.DimContent c ON staging.ApplicationId = c.ContentId
            LEFT OUTER JOIN dbo.FactContent fc ON c.ContentKey = fc.ContentKey
            LEFT OUTER JOIN dbo.DimContentType ct ON staging.ApplicationTypeId = ct.ContentTypeId AND ct.ParentContentTypeId = '00000000-0000-0000-0000-000000000000'
            LEFT OUTER JOIN dbo.DimApplication a ON staging.ApplicationId = a.ApplicationId
            LEFT OUTER JOIN dbo.DimContainer container ON staging.ContainerId = container.ContainerId
            LEFT OUTER JOIN dbo.DimUser du ON staging.CreatedUserId = du.MembershipId
            WHERE c.ParentContentId      <>    staging.ApplicationId
                OR c.[Name]              <>    staging.[Name]
                OR c.[Subject]           <>    ''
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

        #endregion

        #region Constructors
        public StageDifferencesContentForumsTask() : base(new Data.SqlDataProvider())
        {
        }

        public StageDifferencesContentForumsTask(Data.SqlDataProvider dataProvider) : base(dataProvider)
        {
        }
        #endregion

        public override System.Collections.Generic.IReadOnlyCollection<string> DependsOn => new[] { "DimContainerGroupsTask", "DimUsersTask", "DimApplicationForumsTask", "StageDeleteApplicationForumsTask", "DimContentTypesTask" };

        protected override string DestinationTable => "StagingDifferences_ContentForums";

        /// <summary>
        /// Keyed by ContentKey, so the differences table holds one row per forum content row.
        /// </summary>
        protected override string[] KeyColumns => new[] { "ContentKey" };

        #region Connection - Strings
        protected override string TargetConnectionString => ReportingETLConfiguration.TargetConnectionString;
        /// <summary>
        /// Reading from the target connection as well lets the query join the staging, dimension
        /// and fact tables it compares.
        /// </summary>
        protected override string SourceConnectionString => ReportingETLConfiguration.TargetConnectionString;
        #endregion

        protected override Valbeto.ReportingETL.Data.Query PopulateQuery =>
        new Valbeto.ReportingETL.Data.Query(Name + "-PopulateQuery", PopulateQuerySql);
    }
}
