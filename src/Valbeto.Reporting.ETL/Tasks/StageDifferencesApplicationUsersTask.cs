/*
 * Finds staged users that already exist as applications and whose tracked values now differ from
 * the staging data. A match needs DimApplication.ApplicationId equal to the MembershipId plus a
 * FactApplication row. Source and target connection strings are both the target one, so the
 * comparison runs inside the reporting database. Its rows go to
 * StagingDifferences_ApplicationUsers, keyed by ApplicationKey.
 */
using System.Collections.Generic;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageDifferencesApplicationUsersTask : StageDifferencesTask
    {
        /// <summary>
        /// Lookups that find no application type, creator or container become key 0 through ISNULL.
        /// The same ISNULL forms are compared in WHERE, so a missing lookup matches a stored 0. A
        /// row is selected when any one pair differs. A comparison with NULL on either side is not
        /// true in SQL, so such a pair alone does not select it.
        /// </summary>
        private const string PopulateQuerySql = @"
            --DimApplication FactApplication StagingUsers Differences
            SELECT a.ApplicationKey,
                    staging.Username AS [Name],
                    ISNULL(dat.ApplicationTypeKey, 0) AS ApplicationTypeKey,
                    ISNULL(dUser.UserKey, 0) AS CreatedUserKey,
                    staging.CreatedDateUtc,
                    staging.[Status],
                    ISNULL(dc.ContainerKey, 0) AS ContainerKey
            FROM dbo.StagingUsers staging
            INNER JOIN dbo.DimApplication a ON staging.MembershipId = a.ApplicationId
            INNER JOIN dbo.FactApplication fa ON a.ApplicationKey = fa.ApplicationKey
            LEFT OUTER JOIN dbo.DimApplicationType dat ON staging.ContentTypeId = dat.ApplicationTypeId
            LEFT OUTER JOIN dbo.DimUser dUser ON staging.CreatedUserId = dUser.MembershipId
            LEFT OUTER JOIN dbo.DimContainer dc ON staging.MembershipId = dc.ContainerId
            WHERE a.[Name]                  <>    staging.Username
                OR a.ApplicationTypeKey     <>    ISNULL(dat.ApplicationTypeKey, 0)
                OR a.CreatedDateUtc         <>    staging.CreatedDateUtc
                OR a.[Status]               <>    staging.[Status]
                OR fa.ContainerKey          <>    ISNULL(dc.ContainerKey, 0)
                OR fa.CreatedDateUtc        <>    staging.CreatedDateUtc
                OR fa.CreatedUserKey        <>    ISNULL(dUser.UserKey, 0)";


        public StageDifferencesApplicationUsersTask()
            :base(new SqlDataProvider())
        { }

        public StageDifferencesApplicationUsersTask(SqlDataProvider dataProvider)
            : base(dataProvider)
        { }

        public override IReadOnlyCollection<string> DependsOn
        {
            get
            {
                return new[] {"DimContainerUsersTask", "DimUsersTask", "DimApplicationTypesTask"};
            }
        }


        protected override string DestinationTable
        {
            get { return "StagingDifferences_ApplicationUsers"; }
        }

        /// <summary>
        /// Identifies each difference row by ApplicationKey, the first column the query returns.
        /// </summary>
        protected override string[] KeyColumns
        {
            get
            {
                return new[] {"ApplicationKey"};
            }
        }

        protected override string TargetConnectionString
        {
            get { return ReportingETLConfiguration.TargetConnectionString; }
        }

        protected override string SourceConnectionString
        {
            get { return ReportingETLConfiguration.TargetConnectionString; }            
        }

        protected override Query PopulateQuery
        {
            get { return new Query(Name + "-PopulateQuery", PopulateQuerySql); }                        
        }
    }
}
