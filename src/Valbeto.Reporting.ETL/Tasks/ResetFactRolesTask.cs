/*
 * Configures ResetFactTask for FactRole, which resets when the batch's role row version control is
 * null or all zeros.
 */
using System.Data.SqlClient;

using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class ResetFactRolesTask : ResetFactTask
    {
        public ResetFactRolesTask() : base(new SqlDataProvider())
        {
        }

        public ResetFactRolesTask(SqlDataProvider dataProvider) : base(dataProvider)
        {
        }

        protected override string Table => "FactRole";

        protected override byte[] RowVersionControl => Batch.Instance().RoleRowVersionControl;

        /// <summary>
        /// After truncation this re-adds one placeholder fact. IDENTITY_INSERT lets the explicit
        /// FactRoleKey 0 go into the identity column. The row is taken from the DimContainer row
        /// with ContainerKey 0, with user, role and membership keys set to 0. The date is cut to
        /// midnight and packed as a yyyymmdd integer: year times 10000 plus month times 100 plus
        /// day.
        /// </summary>
        protected override string PopulateSql => @"
        SET IDENTITY_INSERT dbo.FactRole ON

        INSERT INTO dbo.FactRole
        (
            FactRoleKey,
            ContainerKey,
            UserKey,
            RoleKey,
            MembershipTypeKey,
            GroupMemberDateUtc,
            GroupMemberDateKey,
            GroupMemberTimeOfDayKey
        )
        SELECT  0 AS FactRoleKey,
                ContainerKey,
                0 AS UserKey,
                0 AS RoleKey,
                0 AS MembershipTypeKey,
                CAST(CAST(CreatedDateUtc AS DATE) AS DATETIME) AS GroupMemberDateUtc,
                DATEPART(YEAR, CreatedDateUtc) * 10000 + DATEPART(MONTH, CreatedDateUtc) * 100 + DATEPART(DAY, CreatedDateUtc) AS GroupMemberDateKey,
                0 AS GroupMemberTimeOfDayKey
        FROM    dbo.DimContainer
        WHERE ContainerKey = 0

        SET IDENTITY_INSERT dbo.FactRole OFF";
    }
}
