/*
 * Finds staged users whose DimUser or FactUser values differ and writes them to
 * StagingDifferences_Users, keyed by UserKey. A match is on MembershipId, and both the DimUser and
 * FactUser rows must exist. FactUsersTask reads that table to correct FactUser creation dates and
 * keys. Both connections are the reporting database.
 */
using System.Collections.Generic;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageDifferencesUsersTask : StageDifferencesTask
    {
        /// <summary>
        /// Returns the staging values rather than the stored ones, so each row carries what the
        /// records should become. Users with no FactUser row are skipped by the INNER JOIN, even if
        /// their DimUser values changed.
        /// </summary>
        private const string PopulateQuerySql = @"
            --DimUser StagingUser Differences
            SELECT  u.UserKey,
                    staging.Username,
                    staging.DisplayName,
                    staging.EmailAddress,
                    staging.AccountStatus,
                    staging.CreatedDateUtc,
                    staging.DefaultExcludedUser
            FROM    dbo.StagingUsers staging
            INNER JOIN dbo.DimUser u ON staging.MembershipId = u.MembershipId
            INNER JOIN dbo.FactUser fu ON u.UserKey = fu.UserKey
            WHERE   u.Username              <>    staging.Username
                OR  u.DisplayName           <>    staging.DisplayName
                OR  u.EmailAddress          <>    staging.EmailAddress
                OR  u.AccountStatus         <>    staging.AccountStatus
                OR  u.CreatedDateUtc        <>    staging.CreatedDateUtc
                OR  u.DefaultExcludedUser   <>    staging.DefaultExcludedUser
                OR  fu.CreatedDateUtc       <>    staging.CreatedDateUtc";

        public StageDifferencesUsersTask()
            : base(new SqlDataProvider())
        {}

        public StageDifferencesUsersTask(SqlDataProvider dataProvider)
            : base(dataProvider)
        {}

        public override IReadOnlyCollection<string> DependsOn
        {
            get
            {
                // Runs after both StageUsersTask and StageDeleteUsersTask have completed.
                return new[] {"StageUsersTask", "StageDeleteUsersTask"};
            }
        }

        protected override string DestinationTable
        {
            get { return "StagingDifferences_Users"; }
        }

        /// <summary>
        /// UserKey identifies each difference row and is the key FactUsersTask's update joins on.
        /// </summary>
        protected override string[] KeyColumns
        {
            get
            {
                return new[] {"UserKey"};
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
