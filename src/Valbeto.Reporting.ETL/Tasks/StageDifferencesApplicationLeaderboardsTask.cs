/*
 * Finds leaderboard applications already in the warehouse whose staged values no longer match
 * DimApplication or FactApplication. Each such row is written with its ApplicationKey and fresh
 * values to StagingDifferences_ApplicationLeaderboards. Both connection strings come from
 * TargetConnectionString, so the comparison runs entirely in the reporting database, over the
 * StagingLeaderboards rows that StageLeaderboardsTask loads.
 */
using System.Collections.Generic;

using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageDifferencesApplicationLeaderboardsTask : StageDifferencesTask
    {
        public StageDifferencesApplicationLeaderboardsTask()
            : base(new SqlDataProvider())
        {
        }
        public StageDifferencesApplicationLeaderboardsTask(SqlDataProvider dataProvider)
            : base(dataProvider)
        {
        }

        /// <summary>
        /// The listed tasks fill the container, user, staging and application type tables that the
        /// populate query joins against.
        /// </summary>
        public override IReadOnlyCollection<string> DependsOn
        {
            get { return new[] { "DimContainerGroupsTask", "DimUsersTask", "StageLeaderboardsTask", "DimApplicationTypesTask" }; }
        }
        protected override string DestinationTable
        {
            get { return "StagingDifferences_ApplicationLeaderboards"; }
        }
        protected override string[] KeyColumns
        {
            get { return new[] { "ApplicationKey" }; }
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

        /// <summary>
        /// The inner joins keep only staged rows that already have both DimApplication and
        /// FactApplication rows, so new applications never appear here. Each lookup left join is
        /// wrapped in ISNULL(…, 0), so a missing match compares and is written as key 0. Example:
        /// the staged ContainerId is absent from DimContainer and fa.ContainerKey is 7, so 7
        /// &lt;&gt; 0 holds and the row is emitted with ContainerKey 0. A NULL on either side of a
        /// plain &lt;&gt; makes that test unknown, so it alone does not select a row.
        /// </summary>
        private const string PopulateQuerySql = @"
            --DimApplication FactApplication StagingLeaderboards Differences
            SELECT a.ApplicationKey,
                staging.[Name],
                ISNULL(dat.ApplicationTypeKey, 0) AS ApplicationTypeKey,
                ISNULL(dUser.UserKey, 0) AS CreatedUserKey,
                staging.CreatedDateUtc,
                staging.[Status],
                ISNULL(dc.ContainerKey, 0) AS ContainerKey
        FROM dbo.StagingLeaderboards staging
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
