/*
 * Copies a row-version window of ideas from the source database into StagingIdeations, keyed by
 * ApplicationId. Each idea is shaped like an application. The window bounds come from the Batch
 * singleton as 8-byte binary parameters. After loading, a second query reports the highest staged
 * RowVersionId as a control value.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageIdeationsTask : StageTask
    {
        /// <summary>
        /// READ UNCOMMITTED avoids blocking on source writers, at the cost of possibly reading
        /// uncommitted rows. Both window bounds are inclusive. Every row gets the same
        /// ApplicationTypeId literal and IsApproved true. IsEnabled 1 maps to 'Active', and any
        /// other value, including NULL, maps to 'InActive'. A missing user yields a fixed GUID
        /// literal. Ideas without a matching group are dropped by the INNER JOIN.
        /// </summary>
        private const string PopulateQuerySql = @"
            SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED

            SELECT  i.Id AS ApplicationId,
                    i.[Name],
                    CAST('3D64F7EA-7F9A-4950-B4B5-29D104474601' AS UNIQUEIDENTIFIER) AS ApplicationTypeId,
                    i.CreatedDateUtc AS CreatedDateUtc,
                    CAST('True' AS BIT) AS IsApproved,
                    CASE i.IsEnabled WHEN 1 THEN 'Active' ELSE 'InActive' END AS [Status],
                    CAST(ISNULL(u.MembershipID, '00000000-0000-0000-0000-000000000000') AS UNIQUEIDENTIFIER) AS CreatedUserId,
                    g.NodeId AS ContainerId,
                    i.RowVersionId
            FROM dbo.valbeto_Ideas_Challenges i
            INNER JOIN dbo.cs_Groups g ON i.GroupId = g.GroupID
            LEFT OUTER JOIN dbo.cs_Users u ON i.CreatedUserId = u.UserID
            WHERE i.RowVersionId >= @StartRowVersionId 
                AND i.RowVersionId <= @EndRowVersionId";

        /// <summary>
        /// CONVERT style 1 returns the binary value as a 0x-prefixed hex string. With
        /// StagingIdeations empty, MAX is NULL, so ControlValue is NULL.
        /// </summary>
        private const string GetMaxControlValuesQuerySql = @"
            SELECT 'IdeationMaxRowVersionControl' AS ControlName,
                    CONVERT(NVARCHAR(50), MAX(RowVersionId), 1) AS ControlValue
            FROM dbo.StagingIdeations";

        public StageIdeationsTask() : base(new SqlDataProvider())
        {
        }

        public StageIdeationsTask(SqlDataProvider dataProvider) : base(dataProvider)
        {
        }

        protected override string DestinationTable
        {
            get { return "StagingIdeations"; }
        }

        protected override string[] KeyColumns
        {
            get
            {
                return new[]
                {
                    "ApplicationId"
                };
            }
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
        /// Binary length 8 matches the size of a SQL Server rowversion. Batch.Instance() is read on
        /// every access, so the bounds reflect the batch state at the time the query is built.
        /// </summary>
        private static List<SqlParameter> Parameters
        {
            get
            {
                var batch = Batch.Instance();
                return new List<SqlParameter>
                {
                    new SqlParameter("@StartRowVersionId", SqlDbType.Binary, 8) { Value = batch.IdeationRowVersionControl },
                    new SqlParameter("@EndRowVersionId", SqlDbType.Binary, 8) { Value = batch.MaxRowVersionControl }
                };
            }
        }
    }
}
