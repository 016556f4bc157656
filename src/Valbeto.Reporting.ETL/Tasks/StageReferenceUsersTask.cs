/*
 * Copies every MembershipID from cs_Users in the source database into StagingReference_Users,
 * renamed to MembershipId and read under READ UNCOMMITTED without filtering.
 */
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageReferenceUsersTask : StageTask
    {
        private const string PopulateQuerySql =
            @"
            SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED

            SELECT  MembershipID AS MembershipId
            FROM    dbo.cs_Users";

        public StageReferenceUsersTask() : base(new SqlDataProvider())
        {
        }

        public StageReferenceUsersTask(SqlDataProvider dataProvider) : base(dataProvider)
        {
        }

        protected override string DestinationTable => "StagingReference_Users";
        /// <summary>
        /// The key column name matches the MembershipId alias in the query, not the casing of the
        /// source column.
        /// </summary>
        protected override string[] KeyColumns => new[] { "MembershipId" };
        protected override string TargetConnectionString => ReportingETLConfiguration.TargetConnectionString;
        protected override string SourceConnectionString => ReportingETLConfiguration.SourceConnectionString;
        protected override Query PopulateQuery => new Query(Name + "-PopulateQuery", PopulateQuerySql);
    }
}
