/*
 * Stages the search history rows inside the batch's row-version window into StagingSearch. Each
 * row gains a UserId and SHA-256 hashes of the query text, both as typed and lowercased. A second
 * query then reads, from the staged rows only, the highest row version and the latest search date
 * as two named control values.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
	public class StageSearchTask : StageTask
	{
		/// <summary>
		/// A search whose user has no cs_Users match gets a constant default UserId instead of
		/// NULL. LoweredQueryHash is equal for queries that differ only in letter case, which is
		/// what PostFactSearchTask groups by. Both row-version bounds are inclusive.
		/// </summary>
		private const string PopulateQuerySql = @"
			SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED

			SELECT	sh.SearchHistoryId,
					sh.ApplicationId,
					sh.ContainerId,
					CAST(ISNULL(u.MembershipID, '00000000-0000-0000-0000-000000000000') AS UNIQUEIDENTIFIER) AS UserId,
					sh.Query,
					HASHBYTES('SHA2_256', sh.Query) AS QueryHash,
					HASHBYTES('SHA2_256', LOWER(sh.Query)) AS LoweredQueryHash,
					SearchDateUtc,
					TotalResults,
					sh.RowVersionId
			FROM	dbo.te_Search_History sh
			LEFT OUTER JOIN dbo.cs_Users u ON sh.UserId = u.UserID
			WHERE	sh.RowVersionId >= @StartRowVersionId 
				AND	sh.RowVersionId <= @EndRowVersionId";

        // This process is linear, so the RowVersionId is sufficient in getting the max values for these controls
        private const string GetMaxControlValuesQuerySql = @"
            SELECT 'SearchMaxRowVersionControl' AS ControlName,
                    CONVERT(NVARCHAR(50), MAX(RowVersionId), 1) AS ControlValue
            FROM dbo.StagingSearch

            UNION ALL
            
            SELECT  'SearchMaxLastUpdatedDateUtcControl' AS ControlName, 
                    CONVERT(NVARCHAR(256), MAX(SearchDateUtc), 121) AS ControlValue
            FROM dbo.StagingSearch";

        public StageSearchTask() : base(new SqlDataProvider())
        {
        }

        public StageSearchTask(SqlDataProvider dataProvider) : base(dataProvider)
        {
        }

        #region ReportingTask Configuration

        protected override string DestinationTable => "StagingSearch";
        protected override string[] KeyColumns => new[] { "SearchHistoryId" };
        protected override string TargetConnectionString => ReportingETLConfiguration.TargetConnectionString;
        protected override string SourceConnectionString => ReportingETLConfiguration.SourceConnectionString;
        protected override Query PopulateQuery => new Query($"{Name}-PopulateQuery", PopulateQuerySql, Parameters);
        /// <summary>
        /// The row version is converted with style 1, giving 0x-prefixed hex text, and the date
        /// with style 121, giving yyyy-mm-dd hh:mi:ss.mmm. When the stage is empty, MAX returns
        /// NULL for both values.
        /// </summary>
        protected override Query GetMaxControlValuesQuery => new Query($"{Name}-GetMaxControlValuesQuery", GetMaxControlValuesQuerySql);

		#endregion

		/// <summary>
		/// A new list is built on each access, so the bounds are the Batch values at the time
		/// PopulateQuery is read. The 8-byte binary type matches the rowversion width.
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
