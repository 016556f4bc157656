/*
 * Builds a summary of FactSearch searches that returned no results, working with the synonyms
 * FactSearchesWithNoResults and FactSearchesWithNoResultsOld. Repeats of the same search within
 * one date and EuropeanHourOfDay count once. Each combination of query, flags, application,
 * container and user yields rows at its latest zero-result search.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
	public sealed class FactSearchesWithNoResultsTask : FactSummaryTask
	{
	    /// <summary>
	    /// DistinctSearches numbers zero-result searches within each bucket of keys, date and
	    /// EuropeanHourOfDay, and keeps only RowId 1. So two identical searches sharing a date and
	    /// EuropeanHourOfDay, plus one in a later bucket, give SearchCount 2. Fact rows with no
	    /// DimDate or DimTimeOfDay match are dropped. The final join finds the fact row at
	    /// LastSearchDateUtc and maps NULL application or container keys to -1, so NULL matches
	    /// NULL. DISTINCT folds rows that tie on every output column.
	    /// </summary>
	    private static readonly string PopulateTableQuery = @"
	;WITH DistinctSearches AS 
			(	
				SELECT fSearch.SearchHistoryId, ROW_NUMBER() OVER(PARTITION BY CommonSearchQueryKey, SearchFlagGroupKey, ApplicationKey, ContainerKey, UserKey, dDate.FullDate, dTimeOfDay.EuropeanHourOfDay ORDER BY fSearch.SearchDateUtc) AS RowId
				FROM dbo.FactSearch fSearch
				INNER JOIN dbo.DimDate dDate ON fSearch.SearchDateKey = dDate.DateKey
				INNER JOIN dbo.DimTimeOfDay dTimeOfDay ON fSearch.SearchTimeOfDayKey = dTimeOfDay.TimeOfDayKey
				WHERE fSearch.TotalResults = 0
			),
	Searches AS 
			(
				SELECT fSearch.SearchHistoryId, fSearch.CommonSearchQueryKey, fSearch.SearchFlagGroupKey, fSearch.ApplicationKey, fSearch.ContainerKey, fSearch.UserKey, fSearch.SearchDateUtc
				FROM DistinctSearches ds
				INNER JOIN dbo.FactSearch fSearch ON ds.SearchHistoryId = fSearch.SearchHistoryId
				WHERE ds.RowId = 1
			),
	GroupedSearches AS 
			(
				SELECT CommonSearchQueryKey, SearchFlagGroupKey, ApplicationKey, ContainerKey, UserKey, COUNT(1) AS SearchCount, MAX(SearchDateUtc) AS LastSearchDateUtc
				FROM Searches
				GROUP BY CommonSearchQueryKey, SearchFlagGroupKey, ApplicationKey, ContainerKey, UserKey
			)

	SELECT DISTINCT 
			fSearch.CommonSearchQueryKey AS SearchQueryKey,
			fSearch.SearchFlagGroupKey,
			fSearch.ApplicationKey,
			fSearch.ContainerKey,
			fSearch.UserKey,
			gs.SearchCount,
			fSearch.SearchDateKey,
			fSearch.SearchTimeOfDayKey
	FROM	dbo.FactSearch fSearch
	INNER JOIN GroupedSearches gs ON fSearch.CommonSearchQueryKey = gs.CommonSearchQueryKey 
		AND ISNULL(fSearch.ApplicationKey, -1) = ISNULL(gs.ApplicationKey, -1) AND ISNULL(fSearch.ContainerKey, -1) = ISNULL(gs.ContainerKey, -1)
		AND fSearch.SearchFlagGroupKey = gs.SearchFlagGroupKey AND fSearch.SearchDateUtc = gs.LastSearchDateUtc
	WHERE fSearch.TotalResults = 0;";
		public FactSearchesWithNoResultsTask()
			: this(new SqlDataProvider()) { }

		public FactSearchesWithNoResultsTask(SqlDataProvider dataProvider)
			: base(dataProvider)
		{ }

	    public override IReadOnlyCollection<string> DependsOn => new[] { "PostFactSearchTask" };

	    /// <summary>
	    /// IndexPlan is read from the Batch singleton on each access.
	    /// </summary>
	    protected override short IndexPlan        => Batch.Instance().IndexPlan;
		protected override string CurrentSynonym  => "FactSearchesWithNoResults";
		protected override string OldSynonym      => "FactSearchesWithNoResultsOld";
		protected override IList<Query> UpdateQueries { get; }
		protected override Query PopulateQuery      => new Query(Name + "-PopulateQuery", PopulateTableQuery, new List<SqlParameter>());
	}
}
