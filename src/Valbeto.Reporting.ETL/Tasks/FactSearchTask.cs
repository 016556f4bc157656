/*
 * Supplies the SQL, table names and batch watermarks that the FactTask base uses to load search
 * facts into FactSearch. PopulateStagingNewQuerySql turns each staged search not yet in FactSearch
 * into dimension keys. PopulateQuerySql reads back the error-free rows of StagingNew_FactSearch,
 * ordered by SearchHistoryId, and UpdateQuerySql corrects UserKey on rows already loaded. The base
 * class decides the order in which these queries and the stored procedure run. Controls reports
 * the Batch singleton's search watermarks, using the max values when they are set.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
	/// <summary>
	/// Every member is a read-only override, and each Query-valued property builds a new Query
	/// object on every read.
	/// </summary>
	public class FactSearchTask: FactTask
	{
		/// <summary>
		/// Changes FactSearch only when StagingDifferences_FactSearch has rows, and then changes
		/// UserKey alone, matching rows on SearchHistoryId. Facts without a row in the differences
		/// table keep their UserKey.
		/// </summary>
		private const string UpdateQuerySql = @"
			IF EXISTS (SELECT 1 FROM dbo.StagingDifferences_FactSearch)
			BEGIN
				UPDATE dbo.FactSearch
				SET UserKey = differences.UserKey
				FROM dbo.StagingDifferences_FactSearch differences
				WHERE differences.SearchHistoryId = FactSearch.SearchHistoryId
			END";
		/// <summary>
		/// Four UNION ALL branches split staging rows by whether ApplicationId and ContainerId are
		/// null, so each row fits one branch. A null id gives a NULL key; a present id gives the
		/// looked-up key, or 0 when the dimension has no match (an ApplicationId absent from
		/// DimApplication gives ApplicationKey 0). Unknown users map to UserKey 0. The inner joins
		/// drop rows whose QueryHash is missing from DimSearchQuery, rows with no
		/// StagingSearchFlags, and rows whose flag set matches no group. NOT EXISTS skips
		/// SearchHistoryIds already in FactSearch, so a re-run adds no duplicates.
		/// </summary>
		private const string PopulateStagingNewQuerySql = @"
			SELECT	staging.SearchHistoryId,
					ds.SearchQueryKey,
					searchFlagsGroup.SearchFlagGroupKey,
					CAST(NULL AS BIGINT)		AS ApplicationKey,
					CAST(NULL AS BIGINT)		AS ContainerKey,
					ISNULL(dUser.UserKey, 0)	AS UserKey,
					staging.SearchDateUtc		AS SearchDateUtc,
					ISNULL(dd.DateKey,19000101)	AS SearchDateKey,
					CASE 
						WHEN dd.DateKey IS NULL THEN 0 ELSE ISNULL(dtod.TimeOfDayKey,0)
					END							AS SearchTimeOfDayKey,
					staging.TotalResults
			FROM    dbo.StagingSearch			staging
			INNER JOIN dbo.DimSearchQuery ds ON staging.QueryHash = ds.QueryHash
			INNER JOIN (SELECT DISTINCT 
								SearchHistoryId,
								STUFF((SELECT '.' + SearchFlag
									 FROM dbo.StagingSearchFlags staging
									 WHERE staging.SearchHistoryId = staging2.SearchHistoryId
									 ORDER BY SearchFlag
									 FOR XML PATH('')
									 ),1,1,'') as SearchFlags
						FROM dbo.StagingSearchFlags staging2) AS stagingSearchFlags ON staging.SearchHistoryId = stagingSearchFlags.SearchHistoryId
			INNER JOIN (SELECT DISTINCT 
								SearchFlagGroupKey,
								STUFF(
								 (SELECT '.' + SearchFlag
								 FROM dbo.DimSearchFlagBridge dSearchFlagBridge
								 INNER JOIN dbo.DimSearchFlag dSearchFlag ON dSearchFlagBridge.SearchFlagKey = dSearchFlag.SearchFlagKey
								 WHERE dSearchFlagBridge.SearchFlagGroupKey = dSearchFlagBridge2.SearchFlagGroupKey
								 ORDER BY SearchFlag
								 FOR XML PATH('')
								 ),1,1,'') as SearchFlags
					  FROM dbo.DimSearchFlagBridge dSearchFlagBridge2) searchFlagsGroup ON stagingSearchFlags.SearchFlags = searchFlagsGroup.SearchFlags
			LEFT OUTER JOIN dbo.DimDate dd ON CAST(DATEADD(mi,@DateTimeOffSet,staging.SearchDateUtc) AS DATE) = dd.FullDate
			LEFT OUTER JOIN dbo.DimTimeOfDay dtod ON SUBSTRING(CONVERT(NVARCHAR(20),DATEADD(mi,@DateTimeOffSet,staging.SearchDateUtc),120),12,20) = dtod.TimeOfDay
			LEFT OUTER JOIN dbo.DimUser dUser ON staging.UserId = dUser.MembershipId
			WHERE staging.ApplicationId IS NULL AND staging.ContainerId IS NULL
				AND NOT EXISTS
					(SELECT 1 
						FROM dbo.FactSearch s
						WHERE staging.SearchHistoryId = s.SearchHistoryId)
			UNION ALL
			SELECT	staging.SearchHistoryId,
					ds.SearchQueryKey,					
					searchFlagsGroup.SearchFlagGroupKey,
					CAST(ISNULL(da.ApplicationKey, 0) AS BIGINT)	AS ApplicationKey,
					CAST(NULL AS BIGINT)			AS ContainerKey,
					ISNULL(dUser.UserKey, 0)	AS UserKey,
					staging.SearchDateUtc			AS SearchDateUtc,
					ISNULL(dd.DateKey,19000101)		AS SearchDateKey,
					CASE 
						WHEN dd.DateKey IS NULL THEN 0 ELSE ISNULL(dtod.TimeOfDayKey,0)
					END							AS SearchTimeOfDayKey,
					staging.TotalResults
			FROM    dbo.StagingSearch			staging
			INNER JOIN dbo.DimSearchQuery ds ON staging.QueryHash = ds.QueryHash			
			INNER JOIN (SELECT DISTINCT 
								SearchHistoryId,
								STUFF((SELECT '.' + SearchFlag
									 FROM dbo.StagingSearchFlags staging
									 WHERE staging.SearchHistoryId = staging2.SearchHistoryId
									 ORDER BY SearchFlag
									 FOR XML PATH('')
									 ),1,1,'') as SearchFlags
						FROM dbo.StagingSearchFlags staging2) AS stagingSearchFlags ON staging.SearchHistoryId = stagingSearchFlags.SearchHistoryId
			INNER JOIN (SELECT DISTINCT 
								SearchFlagGroupKey,
								STUFF(
								 (SELECT '.' + SearchFlag
								 FROM dbo.DimSearchFlagBridge dSearchFlagBridge
								 INNER JOIN dbo.DimSearchFlag dSearchFlag ON dSearchFlagBridge.SearchFlagKey = dSearchFlag.SearchFlagKey
								 WHERE dSearchFlagBridge.SearchFlagGroupKey = dSearchFlagBridge2.SearchFlagGroupKey
								 ORDER BY SearchFlag
								 FOR XML PATH('')
								 ),1,1,'') as SearchFlags
					  FROM dbo.DimSearchFlagBridge dSearchFlagBridge2 
					  INNER JOIN dbo.DimSearchFlag dSearchFlag2 ON dSearchFlagBridge2.SearchFlagKey = dSearchFlag2.SearchFlagKey) searchFlagsGroup ON stagingSearchFlags.SearchFlags = searchFlagsGroup.SearchFlags
			LEFT OUTER JOIN dbo.DimApplication da ON staging.ApplicationId = da.ApplicationId
			LEFT OUTER JOIN dbo.DimDate dd ON CAST(DATEADD(mi,@DateTimeOffSet,staging.SearchDateUtc) AS DATE) = dd.FullDate
			LEFT OUTER JOIN dbo.DimTimeOfDay dtod ON SUBSTRING(CONVERT(NVARCHAR(20),DATEADD(mi,@DateTimeOffSet,staging.SearchDateUtc),120),12,20) = dtod.TimeOfDay
			LEFT OUTER JOIN dbo.DimUser dUser ON staging.UserId = dUser.MembershipId
			WHERE staging.ApplicationId IS NOT NULL AND staging.ContainerId IS NULL 
				AND NOT EXISTS
					(SELECT 1 
						FROM dbo.FactSearch s
						WHERE staging.SearchHistoryId = s.SearchHistoryId)
			UNION ALL
			SELECT	staging.SearchHistoryId,
					ds.SearchQueryKey,
					searchFlagsGroup.SearchFlagGroupKey,
					CAST(NULL AS BIGINT)	AS ApplicationKey,
					CAST(ISNULL(dc.ContainerKey, 0) AS BIGINT)	AS ContainerKey,
					ISNULL(dUser.UserKey, 0)	AS UserKey,
					staging.SearchDateUtc			AS SearchDateUtc,
					ISNULL(dd.DateKey,19000101)		AS SearchDateKey,
					CASE 
						WHEN dd.DateKey IS NULL THEN 0 ELSE ISNULL(dtod.TimeOfDayKey,0)
					END							AS SearchTimeOfDayKey,
					staging.TotalResults
			FROM    dbo.StagingSearch			staging
			INNER JOIN dbo.DimSearchQuery ds ON staging.QueryHash = ds.QueryHash
			INNER JOIN (SELECT DISTINCT 
								SearchHistoryId,
								STUFF((SELECT '.' + SearchFlag
									 FROM dbo.StagingSearchFlags staging
									 WHERE staging.SearchHistoryId = staging2.SearchHistoryId
									 ORDER BY SearchFlag
									 FOR XML PATH('')
									 ),1,1,'') as SearchFlags
						FROM dbo.StagingSearchFlags staging2) AS stagingSearchFlags ON staging.SearchHistoryId = stagingSearchFlags.SearchHistoryId
			INNER JOIN (SELECT DISTINCT 
								SearchFlagGroupKey,
								STUFF(
								 (SELECT '.' + SearchFlag
								 FROM dbo.DimSearchFlagBridge dSearchFlagBridge
								 INNER JOIN dbo.DimSearchFlag dSearchFlag ON dSearchFlagBridge.SearchFlagKey = dSearchFlag.SearchFlagKey
								 WHERE dSearchFlagBridge.SearchFlagGroupKey = dSearchFlagBridge2.SearchFlagGroupKey
								 ORDER BY SearchFlag
								 FOR XML PATH('')
								 ),1,1,'') as SearchFlags
					  FROM dbo.DimSearchFlagBridge dSearchFlagBridge2 
					  INNER JOIN dbo.DimSearchFlag dSearchFlag2 ON dSearchFlagBridge2.SearchFlagKey = dSearchFlag2.SearchFlagKey) searchFlagsGroup ON stagingSearchFlags.SearchFlags = searchFlagsGroup.SearchFlags
			LEFT OUTER JOIN dbo.DimContainer dc ON staging.ContainerId = dc.ContainerId
			LEFT OUTER JOIN dbo.DimDate dd ON CAST(DATEADD(mi,@DateTimeOffSet,staging.SearchDateUtc) AS DATE) = dd.FullDate
			LEFT OUTER JOIN dbo.DimTimeOfDay dtod ON SUBSTRING(CONVERT(NVARCHAR(20),DATEADD(mi,@DateTimeOffSet,staging.SearchDateUtc),120),12,20) = dtod.TimeOfDay
			LEFT OUTER JOIN dbo.DimUser dUser ON staging.UserId = dUser.MembershipId
			WHERE staging.ApplicationId IS NULL AND staging.ContainerId IS NOT NULL 
				AND NOT EXISTS
					(SELECT 1 
						FROM dbo.FactSearch s
						WHERE staging.SearchHistoryId = s.SearchHistoryId)
			UNION ALL
			SELECT	staging.SearchHistoryId,
					ds.SearchQueryKey,
					searchFlagsGroup.SearchFlagGroupKey,
					CAST(ISNULL(da.ApplicationKey, 0) AS BIGINT)	AS ApplicationKey,
					CAST(ISNULL(dc.ContainerKey, 0) AS BIGINT)		AS ContainerKey,
					ISNULL(dUser.UserKey, 0)	AS UserKey,
					staging.SearchDateUtc			AS SearchDateUtc,
					ISNULL(dd.DateKey,19000101)		AS SearchDateKey,
					CASE 
						WHEN dd.DateKey IS NULL THEN 0 ELSE ISNULL(dtod.TimeOfDayKey,0)
					END							AS SearchTimeOfDayKey,
					staging.TotalResults
			FROM    dbo.StagingSearch			staging
			INNER JOIN dbo.DimSearchQuery ds ON staging.QueryHash = ds.QueryHash
			INNER JOIN (SELECT DISTINCT 
								SearchHistoryId,
								STUFF((SELECT '.' + SearchFlag
									 FROM dbo.StagingSearchFlags staging
									 WHERE staging.SearchHistoryId = staging2.SearchHistoryId
									 ORDER BY SearchFlag
									 FOR XML PATH('')
									 ),1,1,'') as SearchFlags
						FROM dbo.StagingSearchFlags staging2) AS stagingSearchFlags ON staging.SearchHistoryId = stagingSearchFlags.SearchHistoryId
			INNER JOIN (SELECT DISTINCT
								SearchFlagGroupKey,
								STUFF(
								 (SELECT '.' + SearchFlag
								 FROM dbo.DimSearchFlagBridge dSearchFlagBridge
								 INNER JOIN dbo.DimSearchFlag dSearchFlag ON dSearchFlagBridge.SearchFlagKey = dSearchFlag.SearchFlagKey
								 WHERE dSearchFlagBridge.SearchFlagGroupKey = dSearchFlagBridge2.SearchFlagGroupKey
								 ORDER BY SearchFlag
								 FOR XML PATH('')
								 ),1,1,'') as SearchFlags
					  FROM dbo.DimSearchFlagBridge dSearchFlagBridge2 
					  INNER JOIN dbo.DimSearchFlag dSearchFlag2 ON dSearchFlagBridge2.SearchFlagKey = dSearchFlag2.SearchFlagKey) searchFlagsGroup ON stagingSearchFlags.SearchFlags = searchFlagsGroup.SearchFlags
			LEFT OUTER JOIN dbo.DimApplication da ON staging.ApplicationId = da.ApplicationId
			LEFT OUTER JOIN dbo.DimContainer dc ON staging.ContainerId = dc.ContainerId
			LEFT OUTER JOIN dbo.DimDate dd ON CAST(DATEADD(mi,@DateTimeOffSet,staging.SearchDateUtc) AS DATE) = dd.FullDate
			LEFT OUTER JOIN dbo.DimTimeOfDay dtod ON SUBSTRING(CONVERT(NVARCHAR(20),DATEADD(mi,@DateTimeOffSet,staging.SearchDateUtc),120),12,20) = dtod.TimeOfDay
			LEFT OUTER JOIN dbo.DimUser dUser ON staging.UserId = dUser.MembershipId
			WHERE staging.ApplicationId IS NOT NULL AND staging.ContainerId IS NOT NULL 
				AND NOT EXISTS
					(SELECT 1 
						FROM dbo.FactSearch s
						WHERE staging.SearchHistoryId = s.SearchHistoryId)";
		/// <summary>
		/// Copies SearchQueryKey into CommonSearchQueryKey, the column both summary tasks group on,
		/// and skips staging rows flagged with HasError. It takes no parameters.
		/// </summary>
		private const string PopulateQuerySql = @"
			SELECT	SearchHistoryId,
					SearchQueryKey,
					SearchQueryKey AS CommonSearchQueryKey,
					SearchFlagGroupKey,
					ApplicationKey,
					ContainerKey,
					UserKey,
					SearchDateUtc,
					SearchDateKey,
					SearchTimeOfDayKey,
					TotalResults
			FROM	dbo.StagingNew_FactSearch
			WHERE HasError = 0
			ORDER BY SearchHistoryId";

		/// <summary>
		/// Builds its own SqlDataProvider; the other constructor lets a caller pass one in.
		/// </summary>
		public FactSearchTask()
			: base(new SqlDataProvider()) { }

		public FactSearchTask(SqlDataProvider dataProvider)
			: base(dataProvider)
        { }

        /// <summary>
        /// Names the tasks this one depends on; a new array is returned on each read.
        /// </summary>
        public override System.Collections.Generic.IReadOnlyCollection<string> DependsOn { get { return new string[] { "PostDimTask", "PreFactTask" }; } }

		/// <summary>
		/// SearchHistoryId is the single key column of the staging-new table, the same id that the
		/// staging query and UpdateQuerySql match on.
		/// </summary>
		protected override string[] StagingNewKeyColumns => new [] { "SearchHistoryId" };
		protected override string DestinationTable       => "FactSearch";
		protected override string StagingNewTable        => "StagingNew_FactSearch";
        /// <summary>
        /// UpdateQuery and PopulateStagingNewQuery share the base Parameters list, while
        /// PopulateQuery is built without parameters.
        /// </summary>
        protected override Query UpdateQuery             => new Query(Name + "-UpdateQuery",        UpdateQuerySql,        Parameters);
		protected override Query PopulateStagingNewQuery => new Query(Name + "-PopulateQuery", PopulateStagingNewQuerySql, Parameters);
		protected override Query PopulateQuery           => new Query(Name + "-PopulateQuery", PopulateQuerySql);
		protected override string Procedure              => "dbo.FactSearch_InsertFromStagingNew_FactSearch";

		/// <summary>
		/// Re-read from the Batch singleton on each access, so it reflects the watermarks current
		/// at that moment.
		/// </summary>
		protected override List<BatchControl> Controls   => GetBatchControl();
		
		/// <summary>
		/// Builds the two watermark controls. The date control uses
		/// SearchMaxLastUpdatedDateUtcControl unless it is still default(DateTime), falls back to
		/// SearchLastUpdatedDateUtcControl, and writes the value in round-trip "o" format. The
		/// row-version control prefers SearchMaxRowVersionControl unless it is null or empty, and
		/// renders the bytes as a hex literal: bytes 01 0A FF give "01-0A-FF" from BitConverter,
		/// then 0x010AFF. The fallback array must not be null, as BitConverter.ToString throws on
		/// null.
		/// </summary>
		private List<BatchControl> GetBatchControl()
		{
			var batch = Batch.Instance();
			return new List<BatchControl>
			{
				new BatchControl
				{
					ControlName                  = @"SearchLastUpdatedDateUtcControl",
					ControlValue                 = batch.SearchMaxLastUpdatedDateUtcControl == default(System.DateTime)
						                               ? batch.SearchLastUpdatedDateUtcControl.ToString("o")
						                               : batch.SearchMaxLastUpdatedDateUtcControl.ToString("o")
				},
				new BatchControl { ControlName = @"SearchRowVersionControl",
					ControlValue = @"0x" + System.BitConverter.ToString(batch.SearchMaxRowVersionControl == null || batch.SearchMaxRowVersionControl.Length == 0
									   ? batch.SearchRowVersionControl
									   : batch.SearchMaxRowVersionControl).Replace("-", "")
				}
			};
		}
	}
}
