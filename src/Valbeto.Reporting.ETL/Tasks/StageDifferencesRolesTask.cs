/*
 * Stages role memberships that exist in both StagingRoles and FactRole but differ in
 * GroupMemberDateUtc or membership type. The rows go into StagingDifferences_Roles for a later
 * update. Both connections point at the target database. The dependencies ensure the user,
 * container, role and membership-type dimensions and the role staging are loaded first.
 */
using Valbeto.ReportingETL.Data;


namespace Valbeto.ReportingETL.Tasks
{
    public class StageDifferencesRolesTask : StageDifferencesTask
    {
        public StageDifferencesRolesTask()
            : base(new SqlDataProvider())
        {}

        public StageDifferencesRolesTask(SqlDataProvider dataProvider)
            : base(dataProvider)
        { }

        #region Properties

        public override System.Collections.Generic.IReadOnlyCollection<string> DependsOn => new [] { "DimUsersTask", "DimContainerGroupsTask", "DimRoleTask", "StageRolesTask", "DimGroupMembershipTypesTask" };
        protected override string DestinationTable => "StagingDifferences_Roles";

        /// <summary>
        /// The fact is matched on three keys, but rows here also carry the staged MembershipTypeKey
        /// as a fourth key column.
        /// </summary>
        protected override string[] KeyColumns => new [] { "ContainerKey", "RoleKey", "UserKey", "MembershipTypeKey" };

        protected override string TargetConnectionString => ReportingETLConfiguration.TargetConnectionString;

        protected override string SourceConnectionString => ReportingETLConfiguration.TargetConnectionString;

        protected override Query PopulateQuery => new Query(Name + "-PopulateQuery", PopulateQuerySql);

        #endregion

        #region Populate Queries

        /// <summary>
        /// Container, role and user must each resolve through the inner joins. The membership type
        /// is looked up separately for the staged row and the fact row. Both lookups are compared
        /// with NULL replaced by 255, so NULL on both sides counts as equal and NULL against a key
        /// counts as a change. For example, staged NULL against fact key 1 compares 255 with 1, so
        /// the row is staged. The output carries the staged membership-type key.
        /// </summary>
        private const string PopulateQuerySql = @"
            --FactRole StagingRoles Differences
            SELECT  c.ContainerKey,
                    r.RoleKey,
                    u.UserKey,
                    staging_mt.MembershipTypeKey,
                    staging.GroupMemberDateUtc
            FROM  dbo.StagingRoles staging
            INNER JOIN dbo.DimContainer c ON staging.ContainerId = c.ContainerId
            INNER JOIN dbo.DimRole r ON staging.RoleId = r.RoleId
            INNER JOIN dbo.DimUser u ON staging.UserId = u.MembershipId
			LEFT OUTER JOIN dbo.DimGroupMembershipType staging_mt ON staging.MembershipTypeId = staging_mt.MembershipTypeId
            INNER JOIN dbo.FactRole fr ON c.ContainerKey = fr.ContainerKey AND r.RoleKey = fr.RoleKey AND u.UserKey = fr.UserKey	
            LEFT OUTER JOIN dbo.DimGroupMembershipType mt ON fr.MembershipTypeKey = mt.MembershipTypeKey
            WHERE staging.GroupMemberDateUtc <> fr.GroupMemberDateUtc
				OR ISNULL(staging_mt.MembershipTypeKey, 255) <> ISNULL(mt.MembershipTypeKey,255)";

        #endregion

    }
}
