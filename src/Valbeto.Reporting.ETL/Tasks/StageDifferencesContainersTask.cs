/*
 * Finds staged containers whose attributes differ from what DimContainer and FactContainer hold.
 * The changed rows are written to StagingDifferences_Containers, keyed by the existing
 * ContainerKey. The staged type ID and creator ID are resolved to dimension keys, with 0 as the
 * fallback, so that they can be compared with the stored keys.
 */
using System.Collections.Generic;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    /// <summary>
    /// This task will identify any updated Containers.
    /// </summary>
    public class StageDifferencesContainersTask : StageDifferencesTask
    {
        #region Constructors

        public StageDifferencesContainersTask() : this(new SqlDataProvider())
        {

        }

        public StageDifferencesContainersTask(SqlDataProvider dataProvider) : base(dataProvider)
        {

        }

        #endregion Constructors

        #region Task Properties

        /// <summary>
        /// Both names match task classes, StageContainersTask being one of them. This task's
        /// comparison reads StagingContainers, which that task fills.
        /// </summary>
        public override IReadOnlyCollection<string> DependsOn
        {
            get
            {
                return new List<string>
				{
					"StageContainersTask",
                    "StageDeleteContainersTask"
				};
            }
        }

        #endregion Task Properties

        #region Difference Task Main Overrides

        protected override string DestinationTable
        {
            get { return "StagingDifferences_Containers"; }
        }

        protected override string[] KeyColumns
        {
            get { return new[] { "ContainerKey" }; }
        }

        #endregion Difference Task Main Overrides

        #region Stage Task Implementation Overrides

        protected override string TargetConnectionString
        {
            get { return ReportingETLConfiguration.TargetConnectionString; }
        }

        /// <summary>
        /// Both connections point at the target, because StagingContainers, DimContainer,
        /// FactContainer, DimContainerType and DimUser are all read from the reporting database.
        /// </summary>
        protected override string SourceConnectionString
        {
            get { return ReportingETLConfiguration.TargetConnectionString; }
        }

        #endregion Stage Task Implementation Overrides

        #region Property Queries

        protected override Query PopulateQuery
        {
            // look for changes and return the changed rows
            get { return new Query(Name + "-PopulateQuery", PopulateQuerySql); }
        }

        #endregion Property Queries

        #region SQL

        /// <summary>
        /// The inner joins drop containers that lack a DimContainer row or a FactContainer row. The
        /// left joins turn an unmatched type or creator into key 0 through ISNULL. For example, a
        /// staged type ID missing from DimContainerType yields ContainerTypeKey 0, which differs
        /// from a stored key of 5. ContainerSubType is compared after ISNULL, so NULL against NULL
        /// is not a change. The last condition flags rows whose stored parent key differs from
        /// their own key, and the output sets ParentContainerKey to ContainerKey.
        /// </summary>
        private const string PopulateQuerySql = @"
            --DimContainer FactContainer StagingContainers Differences
            SELECT c.ContainerKey,
                    staging.ContainerId AS [ParentContainerId],
                    staging.[Name],
                    ISNULL(ct.ContainerTypeKey, 0) AS ContainerTypeKey,
                    staging.ContainerSubType,
                    ISNULL(du.UserKey, 0) AS CreatedUserKey,
                    staging.CreatedDateUtc,
                    staging.[Status],
                    staging.DefaultExcludedContainer,
                    c.ContainerKey AS ParentContainerKey
            FROM dbo.StagingContainers staging
            INNER JOIN dbo.DimContainer c ON staging.ContainerId = c.ContainerId
            INNER JOIN dbo.FactContainer fc ON c.ContainerKey = fc.ContainerKey
            LEFT OUTER JOIN dbo.DimContainerType ct ON staging.ContainerTypeId = ct.ContainerTypeId
            LEFT OUTER JOIN dbo.DimUser du ON staging.CreatedUserId = du.MembershipId
            WHERE c.ParentContainerId            <>    staging.ParentContainerId
                OR c.[Name]                      <>    staging.[Name]
                OR c.ContainerTypeKey            <>    ISNULL(ct.ContainerTypeKey, 0)
                OR ISNULL(c.ContainerSubType,'') <>    ISNULL(staging.ContainerSubType, '')
                OR c.CreatedDateUtc              <>    staging.CreatedDateUtc
                OR fc.CreatedUserKey             <>    ISNULL(du.UserKey, 0)
                OR c.[Status]                    <>    staging.[Status]
                OR c.DefaultExcludedContainer    <>    staging.DefaultExcludedContainer
                OR c.ParentContainerKey          <>    c.ContainerKey ";

        #endregion SQL
    }
}
