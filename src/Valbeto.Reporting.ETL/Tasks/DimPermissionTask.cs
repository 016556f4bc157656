/*
 * Keeps dbo.DimPermission in step with dbo.StagingPermissionTypes. One statement rewrites the
 * description of permissions already in the dimension, and another selects staged permissions that
 * are not there yet. The inherited DimTask reads these together with the named stored procedure.
 * The task is ordered after StagePermissionTypesTask, whose table both statements read.
 */
using System.Collections.Generic;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class DimPermissionTask : DimTask
    {
        public DimPermissionTask() : base(new SqlDataProvider())
        {
        }

        public DimPermissionTask(SqlDataProvider dataProvider) : base(dataProvider)
        {
        }

        public override IReadOnlyCollection<string> DependsOn => new[] {nameof(StagePermissionTypesTask)};

        /// <summary>
        /// Only rows whose description actually differs are written, so dimension rows that match
        /// staging are left untouched.
        /// </summary>
        private const string UpdateQuerySql = @"
            UPDATE dbo.DimPermission
            SET [Description] = staging.[Description]
            FROM dbo.StagingPermissionTypes staging
            WHERE DimPermission.PermissionId = staging.PermissionId
                AND DimPermission.[Description] <> staging.[Description]";

        /// <summary>
        /// The NOT EXISTS on PermissionId limits the result to ids new to the dimension, so a rerun
        /// with no new staged ids returns no rows.
        /// </summary>
        private const string PopulateQuerySql = @"
            SELECT  PermissionId, 
                    [Description]
            FROM    dbo.StagingPermissionTypes staging
            WHERE NOT EXISTS 
                        (SELECT 1 
                         FROM dbo.DimPermission WITH (NOLOCK)
                         WHERE staging.PermissionId = PermissionId)";

        protected override string DestinationTable => "DimPermission";

        protected override Query UpdateQuery => new Query($"{Name}-UpdateQuery", UpdateQuerySql);

        protected override Query PopulateQuery => new Query($"{Name}-PopulateQuery", PopulateQuerySql);

        protected override string Procedure => "dbo.DimPermission_InsertFromStaging";
    }
}
