/*
 * Builds FactPermission rows that link an application, a role and a permission by their dimension
 * keys. Id triples staged in dbo.StagingPermissions are translated to surrogate keys through
 * DimApplication, DimRole and DimPermission, and the new ones go into StagingNew_FactPermissions.
 * Rows there without errors are then selected in key order for loading through the named
 * procedure. The task depends on PostDimTask and PreFactTask, which come before it.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class FactPermissionsTask : FactTask
    {
        public FactPermissionsTask() : base(new SqlDataProvider())
        {
        }

        public FactPermissionsTask(SqlDataProvider dataProvider) : base(dataProvider)
        {
        }

        public override IReadOnlyCollection<string> DependsOn => new[] {nameof(PostDimTask), nameof(PreFactTask)};

        /// <summary>
        /// These three surrogate keys together identify one staged fact row.
        /// </summary>
        protected override string[] StagingNewKeyColumns => new[]
        {
            "ApplicationKey",
            "RoleKey",
            "PermissionKey"
        };

        protected override string DestinationTable => "FactPermission";

        protected override string StagingNewTable => "StagingNew_FactPermissions";

        private const string UpdateQuerySql = "";

        /// <summary>
        /// The inner joins drop any staged triple whose application, role or permission has no
        /// dimension row. NOT EXISTS skips triples already in FactPermission, so only new
        /// combinations are staged.
        /// </summary>
        private const string PopulateStagingNewQuerySql = @"
            SELECT  a.ApplicationKey,
                    r.RoleKey,
                    p.PermissionKey
            FROM dbo.StagingPermissions staging
            INNER JOIN dbo.DimApplication a ON staging.ApplicationId = a.ApplicationId
            INNER JOIN dbo.DimRole r ON staging.RoleId = r.RoleId
            INNER JOIN dbo.DimPermission p ON staging.PermissionId = p.PermissionId
            WHERE NOT EXISTS (SELECT 1 
                                FROM dbo.FactPermission fp
                                WHERE a.ApplicationKey = fp.ApplicationKey
                                    AND r.RoleKey = fp.RoleKey
                                    AND p.PermissionKey = fp.PermissionKey)";

        /// <summary>
        /// Rows with a nonzero HasError stay in the staging table. The rest come out sorted by the
        /// three key columns.
        /// </summary>
        private const string PopulateQuerySql = @"
            SELECT  ApplicationKey,
                    RoleKey,
                    PermissionKey
            FROM    dbo.StagingNew_FactPermissions staging
            WHERE HasError = 0
            ORDER BY ApplicationKey,
                     RoleKey,
                     PermissionKey";

        protected override Query UpdateQuery => new Query($"{Name}-UpdateQuery", UpdateQuerySql, Parameters);

        protected override Query PopulateStagingNewQuery => new Query($"{Name}-PopulateQuery", PopulateStagingNewQuerySql, Parameters);

        protected override Query PopulateQuery => new Query($"{Name}-PopulateQuery", PopulateQuerySql);

        protected override string Procedure => "dbo.FactPermission_InsertFromStagingNew_FactPermissions";

        protected override List<BatchControl> Controls => null;
    }
}
