/*
 * Copies changed leaderboards from the source database into StagingLeaderboards. Rows are taken
 * within a RowVersionId window whose bounds come from the Batch singleton. Each row is reshaped
 * into the application-style columns that the delete and differences tasks read.
 * GetMaxControlValuesQuery then reports the highest staged RowVersionId under a named control.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageLeaderboardsTask : StageTask
    {
        public StageLeaderboardsTask()
            : base(new SqlDataProvider())
        {
        }
        public StageLeaderboardsTask(SqlDataProvider dataProvider)
            : base(dataProvider)
        {
        }

        protected override string DestinationTable
        {
            get { return "StagingLeaderboards"; }
        }
        protected override string[] KeyColumns
        {
            get { return new string[] { "ApplicationId" }; }
        }
        protected override string TargetConnectionString
        {
            get { return ReportingETLConfiguration.TargetConnectionString; }
        }
        protected override string SourceConnectionString
        {
            get { return ReportingETLConfiguration.SourceConnectionString; }
        }
        protected override Query PopulateQuery
        {
            get { return new Query(Name + "-PopulateQuery", PopulateQuerySql, Parameters); }
        }
        protected override Query GetMaxControlValuesQuery
        {
            get { return new Query(Name + "-GetMaxControlValuesQuery", GetMaxControlValuesQuerySql); }
        }

        /// <summary>
        /// The list is rebuilt on every get, so each use reads the Batch values current at that
        /// moment. Both bounds are Binary(8) to match rowversion values, and the query compares
        /// them inclusively.
        /// </summary>
        private static List<SqlParameter> Parameters
        {
            get
            {
                return new List<SqlParameter>
                {
                    new SqlParameter("@StartRowVersionId", SqlDbType.Binary, 8) { Value = Data.Batch.Instance().LeaderboardRowVersionControl } ,
                    new SqlParameter("@EndRowVersionId", SqlDbType.Binary, 8) { Value = Data.Batch.Instance().MaxRowVersionControl } 
                };
            }
        }

        /// <summary>
        /// READ UNCOMMITTED lets the read proceed without waiting on locks, at the cost of possibly
        /// seeing uncommitted rows. Status is 'Active' when the start is NULL or past and the end
        /// is NULL or future; otherwise it is 'InActive'. Example: no start and an end of yesterday
        /// match no WHEN and give 'InActive', as does a start exactly equal to GETUTCDATE(). An
        /// unknown creator becomes a fixed GUID literal, and an unmatched container falls back to a
        /// group with ParentGroupID = -1.
        /// </summary>
        private static string PopulateQuerySql = @"
            SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED

            SELECT  l.ContentId AS ApplicationId,
                    l.[Name],
                    CAST('81AA61EB-CCB9-409B-BC6F-E2F9E7BDDA1D' AS UNIQUEIDENTIFIER) AS ApplicationTypeId,
                    l.CreatedUtcDate AS CreatedDateUtc,
                    CAST('True' AS BIT) AS IsApproved,
                    CASE WHEN l.StartDisplayUtcDate IS NULL AND l.EndDisplayUtcDate IS NULL THEN 'Active' 
                    WHEN l.StartDisplayUtcDate IS NULL AND l.EndDisplayUtcDate > GETUTCDATE() THEN 'Active' 
                    WHEN l.StartDisplayUtcDate < GETUTCDATE() AND l.EndDisplayUtcDate IS NULL THEN 'Active' 
                    WHEN l.StartDisplayUtcDate < GETUTCDATE() AND l.EndDisplayUtcDate > GETUTCDATE() THEN 'Active' 
                    ELSE 'InActive' END AS [Status],
                    CAST(ISNULL(u.MembershipID,'00000000-0000-0000-0000-000000000000') AS UNIQUEIDENTIFIER) AS CreatedUserId,
                    ISNULL(g.NodeId, (SELECT TOP 1 NodeId FROM dbo.cs_Groups WHERE ParentGroupID = -1)) AS ContainerId,
                    l.RowVersionId
            FROM dbo.te_Leaderboard_Leaderboards l
            LEFT OUTER JOIN dbo.cs_Groups g ON l.ContainerId = g.NodeId
            LEFT OUTER JOIN dbo.cs_Users u ON l.CreatedUserId = u.UserID
            WHERE l.RowVersionId >= @StartRowVersionId 
                AND l.RowVersionId <= @EndRowVersionId";

        /// <summary>
        /// Returns one row named LeaderboardMaxRowVersionControl, with MAX(RowVersionId) as a
        /// 0x-prefixed hex string (CONVERT style 1). On an empty staging table MAX yields NULL, so
        /// ControlValue is NULL.
        /// </summary>
        private const string GetMaxControlValuesQuerySql = @"
            SELECT 'LeaderboardMaxRowVersionControl' AS ControlName,
                    CONVERT(NVARCHAR(50), MAX(RowVersionId), 1) AS ControlValue
            FROM dbo.StagingLeaderboards";
    }
}
