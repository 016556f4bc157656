/*
 * Loads group membership types from the StagingGroupMembershipTypes table into
 * DimGroupMembershipType. It gives the DimTask base an update for existing rows, a selection of
 * new rows and an insert procedure. The update renames types whose text changed in staging, and
 * the populate query picks staging IDs not yet in the dimension. It depends on
 * StageGroupMembershipTypesTask to fill staging first.
 */
using System.Collections.Generic;

using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class DimGroupMembershipTypesTask : DimTask
    {
        /// <summary>
        /// Rows are matched on MembershipTypeId, and only rows whose text differs are touched, so
        /// unchanged types are not rewritten.
        /// </summary>
        private const string UpdateQuerySql = @"
            UPDATE dbo.DimGroupMembershipType
            SET MembershipType = staging.MembershipType
            FROM dbo.StagingGroupMembershipTypes staging
            WHERE DimGroupMembershipType.MembershipTypeId = staging.MembershipTypeId
                AND DimGroupMembershipType.MembershipType <> staging.MembershipType";

        /// <summary>
        /// The NOLOCK hint reads the dimension without waiting on locks. A staging row is returned
        /// only if no dimension row shares its MembershipTypeId.
        /// </summary>
        private const string PopulateQuerySql = @"
            SELECT  MembershipTypeId, 
                    MembershipType
            FROM    dbo.StagingGroupMembershipTypes staging
            WHERE NOT EXISTS 
                        (SELECT 1 
                         FROM dbo.DimGroupMembershipType WITH (NOLOCK)
                         WHERE staging.MembershipTypeId = MembershipTypeId)";

        public DimGroupMembershipTypesTask() : base(new SqlDataProvider())
        {
        }

        public DimGroupMembershipTypesTask(SqlDataProvider dataProvider) : base(dataProvider)
        {
        }

        public override IReadOnlyCollection<string> DependsOn => new[] { "StageGroupMembershipTypesTask" };

        protected override string DestinationTable => "DimGroupMembershipType";
        protected override Query UpdateQuery => new Query($"{Name}-UpdateQuery", UpdateQuerySql);
        protected override Query PopulateQuery => new Query($"{Name}-PopulateQuery", PopulateQuerySql);
        protected override string Procedure => "dbo.DimGroupMembershipType_InsertFromStaging";
    }
}
