/*
 * Reads from the source database the ids of articles that are still live and writes them to
 * StagingReference_Articles, keyed by ContentId, where StageDeleteContentArticlesTask compares
 * DimContent against them.
 */
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageReferenceArticlesTask : StageTask
    {
        /// <summary>
        /// READ UNCOMMITTED lets these reads see uncommitted source rows. An article counts only if
        /// it and its collection are not deleted, the collection's group exists, and at least one
        /// of its versions is published.
        /// </summary>
        private const string PopulateQuerySql = @"
            SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED

            SELECT  a.ArticleId AS ContentId
            FROM dbo.te_Article a 
            INNER JOIN dbo.te_Article_Collection c ON a.CollectionId = c.CollectionId
            INNER JOIN dbo.cs_Groups g ON c.GroupId = g.GroupID
            WHERE a.IsDeleted = 0
                AND c.IsDeleted = 0
                AND EXISTS (SELECT 1 FROM dbo.te_Article_Version av WHERE a.ArticleId = av.ArticleId AND av.IsPublished = 1)";

        public StageReferenceArticlesTask() : base(new SqlDataProvider()) { }

        public StageReferenceArticlesTask(SqlDataProvider dataProvider) : base(dataProvider) { }

        protected override string DestinationTable => "StagingReference_Articles";
        protected override string[] KeyColumns => new[] { "ContentId" };
        protected override string TargetConnectionString => ReportingETLConfiguration.TargetConnectionString;
        protected override string SourceConnectionString => ReportingETLConfiguration.SourceConnectionString;
        protected override Query PopulateQuery => new Query(Name + "-PopulateQuery", PopulateQuerySql);

    }
}
