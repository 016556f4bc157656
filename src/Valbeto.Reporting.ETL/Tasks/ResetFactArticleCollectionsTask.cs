/*
 * Supplies the ResetFactSummaryTask base with the FactArticleCollectionA and
 * FactArticleCollectionB table names. It also supplies the article-collection row-version and
 * last-updated control values, both read from the Batch singleton on each access.
 */
using Valbeto.ReportingETL.Data;
using System;

namespace Valbeto.ReportingETL.Tasks
{
    public class ResetFactArticleCollectionsTask : ResetFactSummaryTask
    {
        public ResetFactArticleCollectionsTask() : base(new SqlDataProvider())
        {

        }

        public ResetFactArticleCollectionsTask(SqlDataProvider dataProvider) : base(dataProvider)
        {

        }

        protected override string TableA { get { return "FactArticleCollectionA"; } }
        protected override string TableB { get { return "FactArticleCollectionB"; } }

        protected override byte[] RowVersionControl { get { return Batch.Instance().ArticleCollectionRowVersionControl; } }
        protected override DateTime LastUpdatedDateUtcControl { get { return Batch.Instance().LastUpdatedDateUtcControl; } }
    }
}
