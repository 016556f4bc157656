/*
 * Extracts role memberships from the source into StagingRoles, keyed by container, role, user and
 * membership type. The load is incremental. The query builds the full membership set, then keeps
 * only entries touched within the row-version range between Batch's RoleRowVersionControl and
 * MaxRowVersionControl. GetMaxControlValuesQuery then reports the highest staged RowVersionId, so
 * a later batch can resume from it.
 */
using Valbeto.ReportingETL.Data;
using SQL = System.Data.SqlClient;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Data;


namespace Valbeto.ReportingETL.Tasks
{
    public class StageRolesTask : StageTask
    {
        public StageRolesTask()
            :base(new SqlDataProvider())
        {}

        public StageRolesTask(SqlDataProvider dataProvider)
            : base(dataProvider)
        { }

        #region Properties

        protected override string DestinationTable => "StagingRoles";

        /// <summary>
        /// MembershipTypeId is part of the key and is NULL for site-level roles.
        /// </summary>
        protected override string[] KeyColumns => new [] { "ContainerId", "RoleId", "UserId", "MembershipTypeId" };

        protected override string TargetConnectionString => ReportingETLConfiguration.TargetConnectionString;

        protected override string SourceConnectionString => ReportingETLConfiguration.SourceConnectionString;

        protected override Query PopulateQuery => new Query(Name + "-PopulateQuery", PopulateQuerySql, Parameters);

        protected override Query GetMaxControlValuesQuery => new Query(Name + "-GetMaxControlValuesQuery", GetMaxControlValuesQuerySql);

        #endregion

        #region Queries

        /// <summary>
        /// Roles combines three branches: site roles (no GroupId, a fixed constant ContainerId,
        /// NULL type), group members whose role Name maps to type 1, 2 or 4, and group-role
        /// members. NULL dates fall back to 1900-01-01, or to the group-role date; the style-120
        /// round trip drops fractional seconds. GROUP BY keeps the earliest date and the highest
        /// RowVersionId per key. The three later CTEs find entries whose own or user-role
        /// RowVersionId lies in the inclusive range. A Roles row is returned when any of them
        /// matches; the site check needs NULL types on both sides.
        /// </summary>
        private const string PopulateQuerySql = @"
            SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED;


