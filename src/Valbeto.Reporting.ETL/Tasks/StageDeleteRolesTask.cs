/*
 * Removes role data that no longer appears in the source. The delete-table query stages the key of
 * each FactRole row that no reference row maps to. The delete query then removes stale role facts,
 * permission facts and roles in a fixed order. It depends on StageRolesTask and
 * StageRoleTypesTask, so both staging tables are filled first.
 */
using System.Collections.Generic;

using Valbeto.ReportingETL.Data;


namespace Valbeto.ReportingETL.Tasks
{
    public class StageDeleteRolesTask : DeleteTask
    {
        public StageDeleteRolesTask()
            :base(new SqlDataProvider())
        {}

        public StageDeleteRolesTask(SqlDataProvider dataProvider)
            : base(dataProvider)
        { }

        #region Properties

        public override IReadOnlyCollection<string> DependsOn => new[] { "StageRolesTask", "StageRoleTypesTask" };

        protected override string DeleteTable => "StagingDelete_Roles";

        /// <summary>
        /// These match the three columns that the populate query selects and that the second DELETE
        /// joins on.
        /// </summary>
        protected override string[] DeleteTableKeyColumn => new[] { "ContainerKey", "RoleKey", "UserKey" };

        protected override Query DeleteTablePopulateQuery => new Query(Name + "-DeleteTablePopulateQuery", DeleteTablePopulateQuerySql);

        protected override Query DeleteQuery => new Query(Name + "-DeleteQuery", DeleteQuerySql);
        #endregion

        #region Queries

        /// <summary>
        /// A fact row is picked when no reference row resolves to the same container, role and
        /// user. Reference rows whose ids are missing from DimContainer, DimRole or DimUser fail
        /// the inner joins and so cannot keep a fact. MembershipTypeKey plays no part in the match.
        /// </summary>
        private const string DeleteTablePopulateQuerySql = @"
            SELECT ContainerKey,
                    RoleKey,
                    UserKey
            FROM dbo.FactRole fr
            WHERE NOT EXISTS (SELECT 1
                                FROM dbo.StagingReference_Roles staging
                                INNER JOIN dbo.DimContainer c ON staging.ContainerId = c.ContainerId
                                INNER JOIN dbo.DimRole r ON staging.RoleId = r.RoleId
                                INNER JOIN dbo.DimUser u ON staging.UserId = u.MembershipId
                                WHERE fr.ContainerKey = c.ContainerKey
                                    AND fr.RoleKey = r.RoleKey
                                    AND fr.UserKey = u.UserKey)";

        /// <summary>
        /// With StagingRoles empty nothing is deleted, so an empty extract cannot clear the tables.
        /// Role facts for roles missing from StagingRoleTypes go first, then the facts listed in
        /// StagingDelete_Roles, then permission facts for missing roles. DimRole rows go last,
        /// after the fact rows that point at them, and RoleKey 0 is always kept.
        /// </summary>
        private static string DeleteQuerySql => @"
            IF EXISTS (SELECT 1 FROM dbo.StagingRoles)
            BEGIN
                DELETE fr
                FROM dbo.FactRole fr
                INNER JOIN dbo.DimRole r ON fr.RoleKey = r.RoleKey
                WHERE NOT EXISTS
                            (SELECT 1
                             FROM dbo.StagingRoleTypes staging
                             WHERE r.RoleId = staging.RoleId);

                DELETE fr
                FROM dbo.FactRole fr
                WHERE EXISTS
                            (SELECT 1
                             FROM dbo.StagingDelete_Roles staging
                             WHERE fr.ContainerKey = staging.ContainerKey
                                AND fr.UserKey = staging.UserKey
                                AND fr.RoleKey = staging.RoleKey);

                DELETE fp
                FROM dbo.FactPermission fp
                INNER JOIN dbo.DimRole r ON fp.RoleKey = r.RoleKey
                WHERE NOT EXISTS
                            (SELECT 1
                             FROM dbo.StagingRoleTypes staging
                             WHERE r.RoleId = staging.RoleId);

                DELETE r
                FROM dbo.DimRole r
                WHERE r.RoleKey <> 0
                    AND NOT EXISTS
                            (SELECT 1
                             FROM dbo.StagingRoleTypes staging
                             WHERE r.RoleId = staging.RoleId);
            END";

        #endregion

    }
}
