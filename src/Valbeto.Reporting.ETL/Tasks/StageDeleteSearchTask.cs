/*
 * Finds FactSearch rows whose SearchHistoryId no longer appears in StagingReference_Search and
 * stages their SearchKey values in StagingDelete_Search. The base delete behaviour then removes
 * the fact rows that match the staged keys. The reference table must be filled first, which is why
 * the task depends on StageReferenceSearchTask.
 */
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageDeleteSearchTask : DeleteTask
    {
        /// <summary>
        /// A fact row is selected only when no reference row shares its SearchHistoryId. If the
        /// reference table is empty, every FactSearch row qualifies.
        /// </summary>
        private const string DeleteTablePopulateQuerySql = @"
			SELECT SearchKey
			FROM dbo.FactSearch fs
			WHERE NOT EXISTS (SELECT 1
								FROM dbo.StagingReference_Search
								WHERE fs.SearchHistoryId = SearchHistoryId)";

        public StageDeleteSearchTask() : base(new SqlDataProvider())
        {
        }

        public StageDeleteSearchTask(SqlDataProvider dataProvider) : base(dataProvider)
        {
        }

        public override System.Collections.Generic.IReadOnlyCollection<string> DependsOn
        {
            get
            {
                // Without this ordering, the populate query would compare against a reference
                // table that is stale or empty.
                return new[] { "StageReferenceSearchTask" };
            }
        }

        protected override string DeleteTable => "StagingDelete_Search";
        protected override string[] DeleteTableKeyColumn => new[] { "SearchKey" };
        protected override Query DeleteTablePopulateQuery => new Query(Name + "-DeleteTablePopulateQuery", DeleteTablePopulateQuerySql);
        protected override Query DeleteQuery => new Query(Name + "-DeleteQuery", DeleteQuerySql);

        /// <summary>
        /// The IF EXISTS guard skips the DELETE when nothing was staged. The join on SearchKey
        /// limits removal to the staged keys.
        /// </summary>
        private string DeleteQuerySql => $@"
			IF EXISTS (SELECT 1 FROM dbo.{DeleteTable})
			BEGIN
				DELETE fs
				FROM dbo.FactSearch fs 
				WHERE EXISTS (SELECT 1 
								FROM dbo.{DeleteTable} d
								WHERE fs.SearchKey = d.SearchKey);
			END";
    }
}
