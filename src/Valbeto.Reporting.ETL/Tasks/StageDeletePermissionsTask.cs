/*
 * Removes permission facts and permission dimension rows that the latest staging no longer
 * contains. Its single script compares FactPermission and DimPermission directly against
 * dbo.StagingPermissions and dbo.StagingPermissionTypes. It therefore waits for the role,
 * permission and permission type staging tasks.
 */
using System.Collections.Generic;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageDeletePermissionsTask : DeleteTask
    {
        public StageDeletePermissionsTask() : base(new SqlDataProvider())
        {
        }

        public StageDeletePermissionsTask(SqlDataProvider dataProvider) : base(dataProvider)
        {
        }

        /// <summary>
        /// These three tasks must finish first, because the script reads the staging tables and
        /// joins DimRole.
        /// </summary>
        public override IReadOnlyCollection<string> DependsOn => new[]
        {
            nameof(StageRolesTask),
            nameof(StagePermissionsTask),
            nameof(StagePermissionTypesTask)
        };

        protected override string DeleteTable => "";

        protected override string[] DeleteTableKeyColumn => new[] {""};

        private const string DeleteTablePopulateQuerySql = "";

        protected override Query DeleteTablePopulateQuery => new Query($"{Name}-DeleteTablePopulateQuery", "");

        protected override Query DeleteQuery => new Query($"{Name}-DeleteQuery", DeleteQuerySql); 

        /// <summary>
        /// When StagingPermissions is empty the script does nothing; otherwise the second NOT
        /// EXISTS would hold for every fact. First go facts whose permission type left
        /// StagingPermissionTypes, then facts whose application, role and permission triple left
        /// StagingPermissions. Last go vanished DimPermission rows, except PermissionKey 0. Facts
        /// precede the dimension delete because the first two statements find facts by joining
        /// DimPermission.
        /// </summary>
        private static string DeleteQuerySql => @"
            IF EXISTS (SELECT 1 FROM dbo.StagingPermissions)
            BEGIN
                DELETE fp
                FROM dbo.FactPermission fp
                INNER JOIN dbo.DimPermission p ON fp.PermissionKey = p.PermissionKey
                WHERE NOT EXISTS
                            (SELECT 1
                             FROM dbo.StagingPermissionTypes staging
                             WHERE p.PermissionId = staging.PermissionId);

                DELETE fp
                FROM dbo.FactPermission fp
                INNER JOIN dbo.DimApplication a ON fp.ApplicationKey = a.ApplicationKey
                INNER JOIN dbo.DimRole r ON fp.RoleKey = r.RoleKey
                INNER JOIN dbo.DimPermission p ON fp.PermissionKey = p.PermissionKey
                WHERE NOT EXISTS
                            (SELECT 1
                             FROM dbo.StagingPermissions staging
                             WHERE a.ApplicationId = staging.ApplicationId
                                AND r.RoleId = staging.RoleId
                                AND p.PermissionId = staging.PermissionId);

                DELETE p
                FROM dbo.DimPermission p
                WHERE PermissionKey <> 0
                    AND NOT EXISTS
                            (SELECT 1
                             FROM dbo.StagingPermissionTypes staging
                             WHERE p.PermissionId = staging.PermissionId);
            END";
    }
}
