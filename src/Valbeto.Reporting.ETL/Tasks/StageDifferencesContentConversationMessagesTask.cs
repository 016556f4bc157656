using System.Collections.Generic;
using System.Data.SqlClient;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    /// <summary>
    /// ETL Task for the StageDifferencesContentConversationMessagesTask
    /// </summary>
    public class StageDifferencesContentConversationMessagesTask : StageDifferencesTask
    {
        #region Private Methods/Variables used with in Query and bating control

        /// <summary>
        /// Flags message content whose DimContent or FactContent values differ from staging. Each
        /// message is its own parent: ParentContentId is its own ContentId and ParentContentKey its
        /// own key. A `&lt;&gt;` against NULL is unknown, so a NULL on either side never flags a
        /// row. The exception is ContentSubType, which is flagged whenever it is not null. Without
        /// a FactContent row the fc comparisons never fire. Only top-level content types are
        /// matched. The source connection is the target database because every table read lives
        /// there.
        /// </summary>
        private const string PopulateQuerySql =
            @"
            --DimContent FactContent StagingConversationMessages Differences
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
            FROM dbo.StagingConversationMessages staging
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

        #endregion

        /// <summary>
        /// Construct with default <see cref="SqlDataProvider"/>
        /// </summary>
        public StageDifferencesContentConversationMessagesTask()
            : base(new SqlDataProvider())
        {
        }

        /// <summary>
        /// Construct with custom <see cref="SqlDataProvider"/>
        /// </summary>
        public StageDifferencesContentConversationMessagesTask(SqlDataProvider dataProvider)
            : base(dataProvider)
        {
        }

        /// <summary>
        /// Indicates list of dependencies, this task depends on.
        /// Task with given dependencies will be executed within the same AND task group. 
        /// </summary>
        public override IReadOnlyCollection<string> DependsOn => new[] { nameof(DimContainerGroupsTask), nameof(DimUsersTask), nameof(DimApplicationsTask)
                                                                            , nameof(StageConversationMessagesTask), nameof(StageDeleteContentConversationMessagesTask)
                                                                            , nameof(DimContentTypesTask) };

        /// <summary>
        /// User facing name of the table being populated
        /// </summary>
        protected override string DestinationTable => "StagingDifferences_ContentConversationMessages";

        /// <summary>
        /// Primary keys that make a row unique
        /// </summary>
        protected override string[] KeyColumns => new[] { "ContentKey" };

        /// <summary>
        /// The connection string with the target database
        /// </summary>
        protected override string TargetConnectionString => ReportingETLConfiguration.TargetConnectionString;

        /// <summary>
        /// The connection string with the source database to read from and populate a bulk insert from a sql data reader
        /// </summary>
        protected override string SourceConnectionString => ReportingETLConfiguration.TargetConnectionString;

        /// <summary>
        /// The query used to populate the temp table
        /// </summary>
        protected override Query PopulateQuery => new Query($"{base.Name}-PopulateQuery", PopulateQuerySql);

    }
}
