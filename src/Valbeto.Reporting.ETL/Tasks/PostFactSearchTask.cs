/*
 * Runs after FactSearchTask and sets FactSearch.CommonSearchQueryKey so that all searches sharing
 * a LoweredQueryHash point at one shared dimension key. Execute runs a single named phase through
 * the base ExecutePhase. That phase sends one set-based UPDATE to the target database through the
 * data provider. The key chosen for each hash is the one with the most fact rows.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class PostFactSearchTask : ReportingTask
    {
        private readonly SqlDataProvider _dataProvider;
        /// <summary>
        /// Static, so it is read from configuration once when the type initialises and is shared by
        /// every instance.
        /// </summary>
        private static readonly string ConnectionString = ReportingETLConfiguration.TargetConnectionString;

        public PostFactSearchTask()
        {
            _dataProvider = new SqlDataProvider();
        }

        public PostFactSearchTask(SqlDataProvider dataProvider)
        {
            _dataProvider = dataProvider;
        }

        /// <summary>
        /// The fact rows must already be loaded, because the grouping below counts them.
        /// </summary>
        public override IReadOnlyCollection<string> DependsOn => new[] { "FactSearchTask" };

        public override async Task Execute(CancellationToken cancellationToken)
        {
            await ExecutePhase("UpdateCommonSearchQueryKey", UpdateCommonSearchQueryKey, cancellationToken).ConfigureAwait(false);
        }

        private async Task UpdateCommonSearchQueryKey()
        {
            // Searches counts fact rows per dimension key, and SearchTopFormat ranks the keys
            // within each LoweredQueryHash by that count, highest first. RowId 1 is the most-used
            // key. For example, keys 7 (5 rows) and 9 (2 rows) that share a hash both get
            // CommonSearchQueryKey 7. When two keys have equal counts, ROW_NUMBER decides which
            // one gets RowId 1.
            const string sql = @"
                ;WITH Searches AS 
				(
					SELECT LoweredQueryHash, dSearchQuery.SearchQueryKey, COUNT(dSearchQuery.SearchQueryKey) AS QueryCount
					FROM dbo.DimSearchQuery dSearchQuery
					INNER JOIN dbo.FactSearch fSearch ON dSearchQuery.SearchQueryKey = fSearch.SearchQueryKey
					GROUP BY LoweredQueryHash, Query, dSearchQuery.SearchQueryKey
				),
				SearchTopFormat AS 
				(
					SELECT LoweredQueryHash, SearchQueryKey, ROW_NUMBER() OVER (PARTITION BY LoweredQueryHash ORDER BY QueryCount DESC) AS RowId
					FROM Searches
				), 
				CommonSearchQuery AS
				(
					SELECT dSearchQuery.SearchQueryKey, s.SearchQueryKey AS CommonSearchQueryKey
					FROM SearchTopFormat s
					INNER JOIN dbo.DimSearchQuery dSearchQuery ON s.LoweredQueryHash = dSearchQuery.LoweredQueryHash
					WHERE s.RowId = 1
				)

				UPDATE dbo.FactSearch 
				SET CommonSearchQueryKey = csq.CommonSearchQueryKey
				FROM CommonSearchQuery csq
				WHERE FactSearch.SearchQueryKey = csq.SearchQueryKey";
            // Prefixing the query name with the task Name shows which task issued the statement.
            var query = new Query($"{Name}-UpdateCommonSearchQueryKey", sql);

            await _dataProvider.ExecuteSql(query, ConnectionString).ConfigureAwait(false);
        }
    }
}
