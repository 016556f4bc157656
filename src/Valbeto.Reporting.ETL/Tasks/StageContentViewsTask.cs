/*
 * Copies content view counts from the source database into StagingContentViews, one row per
 * content, view second and viewer. Normally it takes only detailed views whose row version lies
 * between this task's stored control and the batch maximum. When older daily statistics predate
 * the detailed views and have not yet been loaded, it adds them as anonymous views and takes every
 * detailed view up to the end row version. A second query reads back the highest row version and
 * view date now in staging as control values. All bounds come from the shared Batch instance
 * through Parameters.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageContentViewsTask:StageTask
    {
		private const string PopulateQuerySql
			= @"
            SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED

            DECLARE @AnonymousUserId UNIQUEIDENTIFIER,
                    @MinDailyStatsViewUtcDate DATETIME,
                    @MinViewUtcDate DATETIME,
					@MinViewRowVersionId TIMESTAMP

            SELECT  @AnonymousUserId = (SELECT TOP 1 MembershipID FROM dbo.cs_Users WHERE IsAnonymous = 1);

            SELECT  @MinDailyStatsViewUtcDate = MIN(CreatedUtcDate) 
            FROM    (SELECT MIN(ViewUtcDate) AS CreatedUtcDate
                     FROM   dbo.te_FileGallery_FileDailyStats
                     UNION ALL
                     SELECT MIN(ViewUtcDate) AS CreatedUtcDate
                     FROM   dbo.te_Blog_PostDailyStats
                     UNION ALL
                     SELECT MIN(ViewUtcDate) AS CreatedUtcDate
                     FROM   dbo.te_Forum_ThreadDailyStats
                     UNION ALL
                     SELECT MIN(ViewUtcDate) AS CreatedUtcDate
                     FROM   dbo.cs_Wiki_PageDailyStats) a

            SELECT  @MinViewUtcDate = CONVERT(VARCHAR(10),MIN( CreatedUtcDate), 101)
            FROM    dbo.te_Content_Views

			SELECT @MinViewRowVersionId = MIN(RowVersionId)
			FROM dbo.te_Content_Views
			WHERE CreatedUtcDate >= @MinViewUtcDate

            IF ( @MinDailyStatsViewUtcDate < @MinViewUtcDate AND @SourceLastUpdatedUtcDate < @MinViewUtcDate ) 
            OR ( @MinViewUtcDate IS NULL AND @MinDailyStatsViewUtcDate IS NOT NULL)
            BEGIN

                SELECT  wp.ContentID                                    AS ContentId,
                        wpds.ViewUtcDate                                AS ViewDateUtc,
                        @AnonymousUserId                                AS ViewUserId,
                        wpds.ViewCount                                  AS ViewCount,
                        CAST(0 AS BINARY(8))                            AS RowVersionId
                FROM    dbo.cs_Wiki_PageDailyStats wpds
                INNER JOIN dbo.cs_Wiki_Pages wp ON wpds.PageId = wp.PageId
                WHERE   wpds.ViewUtcDate >= @SourceLastUpdatedUtcDate
                    AND wpds.ViewUtcDate <  @MinViewUtcDate
                    AND wpds.ViewUtcDate <=  @SourceMaxLastUpdatedUtcDate

                UNION ALL
    
                SELECT  ff.ContentId                                    AS ContentId,
                        ffds.ViewUtcDate                                AS ViewDateUtc,
                        @AnonymousUserId                                AS ViewUserId,
                        ffds.ViewCount                                  AS ViewCount,
                        CAST(0 AS BINARY(8))                            AS RowVersionId
                FROM    dbo.te_FileGallery_FileDailyStats ffds
                INNER JOIN dbo.te_FileGallery_Files ff ON ffds.FileId = ff.FileId
                WHERE   ffds.ViewUtcDate >= @SourceLastUpdatedUtcDate
                    AND ffds.ViewUtcDate <  @MinViewUtcDate
                    AND ffds.ViewUtcDate <=  @SourceMaxLastUpdatedUtcDate

                UNION ALL

                SELECT  bp.ContentId                                    AS ContentId,
                        bpds.ViewUtcDate                                AS ViewDateUtc,
                        @AnonymousUserId                                AS ViewUserId,
                        bpds.ViewCount                                  AS ViewCount,
                        CAST(0 AS BINARY(8))                            AS RowVersionId
                FROM    dbo.te_Blog_PostDailyStats bpds
                INNER JOIN dbo.te_Blog_Posts bp ON bpds.PostId = bp.PostId
                WHERE   bpds.ViewUtcDate >= @SourceLastUpdatedUtcDate       
                    AND bpds.ViewUtcDate <  @MinViewUtcDate
                    AND bpds.ViewUtcDate <=  @SourceMaxLastUpdatedUtcDate

                UNION ALL

                SELECT  ft.ContentId                                    AS ContentId,
                        ftds.ViewUtcDate                                AS ViewDateUtc,
                        @AnonymousUserId                                AS ViewUserId,
                        ftds.ViewCount                                  AS ViewCount,
                        CAST(0 AS BINARY(8))                            AS RowVersionId
                FROM    dbo.te_Forum_ThreadDailyStats ftds
                INNER JOIN dbo.te_Forum_Threads ft ON ftds.ThreadId = ft.ThreadId
                WHERE   ftds.ViewUtcDate >= @SourceLastUpdatedUtcDate       
                    AND ftds.ViewUtcDate <  @MinViewUtcDate
                    AND ftds.ViewUtcDate <=  @SourceMaxLastUpdatedUtcDate
                    AND NOT EXISTS (SELECT 1 
                                    FROM dbo.te_Forum_Forums ff 
                                    WHERE ft.ForumId = ff.ForumId
                                        AND ff.ForumType = 50)
        
                UNION ALL
    
                SELECT  cv.ContentId                                               AS ContentId,
                        CAST(CONVERT(VARCHAR, cv.CreatedUtcDate, 120) AS DATETIME) AS ViewDateUtc,
                        COALESCE(vu.MembershipID, @AnonymousUserId)                AS ViewUserId,
                        SUM(ViewCount)                                             AS ViewCount,
                        MAX(cv.RowVersionId)                                       AS RowVersionId
                FROM    dbo.te_Content_Views cv
                LEFT OUTER JOIN dbo.cs_Users vu ON cv.UserId = vu.UserID
                WHERE   cv.TypeId  = '00000000-0000-0000-0000-000000000000'
					AND cv.RowVersionId >= @MinViewRowVersionId
					AND cv.RowVersionId <= @EndRowVersionId
                GROUP BY cv.ContentId,
                        CAST(CONVERT(VARCHAR, cv.CreatedUtcDate, 120) AS DATETIME),
                        COALESCE(vu.MembershipID, @AnonymousUserId)
            END
            ELSE
            BEGIN

                SELECT  cv.ContentId                                               AS ContentId,
                        CAST(CONVERT(VARCHAR, cv.CreatedUtcDate, 120) AS DATETIME) AS ViewDateUtc,
                        COALESCE(vu.MembershipID, @AnonymousUserId)                AS ViewUserId,
                        SUM(ViewCount)                                             AS ViewCount,
                        MAX(cv.RowVersionId)                                       AS RowVersionId
                FROM    dbo.te_Content_Views cv
                LEFT OUTER JOIN dbo.cs_Users vu ON cv.UserId = vu.UserID
                WHERE   cv.TypeId = '00000000-0000-0000-0000-000000000000' 
					AND cv.RowVersionId > @StartRowVersionId
					AND cv.RowVersionId <= @EndRowVersionId
                GROUP BY cv.ContentId,
                        CAST(CONVERT(VARCHAR, cv.CreatedUtcDate, 120) AS DATETIME),
                        COALESCE(vu.MembershipID, @AnonymousUserId)
			END";

		/// <summary>
		/// Style 1 turns the binary maximum into a '0x…' hex string, and style 121 writes the date
		/// as 'yyyy-mm-dd hh:mi:ss.mmm'. On an empty staging table both MAX calls yield NULL
		/// values. The two control names match the Batch members that FactContentViewsTask checks
		/// for empty values before falling back.
		/// </summary>
		private const string GetMaxControlValuesQuerySql
			= @"
            SELECT 'ContentViewMaxRowVersionControl' AS ControlName,
                    CONVERT(NVARCHAR(50), MAX(RowVersionId), 1) AS ControlValue
            FROM dbo.StagingContentViews

            UNION ALL
            
            SELECT  'ContentViewMaxLastUpdatedDateUtcControl' AS ControlName, 
                    CONVERT(NVARCHAR(256), MAX(ViewDateUtc), 121) AS ControlValue
            FROM dbo.StagingContentViews";

		public StageContentViewsTask() : base(new SqlDataProvider())
		{
		}

		public StageContentViewsTask(SqlDataProvider dataProvider) : base(dataProvider)
		{
		}

		protected override string DestinationTable
        {
			get { return "StagingContentViews"; }
		}

		/// <summary>
		/// These three columns are exactly the GROUP BY of the detailed-view selects, so rows from
		/// those selects are unique on them.
		/// </summary>
		protected override string[] KeyColumns
        {
			get { return new [] { "ContentId", "ViewDateUtc", "ViewUserId" }; }
		}

		protected override string TargetConnectionString
		{
			get { return ReportingETLConfiguration.TargetConnectionString; }
		}

		/// <summary>
		/// Reads go to the source connection while the staging table lives on the target.
		/// StageDifferencesContentViewsTask, by contrast, uses the target for both.
		/// </summary>
		protected override string SourceConnectionString
		{
			get { return ReportingETLConfiguration.SourceConnectionString; }
		}

		/// <summary>
		/// Detailed views are grouped on the time cut to whole seconds by style 120. Two views of
		/// the same content by the same user at 10:15:30.2 and 10:15:30.9 become one row with their
		/// ViewCount summed and the larger row version kept. Users without a cs_Users match fall to
		/// the anonymous MembershipID.
		/// </summary>
		protected override Query PopulateQuery
        {
            get { return new Query(Name + "-PopulateQuery", PopulateQuerySql, Parameters); }
        }

        protected override Query GetMaxControlValuesQuery
        {
			get { return new Query(Name + "-GetMaxControlValuesQuery", GetMaxControlValuesQuerySql); }
		}

		/// <summary>
		/// Rebuilt on every get, reading Batch.Instance() each time, so each Query receives its own
		/// SqlParameter objects holding the current values. Binary(8) matches the SQL Server
		/// rowversion width. The start bounds are this task's own content-view controls, while the
		/// end bounds are the batch-wide maxima.
		/// </summary>
		private static List<SqlParameter> Parameters
        {
			get
            {
				return new List<SqlParameter>
				       {
					       new SqlParameter("@StartRowVersionId", SqlDbType.Binary, 8) { Value = Batch.Instance().ContentViewRowVersionControl },
					       new SqlParameter("@EndRowVersionId", SqlDbType.Binary, 8) { Value = Batch.Instance().MaxRowVersionControl },
					       new SqlParameter("@SourceLastUpdatedUtcDate", SqlDbType.DateTime) { Value = Batch.Instance().ContentViewLastUpdatedDateUtcControl },
					       new SqlParameter("@SourceMaxLastUpdatedUtcDate", SqlDbType.DateTime) { Value = Batch.Instance().MaxLastUpdatedDateUtcControl }
				       };
			}
		}
	}
}
