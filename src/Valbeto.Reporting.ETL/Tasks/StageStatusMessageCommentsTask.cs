/*
 * Extracts comments on status-message stories from the source database into
 * StagingStatusMessageComments, keyed by ContentId. Only rows inside the row-version windows read
 * from the object Batch.Instance() returns are taken. The populate query builds each comment's
 * display name, approval and status flags, author membership id and subtype. It carries the
 * comment's RowVersionId so the max-control query can report the highest version staged. The
 * Parameters property binds the four window bounds each time the populate query is built.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageStatusMessageCommentsTask : StageTask
    {
        /// <summary>
        /// A comment is picked up when its own RowVersionId or its story's falls in the matching
        /// inclusive window, so a story change re-stages all that story's comments. The filter uses
        /// the content type id that StageStatusMessagesTask stamps on status messages.
        /// ParentContentTypeId carries the story's type, which the differences task pairs with
        /// ContentTypeId to find the DimContentType row. The name uses the earliest actor's
        /// CommonName, then UserName, then 'member'. ContentSubType falls back from the content
        /// type's InternalName to the application type's, then to 'Unknown'.
        /// </summary>
        private const string PopulateQuerySql = @"
            SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED

            SELECT  c.CommentId AS ContentId,
                    c.ContentId AS ParentContentId,
                    cc.ContentTypeId AS ParentContentTypeId,
                    'Comment on message from ' +  (SELECT TOP 1 ISNULL(ISNULL(u.CommonName, u.UserName), 'member')
                                                     FROM dbo.te_ActivityStream_StoryActors sa 
                                                     LEFT OUTER JOIN dbo.cs_Users u ON sa.UserId = u.UserID
                                                     WHERE sa.StoryId = s.StoryId
                                                     ORDER BY sa.CreatedUtcDate ASC) AS [Name],
                    '' AS [Subject],
                    CAST('9262536B-49A3-4494-802F-04DFF10424ED' AS UNIQUEIDENTIFIER) AS ContentTypeId,
                    c.CreatedUtcDate AS CreatedDateUtc,
                    CAST(CASE WHEN c.IsHidden = 0 AND c.IsApproved = 1 THEN 1 ELSE 0 END AS BIT) AS IsApproved,
                    CAST(CASE WHEN s.IsHidden = 0 THEN 1 ELSE 0 END AS BIT) AS IsActive,
                    CASE cc.IsEnabled WHEN 1 THEN 'Active' ELSE 'InActive' END AS [Status],
                    CAST(ISNULL(u.MembershipID, '00000000-0000-0000-0000-000000000000') AS UNIQUEIDENTIFIER) AS CreatedUserId,
                    ca.ContainerId AS ContainerId,
                    ca.ApplicationId AS ApplicationId,
                    COALESCE(ct.InternalName, cat.InternalName, 'Unknown') AS ContentSubType,
                    c.RowVersionId
            FROM dbo.te_Comment_Comments c
            INNER JOIN dbo.te_ActivityStream_Stories s ON c.ContentId = s.ContentId
            INNER JOIN dbo.te_Content_Contents cc ON s.ContentId = cc.ContentId
            INNER JOIN dbo.te_Content_ContentTypes ct ON cc.ContentTypeId = ct.ContentTypeId
            INNER JOIN dbo.te_Content_Applications ca ON cc.ApplicationId = ca.ApplicationId
            INNER JOIN dbo.te_Content_ApplicationTypes cat ON ca.ApplicationTypeId = cat.ApplicationTypeId
            LEFT OUTER JOIN dbo.cs_Users u ON c.CreatedUserId = u.UserID
            WHERE cc.ContentTypeId = '56F1A3EC-14BB-45C6-949F-EE7776D68C78'
                AND ((c.RowVersionId >= @StartCommentRowVersionId AND c.RowVersionId <= @EndCommentRowVersionId)
                OR (s.RowVersionId >= @StartStatusMessageRowVersionId AND s.RowVersionId <= @EndStatusMessageRowVersionId))";

        /// <summary>
        /// Reports the highest staged RowVersionId under StatusMessageCommentMaxRowVersionControl
        /// as a 0x-prefixed hex string (CONVERT style 1). An empty table yields NULL.
        /// </summary>
        private const string GetMaxControlValuesQuerySql = @"
            SELECT 'StatusMessageCommentMaxRowVersionControl' AS ControlName,
                    CONVERT(NVARCHAR(50), MAX(RowVersionId), 1) AS ControlValue
            FROM dbo.StagingStatusMessageComments";

        public StageStatusMessageCommentsTask() : base(new SqlDataProvider())
        {
        }

        public StageStatusMessageCommentsTask(SqlDataProvider dataProvider) : base(dataProvider)
        {
        }

        protected override string DestinationTable
        {
            get
            {
                return "StagingStatusMessageComments";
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
                return new Query($"{Name}-GetMaxControlValuesQuery", GetMaxControlValuesQuerySql);
            }
        }

        /// <summary>
        /// Builds new SqlParameter objects on every read, since a SqlParameter can belong to only
        /// one parameter collection. Both windows end at MaxRowVersionControl but start at separate
        /// controls: StatusMessageCommentRowVersionControl for comments and
        /// StatusMessageRowVersionControl for stories. Binary(8) matches the eight-byte size of a
        /// SQL Server rowversion.
        /// </summary>
        private static List<SqlParameter> Parameters
        {
            get
            {
                return new List<SqlParameter>
                {
                    new SqlParameter("@StartCommentRowVersionId",SqlDbType.Binary, 8)
                    {
                        Value = Batch.Instance().StatusMessageCommentRowVersionControl
                    },
                    new SqlParameter("@EndCommentRowVersionId",SqlDbType.Binary, 8)
                    {
                        Value = Batch.Instance().MaxRowVersionControl
                    },
                    new SqlParameter("@StartStatusMessageRowVersionId",SqlDbType.Binary, 8)
                    {
                        Value = Batch.Instance().StatusMessageRowVersionControl
                    },
                    new SqlParameter("@EndStatusMessageRowVersionId",SqlDbType.Binary, 8)
                    {
                        Value = Batch.Instance().MaxRowVersionControl
                    }
                };
            }
        }
    }
}
