/*
 * Loads user activity facts into FactUserActivity. The staging query resolves dimension keys for
 * rows in StagingActivities and fills StagingNew_FactUserActivities, leaving out activities
 * already in the fact table. The populate query then reads the error-free staging rows in key
 * order, and the named stored procedure inserts them. The batch controls record how far the source
 * has been read, taken from the shared Batch state.
 */
using System;
using System.Collections.Generic;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
	public class FactActivitiesTask : FactTask, IRemoveOrphanedDataTask
	{
		/// <summary>
		/// Task names that must finish before this one, covering the dimension keys and the fact
		/// staging tables it reads.
		/// </summary>
		public override IReadOnlyCollection<string> DependsOn => new[] { "PostDimTask", "PreFactTask", "PreFactUserActivityTask" };

		/// <summary>
		/// Columns that together identify one staged activity row.
		/// </summary>
		protected override string[] StagingNewKeyColumns => new[] { "ActivityDateKey", "PrimaryContentKey", "SecondaryContentKey", "ActivityUserKey", "ActivityTypeKey", "ActivityTimeOfDayKey" };

		protected override string DestinationTable => "FactUserActivity";
		protected override string StagingNewTable => "StagingNew_FactUserActivities";

		private const string UpdateQuerySql = @"";

		//Outer joins are necessary to allow processing of new content coming in as orphan child items of a future post/thread/comment/container
		private const string PopulateStagingNewQuerySql = @"
            SELECT  dc1.ContentKey     AS PrimaryContentKey,
                    ISNULL(dc2.ContentKey, 0)     AS SecondaryContentKey,
                    staging.ActivityDateUtc     AS ActivityDateUtc,
                    ISNULL(dd.DateKey,19000101)        AS ActivityDateKey,
                    CASE 
                        WHEN dd.DateKey IS NULL THEN 0 ELSE ISNULL(dtod.TimeOfDayKey,0)
                    END                         AS ActivityTimeOfDayKey,
                    ISNULL(du.UserKey,0)        AS ActivityUserKey,
                    at.ActivityTypeKey          AS ActivityTypeKey
            FROM    dbo.StagingActivities     staging
            INNER JOIN dbo.DimActivityType at ON staging.ActivityTypeId = at.ActivityTypeId
            INNER JOIN dbo.DimContent dc1 ON staging.PrimaryContentId = dc1.ContentId
            LEFT OUTER JOIN dbo.DimContent dc2 ON staging.SecondaryContentId = dc2.ContentId
            LEFT OUTER JOIN dbo.DimDate dd ON CAST(DATEADD(mi,@DateTimeOffSet,staging.ActivityDateUtc) AS DATE) = dd.FullDate
            LEFT OUTER JOIN dbo.DimTimeOfDay dtod ON SUBSTRING(CONVERT(NVARCHAR(20),DATEADD(mi,@DateTimeOffSet,staging.ActivityDateUtc),120),12,20) = dtod.TimeOfDay
            LEFT OUTER JOIN dbo.DimUser du ON staging.ActivityUserId = du.MembershipId
            WHERE (dc1.ContentKey IS NOT NULL OR dc2.ContentKey IS NOT NULL)
                AND NOT EXISTS
                    (SELECT 1 
                     FROM dbo.FactUserActivity a
                     WHERE dc1.ContentKey = a.PrimaryContentKey
                        AND ISNULL(dc2.ContentKey, 0) = a.SecondaryContentKey
                        AND ISNULL(du.UserKey, 0) = a.ActivityUserKey
                        AND staging.ActivityDateUtc = a.ActivityDateUtc
                        AND at.ActivityTypeKey = a.ActivityTypeKey)";

		/// <summary>
		/// Only rows with HasError = 0 are read back, sorted by ActivityDateKey first and then by
		/// the other key columns.
		/// </summary>
		private const string PopulateQuerySql = @"
            SELECT  PrimaryContentKey,
                    SecondaryContentKey,
                    ActivityDateUtc,
                    ActivityDateKey,
                    ActivityTimeOfDayKey,
                    ActivityTypeKey,
                    ActivityUserKey
            FROM    dbo.StagingNew_FactUserActivities
            WHERE HasError = 0
            ORDER BY ActivityDateKey,
                     PrimaryContentKey,
                     SecondaryContentKey,
                     ActivityUserKey,
                     ActivityTypeKey,
                     ActivityTimeOfDayKey";

		protected override Query UpdateQuery => new Query(Name + "-UpdateQuery", UpdateQuerySql, Parameters);
		/// <summary>
		/// Deletes staged activities whose PrimaryContentId has no DimContent row; the staging
		/// query's inner join on dc1 would drop those rows anyway.
		/// </summary>
		public Query RemoveOrphanedDataQuery => new Query(Name + "-RemoveOrphanedData", "DELETE a FROM StagingActivities AS a WHERE NOT EXISTS (SELECT 1 FROM DimContent c WHERE c.ContentId = a.PrimaryContentId) ");

		protected override Query PopulateStagingNewQuery => new Query(Name + "-PopulateQuery", PopulateStagingNewQuerySql, Parameters);

		protected override Query PopulateQuery => new Query(Name + "-PopulateQuery", PopulateQuerySql);

		protected override string Procedure => "dbo.FactUserActivity_InsertFromStagingNew_FactUserActivities";

		/// <summary>
		/// Rebuilt on each read, so the values reflect the Batch state at the moment of access.
		/// </summary>
		protected override List<BatchControl> Controls => GetBatchControl();

		/// <summary>
		/// Each control prefers the batch's max value and falls back to the current one when the
		/// max is unset (DateTime.MinValue, or a null or empty array). Dates use the round-trip "o"
		/// format. Row versions become 0x-prefixed hex with no dashes; for example, bytes 00 00 07
		/// D1 give "00-00-07-D1" from BitConverter and then "0x000007D1".
		/// </summary>
		private List<BatchControl> GetBatchControl()
		{
			var batch = Batch.Instance();
			return new List<BatchControl>
			{
				new BatchControl{ControlName = "ActivityLastUpdatedDateUtcControl", ControlValue =
					batch.ActivityMaxLastUpdatedDateUtcControl == DateTime.MinValue ?
					batch.ActivityLastUpdatedDateUtcControl.ToString("o") :
					batch.ActivityMaxLastUpdatedDateUtcControl.ToString("o")},
				new BatchControl{ControlName = "ActivityRowVersionControl", ControlValue =
					"0x"+BitConverter.ToString(batch.ActivityMaxRowVersionControl == null || batch.ActivityMaxRowVersionControl.Length == 0 ?
						batch.ActivityRowVersionControl :
						batch.ActivityMaxRowVersionControl).Replace("-", "")
				},
				new BatchControl{ControlName = "IndexPlanUserActivity", ControlValue = "1"},
			};
		}

		/// <summary>
		/// Uses a new SqlDataProvider by default; the other constructor accepts a supplied one.
		/// </summary>
		public FactActivitiesTask() : base(new SqlDataProvider())
		{
		}

		public FactActivitiesTask(SqlDataProvider dataProvider) : base(dataProvider)
		{
		}
	}
}
