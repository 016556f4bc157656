/*
 * Copies every role definition from the source cs_Security_Roles into StagingRoleTypes, keyed by
 * RoleId. It reads the whole table on each run with no parameters.
 */
using Valbeto.ReportingETL.Data;


namespace Valbeto.ReportingETL.Tasks
{
    public class StageRoleTypesTask : StageTask
    {
        public StageRoleTypesTask()
            :base(new SqlDataProvider())
        {}

        public StageRoleTypesTask(SqlDataProvider dataProvider)
            : base(dataProvider)
        { }

        #region Properties
        protected override string DestinationTable => "StagingRoleTypes";

        protected override string[] KeyColumns => new [] { "RoleId" };

        protected override string TargetConnectionString => ReportingETLConfiguration.TargetConnectionString;

        protected override string SourceConnectionString => ReportingETLConfiguration.SourceConnectionString;

        protected override Query PopulateQuery => new Query(Name + "-PopulateQuery", PopulateQuerySql);

        #endregion

        #region Queries

        /// <summary>
        /// This is a read-uncommitted extract. A NULL Description becomes an empty string, and
        /// IsSiteRole is 1 exactly when the role has no GroupId.
        /// </summary>
        private const string PopulateQuerySql = @"
            SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED

            SELECT  RoleId,
                    MembershipRoleId,
                    [Name],
                    ISNULL([Description], '') AS [Description],
                    CAST(CASE WHEN GroupId IS NULL THEN 1 ELSE 0 END AS BIT) AS IsSiteRole
            FROM    dbo.cs_Security_Roles";

        #endregion

    }
}
