/*
 * Keeps the DimRole dimension in step with staged role types by giving the DimTask base its SQL
 * and names. One statement overwrites Name, Description and IsSiteRole on rows matched by RoleKey
 * in StagingDifferences_RoleTypes. One query picks staged roles whose RoleId is not yet in
 * DimRole, and the insert procedure name goes with it. The only declared prerequisite is
 * StageDifferencesRoleTypesTask, whose name matches the differences table the update reads.
 */
using System.Collections.Generic;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class DimRoleTask:DimTask
    {
		/// <summary>
		/// The IF EXISTS guard skips the UPDATE when the differences table is empty. Matching is on
		/// RoleKey alone, so RoleId and MembershipRoleId are never changed by this statement.
		/// </summary>
		private const string UpdateQuerySql
			= @"
            IF EXISTS (SELECT 1 FROM dbo.StagingDifferences_RoleTypes)
            BEGIN
                UPDATE dbo.DimRole
                SET [Name] = differences.[Name],
                    [Description] = differences.[Description],
                    IsSiteRole = differences.IsSiteRole
                FROM dbo.StagingDifferences_RoleTypes differences
                WHERE DimRole.RoleKey = differences.RoleKey
            END";

		private const string PopulateQuerySql
			= @"
            SELECT  RoleId, 
                    MembershipRoleId,
                    [Name],
                    [Description],
                    IsSiteRole
            FROM    dbo.StagingRoleTypes staging
            WHERE NOT EXISTS 
                        (SELECT 1 
                         FROM dbo.DimRole WITH (NOLOCK)
                         WHERE staging.RoleId = RoleId)";

		public DimRoleTask() : base( new SqlDataProvider())
		{
		}

		public DimRoleTask(SqlDataProvider dataProvider) : base(dataProvider)
		{
		}
  
		public override IReadOnlyCollection<string> DependsOn
		{
			get { return new[] { "StageDifferencesRoleTypesTask" }; }
		}

		protected override string DestinationTable
        {
            get { return "DimRole"; }
		}
        
		protected override Query UpdateQuery
        {
            get { return new Query(Name + "-UpdateQuery", UpdateQuerySql); }
		}

		protected override Query PopulateQuery
        {
            get { return new Query(Name + "-PopulateQuery", PopulateQuerySql); }
		}

		protected override string Procedure
        {
			get { return "dbo.DimRole_InsertFromStaging"; }
		}
	}
}
