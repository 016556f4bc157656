/*
 * Copies comments on media gallery files from the source database into
 * StagingMediaGalleryFileComments, one row per comment keyed by ContentId. A comment is picked up
 * when the comment itself, its file or its gallery has a row version between that object's stored
 * control and the batch's MaxRowVersionControl. After staging, GetMaxControlValuesQuery reports
 * the highest staged row version. FactContentMediaGalleryFileCommentsTask saves that value as the
 * next control.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageMediaGalleryFileCommentsTask : StageTask
    {
        /// <summary>
        /// The comment's own ID becomes ContentId and the file's ID becomes ParentContentId.
        /// IsApproved requires the comment to be unhidden and approved, and IsActive applies the
        /// same test to the file. Status reflects whether the file's content record is enabled. The
        /// name is 'Comment on ' plus the file subject. ContentSubType prefers the content type's
        /// internal name, then the application type's, then 'Unknown'. A missing user falls back to
        /// a fixed GUID, and both ends of each range are inclusive.
        /// </summary>
        private const string PopulateQuerySql = @"
            SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED

            SELECT  c.CommentId AS ContentId,
                    c.ContentId AS ParentContentId,
                    cc.ContentTypeId AS ParentContentTypeId,
                    'Comment on ' + ff.[Subject] AS [Name],
                    '' AS [Subject],
                    CAST('9262536B-49A3-4494-802F-04DFF10424ED' AS UNIQUEIDENTIFIER) AS ContentTypeId,
                    c.CreatedUtcDate AS CreatedDateUtc,
                    CAST(CASE WHEN c.IsHidden = 0 AND c.IsApproved = 1 THEN 1 ELSE 0 END AS BIT) AS IsApproved,
                    CAST(CASE WHEN ff.IsHidden = 0 AND ff.IsApproved = 1 THEN 1 ELSE 0 END AS BIT) AS IsActive,
                    CASE cc.IsEnabled WHEN 1 THEN 'Active' ELSE 'InActive' END AS [Status],
                    CAST(ISNULL(u.MembershipID, '00000000-0000-0000-0000-000000000000') AS UNIQUEIDENTIFIER) AS CreatedUserId,
                    g.NodeId AS ContainerId,
                    fg.NodeId AS ApplicationId,
                    COALESCE(ct.InternalName, cat.InternalName, 'Unknown') AS ContentSubType,
                    c.RowVersionId
            FROM dbo.te_Comment_Comments c
            INNER JOIN dbo.te_FileGallery_Files ff ON c.ContentId = ff.ContentId
            INNER JOIN dbo.te_FileGallery_FileGalleries fg ON ff.FileGalleryId = fg.FileGalleryId
            INNER JOIN dbo.cs_Groups g ON fg.GroupId = g.GroupID
            INNER JOIN dbo.te_Content_Contents cc ON ff.ContentId = cc.ContentId
            INNER JOIN dbo.te_Content_ContentTypes ct ON cc.ContentTypeId = ct.ContentTypeId
            INNER JOIN dbo.te_Content_Applications ca ON cc.ApplicationId = ca.ApplicationId
            INNER JOIN dbo.te_Content_ApplicationTypes cat ON ca.ApplicationTypeId = cat.ApplicationTypeId
            LEFT OUTER JOIN dbo.cs_Users u ON c.CreatedUserId = u.UserID
            WHERE (c.RowVersionId >= @StartCommentRowVersionId AND c.RowVersionId <= @EndCommentRowVersionId)
                OR (ff.RowVersionId >= @StartMediaGalleryFileRowVersionId AND ff.RowVersionId <= @EndMediaGalleryFileRowVersionId)
                OR (fg.RowVersionId >= @StartMediaGalleryRowVersionId AND fg.RowVersionId <= @EndMediaGalleryRowVersionId)";

        /// <summary>
        /// CONVERT style 1 renders the binary maximum as a '0x'-prefixed hex string. On an empty
        /// staging table, MAX returns NULL.
        /// </summary>
        private const string GetMaxControlValuesQuerySql = @"
            SELECT 'MediaGalleryFileCommentMaxRowVersionControl' AS ControlName,
                    CONVERT(NVARCHAR(50), MAX(RowVersionId), 1) AS ControlValue
            FROM dbo.StagingMediaGalleryFileComments";

        public StageMediaGalleryFileCommentsTask() : base(new SqlDataProvider())
        {
        }

        public StageMediaGalleryFileCommentsTask(SqlDataProvider dataProvider) : base(dataProvider)
        {
        }

        protected override string DestinationTable => "StagingMediaGalleryFileComments";

        protected override string[] KeyColumns => new[] { "ContentId" };

        protected override string TargetConnectionString => ReportingETLConfiguration.TargetConnectionString;

        protected override string SourceConnectionString => ReportingETLConfiguration.SourceConnectionString;

        protected override Query PopulateQuery => new Query($"{Name}-PopulateQuery", PopulateQuerySql, Parameters);

        protected override Query GetMaxControlValuesQuery => new Query($"{Name}-GetMaxControlValuesQuery", GetMaxControlValuesQuerySql);

        /// <summary>
        /// Each range runs from its start control to MaxRowVersionControl and is sent as 8-byte
        /// binary to match SQL Server rowversion. The list is rebuilt on each read, so
        /// Batch.Instance() is consulted every time.
        /// </summary>
        private static List<SqlParameter> Parameters => new List<SqlParameter>
        {
            new SqlParameter("@StartCommentRowVersionId", SqlDbType.Binary, 8) {Value = Batch.Instance().MediaGalleryFileCommentRowVersionControl},
            new SqlParameter("@EndCommentRowVersionId", SqlDbType.Binary, 8) {Value = Batch.Instance().MaxRowVersionControl},
            new SqlParameter("@StartMediaGalleryFileRowVersionId", SqlDbType.Binary, 8) {Value = Batch.Instance().MediaGalleryFileRowVersionControl},
            new SqlParameter("@EndMediaGalleryFileRowVersionId", SqlDbType.Binary, 8) {Value = Batch.Instance().MaxRowVersionControl},
            new SqlParameter("@StartMediaGalleryRowVersionId", SqlDbType.Binary, 8) {Value = Batch.Instance().MediaGalleryRowVersionControl},
            new SqlParameter("@EndMediaGalleryRowVersionId", SqlDbType.Binary, 8) {Value = Batch.Instance().MaxRowVersionControl}
        };
    }
}
