/*
 * Stages user rows from the source database into StagingUsers on the target by filling in the
 * table, key column, connection strings and queries that StageTask's phase sequence uses. The
 * populate query selects users whose RowVersionId is at or above the user row-version watermark
 * held in Batch. After the unique clustered index UCIX_StagingUsers_MembershipId is built on
 * MembershipId, the max-control query reads the newest row version back. StageTask then stores
 * that value into the Batch field named by ControlName.
 */
namespace Valbeto.ReportingETL.Tasks
{
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SqlClient;
    using Valbeto.ReportingETL.Data;

    /// <summary>
    /// Task to stage all user data.
    /// </summary>
    public class StageUsersTask : StageTask
    {
        /// <summary>
        /// Create an instances of <see cref="StageUsersTask"/>.
        /// </summary>
        public StageUsersTask() : this(new SqlDataProvider())
        {
            // no-op
        }

        /// <summary>
        /// Create an instance of <see cref="StageUsersTask"/> with a specific <see cref="SqlDataProvider"/> instance.
        /// </summary>
        /// <param name="dataProvider">Data provider used to execute SQL commands.</param>
        public StageUsersTask(SqlDataProvider dataProvider) : base(dataProvider)
        {
            // no-op
        }

        /// <summary>
        /// READ UNCOMMITTED lets the read take no shared locks, at the cost of possibly seeing
        /// uncommitted rows. Status 1 is split by pending new-account email verification: a user
        /// with status 1 and an unverified new-account row gets 'Approved Pending Email
        /// Verification' with Status 'Active', while any status other than 1 is 'Inactive'.
        /// </summary>
        const string PopulateQuerySql = @"
            SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED

            SELECT  MembershipID AS MembershipId,
                    CAST('E9ED4118-60ED-4F2B-A026-5705B8793D05' AS UNIQUEIDENTIFIER) AS ContentTypeId,
                    UserID AS UserId,
                    UserName AS Username,
                    ISNULL(CommonName, '') AS DisplayName,
                    Email AS EmailAddress,
                    CASE UserAccountStatus
                        WHEN 0 THEN N'Pending Approval'
                        WHEN 1 THEN (SELECT CASE WHEN EXISTS (SELECT 1 FROM dbo.te_EmailVerification ev WHERE u.UserID = ev.UserId AND ev.IsNewAccount = 1 AND ev.VerifiedDateUtc IS NULL) THEN N'Approved Pending Email Verification' ELSE N'Approved' END)
                        WHEN 2 THEN N'Banned'
                        WHEN 3 THEN N'Disapproved'
                        WHEN 9999 THEN N'All'
                    ELSE N'Unknown' END AS AccountStatus,
                    IsApproved,
                    CASE UserAccountStatus
                        WHEN 1 THEN N'Active'
                        ELSE N'Inactive'
                    END AS [Status],
                    CreateDateUtc AS CreatedDateUtc,
                    CAST('00000000-0000-0000-0000-000000000000' AS UNIQUEIDENTIFIER) AS CreatedUserId,
                    CAST(CASE 
                        WHEN IsAnonymous = 1 OR UserName = '__CommunityServer__Service__' OR UserName = 'FormerMember' THEN 1
                        ELSE 0 
                    END AS BIT) AS DefaultExcludedUser,
                    CAST('False' AS BIT) AS DefaultExcludedContainer,
                    RowVersionId
            FROM    dbo.cs_Users u
            WHERE   RowVersionId >= @StartRowVersionId";

        /// <summary>
        /// CONVERT style 1 renders the binary as a "0x…" string, which is what routes it to
        /// StageTask's row-version branch. ControlName must match a Batch field name exactly, or
        /// the value is silently not stored.
        /// </summary>
        const string GetMaxControlValuesQuerySql = @"
            SELECT 'UserMaxRowVersionControl' AS ControlName,
                    CONVERT(NVARCHAR(50), MAX(RowVersionId), 1) AS ControlValue
            FROM dbo.StagingUsers";

        /// <inheritdoc />
        protected override string DestinationTable => "StagingUsers";

        /// <inheritdoc />
        protected override string[] KeyColumns => new[] { "MembershipId" };

        /// <inheritdoc />
        protected override string TargetConnectionString => ReportingETLConfiguration.TargetConnectionString;

        /// <inheritdoc />
        protected override string SourceConnectionString => ReportingETLConfiguration.SourceConnectionString;

        /// <inheritdoc />
        protected override Query PopulateQuery => new Query($"{Name}-PopulateQuery", PopulateQuerySql, Parameters);

        /// <inheritdoc />
        protected override Query GetMaxControlValuesQuery => new Query($"{Name}-GetMaxControlValuesQuery", GetMaxControlValuesQuerySql);

        /// <summary>
        /// The list is rebuilt on every access and reads Batch at that moment, so PopulateQuery
        /// always carries the current watermark. Each parameter is 8 bytes, the size of a
        /// rowversion.
        /// </summary>
        private static List<SqlParameter> Parameters => new List<SqlParameter>
        {
            new SqlParameter("@StartRowVersionId", SqlDbType.Binary, 8) { Value = Batch.Instance().UserRowVersionControl },
            new SqlParameter("@EndRowVersionId", SqlDbType.Binary, 8) { Value = Batch.Instance().MaxRowVersionControl }
        };
    }
}
