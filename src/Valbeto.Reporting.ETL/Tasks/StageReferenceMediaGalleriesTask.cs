/*
 * Copies the NodeId of every row in te_FileGallery_FileGalleries from the source database into
 * StagingReference_MediaGalleries as ApplicationId, reading under READ UNCOMMITTED with no filter.
 */
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageReferenceMediaGalleriesTask : StageTask
    {
        private const string PopulateQuerySql =
            @"
            SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED

            SELECT  NodeId AS ApplicationId
            FROM dbo.te_FileGallery_FileGalleries";

        public StageReferenceMediaGalleriesTask() : base(new SqlDataProvider())
        {
        }

        public StageReferenceMediaGalleriesTask(SqlDataProvider dataProvider) : base(dataProvider)
        {
        }

        protected override string DestinationTable => "StagingReference_MediaGalleries";
        /// <summary>
        /// ApplicationId is the only key column, matching the single column the query returns.
        /// </summary>
        protected override string[] KeyColumns => new[] { "ApplicationId" };
        protected override string TargetConnectionString => ReportingETLConfiguration.TargetConnectionString;
        protected override string SourceConnectionString => ReportingETLConfiguration.SourceConnectionString;
        protected override Query PopulateQuery => new Query(Name + "-PopulateQuery", PopulateQuerySql);
    }
}
