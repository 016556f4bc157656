/*
 * Finds article collections already loaded as applications whose staged values differ from
 * DimApplication or FactApplication, and writes one row per ApplicationKey into
 * StagingDifferences_ApplicationArticleCollections. Both connection strings are the target one, so
 * the query reads the staging and dimension tables in the reporting database itself.
 */
using System.Collections.Generic;

using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageDifferencesApplicationArticleCollectionsTask : StageDifferencesTask
    {
        public StageDifferencesApplicationArticleCollectionsTask() : base(new SqlDataProvider())
        {
        }

        public StageDifferencesApplicationArticleCollectionsTask(SqlDataProvider dataProvider) : base(dataProvider)
        {
        }

        public override IReadOnlyCollection<string> DependsOn => new [] { "DimContainerGroupsTask", "DimUsersTask", "StageArticleCollectionsTask", "DimApplicationTypesTask" };

        protected override string DestinationTable => "StagingDifferences_ApplicationArticleCollections";

        protected override string[] KeyColumns => new [] { "ApplicationKey" };

        protected override string TargetConnectionString => ReportingETLConfiguration.TargetConnectionString;

        protected override string SourceConnectionString => ReportingETLConfiguration.TargetConnectionString;


        protected override Query PopulateQuery =>
            new Query($"{Name}-PopulateQuery", PopulateQuerySql);


        /// <summary>
        /// The INNER JOINs to DimApplication and FactApplication leave out collections not yet
        /// loaded, so only existing applications are compared. A row is written when any single
        /// comparison is true. Because &lt;&gt; against NULL is never true, unmatched lookups are
        /// turned into key 0 so they can still differ from a stored key; for example, a creator
        /// missing from DimUser compares 0 with the stored CreatedUserKey.
        /// </summary>
        private const string PopulateQuerySql = @"
            --DimApplication FactApplication StagingArticleCollections Differences
            SELECT a.ApplicationKey,
                staging.[Name],
                ISNULL(dat.ApplicationTypeKey, 0) AS ApplicationTypeKey,
                ISNULL(dUser.UserKey, 0) AS CreatedUserKey,
                staging.CreatedDateUtc,
                staging.[Status],
                ISNULL(dc.ContainerKey, 0) AS ContainerKey
        FROM dbo.StagingArticleCollections staging
        INNER JOIN dbo.DimApplication a ON staging.ApplicationId = a.ApplicationId
        INNER JOIN dbo.FactApplication fa ON a.ApplicationKey = fa.ApplicationKey
        LEFT OUTER JOIN dbo.DimApplicationType dat ON staging.ApplicationTypeId = dat.ApplicationTypeId
        LEFT OUTER JOIN dbo.DimContainer dc ON staging.ContainerId = dc.ContainerId
        LEFT OUTER JOIN dbo.DimUser dUser ON staging.CreatedUserId = dUser.MembershipId
        WHERE a.[Name]                  <>    staging.[Name]
            OR a.ApplicationTypeKey     <>    ISNULL(dat.ApplicationTypeKey, 0)
            OR a.CreatedDateUtc         <>    staging.CreatedDateUtc
            OR a.[Status]               <>    staging.[Status]
            OR fa.ContainerKey          <>    ISNULL(dc.ContainerKey, 0)
            OR fa.CreatedDateUtc        <>    staging.CreatedDateUtc
            OR fa.CreatedUserKey        <>    ISNULL(dUser.UserKey, 0)";
    }
}
