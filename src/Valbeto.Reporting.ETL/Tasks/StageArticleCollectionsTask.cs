/*
 * Copies article collections from the source database into StagingArticleCollections, reading only
 * rows whose RowVersionId lies in an inclusive range taken from two Batch row-version values. Each
 * collection is shaped as an application row keyed by ApplicationId. A second query reports the
 * highest RowVersionId now staged, under the same name as the Batch property that
 * FactContentArticleCollectionsTask reads for its control.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageArticleCollectionsTask : StageTask
    {
        public StageArticleCollectionsTask() : base(new SqlDataProvider())
        {
        }

        public StageArticleCollectionsTask(SqlDataProvider dataProvider) : base(dataProvider)
        {
        }

        protected override string DestinationTable => "StagingArticleCollections";

        protected override string[] KeyColumns => new[] { "ApplicationId" };

        protected override string TargetConnectionString => ReportingETLConfiguration.TargetConnectionString;

        protected override string SourceConnectionString => ReportingETLConfiguration.SourceConnectionString;


        protected override Query PopulateQuery =>
            new Query($"{Name}-PopulateQuery", PopulateQuerySql, Parameters);

        protected override Query GetMaxControlValuesQuery =>
            new Query($"{Name}-GetMaxControlValuesQuery", GetMaxControlValuesQuerySql);

        /// <summary>
        /// Built anew on each read from the Batch singleton. Both parameters are binary(8) to match
        /// rowversion values, and both ends of the range are inclusive, so a row equal to the start
        /// value is read again.
        /// </summary>
        private static List<SqlParameter> Parameters =>
            new List<SqlParameter>
            {
                new SqlParameter("@StartRowVersionId", SqlDbType.Binary, 8)
                {
                    Value = Batch.Instance().ArticleCollectionRowVersionControl
                },
                new SqlParameter("@EndRowVersionId", SqlDbType.Binary, 8)
                {
                    Value = Batch.Instance().MaxRowVersionControl
                }
            };

        /// <summary>
        /// READ UNCOMMITTED takes no shared locks and can return uncommitted rows. The INNER JOIN
        /// to cs_Groups drops collections without a matching group, and a creator with no cs_Users
        /// row falls back to a fixed GUID so CreatedUserId is never NULL. IsEnabled 1 maps to
        /// 'Active', while 0 or NULL maps to 'InActive'.
        /// </summary>
        private static string PopulateQuerySql = @"
            SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED

            SELECT  c.CollectionId AS ApplicationId,
                    c.[Name],
                    CAST('3EBF0D38-BB20-4BCA-BF65-88981D550E67' AS UNIQUEIDENTIFIER) AS ApplicationTypeId,
                    c.CreatedDateUtc AS CreatedDateUtc,
                    CAST('True' AS BIT) AS IsApproved,
                    CASE c.IsEnabled WHEN 1 THEN 'Active' ELSE 'InActive' END AS [Status],
                    CAST(ISNULL(u.MembershipID, '00000000-0000-0000-0000-000000000000') AS UNIQUEIDENTIFIER) AS CreatedUserId,
                    g.NodeId AS ContainerId,
                    c.RowVersionId
            FROM dbo.te_Article_Collection c
            INNER JOIN dbo.cs_Groups g ON c.GroupId = g.GroupID
            LEFT OUTER JOIN dbo.cs_Users u ON c.CreatedUserId = u.UserID
            WHERE c.IsDeleted = 0
                AND c.RowVersionId >= @StartRowVersionId 
                AND c.RowVersionId <= @EndRowVersionId";

        /// <summary>
        /// CONVERT style 1 yields an 0x-prefixed hex string, the same form the fact task builds for
        /// its control value; on an empty staging table MAX returns NULL, and so does ControlValue.
        /// </summary>
        private const string GetMaxControlValuesQuerySql = @"
            SELECT 'ArticleCollectionMaxRowVersionControl' AS ControlName,
                    CONVERT(NVARCHAR(50), MAX(RowVersionId), 1) AS ControlValue
            FROM dbo.StagingArticleCollections";
    }
}
