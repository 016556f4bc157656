/*
 * Points the ResetFactTask base at the FactArticle table, with the row version control taken from
 * the shared batch's article value.
 */
using Valbeto.ReportingETL.Data;


namespace Valbeto.ReportingETL.Tasks
{
	public class ResetFactArticlesTask : ResetFactTask
	{
		protected override string Table => "FactArticle";

		protected override byte[] RowVersionControl => Batch.Instance().ArticleRowVersionControl;

		protected override string PopulateSql => "";

		public ResetFactArticlesTask() : base(new SqlDataProvider())
		{
		}

		public ResetFactArticlesTask(SqlDataProvider dataProvider) : base(dataProvider)
		{

		}
	}
}
