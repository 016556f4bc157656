/*
 * Builds FactContent rows for media galleries, each keyed by the DimContent row whose ContentId
 * equals the gallery's ApplicationId. New galleries flow through
 * StagingNew_FactContentMediaGalleries and are read back without errors in ContentKey order for
 * the named insert procedure. Changed galleries are updated from
 * StagingDifferences_ContentMediaGalleries. Unlike the forum fact task, this one also returns a
 * batch control: a row version from the Batch singleton, written as a 0x-prefixed hex string.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
	public class FactContentMediaGalleriesTask : FactTask
	{
		public FactContentMediaGalleriesTask() : base(new SqlDataProvider()) { }

		public FactContentMediaGalleriesTask(SqlDataProvider dataProvider) : base(dataProvider) { }

		public override IReadOnlyCollection<string> DependsOn
		{
			get { return new[] { "PostDimTask", "PreFactTask" }; }
		}

		protected override string[] StagingNewKeyColumns => new[] { "ContentKey" };

		protected override string DestinationTable => "FactContent";

		protected override string StagingNewTable => "StagingNew_FactContentMediaGalleries";

		/// <summary>
		/// Guarded by IF EXISTS so an empty differences table runs no update. Date and time keys
		/// are recomputed from the offset-shifted CreatedDateUtc in the same way the staging query
		/// derives them, so updated and inserted rows use the same key rules.
		/// </summary>
		private const string UpdateQuerySql = @"
            IF EXISTS(SELECT 1 FROM dbo.StagingDifferences_ContentMediaGalleries)
            BEGIN
                UPDATE dbo.FactContent
                SET ContainerKey                =    differences.ContainerKey,
                    ApplicationKey              =    differences.ApplicationKey,
                    CreatedUserKey              =    differences.CreatedUserKey,
                    CreatedDateUtc              =    differences.CreatedDateUtc,
                    CreatedDateKey              =    ISNULL(dd.DateKey,19000101),
                    CreatedTimeOfDayKey         =    CASE WHEN dd.DateKey IS NULL THEN 0 ELSE ISNULL(dtod.TimeOfDayKey,0) END
                FROM dbo.StagingDifferences_ContentMediaGalleries differences
                LEFT OUTER JOIN dbo.DimDate dd ON CAST(DATEADD(mi,@DateTimeOffSet,differences.CreatedDateUtc) AS DATE) = dd.FullDate
                LEFT OUTER JOIN dbo.DimTimeOfDay dtod ON SUBSTRING(CONVERT(NVARCHAR(20),DATEADD(mi,@DateTimeOffSet,differences.CreatedDateUtc),120),12,20) = dtod.TimeOfDay
                WHERE differences.ContentKey = FactContent.ContentKey
            END";
		protected override Query UpdateQuery => new Query(Name + "-UpdateQuery", UpdateQuerySql, Parameters);

		/// <summary>
		/// Only the DimContent join is INNER, so a gallery must already exist in DimContent; a
		/// missing application, container or user gives key 0 instead of dropping the row. The time
		/// key is the hh:mi:ss part of the style 120 text of the shifted time, and it falls to 0
		/// whenever DimDate has no row for the shifted date. NOT EXISTS skips content already in
		/// FactContent.
		/// </summary>
		private const string PopulateStagingNewQuerySql = @"
            SELECT  content.ContentKey,
                    ISNULL(da.ApplicationKey, 0) AS ApplicationKey,
                    ISNULL(container.ContainerKey, 0) AS ContainerKey,
                    ISNULL(du.UserKey, 0) AS CreatedUserKey,
                    staging.CreatedDateUtc,
                    ISNULL(dd.DateKey,19000101) AS CreatedDateKey,
                    CASE WHEN dd.DateKey IS NULL THEN 0 ELSE ISNULL(dtod.TimeOfDayKey,0) END AS CreatedTimeOfDayKey
            FROM     dbo.StagingMediaGalleries staging
            INNER JOIN dbo.DimContent content ON staging.ApplicationId = content.ContentId
            LEFT OUTER JOIN dbo.DimApplication da ON staging.ApplicationId = da.ApplicationId
            LEFT OUTER JOIN dbo.DimContainer container ON staging.ContainerId = container.ContainerId
            LEFT OUTER JOIN dbo.DimUser du ON staging.CreatedUserId = du.MembershipId
            LEFT OUTER JOIN dbo.DimDate dd ON CAST(DATEADD(mi,@DateTimeOffSet,staging.CreatedDateUtc) AS DATE) = dd.FullDate
            LEFT OUTER JOIN dbo.DimTimeOfDay dtod ON SUBSTRING(CONVERT(NVARCHAR(20),DATEADD(mi,@DateTimeOffSet,staging.CreatedDateUtc),120),12,20) = dtod.TimeOfDay
            WHERE   NOT EXISTS
                    (SELECT 1
                     FROM dbo.FactContent
                     WHERE content.ContentKey = ContentKey)";
		protected override Query PopulateStagingNewQuery => new Query(Name + "-PopulateQuery", PopulateStagingNewQuerySql, Parameters);

		/// <summary>
		/// Rows with HasError other than 0 are excluded from the insert set, and ContentKey
		/// ordering fixes the order of the rows returned.
		/// </summary>
		private const string PopulateQuerySql = @"
            SELECT  ContentKey,
                    ApplicationKey,
                    ContainerKey,
                    CreatedUserKey,
                    CreatedDateUtc,
                    CreatedDateKey,
                    CreatedTimeOfDayKey
            FROM    dbo.StagingNew_FactContentMediaGalleries staging
            WHERE HasError = 0
            ORDER BY ContentKey";
		protected override Query PopulateQuery => new Query(Name + "-PopulateQuery", PopulateQuerySql);

		protected override string Procedure => "dbo.FactContent_InsertFromStagingNew_FactContentMediaGalleries";

		protected override List<BatchControl> Controls => GetBatchControl();

		/// <summary>
		/// Prefers MediaGalleryMaxRowVersionControl and falls back to MediaGalleryRowVersionControl
		/// when the first is null or has no bytes. BitConverter.ToString yields hyphenated hex, so
		/// bytes 00 00 00 00 00 00 1F A3 become 00-00-00-00-00-00-1F-A3. Once the hyphens are
		/// removed and the prefix added, the value is 0x0000000000001FA3.
		/// </summary>
		private List<BatchControl> GetBatchControl()
		{
			Batch batch = Batch.Instance();

			return new List<BatchControl>
			{
				new BatchControl { ControlName = "MediaGalleryRowVersionControl", ControlValue = "0x" + BitConverter.ToString((batch.MediaGalleryMaxRowVersionControl == null || batch.MediaGalleryMaxRowVersionControl.Length == 0) ? batch.MediaGalleryRowVersionControl : batch.MediaGalleryMaxRowVersionControl).Replace("-", "") }
			};
		}
	}
}
