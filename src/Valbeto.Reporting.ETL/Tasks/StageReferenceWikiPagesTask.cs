/*
 * Copies the ContentId of each wiki page that has a matching wiki from the source database into
 * StagingReference_WikiPages, keyed by ContentId, through the StageTask base. It takes no
 * row-version range, so each run reads the full set.
 */
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageReferenceWikiPagesTask : StageTask
    {
        #region Sql

        /// <summary>
        /// READ UNCOMMITTED lets this read run without waiting on source locks. The inner join
        /// drops pages whose WikiId has no wiki row.
        /// </summary>
        private const string PopulateQuerySql = @"
            SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED

            SELECT  wp.ContentID AS ContentId
            FROM dbo.cs_Wiki_Pages wp
            INNER JOIN dbo.cs_Wiki_Wikis w ON wp.WikiId = w.WikiId";
        #endregion

        public StageReferenceWikiPagesTask() : base(new SqlDataProvider())
        {
        }

        public StageReferenceWikiPagesTask(SqlDataProvider dataProvider) : base(dataProvider)
        {
        }

        protected override string DestinationTable => "StagingReference_WikiPages";
        protected override string[] KeyColumns => new[] { "ContentId" };

        protected override string TargetConnectionString => ReportingETLConfiguration.TargetConnectionString;

        protected override string SourceConnectionString => ReportingETLConfiguration.SourceConnectionString;

        protected override Query PopulateQuery => new Query($"{Name}-PopulateQuery", PopulateQuerySql);
    }
}
