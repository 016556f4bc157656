/*
 * Copies user-role assignments per container from the source database into StagingReference_Roles,
 * keyed by ContainerId, RoleId and UserId.
 */
using System.Data.SqlClient;
using Serilog;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageReferenceRolesTask : StageTask
    {
        /// <summary>
        /// The first branch takes each user's roles, attaching the group node for a group-scoped
        /// role and a fixed GUID when there is no node. A user qualifies with no membership row in
        /// that group or one of type 1, 2 or 4, the Owner, Manager and Member types staged by
        /// StageGroupMembershipTypesTask. The second branch adds roles granted to groups through
        /// cs_GroupRoleMembers, one row for each user holding that role, also limited to types 1, 2
        /// and 4. UNION ALL keeps duplicates, so DISTINCT and GROUP BY collapse them to one row per
        /// key.
        /// </summary>
        private const string PopulateQuerySql = @"
            SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED

            SELECT DISTINCT
                    ContainerId,
                    RoleId,
                    UserId
            FROM    (
                        SELECT  ISNULL(n.NodeId, '00000000-0000-0000-0000-000000000000') AS ContainerId,
                                sr.RoleId AS RoleId,
                                u.MembershipID AS UserId
                        FROM    dbo.cs_Security_UserRoles ur
                                INNER JOIN dbo.cs_Security_Roles sr on ur.RoleId = sr.RoleId
                                LEFT OUTER JOIN dbo.cs_Groups g ON sr.GroupId = g.GroupID
                                LEFT OUTER JOIN dbo.cs_Nodes n ON g.NodeId = n.NodeId
                                INNER JOIN dbo.cs_Users u ON ur.UserId = u.UserID
                                LEFT OUTER JOIN dbo.cs_GroupMembers gm ON g.GroupID = gm.GroupID AND u.UserID = gm.UserID
                        WHERE   gm.MembershipType IS NULL OR gm.MembershipType IN (1,2,4)

                        UNION ALL

                        SELECT  n.NodeId AS ContainerId,
                                ur.RoleId AS RoleId,
                                u.MembershipID AS UserId
                        FROM    dbo.cs_GroupRoleMembers grm
                        INNER JOIN dbo.cs_Security_UserRoles ur ON grm.RoleId = ur.RoleId
                        INNER JOIN dbo.cs_Groups g ON grm.GroupID = g.GroupID
                        INNER JOIN dbo.cs_Nodes n ON g.NodeId = n.NodeId
                        INNER JOIN dbo.cs_Users u ON ur.UserId = u.UserID
                        WHERE   grm.MembershipType IN (1,2,4)
                    )   gm
            GROUP BY ContainerId,
                     RoleId,
                     UserId";

        public StageReferenceRolesTask() : base(new SqlDataProvider())
        {
        }

        public StageReferenceRolesTask(SqlDataProvider dataProvider) : base(dataProvider)
        {
        }

        protected override string DestinationTable => "StagingReference_Roles";

        protected override string[] KeyColumns => new[] { "ContainerId", "RoleId", "UserId" };

        protected override string TargetConnectionString => ReportingETLConfiguration.TargetConnectionString;

        protected override string SourceConnectionString => ReportingETLConfiguration.SourceConnectionString;

        protected override Query PopulateQuery => new Query($"{Name}-PopulateQuery", PopulateQuerySql);
    }
}
