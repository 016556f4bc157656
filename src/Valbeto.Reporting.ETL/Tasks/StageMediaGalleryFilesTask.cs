/*
 * Copies media gallery files changed since the last run from the source database into
 * StagingMediaGalleryFiles, keyed by ContentId. A file is selected when its own row version, or
 * its gallery's row version, lies between the batch start value for that table and
 * MaxRowVersionControl. A gallery change therefore restages every file in it.
 * GetMaxControlValuesQuery reports the highest staged row version as
 * MediaGalleryFileMaxRowVersionControl.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageMediaGalleryFilesTask : StageTask
    {
        /// <summary>
        /// IsApproved requires the file to be both visible and approved, while Status looks at
        /// IsApproved alone. For example, a hidden but approved file is staged with IsApproved 0
        /// and Status Active. No ContentSubType column is produced. A file with no matching
        /// cs_Users row gets the all-zero GUID as CreatedUserId. READ UNCOMMITTED avoids waiting on
        /// source locks.
        /// </summary>
        private const string PopulateQuerySql = @"
            SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED

            SELECT  ff.ContentId AS ContentId,
                    f.[Name] AS [Name],
                    ff.[Subject],
                    CAST('08CA0DA0-E017-4A80-9832-476C74D4F174' AS UNIQUEIDENTIFIER) AS ContentTypeId,
                    ff.DateCreatedUtc AS CreatedDateUtc,
                    CAST(CASE WHEN ff.IsHidden = 0 AND ff.IsApproved = 1 THEN 1 ELSE 0 END AS BIT) AS IsApproved,
                    f.IsActive AS IsActive,
                    CASE ff.IsApproved WHEN 1 THEN 'Active' ELSE 'InActive' END AS [Status],
                    CAST(ISNULL(u.MembershipID, '00000000-0000-0000-0000-000000000000') AS UNIQUEIDENTIFIER) AS CreatedUserId,
                    g.NodeId AS ContainerId,
                    f.NodeId AS ApplicationId,
                    ff.RowVersionId
            FROM dbo.te_FileGallery_Files ff
            INNER JOIN dbo.te_FileGallery_FileGalleries f ON ff.FileGalleryId = f.FileGalleryId
            INNER JOIN dbo.cs_Groups g ON f.GroupId = g.GroupID
            LEFT OUTER JOIN dbo.cs_Users u ON ff.UserId = u.UserID
            WHERE (ff.RowVersionId >= @StartMediaGalleryFileRowVersionId AND ff.RowVersionId <= @EndMediaGalleryFileRowVersionId)
                OR (f.RowVersionId >= @StartMediaGalleryRowVersionId AND f.RowVersionId <= @EndMediaGalleryRowVersionId)";

        /// <summary>
        /// On an empty table MAX is NULL, and so is ControlValue. Otherwise style 1 gives a
        /// 0x-prefixed hex string.
        /// </summary>
        private const string GetMaxControlValuesQuerySql = @"
            SELECT 'MediaGalleryFileMaxRowVersionControl' AS ControlName,
                    CONVERT(NVARCHAR(50), MAX(RowVersionId), 1) AS ControlValue
            FROM dbo.StagingMediaGalleryFiles";

        public StageMediaGalleryFilesTask() : base(new SqlDataProvider())
        {
        }

        public StageMediaGalleryFilesTask(SqlDataProvider dataProvider) : base(dataProvider)
        {
        }

        protected override string DestinationTable
        {
            get { return "StagingMediaGalleryFiles"; }
        }

        protected override string[] KeyColumns
        {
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
        /// Each access builds fresh parameters from the current Batch.Instance() values, and length
        /// 8 matches a rowversion. The file range and the gallery range have separate start values
        /// but share MaxRowVersionControl as their end.
        /// </summary>
        private static List<SqlParameter> Parameters
        {
            get
            {
                return new List<SqlParameter>
                    {
                        new SqlParameter("@StartMediaGalleryFileRowVersionId", SqlDbType.Binary, 8) 
                        {
                            Value = Batch.Instance().MediaGalleryFileRowVersionControl
                        },
                        new SqlParameter("@EndMediaGalleryFileRowVersionId", SqlDbType.Binary, 8)
                        {
                            Value = Batch.Instance().MaxRowVersionControl
                        },
                        new SqlParameter("@StartMediaGalleryRowVersionId", SqlDbType.Binary, 8)
                        {
                            Value = Batch.Instance().MediaGalleryRowVersionControl
                        },
                        new SqlParameter("@EndMediaGalleryRowVersionId", SqlDbType.Binary, 8)
                        {
                            Value = Batch.Instance().MaxRowVersionControl
                        },
                    };
            }
        }
    }
}
