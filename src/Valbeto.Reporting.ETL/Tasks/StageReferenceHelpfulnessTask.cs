/*
 * Copies the ids of helpfulness ratings from the source database to StagingReference_Helpfulness,
 * keyed on HelpfulnessId.
 */
using Valbeto.ReportingETL.Data;


namespace Valbeto.ReportingETL.Tasks
{
	public class StageReferenceHelpfulnessTask : StageTask
	{
		protected override string DestinationTable => "StagingReference_Helpfulness";

		protected override string[] KeyColumns => new[] { "HelpfulnessId" };

		/// <summary>
		/// READ UNCOMMITTED lets the read see uncommitted rows without waiting on locks. Because
		/// every join is inner, ratings are kept only when the article and its collection are both
		/// undeleted and the collection's group exists.
		/// </summary>
		private const string PopulateQuerySql = @"
            SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED

            SELECT  rating.Id AS HelpfulnessId
            FROM dbo.te_Article_HelpfulnessRating rating
            INNER JOIN dbo.te_Article a ON rating.ArticleId = a.ArticleId
            INNER JOIN dbo.te_Article_Collection ac ON a.CollectionId = ac.CollectionId
            INNER JOIN dbo.cs_Groups g ON ac.GroupId = g.GroupID
            WHERE   a.IsDeleted = 0
				AND ac.IsDeleted = 0";

		protected override string TargetConnectionString => ReportingETLConfiguration.TargetConnectionString;
		/// <summary>
		/// Unlike the differences tasks, this task reads from the source database and writes to the
		/// target.
		/// </summary>
		protected override string SourceConnectionString => ReportingETLConfiguration.SourceConnectionString;

		protected override Query PopulateQuery => new Query(Name + "-PopulateQuery", PopulateQuerySql);

		public StageReferenceHelpfulnessTask() : base(new SqlDataProvider())
		{
		}

		public StageReferenceHelpfulnessTask(SqlDataProvider dataProvider) : base(dataProvider)
		{
		}
	}
}
