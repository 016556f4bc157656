/*
 * Collects staged content views that already have a FactContentView row with the same content,
 * viewer and exact ViewDateUtc into StagingDifferences_ContentViews, the table
 * FactContentViewsTask's update adds onto stored counts. Both connection strings return the
 * target, so the query reads and writes the same database.
 */
using System.Collections.Generic;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageDifferencesContentViewsTask:StageDifferencesTask, IRemoveOrphanedDataTask
    {
		/// <summary>
		/// Viewers without a DimUser row map to UserKey 0, matching how FactContentViewsTask keys
		/// them. Content missing from DimContent drops out at the INNER JOIN, and the staged
		/// ViewCount is carried unchanged as the increment.
		/// </summary>
		private const string PopulateQuerySql
			= @"
            --FactContentView StagingContentViews Differences
            SELECT  dc.ContentKey,
                    ISNULL(du.UserKey, 0) AS ViewUserKey,
                    staging.ViewDateUtc,
					staging.ViewCount AS ViewCount
            FROM  dbo.StagingContentViews staging
            INNER JOIN dbo.DimContent dc ON staging.ContentId = dc.ContentId
            LEFT OUTER JOIN dbo.DimUser du ON staging.ViewUserId = du.MembershipId
            INNER JOIN dbo.FactContentView cv ON dc.ContentKey = cv.ContentKey AND ISNULL(du.UserKey,0) = cv.ViewUserKey AND staging.ViewDateUtc = cv.ViewDateUtc";

        public StageDifferencesContentViewsTask() : base(new SqlDataProvider())
		{
		}

		public StageDifferencesContentViewsTask(SqlDataProvider dataProvider) : base(dataProvider)
		{
		}

		public override IReadOnlyCollection<string> DependsOn
		{
			get { return new[] { "PostDimTask", "StageContentViewsTask" }; }
		}

		protected override string DestinationTable
		{
            get { return "StagingDifferences_ContentViews"; }
		}

		/// <summary>
		/// Same three-part key as the join, with the viewer given as a reporting UserKey rather
		/// than a MembershipId.
		/// </summary>
		protected override string[] KeyColumns
        {
            get { return new [] { "ContentKey", "ViewDateUtc", "ViewUserKey" }; }
		}

		protected override string TargetConnectionString
		{
			get { return ReportingETLConfiguration.TargetConnectionString; }
		}

		protected override string SourceConnectionString
		{
			get { return ReportingETLConfiguration.TargetConnectionString; }
		}

		public Query RemoveOrphanedDataQuery
        {
			get { return new Query(Name + "-RemoveOrphanedData", "DELETE v FROM StagingContentViews AS v WHERE NOT EXISTS (SELECT 1 FROM DimContent c WHERE c.ContentId = v.ContentId) "); }
		}

		protected override Query PopulateQuery
        {
            get { return new Query(Name + "-PopulateQuery", PopulateQuerySql); }
        }
    }
}
