/*
 * Stages the fixed set of group membership types into StagingGroupMembershipTypes, from which
 * DimGroupMembershipTypesTask builds its dimension. The rows come from literal values rather than
 * source tables and are keyed by MembershipTypeId.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using Serilog;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageGroupMembershipTypesTask : StageTask
    {
        /// <summary>
        /// Produces three rows: 1 Owner, 2 Manager and 4 Member. These are the same IDs
        /// StageReferenceRolesTask filters on.
        /// </summary>
        private const string PopulateQuerySql = @"
            SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED

            SELECT  1 AS MembershipTypeId,
                    N'Owner' AS MembershipType
            UNION ALL
            SELECT  2 AS MembershipTypeId,
                    N'Manager' AS MembershipType
            UNION ALL
            SELECT  4 AS MembershipTypeId,
                    N'Member' AS MembershipType";

        public StageGroupMembershipTypesTask() : base(new SqlDataProvider())
        {
        }

        public StageGroupMembershipTypesTask(SqlDataProvider dataProvider) : base(dataProvider)
        {
        }

        protected override string DestinationTable => "StagingGroupMembershipTypes";

        protected override string[] KeyColumns => new[] { "MembershipTypeId" };

        protected override string TargetConnectionString => ReportingETLConfiguration.TargetConnectionString;

        protected override string SourceConnectionString => ReportingETLConfiguration.SourceConnectionString;

        protected override Query PopulateQuery => new Query($"{Name}-PopulateQuery", PopulateQuerySql, Parameters);

        /// <summary>
        /// Returns an empty list, since the query takes no parameters.
        /// </summary>
        private static List<SqlParameter> Parameters => new List<SqlParameter>();
    }
}
