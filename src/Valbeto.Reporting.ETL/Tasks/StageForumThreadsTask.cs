/*
 * Copies forum threads changed since the last run from the source database into
 * StagingForumThreads, keyed by ContentId. A thread is picked up when its own row version, or its
 * forum's row version, falls between the batch's stored start value and MaxRowVersionControl.
 * Editing a forum therefore restages all of its threads. GetMaxControlValuesQuery then reports the
 * highest staged row version under the name ForumThreadMaxRowVersionControl.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageForumThreadsTask : StageTask
    {
        /// <summary>
        /// READ UNCOMMITTED lets the read go ahead without waiting on source locks, at the cost of
        /// possibly seeing uncommitted rows. The Status checks run in order. A visible reply with
        /// bit 64 set in PostStatus gives Answered, ahead of bit 128's Has Suggested Answer. Any
        /// other ThreadType 1 thread is Unanswered. A hidden ThreadType 0 thread is InActive.
        /// Anything else, including a hidden thread of another type, is Active. IsApproved is the
        /// inverse of IsHidden.
        /// </summary>
        private const string PopulateQuerySql = @"
            SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED

            SELECT  ft.ContentId AS ContentId,
                    f.[Name] AS [Name],
                    ft.[Subject],
                    CAST('46448885-D0E6-4133-BBFB-F0CD7B0FD6F7' AS UNIQUEIDENTIFIER) AS ContentTypeId,
                    CASE ft.ThreadType WHEN 1 THEN 'Question' ELSE 'Discussion' END AS ContentSubType,
                    ft.DateCreatedUtc AS CreatedDateUtc,
                    CAST(CASE ft.IsHidden WHEN 0 THEN 1 ELSE 0 END AS BIT) AS IsApproved,
                    f.IsActive AS IsActive,
                    CASE  
                        WHEN ft.ThreadType = 1 AND EXISTS (SELECT 1 FROM dbo.te_Forum_ThreadReplies ftr WHERE ft.ThreadId = ftr.ThreadId AND (PostStatus & 64) = 64 AND IsHidden = 0) THEN 'Answered'
                        WHEN ft.ThreadType = 1 AND EXISTS (SELECT 1 FROM dbo.te_Forum_ThreadReplies ftr WHERE ft.ThreadId = ftr.ThreadId AND (PostStatus & 128) = 128 AND IsHidden = 0) THEN 'Has Suggested Answer'
                        WHEN ft.ThreadType = 1 THEN 'Unanswered'
                        WHEN ft.ThreadType = 0 AND ft.IsHidden = 1 THEN 'InActive'
                    ELSE 'Active' END AS [Status],
                    CAST(ISNULL(u.MembershipID, '00000000-0000-0000-0000-000000000000') AS UNIQUEIDENTIFIER) AS CreatedUserId,
                    g.NodeId AS ContainerId,
                    f.NodeId AS ApplicationId,
                    ft.RowVersionId
            FROM dbo.te_Forum_Threads ft
            INNER JOIN dbo.te_Forum_Forums f ON ft.ForumId = f.ForumId
            INNER JOIN dbo.cs_Groups g ON f.GroupId = g.GroupID
            LEFT OUTER JOIN dbo.cs_Users u ON ft.UserId = u.UserID
            WHERE (ft.RowVersionId >= @StartForumThreadRowVersionId AND ft.RowVersionId <= @EndForumThreadRowVersionId)
                OR (f.RowVersionId >= @StartForumRowVersionId AND f.RowVersionId <= @EndForumRowVersionId)";

        /// <summary>
        /// CONVERT style 1 renders the binary maximum as a 0x-prefixed hex string. On an empty
        /// table MAX returns NULL, so ControlValue is NULL.
        /// </summary>
        private const string GetMaxControlValuesQuerySql = @"
            SELECT 'ForumThreadMaxRowVersionControl' AS ControlName,
                    CONVERT(NVARCHAR(50), MAX(RowVersionId), 1) AS ControlValue
            FROM dbo.StagingForumThreads";

        public StageForumThreadsTask() : base(new SqlDataProvider())
        {
        }

        public StageForumThreadsTask(SqlDataProvider dataProvider) : base(dataProvider)
        {
        }

        protected override string DestinationTable
        {
            get { return "StagingForumThreads"; }
        }

        protected override string[] KeyColumns
        {
            // ContentId identifies a staged row, and the DimContent forum thread task matches on
            // it.
            get { return new[] { "ContentId" }; }
        }

        protected override string TargetConnectionString
        {
            get { return ReportingETLConfiguration.TargetConnectionString; }
        }

        protected override string SourceConnectionString
        {
            // Reads from the source database while the rows are written through the target
            // connection.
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
        /// Binary length 8 matches the size of a SQL Server rowversion. A new list is built on
        /// every access, so no SqlParameter ends up in two command collections, which SqlClient
        /// rejects. Batch.Instance() is read each time, so the values reflect the batch state when
        /// the query is built. Both end bounds share MaxRowVersionControl, so the thread range and
        /// the forum range close at the same point.
        /// </summary>
        private static List<SqlParameter> Parameters
        {
            get
            {
                return new List<SqlParameter>
                    {
                        new SqlParameter("@StartForumThreadRowVersionId", SqlDbType.Binary, 8) 
                        {
                            Value = Batch.Instance().ForumThreadRowVersionControl
                        },
                        new SqlParameter("@EndForumThreadRowVersionId", SqlDbType.Binary, 8)
                        {
                            Value = Batch.Instance().MaxRowVersionControl
                        },
                        new SqlParameter("@StartForumRowVersionId", SqlDbType.Binary, 8)
                        {
                            Value = Batch.Instance().ForumRowVersionControl
                        },
                        new SqlParameter("@EndForumRowVersionId", SqlDbType.Binary, 8)
                        {
                            Value = Batch.Instance().MaxRowVersionControl
                        },
                    };
            }
        }
    }
}
