/*
 * Configures a reset of the media gallery summary for the ResetFactSummaryTask base, supplying the
 * two tables FactMediaGalleryA and FactMediaGalleryB and the row-version and last-updated control
 * values.
 */
using System;
using System.Data.SqlClient;
using Serilog;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    /// <summary>
    /// Reset the [FactMediaGallery] tables of the CC reporting database
    /// </summary>
    public class ResetFactMediaGalleriesTask : ResetFactSummaryTask
    {
        public ResetFactMediaGalleriesTask() : base(new SqlDataProvider())
        {
        }

        public ResetFactMediaGalleriesTask(SqlDataProvider dataProvider)
            : base(dataProvider)
        {
        }

        protected override string TableA => "FactMediaGalleryA";

        protected override string TableB => "FactMediaGalleryB";

        /// <summary>
        /// Both controls are read from the Batch singleton on each access, not stored here.
        /// </summary>
        protected override byte[] RowVersionControl => Batch.Instance().MediaGalleryRowVersionControl;

        protected override DateTime LastUpdatedDateUtcControl => Batch.Instance().LastUpdatedDateUtcControl;
    }
}
