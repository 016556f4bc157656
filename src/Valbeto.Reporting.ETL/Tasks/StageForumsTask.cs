/*
 * Copies forums from the source database into StagingForums, reading only rows whose RowVersionId
 * falls inside the window the batch holds. Each forum is shaped as an application row with a fixed
 * application type id. A second query reads the highest staged RowVersionId back as a control
 * named ForumMaxRowVersionControl, matching the Batch property that FactContentForumsTask reads.
 */
using System.Data.SqlClient;
using System.Collections.Generic;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageForumsTask : StageTask
    {
        #region Stage - Query
        /// <summary>
        /// READ UNCOMMITTED lets the read take no shared locks and see uncommitted changes. Forums
        /// with no matching cs_Groups row are not staged. An IsActive other than 1, including NULL,
        /// maps to InActive. A creator with no cs_Users match gets a fixed GUID instead of NULL.
        /// Both row-version bounds are inclusive.
        /// </summary>
        private const string PopulateQuerySql = @"
            SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED

            SELECT  f.NodeId AS ApplicationId,
                    f.[Name],
                    CAST('48F9BAD6-9756-4845-AB98-382808C7BCED' AS UNIQUEIDENTIFIER) AS ApplicationTypeId,
                    f.DateCreatedUtc AS CreatedDateUtc,
                    CAST('True' AS BIT) AS IsApproved,
                    CASE f.IsActive WHEN 1 THEN 'Active' ELSE 'InActive' END AS [Status],
                    CAST(ISNULL(u.MembershipID, '00000000-0000-0000-0000-000000000000') AS UNIQUEIDENTIFIER) AS CreatedUserId,
                    g.NodeId AS ContainerId,
                    f.RowVersionId
            FROM dbo.te_Forum_Forums f
            INNER JOIN dbo.cs_Groups g ON f.GroupId = g.GroupID
            LEFT OUTER JOIN dbo.cs_Users u ON f.CreatedUserId = u.UserID
            WHERE f.RowVersionId >= @StartRowVersionId 
                AND f.RowVersionId <= @EndRowVersionId";
        #endregion

        /// <summary>
        /// CONVERT style 1 renders the binary maximum as 0x-prefixed hex text. An empty
        /// StagingForums gives NULL.
        /// </summary>
        private const string GetMaxControlValuesQuerySql = @"
            SELECT 'ForumMaxRowVersionControl' AS ControlName,
                    CONVERT(NVARCHAR(50), MAX(RowVersionId), 1) AS ControlValue
            FROM dbo.StagingForums";

        #region Constructors
        public StageForumsTask() : base(new Data.SqlDataProvider())
        {
        }

        public StageForumsTask(Data.SqlDataProvider dataProvider) : base(dataProvider)
        {
        }
        #endregion

        protected override string DestinationTable => "StagingForums";
        protected override string[] KeyColumns => new[] { "ApplicationId" };
        protected override string TargetConnectionString => ReportingETLConfiguration.TargetConnectionString;

        protected override string SourceConnectionString => ReportingETLConfiguration.SourceConnectionString;

        protected override Valbeto.ReportingETL.Data.Query PopulateQuery =>
                new Valbeto.ReportingETL.Data.Query(Name + "-PopulateQuery", PopulateQuerySql, Parameters);

        protected override Valbeto.ReportingETL.Data.Query GetMaxControlValuesQuery =>
            new Valbeto.ReportingETL.Data.Query(Name + "-GetMaxControlValuesQuery", GetMaxControlValuesQuerySql);

        /// <summary>
        /// Both bounds are 8-byte binary values read from Batch.Instance() each time the property
        /// is read: the start from ForumRowVersionControl, the end from MaxRowVersionControl.
        /// </summary>
        private static List<SqlParameter> Parameters
        {
            get
            {
                return new List<SqlParameter>
                {
                    new SqlParameter("@StartRowVersionId", System.Data.SqlDbType.Binary, 8)
                    { Value = Valbeto.ReportingETL.Data.Batch.Instance().ForumRowVersionControl },
                    new SqlParameter("@EndRowVersionId", System.Data.SqlDbType.Binary, 8)
                    { Value = Valbeto.ReportingETL.Data.Batch.Instance().MaxRowVersionControl }
                };
            }
        }
    }
}
