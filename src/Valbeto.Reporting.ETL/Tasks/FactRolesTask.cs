/*
 * Loads role memberships into FactRole. Memberships already in the fact table, listed in
 * StagingDifferences_Roles, have GroupMemberDateUtc and its derived date and time-of-day keys
 * refreshed. New memberships are resolved to dimension keys into StagingNew_FactRoles and read
 * back in key order for the insert procedure. A membership is identified by container, role, user
 * and membership type, and a single batch control carries the role row version forward.
 */
using System;
using System.Collections.Generic;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class FactRolesTask:FactTask
    {
		/// <summary>
		/// Matches on the four identifying keys. MembershipTypeKey gets an explicit both-NULL
		/// branch because NULL = NULL is not true in SQL, so memberships without a type would
		/// otherwise never match. Only the date columns change; the identifying keys are left as
		/// they are.
		/// </summary>
		private const string UpdateQuerySql
			= @"
			IF EXISTS  (SELECT 1 
                        FROM dbo.StagingDifferences_Roles)
            BEGIN
                UPDATE  dbo.FactRole
                SET     GroupMemberDateUtc              =       differences.GroupMemberDateUtc,
                        GroupMemberDateKey              =       ISNULL(dd.DateKey,19000101),
                        GroupMemberTimeOfDayKey         =       CASE WHEN dd.DateKey IS NULL THEN 0 ELSE ISNULL(dtod.TimeOfDayKey,0) END
                FROM    dbo.StagingDifferences_Roles  differences                
                LEFT OUTER JOIN dbo.DimDate dd ON CAST(DATEADD(mi,@DateTimeOffSet,differences.GroupMemberDateUtc) AS DATE) = dd.FullDate
                LEFT OUTER JOIN dbo.DimTimeOfDay dtod ON SUBSTRING(CONVERT(NVARCHAR(20),DATEADD(mi,@DateTimeOffSet,differences.GroupMemberDateUtc),120),12,20) = dtod.TimeOfDay
                WHERE   differences.ContainerKey     =       FactRole.ContainerKey
                    AND differences.RoleKey          =       FactRole.RoleKey
                    AND differences.UserKey          =       FactRole.UserKey
                    AND (differences.MembershipTypeKey=       FactRole.MembershipTypeKey
                    OR   differences.MembershipTypeKey IS NULL AND FactRole.MembershipTypeKey IS NULL)
            END";

		private const string PopulateStagingNewQuerySql
			= @"
            SELECT  c.ContainerKey,
                    r.RoleKey,
                    u.UserKey,
                    mt.MembershipTypeKey,
                    staging.GroupMemberDateUtc,
                    ISNULL(dd.DateKey,19000101)        AS GroupMemberDateKey,
                    CASE 
                        WHEN dd.DateKey IS NULL THEN 0 ELSE ISNULL(dtod.TimeOfDayKey,0)
                    END                        AS GroupMemberTimeOfDayKey
            FROM    dbo.StagingRoles     staging
            INNER JOIN dbo.DimContainer c ON staging.ContainerId = c.ContainerId
            INNER JOIN dbo.DimUser u ON staging.UserId = u.MembershipId
            INNER JOIN dbo.DimRole r ON staging.RoleId = r.RoleId
            LEFT OUTER JOIN dbo.DimGroupMembershipType mt ON staging.MembershipTypeId = mt.MembershipTypeId
            LEFT OUTER JOIN dbo.DimDate dd ON CAST(DATEADD(mi,@DateTimeOffSet,staging.GroupMemberDateUtc) AS DATE) = dd.FullDate
            LEFT OUTER JOIN dbo.DimTimeOfDay dtod ON SUBSTRING(CONVERT(NVARCHAR(20),DATEADD(mi,@DateTimeOffSet,staging.GroupMemberDateUtc),120),12,20) = dtod.TimeOfDay
            WHERE NOT EXISTS
                    (SELECT 1 
                     FROM dbo.FactRole fr
                     WHERE c.ContainerKey = fr.ContainerKey
                     AND u.UserKey = fr.UserKey
                     AND r.RoleKey = fr.RoleKey
                     AND (mt.MembershipTypeKey = fr.MembershipTypeKey
                     OR mt.MembershipTypeKey IS NULL AND fr.MembershipTypeKey IS NULL))";

		/// <summary>
		/// Error-flagged rows are skipped, and the ORDER BY follows StagingNewKeyColumns in the
		/// same order, even though the SELECT lists UserKey before RoleKey.
		/// </summary>
		private const string PopulateQuerySql
            = @"
			SELECT  ContainerKey,
                    UserKey,
                    RoleKey,
                    MembershipTypeKey,
                    GroupMemberDateUtc,
                    GroupMemberDateKey,
                    GroupMemberTimeOfDayKey
			FROM    dbo.StagingNew_FactRoles
			WHERE HasError = 0
			ORDER BY ContainerKey,
			         RoleKey,
					 UserKey,
					 MembershipTypeKey";

		public FactRolesTask() : base(new SqlDataProvider())
		{
		}

		public FactRolesTask(SqlDataProvider dataProvider) : base(dataProvider)
		{
		}
        
        public override IReadOnlyCollection<string> DependsOn
        {
			get { return new [] {"PostDimTask", "PreFactTask", "StageDifferencesRolesTask"}; }
		}

		protected override string[] StagingNewKeyColumns
        {
			get { return new [] { "ContainerKey", "RoleKey", "UserKey", "MembershipTypeKey" }; }
		}

		protected override string DestinationTable
        {
			get { return "FactRole"; }
		}
        
        protected override string StagingNewTable
        {
            get { return "StagingNew_FactRoles"; }
        }

        protected override Query UpdateQuery
        {
            // The inherited Parameters must supply @DateTimeOffSet for both this statement and the
            // staging query.
            get { return new Query(Name + "-UpdateQuery", UpdateQuerySql, Parameters); }
        }

        protected override Query PopulateStagingNewQuery
        {
            get { return new Query(Name + "-PopulateQuery", PopulateStagingNewQuerySql, Parameters); }
        }

        protected override Query PopulateQuery
        {
			get { return new Query(Name + "-PopulateQuery", PopulateQuerySql); }
		}

		protected override string Procedure
        {
			get { return "dbo.FactRole_InsertFromStaging"; }
		}

		protected override List<BatchControl> Controls
        {
			get { return GetBatchControl(); }
		}

		/// <summary>
		/// Uses RoleMaxRowVersionControl when it holds bytes, otherwise the previous
		/// RoleRowVersionControl. It is formatted as 0x plus hex digits, so eight bytes ending
		/// 07-D0 become 0x00000000000007D0.
		/// </summary>
		private List<BatchControl> GetBatchControl()
        {
			var batch = Batch.Instance();
			return new List<BatchControl>
			           {
				           new BatchControl
					           {
						           ControlName = "RoleRowVersionControl",
						           ControlValue = "0x" + BitConverter.ToString((batch.RoleMaxRowVersionControl == null || batch.RoleMaxRowVersionControl.Length == 0) ? batch.RoleRowVersionControl : batch.RoleMaxRowVersionControl).Replace("-", String.Empty)
					           }
			           };
		}
	}
}
