/*
 * Finds staged users that already exist as content and whose dimension or fact values differ from
 * what staging implies. A match needs DimContent.ContentId equal to the MembershipId plus a
 * FactContent row. Rows go to StagingDifferences_ContentUsers, keyed by ContentKey, which
 * DimContentUsersTask reads to update DimContent. Both connections are the reporting database.
 */
using System.Collections.Generic;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageDifferencesContentUsersTask : StageDifferencesTask
    {
        /// <summary>
        /// The same MembershipId is also looked up as an application, a container and a creator,
        /// each falling back to key 0 when absent. Expected values mirror DimContentUsersTask's
        /// insert: the row is its own parent by ContentId, Subject and ContentSubType are fixed as
        /// there, and ParentContentKey should equal ContentKey. A row inserted with
        /// ParentContentKey 0 is therefore selected once it has a FactContent row, and the row
        /// returned carries its own ContentKey as ParentContentKey.
        /// </summary>
        private const string PopulateQuerySql = @"
            --DimContent FactContent StagingUsers Differences
            SELECT c.ContentKey,
                ISNULL(a.ApplicationKey,0) AS ApplicationKey,
                ISNULL(container.ContainerKey, 0) AS ContainerKey,
                staging.MembershipId AS ParentContentId,
                staging.Username AS [Name],
                '' AS [Subject],
                ISNULL(ct.ContentTypeKey, 0) AS ContentTypeKey,
                staging.IsApproved,
                staging.[Status],
                staging.CreatedDateUtc,
                ISNULL(du.UserKey, 0) AS CreatedUserKey,
                CAST(NULL AS NVARCHAR(100)) AS ContentSubType,
                c.ContentKey AS ParentContentKey
            FROM dbo.StagingUsers staging
            INNER JOIN dbo.DimContent c ON staging.MembershipId = c.ContentId
            INNER JOIN dbo.FactContent fc ON c.ContentKey = fc.ContentKey
            LEFT OUTER JOIN dbo.DimContentType ct ON staging.ContentTypeId = ct.ContentTypeId AND ct.ParentContentTypeId = '00000000-0000-0000-0000-000000000000'
            LEFT OUTER JOIN dbo.DimApplication a ON staging.MembershipId = a.ApplicationId
            LEFT OUTER JOIN dbo.DimContainer container ON staging.MembershipId = container.ContainerId
            LEFT OUTER JOIN dbo.DimUser du ON staging.CreatedUserId = du.MembershipId
            WHERE c.ParentContentId      <>    staging.MembershipId
                OR c.[Name]              <>    staging.Username
                OR c.[Subject]           <>    ''
                OR c.ContentTypeKey      <>    ISNULL(ct.ContentTypeKey, 0)
                OR c.IsApproved          <>    staging.IsApproved
                OR c.[Status]            <>    staging.[Status]
                OR c.CreatedDateUtc      <>    staging.CreatedDateUtc
                OR c.ContentSubType IS NOT NULL
                OR c.ParentContentKey    <>    c.ContentKey
                OR fc.ContainerKey       <>    ISNULL(container.ContainerKey, 0)
                OR fc.ApplicationKey     <>    ISNULL(a.ApplicationKey, 0)
                OR fc.CreatedUserKey     <>    ISNULL(du.UserKey, 0)
                OR fc.CreatedDateUtc     <>    staging.CreatedDateUtc";

        public StageDifferencesContentUsersTask()
            :base(new SqlDataProvider())
        {
        }

        public StageDifferencesContentUsersTask(SqlDataProvider dataProvider) : base(dataProvider)
        {}

        public override IReadOnlyCollection<string> DependsOn
        {
            get
            {
                // Runs after the container, application, user and content type dimension tasks,
                // whose keys the query reads.
                return new [] {"DimContainerUsersTask", "DimApplicationUsersTask", "DimUsersTask", "DimContentTypesTask"};
            }
        }

        protected override string DestinationTable
        {
            get { return "StagingDifferences_ContentUsers"; }
        }

        /// <summary>
        /// ContentKey identifies each difference row and is the key DimContentUsersTask's update
        /// joins on.
        /// </summary>
        protected override string[] KeyColumns
        {
            get
            {
                return new[] {"ContentKey"};
            }
        }

        protected override string TargetConnectionString
        {
            get { return ReportingETLConfiguration.TargetConnectionString; }
        }

        protected override string SourceConnectionString
        {
            get { return ReportingETLConfiguration.TargetConnectionString; }            
        }

        protected override Query PopulateQuery
        {
            get { return new Query(Name + "-PopulateQuery", PopulateQuerySql); }                        
        }
    }
}
