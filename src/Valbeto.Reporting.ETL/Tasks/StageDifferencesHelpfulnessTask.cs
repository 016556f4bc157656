/*
 * Finds helpfulness ratings that already have a fact row but whose staged values differ. It
 * returns them keyed by HelpfulnessKey for StagingDifferences_Helpfulness, the table
 * FactHelpfulnessTask's update query reads.
 */
using System.Collections.Generic;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageDifferencesHelpfulnessTask : StageDifferencesTask
    {
        /// <summary>
        /// The inner join to FactHelpfulness limits output to ratings already in the fact table. A
        /// row is returned when any compared column differs; for example, IsIgnored changing from 0
        /// to 1 alone is enough. User keys are compared after mapping an unmatched user to 0, so
        /// that mapping alone is not a change. A NULL on either side of &lt;&gt; is not counted as
        /// a difference.
        /// </summary>
        private const string PopulateQuerySql = @"
            --FactVote StagingVotes Differences
            SELECT  staging.HelpfulnessId AS HelpfulnessKey,
                    dc.ContentKey,
                    ISNULL(du.UserKey, 0) AS CreatedUserKey,
                    staging.CreatedDateUtc,
                    staging.IsHelpful,
                    staging.IsResolved,
                    staging.IsIgnored
            FROM  dbo.StagingHelpfulness staging
            INNER JOIN dbo.DimContent dc ON staging.ContentId = dc.ContentId
            LEFT OUTER JOIN dbo.DimUser du ON staging.UserId = du.MembershipId
            INNER JOIN dbo.FactHelpfulness fh ON staging.HelpfulnessId = fh.HelpfulnessKey
            WHERE staging.IsHelpful <> fh.IsHelpful
                OR staging.CreatedDateUtc <> fh.CreatedDateUtc
                OR ISNULL(du.UserKey, 0) <> fh.CreatedUserKey
                OR staging.IsResolved <> fh.IsResolved
                OR staging.IsIgnored <> fh.IsIgnored";

        public StageDifferencesHelpfulnessTask()
            : base(new SqlDataProvider())
        {
        }

        public StageDifferencesHelpfulnessTask(SqlDataProvider dataProvider)
            : base(dataProvider)
        {
        }

        public override IReadOnlyCollection<string> DependsOn => new[] { "StageHelpfulnessTask", "DimContentArticlesTask", "DimUsersTask" };

        protected override string DestinationTable => "StagingDifferences_Helpfulness";

        protected override string[] KeyColumns => new[] { "HelpfulnessKey" };

        protected override string TargetConnectionString => ReportingETLConfiguration.TargetConnectionString;

        /// <summary>
        /// Source and target are the same connection string because the query reads only staging
        /// and fact tables.
        /// </summary>
        protected override string SourceConnectionString => ReportingETLConfiguration.TargetConnectionString;

        protected override Query PopulateQuery => new Query(Name + "-PopulateQuery", PopulateQuerySql);
    }
}
