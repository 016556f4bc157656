/*
 * Gives the ResetFactSummaryTask base the pair of article summary tables, A and B, along with the
 * control values for resetting them. Both values are read from the shared Batch instance each time
 * they are accessed.
 */
using System;
using Valbeto.ReportingETL.Data;


namespace Valbeto.ReportingETL.Tasks
{
	public class ResetFactArticleTask : ResetFactSummaryTask
	{
		protected override string TableA => "FactArticleSummaryA";
		protected override string TableB => "FactArticleSummaryB";

		protected override byte[] RowVersionControl => Batch.Instance().ArticleRowVersionControl;
		protected override DateTime LastUpdatedDateUtcControl => Batch.Instance().LastUpdatedDateUtcControl;

		public ResetFactArticleTask() : base(new SqlDataProvider())
		{
		}

		public ResetFactArticleTask(SqlDataProvider dataProvider) : base(dataProvider)
		{
		}
	}
}
