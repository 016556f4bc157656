/*
 * Builds new group keys for combinations of search flags seen in staging, and pairs each new key
 * with the flag keys it contains, to bridge groups to DimSearchFlag. Each set of flags is compared
 * as one string: the flag names, sorted and joined with dots. Only combinations not already in
 * DimSearchFlagBridge get keys, numbered on from the highest key there. The two queries rank
 * combinations the same way, so the keys from the group query and the bridge query line up.
 */
namespace Valbeto.ReportingETL.Tasks
{
    using System.Collections.Generic;
    using Valbeto.ReportingETL.Data;

    public class DimSearchFlagBridgeTask : BridgeTask
    {
        /// <summary>
        /// Existing groups and staged searches are both turned into sorted, dot-joined strings, and
        /// a search whose string matches an existing group is skipped. For example, if the highest
        /// bridge key is 10 and the new strings are 'a.b' and 'c', they get 11 and 12. With an
        /// empty bridge, ISNULL makes the keys start at 1. DISTINCT keeps one row per key, however
        /// many searches share that combination.
        /// </summary>
        private const string PopulateGroupQuerySql = @"
            ;WITH SearchFlags AS
			(
				SELECT	dSearchFlagBridge2.SearchFlagGroupKey,
						dSearchFlagBridge2.SearchFlagKey,
						dSearchFlag2.SearchFlag,
						STUFF(
						 (SELECT '.' + SearchFlag
						 FROM dbo.DimSearchFlagBridge dSearchFlagBridge
						 INNER JOIN dbo.DimSearchFlag dSearchFlag ON dSearchFlagBridge.SearchFlagKey = dSearchFlag.SearchFlagKey
						 WHERE dSearchFlagBridge.SearchFlagGroupKey = dSearchFlagBridge2.SearchFlagGroupKey
						 ORDER BY SearchFlag
						 FOR XML PATH('')
						 ),1,1,'') as SearchFlags
				FROM	dbo.DimSearchFlagBridge dSearchFlagBridge2
				INNER JOIN dbo.DimSearchFlag dSearchFlag2 ON dSearchFlagBridge2.SearchFlagKey = dSearchFlag2.SearchFlagKey
			),
			NewSearchFlags AS 
			(
				SELECT	SearchHistoryId,
						SearchFlagKey,
						staging2.SearchFlag,
						STUFF(
						 (SELECT '.' + SearchFlag
						 FROM dbo.StagingSearchFlags staging
						 WHERE staging.SearchHistoryId = staging2.SearchHistoryId
						 ORDER BY SearchFlag
						 FOR XML PATH('')
						 ),1,1,'') as SearchFlags
				FROM dbo.StagingSearchFlags staging2
				INNER JOIN dbo.DimSearchFlag dSearchFlag ON staging2.SearchFlag = dSearchFlag.SearchFlag
			)
				
			SELECT	DISTINCT
					ISNULL((SELECT MAX(SearchFlagGroupKey) FROM dbo.DimSearchFlagBridge), 0) + DENSE_RANK() OVER (ORDER BY SearchFlags ) AS SearchFlagGroupKey
			FROM	NewSearchFlags
			WHERE NOT EXISTS (SELECT 1 FROM SearchFlags WHERE SearchFlags.SearchFlags = NewSearchFlags.SearchFlags)";

        /// <summary>
        /// This uses the same ranking as the group query, so its text must change in step with it.
        /// It adds SearchFlagKey to give one row per flag in each new group: 11 with the keys of a
        /// and b, then 12 with the key of c.
        /// </summary>
        private const string PopulateBridgeQuerySql = @"
            ;WITH SearchFlags AS
			(
				SELECT	dSearchFlagBridge2.SearchFlagGroupKey,
						dSearchFlagBridge2.SearchFlagKey,
						dSearchFlag2.SearchFlag,
						STUFF(
						 (SELECT '.' + SearchFlag
						 FROM dbo.DimSearchFlagBridge dSearchFlagBridge
						 INNER JOIN dbo.DimSearchFlag dSearchFlag ON dSearchFlagBridge.SearchFlagKey = dSearchFlag.SearchFlagKey
						 WHERE dSearchFlagBridge.SearchFlagGroupKey = dSearchFlagBridge2.SearchFlagGroupKey
						 ORDER BY SearchFlag
						 FOR XML PATH('')
						 ),1,1,'') as SearchFlags
				FROM	dbo.DimSearchFlagBridge dSearchFlagBridge2
				INNER JOIN dbo.DimSearchFlag dSearchFlag2 ON dSearchFlagBridge2.SearchFlagKey = dSearchFlag2.SearchFlagKey
			),
			NewSearchFlags AS 
			(
				SELECT	SearchHistoryId,
						SearchFlagKey,
						staging2.SearchFlag,
						STUFF(
						 (SELECT '.' + SearchFlag
						 FROM dbo.StagingSearchFlags staging
						 WHERE staging.SearchHistoryId = staging2.SearchHistoryId
						 ORDER BY SearchFlag
						 FOR XML PATH('')
						 ),1,1,'') as SearchFlags
				FROM dbo.StagingSearchFlags staging2
				INNER JOIN dbo.DimSearchFlag dSearchFlag ON staging2.SearchFlag = dSearchFlag.SearchFlag
			)
				
			SELECT	DISTINCT
					ISNULL((SELECT MAX(SearchFlagGroupKey) FROM dbo.DimSearchFlagBridge), 0) + DENSE_RANK() OVER (ORDER BY SearchFlags ) AS SearchFlagGroupKey,
					SearchFlagKey
			FROM	NewSearchFlags
			WHERE NOT EXISTS (SELECT 1 FROM SearchFlags WHERE SearchFlags.SearchFlags = NewSearchFlags.SearchFlags)
			ORDER	BY SearchFlagGroupKey";

        public DimSearchFlagBridgeTask() : base(new SqlDataProvider()) { }
        public DimSearchFlagBridgeTask(SqlDataProvider dataProvider) : base(dataProvider) { }

        /// <summary>
        /// The inner joins to DimSearchFlag need the flags that DimSearchFlagTask loads. A staged
        /// flag with no key there yields no bridge row.
        /// </summary>
        public override IReadOnlyCollection<string> DependsOn
        {
            get
            {
                return new[]
                {
                    "DimSearchFlagTask"
                };
            }
        }

        protected override string GroupTable => "DimSearchFlagGroup";

        protected override string BridgeTable => "DimSearchFlagBridge";

        protected override Query PopulateGroupQuery => new Query(this.Name + "-PopulateGroupQuery", PopulateGroupQuerySql);

        protected override Query PopulateBridgeQuery => new Query(this.Name + "-PopulateBridgeQuery", PopulateBridgeQuerySql);

        protected override string Procedure => "dbo.DimSearchFlagBridge_InsertFromStaging";
    }
}
