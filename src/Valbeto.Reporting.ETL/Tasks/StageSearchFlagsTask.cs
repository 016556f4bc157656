/*
 * Stages one row per search-and-flag pair into StagingSearchFlags. It reads from the source the
 * search history rows whose RowVersionId lies within the batch window. The window bounds come from
 * Batch when the query is built.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageSearchFlagsTask : StageTask
    {
		/// <summary>
		/// Both bounds are inclusive. Because of the inner joins, a search with no flags produces
		/// no rows.
		/// </summary>
		private const string PopulateQuerySql = @"
			SELECT	shf.SearchHistoryId,
					sf.SearchFlag
			FROM	dbo.te_Search_History sh
			INNER JOIN dbo.te_Search_HistoryFlags shf ON sh.SearchHistoryId = shf.SearchHistoryId
			INNER JOIN dbo.te_Search_Flags sf ON shf.SearchFlagId = sf.SearchFlagId
			WHERE	sh.RowVersionId >= @StartRowVersionId 
				AND	sh.RowVersionId <= @EndRowVersionId";
        
        public StageSearchFlagsTask() : base(new SqlDataProvider())
        {
        }

        public StageSearchFlagsTask(SqlDataProvider dataProvider) : base(dataProvider)
        {
        }

		#region ReportingTaskConfiguration
		protected override string DestinationTable => "StagingSearchFlags";
		/// <summary>
		/// The key is composite because one search can carry several flags. A pair repeated in the
		/// source would break uniqueness on these two columns.
		/// </summary>
		protected override string[] KeyColumns => new[] { "SearchHistoryId", "SearchFlag" };
		protected override string TargetConnectionString => ReportingETLConfiguration.TargetConnectionString;
		protected override string SourceConnectionString => ReportingETLConfiguration.SourceConnectionString;
		protected override Query PopulateQuery => new Query($"{Name}-PopulateQuery", PopulateQuerySql, Parameters);
        #endregion

        /// <summary>
        /// A new list is built on each access, holding the Batch values current at that moment. The
        /// 8-byte binary type matches the width of SQL Server rowversion.
        /// </summary>
        private static List<SqlParameter> Parameters => new List<SqlParameter>
        {
            new SqlParameter("@StartRowVersionId", SqlDbType.Binary, 8)
            {
                Value = Batch.Instance().SearchRowVersionControl
            },
            new SqlParameter("@EndRowVersionId", SqlDbType.Binary, 8)
            {
                Value = Batch.Instance().MaxRowVersionControl
            }
        };
    }
}
