/*
 * Extracts wikis changed within a row version window from the source database into StagingWikis.
 * The rows are reshaped into the application-style columns that the downstream difference and
 * dimension tasks read. After loading, the task reports the highest staged RowVersionId under the
 * control name WikiMaxRowVersionControl.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageWikisTask : StageTask
    {
        public StageWikisTask() : base(new SqlDataProvider()) { }

        public StageWikisTask(SqlDataProvider dataProvider) : base(dataProvider) { }

        protected override string DestinationTable => "StagingWikis";
        protected override string[] KeyColumns => new[] { "ApplicationId" };
        protected override string TargetConnectionString => ReportingETLConfiguration.TargetConnectionString;
        protected override string SourceConnectionString => ReportingETLConfiguration.SourceConnectionString;

        /// <summary>
        /// Built fresh on every access, so each query reads the current Batch.Instance() values.
        /// The two bounds are binary(8) row versions, and the window covers everything from the
        /// stored wiki control value up to the batch maximum.
        /// </summary>
        private static List<SqlParameter> Parameters => new List<SqlParameter>()
        {
            new SqlParameter("@StartRowVersionId", SqlDbType.Binary, 8)
            {
                Value = Batch.Instance().WikiRowVersionControl
            },
            new SqlParameter("@EndRowVersionId", SqlDbType.Binary, 8)
            {
                Value = Batch.Instance().MaxRowVersionControl
            }
        };

        /// <summary>
        /// Both bounds are inclusive, so a wiki at exactly the start version is extracted again.
        /// The group join is INNER, so wikis without a matching group are not staged. Missing
        /// content details give a 1900-01-01 creation time, and a missing user gives a fixed GUID.
        /// IsEnabled of 1 becomes Active, and any other value, NULL included, becomes InActive.
        /// </summary>
        private const string PopulateQuerySql = @"
            SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED

            SELECT  w.NodeId AS ApplicationId,
                    w.[Name],
                    CAST('393E7426-CE8B-4921-9949-0C0B60CB1F1E' AS UNIQUEIDENTIFIER) AS ApplicationTypeId,
                    ISNULL(cd.CreatedUtcDate, '1900-01-01 00:00:00.000') AS CreatedDateUtc,
                    CAST('True' AS BIT) AS IsApproved,
                    CASE w.IsEnabled WHEN 1 THEN 'Active' ELSE 'InActive' END AS [Status],
                    CAST(ISNULL(u.MembershipID, '00000000-0000-0000-0000-000000000000') AS UNIQUEIDENTIFIER) AS CreatedUserId,
                    g.NodeId AS ContainerId,
                    w.RowVersionId
            FROM dbo.cs_Wiki_Wikis w
            INNER JOIN dbo.cs_Groups g ON w.GroupId = g.GroupID
            LEFT OUTER JOIN dbo.te_Content_ContentDetails cd ON w.NodeId = cd.ContentId
            LEFT OUTER JOIN dbo.cs_Users u ON w.CreatedUserId = u.UserID
            WHERE w.RowVersionId >= @StartRowVersionId 
                AND w.RowVersionId <= @EndRowVersionId";

        protected override Query PopulateQuery => new Query($"{Name}-PopulateQuery", PopulateQuerySql, Parameters);

        /// <summary>
        /// Style 1 renders the binary maximum as a 0x-prefixed hex string. If StagingWikis is
        /// empty, MAX returns NULL and so does ControlValue.
        /// </summary>
        private const string GetMaxControlValuesQuerySql = @"
            SELECT 'WikiMaxRowVersionControl' AS ControlName,
                    CONVERT(NVARCHAR(50), MAX(RowVersionId), 1) AS ControlValue
            FROM dbo.StagingWikis";

        protected override Query GetMaxControlValuesQuery
            => new Query($"{Name}-GetMaxControlValuesQuery", GetMaxControlValuesQuerySql);
    }
}
