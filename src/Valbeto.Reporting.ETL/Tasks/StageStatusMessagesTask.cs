/*
 * Extracts status-message stories from the source database into StagingStatusMessages, keyed by
 * ContentId. Only stories whose RowVersionId lies between StatusMessageRowVersionControl and
 * MaxRowVersionControl from Batch.Instance() are taken. Each row gets a built name, approval and
 * status flags, the first actor's membership id, the container and application ids, and the
 * RowVersionId. The max-control query then reads the staged table back to report the highest
 * version under StatusMessageMaxRowVersionControl.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageStatusMessagesTask : StageTask
    {
        /// <summary>
        /// The name and CreatedUserId both come from the earliest StoryActors row by
        /// CreatedUtcDate, so a story with no actor rows gets NULL from both subqueries. The name
        /// falls back from CommonName to UserName to 'member', and the user id falls back to a
        /// constant GUID when there is no membership id. ContentTypeId is stamped with the same
        /// constant the WHERE clause filters on. IsApproved is the inverse of IsHidden, IsActive
        /// copies cc.IsEnabled, and both window bounds are inclusive.
        /// </summary>
        private const string PopulateQuerySql = @"
            SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED

            SELECT  s.StoryId AS ContentId,
                    'Message from ' +  (SELECT TOP 1 ISNULL(ISNULL(u.CommonName, u.UserName), 'member')
                                         FROM dbo.te_ActivityStream_StoryActors sa 
                                         LEFT OUTER JOIN dbo.cs_Users u ON sa.UserId = u.UserID
                                         WHERE sa.StoryId = s.StoryId
                                         ORDER BY sa.CreatedUtcDate ASC) AS [Name],
                    '' AS [Subject],
                    CAST('56F1A3EC-14BB-45C6-949F-EE7776D68C78' AS UNIQUEIDENTIFIER) AS ContentTypeId,
                    s.CreatedUtcDate AS CreatedDateUtc,
                    CAST(CASE s.IsHidden WHEN 0 THEN 1 ELSE 0 END AS BIT) AS IsApproved,
                    cc.IsEnabled AS IsActive,
                    CASE cc.IsEnabled WHEN 1 THEN 'Active' ELSE 'InActive' END AS [Status],
                    (SELECT TOP 1 ISNULL(u.MembershipID, '00000000-0000-0000-0000-000000000000')
                     FROM dbo.te_ActivityStream_StoryActors sa 
                     LEFT OUTER JOIN dbo.cs_Users u ON sa.UserId = u.UserID
                     WHERE sa.StoryId = s.StoryId
                     ORDER BY sa.CreatedUtcDate ASC) AS CreatedUserId,
                    ca.ContainerId,
                    ca.ApplicationId,
                    s.RowVersionId
            FROM dbo.te_ActivityStream_Stories s
            INNER JOIN dbo.te_Content_Contents cc ON s.StoryId = cc.ContentId
            INNER JOIN dbo.te_Content_Applications ca ON cc.ApplicationId = ca.ApplicationId
            WHERE cc.ContentTypeId = '56F1A3EC-14BB-45C6-949F-EE7776D68C78'
                AND s.RowVersionId >= @StartRowVersionId AND s.RowVersionId <= @EndRowVersionId";

        /// <summary>
        /// CONVERT style 1 gives a 0x-prefixed hex string. An empty staging table makes MAX, and so
        /// ControlValue, NULL.
        /// </summary>
        private const string GetMaxControlValuesQuerySql = @"
            SELECT 'StatusMessageMaxRowVersionControl' AS ControlName,
                    CONVERT(NVARCHAR(50), MAX(RowVersionId), 1) AS ControlValue
            FROM dbo.StagingStatusMessages";

        public StageStatusMessagesTask() : base(new SqlDataProvider()) { }

        public StageStatusMessagesTask(SqlDataProvider dataProvider) : base(dataProvider) { }

        protected override string DestinationTable
        {
            get
            {
                return "StagingStatusMessages";
            }
        }

        protected override string[] KeyColumns
        {
            get
            {
                return new[] { "ContentId" };
            }
        }

        protected override string TargetConnectionString
        {
            get
            {
                return ReportingETLConfiguration.TargetConnectionString;
            }
        }

        protected override string SourceConnectionString
        {
            get
            {
                return ReportingETLConfiguration.SourceConnectionString;
            }
        }

        protected override Query PopulateQuery
        {
            get
            {
                return new Query($"{Name}-PopulateQuery", PopulateQuerySql, Parameters);
            }
        }
        protected override Query GetMaxControlValuesQuery
        {
            get
            {
                return new Query($"{Name}-GetMaxControlValuesQuery", GetMaxControlValuesQuerySql );
            }
        }

        /// <summary>
        /// Rebuilt on every read so each Query gets its own SqlParameter objects. The start bound
        /// is read from StatusMessageRowVersionControl and the end from MaxRowVersionControl, both
        /// as eight-byte binary to match rowversion.
        /// </summary>
        private static List<SqlParameter> Parameters
        {
            get
            {
                return new List<SqlParameter>
                {
                    new SqlParameter("@StartRowVersionId",SqlDbType.Binary, 8)
                    {
                        Value = Batch.Instance().StatusMessageRowVersionControl
                    },
                    new SqlParameter("@EndRowVersionId",SqlDbType.Binary, 8)
                    {
                        Value = Batch.Instance().MaxRowVersionControl
                    }
                };
            }
        }
    }
}
