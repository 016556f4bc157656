/*
 * Extracts idea comments, together with their idea, challenge, group and content-type details,
 * shaped as content rows for StagingIdeaComments keyed by ContentId. PopulateQuery runs with six
 * row-version bounds read from the Batch singleton, so a comment is picked up when the comment,
 * its idea or its challenge changed within the current window. GetMaxControlValuesQuery then reads
 * the highest RowVersionId in the staging table and reports it as IdeaCommentMaxRowVersionControl.
 * Both connection strings come from ReportingETLConfiguration.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageIdeaCommentsTask : StageTask
    {
        #region SQL queries
        /// <summary>
        /// READ UNCOMMITTED lets the extract avoid waiting on writers, though it may see
        /// uncommitted changes. Each comment becomes content whose parent is the idea, named
        /// 'Comment on ' plus the idea name, with a fixed ContentTypeId. IsApproved requires a
        /// comment that is not hidden and is approved, IsActive follows the idea, and Status
        /// follows the idea's content row. The inner joins drop comments lacking any joined row,
        /// and a missing user maps to a fixed GUID. ContentSubType prefers the content type name,
        /// then the application type name, then 'Unknown'.
        /// </summary>
        private const string PopulateQuerySql = @"
            SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED

            SELECT  c.CommentId AS ContentId,
                    c.ContentId AS ParentContentId,
                    cc.ContentTypeId AS ParentContentTypeId,
                    'Comment on ' + i.[Name] AS [Name],
                    '' AS [Subject],
                    CAST('9262536B-49A3-4494-802F-04DFF10424ED' AS UNIQUEIDENTIFIER) AS ContentTypeId,
                    c.CreatedUtcDate AS CreatedDateUtc,
                    CAST(CASE WHEN c.IsHidden = 0 AND c.IsApproved = 1 THEN 1 ELSE 0 END AS BIT) AS IsApproved,
                    CAST(CASE WHEN i.IsSuspectedAbusive = 0 AND i.IsEnabled = 1 THEN 1 ELSE 0 END AS BIT) AS IsActive,
                    CASE cc.IsEnabled WHEN 1 THEN 'Active' ELSE 'InActive' END AS [Status],
                    CAST(ISNULL(u.MembershipID, '00000000-0000-0000-0000-000000000000') AS UNIQUEIDENTIFIER) AS CreatedUserId,
                    g.NodeId AS ContainerId,
                    ic.Id AS ApplicationId,
                    COALESCE(ct.InternalName, cat.InternalName, 'Unknown') AS ContentSubType,
                    c.RowVersionId
            FROM dbo.te_Comment_Comments c
            INNER JOIN dbo.valbeto_Ideas_Ideas i ON c.ContentId = i.Id
            INNER JOIN dbo.valbeto_Ideas_Challenges ic ON i.ChallengeId = ic.Id
            INNER JOIN dbo.cs_Groups g ON ic.GroupId = g.GroupID
            INNER JOIN dbo.te_Content_Contents cc ON i.Id = cc.ContentId
            INNER JOIN dbo.te_Content_ContentTypes ct ON cc.ContentTypeId = ct.ContentTypeId
            INNER JOIN dbo.te_Content_Applications ca ON cc.ApplicationId = ca.ApplicationId
            INNER JOIN dbo.te_Content_ApplicationTypes cat ON ca.ApplicationTypeId = cat.ApplicationTypeId
            LEFT OUTER JOIN dbo.cs_Users u ON c.CreatedUserId = u.UserID
            WHERE (c.RowVersionId >= @StartCommentRowVersionId AND c.RowVersionId <= @EndCommentRowVersionId)
                OR (i.RowVersionId >= @StartIdeaRowVersionId AND i.RowVersionId <= @EndIdeaRowVersionId)
                OR (ic.RowVersionId >= @StartIdeationRowVersionId AND ic.RowVersionId <= @EndIdeationRowVersionId)";

        /// <summary>
        /// CONVERT style 1 renders the binary maximum as a 0x-prefixed hex string. If the staging
        /// table is empty, MAX returns NULL and so does ControlValue.
        /// </summary>
        private const string GetMaxControlValuesQuerySql = @"
            SELECT 'IdeaCommentMaxRowVersionControl' AS ControlName,
                    CONVERT(NVARCHAR(50), MAX(RowVersionId), 1) AS ControlValue
            FROM dbo.StagingIdeaComments";
        #endregion

        #region SQL parameters
        /// <summary>
        /// The list is rebuilt on each read, reading every value from Batch.Instance() at that
        /// moment. The Binary length of 8 matches SQL Server rowversion values. All three windows
        /// end at the shared MaxRowVersionControl, but each table starts from its own control
        /// value.
        /// </summary>
        static List<SqlParameter> Parameters
        {
            get
            {
                return new List<SqlParameter>
                {
                    new SqlParameter("@StartCommentRowVersionId", SqlDbType.Binary, 8)
                    {
                        Value = Batch.Instance().IdeaCommentRowVersionControl
                    },
                    new SqlParameter("@EndCommentRowVersionId", SqlDbType.Binary, 8)
                    {
                        Value = Batch.Instance().MaxRowVersionControl
                    },
                    new SqlParameter("@StartIdeaRowVersionId", SqlDbType.Binary, 8)
                    {
                        Value = Batch.Instance().IdeaRowVersionControl
                    },
                    new SqlParameter("@EndIdeaRowVersionId", SqlDbType.Binary, 8)
                    {
                        Value = Batch.Instance().MaxRowVersionControl
                    },
                    new SqlParameter("@StartIdeationRowVersionId", SqlDbType.Binary, 8)
                    {
                        Value = Batch.Instance().IdeationRowVersionControl
                    },
                    new SqlParameter("@EndIdeationRowVersionId", SqlDbType.Binary, 8)
                    {
                        Value = Batch.Instance().MaxRowVersionControl
                    }
                };
            }
        }
        #endregion

        public StageIdeaCommentsTask() : base(new SqlDataProvider()) { }

        public StageIdeaCommentsTask(SqlDataProvider dataProvider) : base(dataProvider) { }

        protected override string DestinationTable
        {
            get { return "StagingIdeaComments"; }
        }

        protected override string[] KeyColumns
        {
            // ContentId is the comment's own CommentId, so each comment occupies one staging row.
            get { return new[] { "ContentId" }; }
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
    }
}
