/*
 * Stages every effective grant of the two permission ids that StagePermissionTypesTask stages. The
 * grants are read from dbo.cs_Security_EffectivePermissions on the source and written to
 * StagingPermissions on the target.
 */
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StagePermissionsTask : StageTask
    {
        public StagePermissionsTask() : base(new SqlDataProvider())
        {
        }

        public StagePermissionsTask(SqlDataProvider dataProvider) : base(dataProvider)
        {
        }

        protected override string DestinationTable => "StagingPermissions";

        /// <summary>
        /// These three ids together identify one staged grant, the same triple that
        /// StageDeletePermissionsTask compares.
        /// </summary>
        protected override string[] KeyColumns => new[]
        {
            "ApplicationId",
            "RoleId",
            "PermissionId"
        };

        protected override string TargetConnectionString => ReportingETLConfiguration.TargetConnectionString;

        protected override string SourceConnectionString => ReportingETLConfiguration.SourceConnectionString;

        /// <summary>
        /// NodeId is renamed ApplicationId to match the column that FactPermissionsTask and
        /// StageDeletePermissionsTask join on. An id listed here but not staged by
        /// StagePermissionTypesTask would have no DimPermission row, so FactPermissionsTask's inner
        /// join would drop it.
        /// </summary>
        private const string PopulateQuerySql = @"
            SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED

            SELECT  NodeId AS ApplicationId,
                    RoleId,
                    PermissionId
            FROM dbo.cs_Security_EffectivePermissions
            WHERE PermissionId IN 
                (
                    'C7116FB5-E6F3-45B9-9B7B-329AA9CD4B1E',
                    'B64C8901-45C7-4D9B-801E-50D83E1A74A4'
                )";

        protected override Query PopulateQuery => new Query($"{Name}-PopulateQuery", PopulateQuerySql);
    }
}
