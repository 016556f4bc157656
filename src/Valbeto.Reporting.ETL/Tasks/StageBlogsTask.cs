/*
 * Stages blogs into StagingBlogs through a StageTask base, keyed on ApplicationId, using the
 * source and target connection strings from ReportingETLConfiguration. PopulateQuery reads rows
 * whose RowVersionId lies in a window taken from Batch.Instance(). GetMaxControlValuesQuery
 * reports the highest staged row version.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageBlogsTask: StageTask
    {
        /// <summary>
        /// Runs under READ UNCOMMITTED, so it does not wait on writers' locks and can read
        /// uncommitted changes. Both ends of the window are inclusive. Each blog gets a fixed
        /// ApplicationTypeId and IsApproved true. An IsActive of 1 gives 'Active', and any other
        /// value, including NULL, gives 'InActive'. A creator with no cs_Users match gets a
        /// constant fallback id, and the inner join to cs_Groups drops blogs whose group is
        /// missing.
        /// </summary>
        private static string PopulateQuerySql = @"
            SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED

            SELECT  b.NodeId AS ApplicationId,
                    b.[Name],
                    CAST('CA0E7C80-8686-4D2F-A5A8-63B9E212E922' AS UNIQUEIDENTIFIER) AS ApplicationTypeId,
                    b.DateCreatedUtc AS CreatedDateUtc,
                    CAST('True' AS BIT) AS IsApproved,
                    CASE b.IsActive WHEN 1 THEN 'Active' ELSE 'InActive' END AS [Status],
                    CAST(ISNULL(u.MembershipID, '00000000-0000-0000-0000-000000000000') AS UNIQUEIDENTIFIER) AS CreatedUserId,
                    g.NodeId AS ContainerId,
                    b.RowVersionId
            FROM dbo.te_Blog_Blogs b
            INNER JOIN dbo.cs_Groups g ON b.GroupId = g.GroupID
            LEFT OUTER JOIN dbo.cs_Users u ON b.CreatedUserId = u.UserID
            WHERE b.RowVersionId >= @StartRowVersionId 
                AND b.RowVersionId <= @EndRowVersionId";

        /// <summary>
        /// CONVERT style 1 renders the binary maximum as a '0x'-prefixed hex string, and an empty
        /// StagingBlogs gives NULL. The ControlName equals the Batch member that
        /// FactContentBlogsTask checks first.
        /// </summary>
        private const string GetMaxControlValuesQuerySql = @"
            SELECT 'BlogMaxRowVersionControl' AS ControlName,
                    CONVERT(NVARCHAR(50), MAX(RowVersionId), 1) AS ControlValue
            FROM dbo.StagingBlogs";

        public StageBlogsTask() : base(new SqlDataProvider())
        {

        }

        public StageBlogsTask(SqlDataProvider dataProvider) : base(dataProvider)
        {

        }

        protected override string DestinationTable => "StagingBlogs";

        protected override string[] KeyColumns { get; } = { "ApplicationId" };

        protected override string TargetConnectionString => ReportingETLConfiguration.TargetConnectionString;
        protected override string SourceConnectionString => ReportingETLConfiguration.SourceConnectionString;
        protected override Query PopulateQuery => new Query($"{Name}-PopulateQuery", PopulateQuerySql, parameters: Parameters);

        protected override Query GetMaxControlValuesQuery => new Query($"{Name}-GetMaxControlValuesQuery", GetMaxControlValuesQuerySql);

        /// <summary>
        /// Each read builds fresh parameters from the Batch values current at that moment.
        /// </summary>
        private static List<SqlParameter> Parameters => new List<SqlParameter>
        {
            new SqlParameter("@StartRowVersionId", SqlDbType.Binary, 8) { Value = Batch.Instance().BlogRowVersionControl },
            new SqlParameter("@EndRowVersionId", SqlDbType.Binary, 8) { Value = Batch.Instance().MaxRowVersionControl }
        };

    }
}
