/*
 * Stages the permission types that later tasks use. Two fixed permission ids are read from
 * dbo.cs_Security_Permissions on the source connection and written to StagingPermissionTypes on
 * the target, keyed on PermissionId.
 */
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StagePermissionTypesTask : StageTask
    {
        public StagePermissionTypesTask() : base(new SqlDataProvider())
        {
        }

        public StagePermissionTypesTask(SqlDataProvider dataProvider) : base(dataProvider)
        {
        }

        protected override string DestinationTable => "StagingPermissionTypes";

        /// <summary>
        /// PermissionId alone identifies a staged type, as DimPermissionTask's queries assume.
        /// </summary>
        protected override string[] KeyColumns => new[]
        {
            "PermissionId"
        };

        protected override string TargetConnectionString => ReportingETLConfiguration.TargetConnectionString;

        protected override string SourceConnectionString => ReportingETLConfiguration.SourceConnectionString;

        /// <summary>
        /// Each branch returns only rows for its one literal id and attaches a fixed description,
        /// so an id absent from the source yields no row. READ UNCOMMITTED stops the read from
        /// waiting on source locks, but it may then see uncommitted rows.
        /// </summary>
        private const string PopulateQuerySql = @"
            SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED

            SELECT   PermissionId,
                     'SiteReports' AS [Description]
            FROM     dbo.cs_Security_Permissions
            WHERE    PermissionId               =       'C7116FB5-E6F3-45B9-9B7B-329AA9CD4B1E'

            UNION ALL

            SELECT   PermissionId,
                     'ContainerReports' AS [Description]
            FROM     dbo.cs_Security_Permissions
            WHERE    PermissionId               =       'B64C8901-45C7-4D9B-801E-50D83E1A74A4'";

        protected override Query PopulateQuery => new Query($"{Name}-PopulateQuery", PopulateQuerySql);
    }
}
