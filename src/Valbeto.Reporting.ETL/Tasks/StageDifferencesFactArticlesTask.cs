/*
 * Finds staged articles whose application, users or dates differ from FactArticle and writes their
 * keys to StagingDifferences_FactArticles. Both connection strings name the target database,
 * because the query reads staging, dimension and fact tables that are all held there.
 */
using System.Collections.Generic;
using Valbeto.ReportingETL.Data;


namespace Valbeto.ReportingETL.Tasks
{
	public class StageDifferencesFactArticlesTask : StageDifferencesTask
	{
		/// <summary>
		/// Requires the dimension tasks and article staging tasks to finish first, so that the key
		/// lookups and StagingArticles are current.
		/// </summary>
		public override IReadOnlyCollection<string> DependsOn => new[] { "DimContainerGroupsTask", "DimUsersTask", "DimApplicationArticleCollectionsTask", "StageArticlesTask", "StageDeleteContentArticlesTask", "DimContentTypesTask" };

		protected override string DestinationTable => "StagingDifferences_FactArticles";

		/// <summary>
		/// One row per content item.
		/// </summary>
		protected override string[] KeyColumns => new[] { "ContentKey" };

		/// <summary>
		/// Unmatched application and user lookups become key 0 on both sides of each comparison, so
		/// a missing dimension row alone does not count as a change. When FactArticle has no row,
		/// every comparison except the last evaluates to unknown. Such an article is therefore
		/// selected only through the last test, when its staged PublishedDateUtc is not null. Null
		/// published dates on both sides are replaced with the same sentinel, so they compare
		/// equal.
		/// </summary>
		private const string PopulateQuerySql = @"
            --DimContent FactArticle StagingArticles Differences
            SELECT c.ContentKey,
                ISNULL(a.ApplicationKey,0) AS ApplicationKey,
                staging.CreatedDateUtc,
                staging.PublishedDateUtc AS LastPublishedDateUtc,
                ISNULL(du.UserKey, 0) AS CreatedUserKey,
                ISNULL(du2.UserKey, 0) AS PublishedUserKey
            FROM dbo.StagingArticles staging
            INNER JOIN dbo.DimContent c ON staging.ContentId = c.ContentId
            LEFT OUTER JOIN dbo.FactArticle fa ON c.ContentKey = fa.ContentKey
            LEFT OUTER JOIN dbo.DimContentType ct ON staging.ContentTypeId = ct.ContentTypeId AND ct.ParentContentTypeId = '00000000-0000-0000-0000-000000000000'
            LEFT OUTER JOIN dbo.DimApplication a ON staging.ApplicationId = a.ApplicationId
            LEFT OUTER JOIN dbo.DimUser du ON staging.CreatedUserId = du.MembershipId
            LEFT OUTER JOIN dbo.DimUser du2 ON staging.PublishedUserId = du2.MembershipId
            WHERE fa.ApplicationKey      <>    ISNULL(a.ApplicationKey, 0)
                OR fa.CreatedUserKey     <>    ISNULL(du.UserKey, 0)
                OR fa.PublishedUserKey   <>    ISNULL(du2.UserKey, 0)
                OR fa.CreatedDateUtc     <>    staging.CreatedDateUtc
                OR ISNULL(fa.LastPublishedDateUtc, '1/1/1900')     <>    ISNULL(staging.PublishedDateUtc, '1/1/1900')";

		protected override string TargetConnectionString => ReportingETLConfiguration.TargetConnectionString;
		/// <summary>
		/// Points at the target on purpose; see the overview.
		/// </summary>
		protected override string SourceConnectionString => ReportingETLConfiguration.TargetConnectionString;

		protected override Query PopulateQuery => new Query(Name + "-PopulateQuery", PopulateQuerySql);

		public StageDifferencesFactArticlesTask() : base(new SqlDataProvider())
		{
		}

		public StageDifferencesFactArticlesTask(SqlDataProvider dataProvider) : base(dataProvider)
		{
		}
	}
}
