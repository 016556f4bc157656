/*
 * Copies media galleries from the source database into StagingMediaGalleries. It takes only
 * galleries whose RowVersionId falls between the batch's start and end row versions, both read
 * from the Batch singleton whenever Parameters is built. A separate query then reports the highest
 * staged row version under the control name MediaGalleryMaxRowVersionControl.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
	public class StageMediaGalleriesTask : StageTask
	{
		public StageMediaGalleriesTask() : base(new SqlDataProvider()) { }

		public StageMediaGalleriesTask(SqlDataProvider dataProvider) : base(dataProvider) { }

		protected override string DestinationTable => "StagingMediaGalleries";
		
		protected override string[] KeyColumns => new[] { "ApplicationId" };

		protected override string TargetConnectionString => ReportingETLConfiguration.TargetConnectionString;

		protected override string SourceConnectionString => ReportingETLConfiguration.SourceConnectionString;

		/// <summary>
		/// READ UNCOMMITTED lets the read proceed without waiting on locks, at the cost of possibly
		/// seeing uncommitted source rows. Both row version bounds are inclusive. IsActive 1 maps
		/// to Active and any other value, including NULL, maps to InActive. A gallery whose creator
		/// has no cs_Users row still loads with a fixed GUID literal as CreatedUserId, while one
		/// without a matching group is dropped by the INNER JOIN.
		/// </summary>
		private const string PopulateQuerySql = @"
            SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED

            SELECT  f.NodeId AS ApplicationId,
                    f.[Name],
                    CAST('A0753CFB-923B-4975-AD2A-42E5282A6D5D' AS UNIQUEIDENTIFIER) AS ApplicationTypeId,
                    f.DateCreatedUtc AS CreatedDateUtc,
                    CAST('True' AS BIT) AS IsApproved,
                    CASE f.IsActive WHEN 1 THEN 'Active' ELSE 'InActive' END AS [Status],
                    CAST(ISNULL(u.MembershipID, '00000000-0000-0000-0000-000000000000') AS UNIQUEIDENTIFIER) AS CreatedUserId,
                    g.NodeId AS ContainerId,
                    f.RowVersionId
            FROM dbo.te_FileGallery_FileGalleries f
            INNER JOIN dbo.cs_Groups g ON f.GroupId = g.GroupID
            LEFT OUTER JOIN dbo.cs_Users u ON f.CreatedUserId = u.UserID
            WHERE f.RowVersionId >= @StartRowVersionId 
                AND f.RowVersionId <= @EndRowVersionId";
		protected override Query PopulateQuery => new Query(Name + "-PopulateQuery", PopulateQuerySql, Parameters);

		/// <summary>
		/// Style 1 converts the binary maximum to a 0x-prefixed hex string, the same form
		/// GetBatchControl builds. An empty staging table yields a NULL ControlValue.
		/// </summary>
		private const string GetMaxControlValuesQuerySql = @"
            SELECT 'MediaGalleryMaxRowVersionControl' AS ControlName,
                    CONVERT(NVARCHAR(50), MAX(RowVersionId), 1) AS ControlValue
            FROM dbo.StagingMediaGalleries";
		protected override Query GetMaxControlValuesQuery => new Query(Name + "-GetMaxControlValuesQuery", GetMaxControlValuesQuerySql);

		/// <summary>
		/// Binary length 8 matches the SQL Server rowversion width. A new list is built on every
		/// read, so the values reflect Batch.Instance() at that moment.
		/// </summary>
		private static List<SqlParameter> Parameters => new List<SqlParameter>
		{
			new SqlParameter("@StartRowVersionId", SqlDbType.Binary, 8) { Value = Batch.Instance().MediaGalleryRowVersionControl },
			new SqlParameter("@EndRowVersionId", SqlDbType.Binary, 8) { Value = Batch.Instance().MaxRowVersionControl }
		};
	}
}
