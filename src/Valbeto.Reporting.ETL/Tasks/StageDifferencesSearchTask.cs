/*
 * Stages the SearchHistoryId and recomputed UserKey of each FactSearch row whose stored UserKey no
 * longer matches what DimUser gives for its staged user. Both reading and writing use the target
 * database, because the compared tables already live there. The task waits for every dimension
 * task so that DimUser is current before the comparison.
 */
using System.Linq;
using System.Reflection;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageDifferencesSearchTask : StageDifferencesTask
    {
        /// <summary>
        /// A staged user with no DimUser match maps to key 0. For example, a fact row with UserKey
        /// 12 whose user has vanished is staged with 0. A fact row already holding 0 for an
        /// unmatched user is not a difference. Only rows present in both StagingSearch and
        /// FactSearch are compared.
        /// </summary>
        private const string PopulateQuerySql = @"
			--FactSearch StagingSearch Differences
			SELECT staging.SearchHistoryId,
					ISNULL(dUser.UserKey, 0) AS UserKey
			FROM dbo.StagingSearch staging
			INNER JOIN dbo.FactSearch fSearch ON staging.SearchHistoryId = fSearch.SearchHistoryId
			LEFT OUTER JOIN dbo.DimUser dUser ON staging.UserId = dUser.MembershipId
			WHERE fSearch.UserKey      <>    ISNULL(dUser.UserKey, 0)";

        public StageDifferencesSearchTask() : base(new SqlDataProvider())
        {
        }

        public StageDifferencesSearchTask(SqlDataProvider dataProvider) : base(dataProvider)
        {
        }

        public override System.Collections.Generic.IReadOnlyCollection<string> DependsOn
        {
            get
            {
                // Reflection lists every type in this assembly whose immediate base class is
                // DimTask. A type that derives from DimTask through another class is not listed,
                // because BaseType compares only the direct parent. The list is rebuilt on every
                // access.
                return Assembly.GetExecutingAssembly().GetTypes()
                    .Where(t => t.BaseType == typeof(DimTask))
                    .Select(t => t.Name)
                    .ToArray();
            }
        }

        #region ReportingTaskConfiguration
        protected override string DestinationTable => "StagingDifferences_FactSearch";
        protected override string[] KeyColumns => new[] { "SearchHistoryId" };
        protected override string TargetConnectionString => ReportingETLConfiguration.TargetConnectionString;
        /// <summary>
        /// Source and target are the same database, since the populate query reads reporting
        /// tables.
        /// </summary>
        protected override string SourceConnectionString => ReportingETLConfiguration.TargetConnectionString;
        protected override Query PopulateQuery => new Query($"{Name}-PopulateQuery", PopulateQuerySql);
        #endregion
    }
}
