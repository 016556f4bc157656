/*
 * Compares staged role types with DimRole by RoleId. Rows whose Name, Description or IsSiteRole
 * changed are staged into StagingDifferences_RoleTypes, keyed by RoleKey. Both connections point
 * at the target database, where the staging and dimension tables sit.
 */
using Valbeto.ReportingETL.Data;


namespace Valbeto.ReportingETL.Tasks
{
    public class StageDifferencesRoleTypesTask : StageDifferencesTask
    {
        public StageDifferencesRoleTypesTask()
            : base(new SqlDataProvider())
        {}

        public StageDifferencesRoleTypesTask(SqlDataProvider dataProvider)
            : base(dataProvider)
        { }

        #region Properties

        public override System.Collections.Generic.IReadOnlyCollection<string> DependsOn => new [] { "StageRoleTypesTask" };
        protected override string DestinationTable => "StagingDifferences_RoleTypes";

        protected override string[] KeyColumns => new [] { "RoleKey" };

        protected override string TargetConnectionString => ReportingETLConfiguration.TargetConnectionString;

        protected override string SourceConnectionString => ReportingETLConfiguration.TargetConnectionString;

        protected override Query PopulateQuery => new Query(Name + "-PopulateQuery", PopulateQuerySql);

        #endregion

        #region Populate Queries

        /// <summary>
        /// The inner join drops roles not yet in DimRole, so only existing roles appear. Staged
        /// Description is never NULL, because StageRoleTypesTask replaces NULL with an empty
        /// string.
        /// </summary>
        private const string PopulateQuerySql = @"
            --DimRole StagingRoleTypes Differences
            SELECT  RoleKey,
                    staging.[Name],
                    staging.[Description],
                    staging.IsSiteRole
            FROM  dbo.StagingRoleTypes staging
            INNER JOIN dbo.DimRole fr ON staging.RoleId = fr.RoleId
            WHERE staging.[Name] <> fr.[Name]
                OR staging.[Description] <> fr.[Description]
                OR staging.IsSiteRole <> fr.IsSiteRole";

        #endregion

    }
}
