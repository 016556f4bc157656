/*
 * Stages the ContentId of every media gallery file that belongs to a gallery into
 * StagingReference_MediaGalleryFiles, keyed by ContentId. No row-version range is applied, so each
 * run reads the full set.
 */
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageReferenceMediaGalleryFilesTask : StageTask
    {
        /// <summary>
        /// Files whose FileGalleryId matches no gallery are dropped by the INNER JOIN. READ
        /// UNCOMMITTED lets the read go ahead without waiting on locks.
        /// </summary>
        private const string PopulateQuerySql = @"
            SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED

            SELECT  ff.ContentId
            FROM dbo.te_FileGallery_Files ff
            INNER JOIN dbo.te_FileGallery_FileGalleries f ON ff.FileGalleryId = f.FileGalleryId";

        public StageReferenceMediaGalleryFilesTask() : base(new SqlDataProvider())
        {
        }

        public StageReferenceMediaGalleryFilesTask(SqlDataProvider dataProvider) : base(dataProvider)
        {
        }

        protected override string DestinationTable
        {
            get { return "StagingReference_MediaGalleryFiles"; }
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
            get { return ReportingETLConfiguration.SourceConnectionString; }
        }

        protected override Query PopulateQuery
        {
            get { return new Query(Name + "-PopulateQuery", PopulateQuerySql); }
        }
    }
}
