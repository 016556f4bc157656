/*
 * Loads the DimUser dimension from StagingUsers using the two-phase DimTask flow. Changed users in
 * StagingDifferences_Users are updated in place by UserKey, then users with no DimUser row yet are
 * inserted through DimUser_InsertFromStaging.
 */
using System.Collections.Generic;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class DimUsersTask : DimTask
    {
        /// <summary>
        /// Overwrites all six user attributes from the differences row; the IF EXISTS guard skips
        /// the UPDATE when nothing is staged.
        /// </summary>
        private const string UpdateQuerySql = @"
            IF EXISTS(SELECT 1 FROM dbo.StagingDifferences_Users)
            BEGIN
                UPDATE dbo.DimUser
                SET Username = su.Username,
                    DisplayName = su.DisplayName,
                    EmailAddress = su.EmailAddress,
                    AccountStatus = su.AccountStatus,
                    CreatedDateUtc = su.CreatedDateUtc,
                    DefaultExcludedUser = su.DefaultExcludedUser
                FROM dbo.StagingDifferences_Users su
                WHERE DimUser.UserKey = su.UserKey
            END";

        /// <summary>
        /// Matching MembershipId against DimUser keeps users already loaded from being selected
        /// again, and rows flagged HasDimUserError are left out; the data load receives the rows in
        /// staging Id order.
        /// </summary>
        private const string PopulateQuerySql = @"
            SELECT  MembershipId,
                    UserId,
                    Username,
                    DisplayName,
                    EmailAddress,
                    AccountStatus,
                    CreatedDateUtc,
                    DefaultExcludedUser
            FROM    dbo.StagingUsers       su
            WHERE   HasDimUserError = 0
                AND NOT EXISTS
                        (SELECT 1
                         FROM   dbo.DimUser du
                         WHERE  su.MembershipId = du.MembershipId)
            ORDER BY Id ASC";

        public DimUsersTask() : base(new SqlDataProvider())
        {
        }

        public DimUsersTask(SqlDataProvider dataProvider) : base(dataProvider)
        {
        }

        /// <summary>
        /// StageDifferencesUsersTask fills the table the update reads, and PreDimTask must also
        /// complete before this task.
        /// </summary>
        public override IReadOnlyCollection<string> DependsOn => new[] { nameof(StageDifferencesUsersTask), nameof(PreDimTask) };

        protected override string DestinationTable => "DimUser";

        protected override Query UpdateQuery => new Query(Name + "-UpdateQuery", UpdateQuerySql);

        protected override Query PopulateQuery => new Query(Name + "-PopulateQuery", PopulateQuerySql);

        protected override string Procedure => "DimUser_InsertFromStaging";
    }
}