			WITH Roles AS 
			(
				SELECT  ContainerId,
                    RoleId,
                    UserId,
                    MembershipTypeId,
                    MIN(AddedToGroupDateUtc)   AS GroupMemberDateUtc,
					MAX(RowVersionId) AS RowVersionId
            FROM    (
                        SELECT  '00000000-0000-0000-0000-000000000000' AS ContainerId,
                                sr.RoleId AS RoleId,
                                u.MembershipID AS UserId,
                                NULL AS MembershipTypeId,
                                CAST(CONVERT(VARCHAR(20),ISNULL(ur.DateAddedUtc, '1900-01-01'),120) AS DATETIME) AS AddedToGroupDateUtc,
								ur.RowVersionId
                        FROM    dbo.cs_Security_UserRoles ur
                                INNER JOIN dbo.cs_Security_Roles sr on ur.RoleId = sr.RoleId
                                INNER JOIN dbo.cs_Users u ON ur.UserId = u.UserID
                        WHERE   sr.GroupId IS NULL

						UNION ALL

						SELECT  g.NodeId AS ContainerId,
                                r.RoleId AS RoleId,
                                u.MembershipID AS UserId,
                                gm.MembershipType AS MembershipTypeId,
                                CAST(CONVERT(VARCHAR(20),ISNULL(gm.DateAddedUtc, '1900-01-01'),120) AS DATETIME) AS AddedToGroupDateUtc,
								gm.RowVersionId
                        FROM    dbo.cs_GroupMembers gm
						INNER JOIN dbo.cs_Groups g ON gm.GroupID = g.GroupID
						INNER JOIN dbo.cs_Users u ON gm.UserID = u.UserID
						INNER JOIN (
										SELECT RoleId,
											GroupId, 
											CASE Name 
												WHEN 'Owners' THEN 1
												WHEN 'Managers' THEN 2
												WHEN 'Members' THEN 4
											ELSE NULL
											END AS MembershipType
										FROM dbo.cs_Security_Roles r
										WHERE GroupId IS NOT NULL

									) r ON gm.GroupID = r.GroupId AND gm.MembershipType = r.MembershipType
                        WHERE   gm.MembershipType IN (1,2,4)

                        UNION ALL

                        SELECT  n.NodeId AS ContainerId,
                                ur.RoleId AS RoleId,
                                u.MembershipID AS UserId,
                                grm.MembershipType AS MembershipTypeId,
                                CAST(CONVERT(VARCHAR(20),ISNULL(ur.DateAddedUtc, grm.DateAddedUtc),120) AS DATETIME) AS AddedToGroupDateUtc,
								grm.RowVersionId
                        FROM    dbo.cs_GroupRoleMembers grm
                        INNER JOIN dbo.cs_Security_UserRoles ur ON grm.RoleId = ur.RoleId
                        INNER JOIN dbo.cs_Groups g ON grm.GroupID = g.GroupID
                        INNER JOIN dbo.cs_Nodes n ON g.NodeId = n.NodeId
                        INNER JOIN dbo.cs_Users u ON ur.UserId = u.UserID
                        WHERE   grm.MembershipType IN (1,2,4)
                    )   gm
            GROUP BY ContainerId,
                     RoleId,
                     UserId,
                     MembershipTypeId
			), SiteRoles AS 
			(
				SELECT '00000000-0000-0000-0000-000000000000' AS ContainerId, 
						ur.RoleId,
						u.MembershipID AS UserId,
						NULL AS MembershipType
				FROM dbo.cs_Security_UserRoles ur
				INNER JOIN dbo.cs_Security_Roles r ON ur.RoleId = r.RoleId
				INNER JOIN dbo.cs_Users u ON ur.UserId = u.UserID
				WHERE ur.RowVersionId >= @StartRowVersionId
					AND ur.RowVersionId <= @EndRowVersionId
			), GroupMembers AS
			(
				SELECT g.NodeId AS ContainerId,
						r.RoleId,
						u.MembershipID AS UserId, 
						gm.MembershipType AS MembershipTypeId
				FROM dbo.cs_GroupMembers gm
				INNER JOIN dbo.cs_Groups g ON gm.GroupID = g.GroupID
				INNER JOIN dbo.cs_Security_Roles r ON gm.GroupID = r.GroupId
				INNER JOIN dbo.cs_Security_UserRoles ur ON r.RoleId = ur.RoleId AND gm.UserID = ur.UserId
				INNER JOIN dbo.cs_Users u ON u.UserID = ur.UserId
				WHERE MembershipType IN (1,2,4)
					AND ((gm.RowVersionId >= @StartRowVersionId
					AND gm.RowVersionId <= @EndRowVersionId)
					OR (ur.RowVersionId >= @StartRowVersionId
					AND ur.RowVersionId <= @EndRowVersionId))
			), GroupRoleMembers AS
			(
				SELECT g.NodeId AS ContainerId,
						grm.RoleId, 
						u.MembershipID AS UserId,
						MembershipType AS MembershipTypeId
				FROM dbo.cs_GroupRoleMembers grm
				INNER JOIN dbo.cs_Groups g ON grm.GroupID = g.GroupID
				INNER JOIN dbo.cs_Security_UserRoles ur ON grm.RoleId = ur.RoleId
				INNER JOIN dbo.cs_Users u ON ur.UserId = u.UserID
				WHERE MembershipType IN (1,2,4)
					AND ((grm.RowVersionId >= @StartRowVersionId
					AND grm.RowVersionId <= @EndRowVersionId)
					OR (ur.RowVersionId >= @StartRowVersionId
					AND ur.RowVersionId <= @EndRowVersionId))
			)

            SELECT ContainerId,
					RoleId,
					UserId,
					MembershipTypeId,
					GroupMemberDateUtc,
					RowVersionId
			FROM Roles r
			WHERE EXISTS (SELECT 1 FROM SiteRoles sr WHERE r.ContainerId = sr.ContainerId AND r.RoleId = sr.RoleId AND r.UserId = sr.UserId AND r.MembershipTypeId IS NULL AND sr.MembershipType IS NULL)
				OR EXISTS (SELECT 1 FROM GroupMembers gm WHERE r.ContainerId = gm.ContainerId AND r.RoleId = gm.RoleId AND r.UserId = gm.UserId AND r.MembershipTypeId = gm.MembershipTypeId)
				OR EXISTS (SELECT 1 FROM GroupRoleMembers grm WHERE r.ContainerId = grm.ContainerId AND r.RoleId = grm.RoleId AND r.UserId = grm.UserId AND r.MembershipTypeId = grm.MembershipTypeId)";

        /// <summary>
        /// MAX over an empty StagingRoles gives NULL. For a binary RowVersionId, style 1 produces
        /// hex text with a 0x prefix.
        /// </summary>
        private const string GetMaxControlValuesQuerySql = @"
            SELECT 'RoleMaxRowVersionControl' AS ControlName,
                    CONVERT(NVARCHAR(50), MAX(RowVersionId), 1) AS ControlValue
            FROM dbo.StagingRoles";

        /// <summary>
        /// Each read builds new 8-byte binary parameters from the current Batch values, so these
        /// must be set before the query is built. The SQL treats both bounds as inclusive.
        /// </summary>
        private static List<SqlParameter> Parameters
            => new List<SqlParameter>()
            {
                new SQL.SqlParameter("@StartRowVersionId", SqlDbType.Binary, 8) { Value = Batch.Instance().RoleRowVersionControl },
                new SQL.SqlParameter("@EndRowVersionId", SqlDbType.Binary, 8) { Value = Batch.Instance().MaxRowVersionControl }
            };

        #endregion

    }
}
