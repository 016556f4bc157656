/*
 * Loads content view counts into FactContentView by two paths. Views already in the fact table, as
 * listed in StagingDifferences_ContentViews, have their counts added onto the stored row. New
 * views are resolved to dimension keys, written to StagingNew_FactContentViews and read back in
 * key order for the insert procedure. Both paths turn the UTC view time into local date and
 * time-of-day keys with @DateTimeOffSet.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class FactContentViewsTask:FactTask, IRemoveOrphanedDataTask
    {
		private const string UpdateQuerySql
			= @"
			IF EXISTS  (SELECT 1 
                        FROM dbo.StagingDifferences_ContentViews)
            BEGIN
                UPDATE  dbo.FactContentView
                SET     ViewCount                    =       FactContentView.ViewCount + differences.ViewCount
                FROM    dbo.StagingDifferences_ContentViews  differences
                LEFT OUTER JOIN dbo.DimDate dd ON CAST(DATEADD(mi,@DateTimeOffSet,differences.ViewDateUtc) AS DATE) = dd.FullDate
                LEFT OUTER JOIN dbo.DimTimeOfDay dtod ON SUBSTRING(CONVERT(NVARCHAR(20),DATEADD(mi,@DateTimeOffSet,differences.ViewDateUtc),120),12,20) = dtod.TimeOfDay
                WHERE   differences.ContentKey       =       FactContentView.ContentKey
                    AND differences.ViewUserKey      =       FactContentView.ViewUserKey
                    AND ISNULL(dd.DateKey,19000101)	 =       FactContentView.ViewDateKey
					AND CASE WHEN dd.DateKey IS NULL THEN 0 ELSE ISNULL(dtod.TimeOfDayKey,0) END = FactContentView.ViewTimeOfDayKey
            END";

        /// <summary>
        /// Style 120 renders the local time as 'yyyy-mm-dd hh:mi:ss', and SUBSTRING from position
        /// 12 keeps 'hh:mi:ss' for the DimTimeOfDay lookup. Without a DimDate match the date key
        /// falls back to 19000101 and the time key to 0, and an unknown viewer gets UserKey 0. The
        /// INNER JOIN drops views for content missing from DimContent. NOT EXISTS skips key
        /// combinations already in FactContentView.
        /// </summary>
        private const string PopulateStagingNewQuerySql
            = @"
            SELECT  dc.ContentKey               AS ContentKey,
                    staging.ViewDateUtc         AS ViewDateUtc,
                    ISNULL(dd.DateKey,19000101)        AS ViewDateKey,
                    CASE 
                        WHEN dd.DateKey IS NULL THEN 0 ELSE ISNULL(dtod.TimeOfDayKey,0)
                    END                         AS ViewTimeOfDayKey,
                    ISNULL(du.UserKey,0)        AS ViewUserKey,
                    ViewCount                   AS ViewCount
            FROM    dbo.StagingContentViews     staging
            INNER JOIN dbo.DimContent dc ON staging.ContentId = dc.ContentId
            LEFT OUTER JOIN dbo.DimDate dd ON CAST(DATEADD(mi,@DateTimeOffSet,staging.ViewDateUtc) AS DATE) = dd.FullDate
            LEFT OUTER JOIN dbo.DimTimeOfDay dtod ON SUBSTRING(CONVERT(NVARCHAR(20),DATEADD(mi,@DateTimeOffSet,staging.ViewDateUtc),120),12,20) = dtod.TimeOfDay
            LEFT OUTER JOIN dbo.DimUser du ON staging.ViewUserId = du.MembershipId
            WHERE NOT EXISTS
                    (SELECT 1 
                     FROM dbo.FactContentView cv
                     WHERE dc.ContentKey = cv.ContentKey
                        AND ISNULL(du.UserKey, 0) = cv.ViewUserKey
                        AND ISNULL(dd.DateKey,19000101) = cv.ViewDateKey
						AND CASE WHEN dd.DateKey IS NULL THEN 0 ELSE ISNULL(dtod.TimeOfDayKey,0) END = cv.ViewTimeOfDayKey)";

        /// <summary>
        /// Error-flagged rows are skipped, and the ORDER BY repeats StagingNewKeyColumns in the
        /// same column order.
        /// </summary>
        private const string PopulateQuerySql
            = @"
			SELECT  ContentKey,
                    ViewDateUtc,
                    ViewDateKey,
                    ViewTimeOfDayKey,
                    ViewUserKey,
                    ViewCount
			FROM    dbo.StagingNew_FactContentViews staging
			WHERE HasError = 0
			ORDER BY ViewDateKey,
			         ContentKey,
					 ViewUserKey,
					 ViewTimeOfDayKey";

        public FactContentViewsTask()
            : base(new SqlDataProvider())
        {
		}

        public FactContentViewsTask(SqlDataProvider dataProvider)
            : base(dataProvider)
        {
		}

        /// <summary>
        /// StageDifferencesContentViewsTask is the prerequisite that fills
        /// StagingDifferences_ContentViews, the table UpdateQuerySql reads.
        /// </summary>
        public override IReadOnlyCollection<string> DependsOn
        {
			get { return new [] {"PostDimTask", "PreFactTask", "PreFactContentViewTask", "StageDifferencesContentViewsTask"}; }
		}

		protected override string[] StagingNewKeyColumns
        {
			get { return new [] {"ViewDateKey", "ContentKey", "ViewUserKey", "ViewTimeOfDayKey"}; }
		}

		protected override string DestinationTable
        {
			get { return "FactContentView"; }
		}
        protected override string StagingNewTable
        {
            get { return "StagingNew_FactContentViews"; }
        }

        protected override Query UpdateQuery
        {
            // The inherited Parameters must supply @DateTimeOffSet, which both this statement and
            // the staging query reference.
            get { return new Query(Name + "-UpdateQuery", UpdateQuerySql, Parameters); }
		}

        protected override Query PopulateStagingNewQuery
        {
            get { return new Query(Name + "-PopulateQuery", PopulateStagingNewQuerySql, Parameters); }
        }

        /// <summary>
        /// Deletes staged views whose ContentId has no DimContent row, the same rows the staging
        /// INNER JOIN would drop. StageDifferencesContentViewsTask exposes the identical statement.
        /// </summary>
        public Query RemoveOrphanedDataQuery
        {
            get { return new Query(Name + "-RemoveOrphanedData", "DELETE v FROM StagingContentViews AS v WHERE NOT EXISTS (SELECT 1 FROM DimContent c WHERE c.ContentId = v.ContentId) "); }
        }

        protected override Query PopulateQuery
        {
            get { return new Query(Name + "-PopulateQuery", PopulateQuerySql); }
        }

        protected override string Procedure
        {
			get { return "dbo.FactContentView_InsertFromStagingNew_FactContentViews"; }
		}

		protected override List<BatchControl> Controls
        {
			get { return GetBatchControl(); }
		}

		/// <summary>
		/// Each control prefers the maximum captured in the batch and falls back to the previous
		/// control when no maximum was recorded.
		/// </summary>
		private List<BatchControl> GetBatchControl()
        {
			var batch = Batch.Instance();
			// The row version falls back when its maximum is null or empty, and is written as 0x
			// plus hex digits. BitConverter gives '00-00-00-00-00-00-07-D0', and removing the
			// dashes yields 0x00000000000007D0.
			return new List<BatchControl>
			       {
				       new BatchControl
					       {
						       // DateTime.MinValue marks a missing maximum date. The chosen value
						       // is written in the round-trip "o" format so it parses back
						       // exactly.
						       ControlName = "ContentViewLastUpdatedDateUtcControl",
						       ControlValue = batch.ContentViewMaxLastUpdatedDateUtcControl == DateTime.MinValue ? batch.ContentViewLastUpdatedDateUtcControl.ToString("o") : batch.ContentViewMaxLastUpdatedDateUtcControl.ToString("o")
					       },
				       new BatchControl
					       {
						       ControlName = "ContentViewRowVersionControl",
						       ControlValue = "0x" + BitConverter.ToString((batch.ContentViewMaxRowVersionControl == null || batch.ContentViewMaxRowVersionControl.Length == 0) ? batch.ContentViewRowVersionControl : batch.ContentViewMaxRowVersionControl).Replace("-", String.Empty)
					       },
					   new BatchControl
					       {
						       ControlName = "IndexPlanContentView",
						       ControlValue = "1"
					       }
			       };
		}
	}
}
