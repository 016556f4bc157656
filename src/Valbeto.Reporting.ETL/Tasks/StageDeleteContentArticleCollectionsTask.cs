/*
 * Removes the DimContent rows of article collections, and the fact rows keyed to them, when the
 * collection no longer appears in StagingReference_ArticleCollections. The populate SQL gathers
 * ContentKeys into StagingDelete_ContentArticleCollections. The delete SQL then removes matching
 * rows from each fact table, then from FactContent, and last from DimContent.
 */
using System.Collections.Generic;

using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageDeleteContentArticleCollectionsTask : DeleteTask
    {
        /// <summary>
        /// Content of the fixed collection type is kept only when a reference row has an
        /// ApplicationId equal to its ContentId, the same pairing the other collection queries use;
        /// an empty reference table selects all such content.
        /// </summary>
        private const string DeleteTablePopulateQuerySql = @"
            SELECT ContentKey
            FROM dbo.DimContent c
            INNER JOIN dbo.DimContentType ct ON c.ContentTypeKey = ct.ContentTypeKey
            WHERE ct.ContentTypeId = '3EBF0D38-BB20-4BCA-BF65-88981D550E67'
                AND NOT EXISTS (SELECT 1
                                FROM dbo.StagingReference_ArticleCollections
                                WHERE c.ContentId = ApplicationId)";

        public StageDeleteContentArticleCollectionsTask() : base(new SqlDataProvider())
        {
        }

        public StageDeleteContentArticleCollectionsTask(SqlDataProvider dataProvider) : base(dataProvider)
        {
        }

        /// <summary>
        /// Runs after StageReferenceArticleCollectionsTask, whose reference table decides which
        /// collection content is kept.
        /// </summary>
        public override IReadOnlyCollection<string> DependsOn => new [] { "StageReferenceArticleCollectionsTask" };

        protected override string DeleteTable => "StagingDelete_ContentArticleCollections";

        protected override string[] DeleteTableKeyColumn => new [] { "ContentKey" };

        protected override Query DeleteTablePopulateQuery =>
            new Query($"{Name}-DeleteTablePopulateQuery", DeleteTablePopulateQuerySql);

        protected override Query DeleteQuery =>
            new Query($"{Name}-DeleteQuery", DeleteQuerySql);

        /// <summary>
        /// Skipped entirely when the delete table is empty. Each fact DELETE compares ContentKey
        /// directly with the delete table, so the order among them does not change which rows go;
        /// FactContent and then DimContent come last, after the rows keyed to them.
        /// FactUserActivity is cleared twice, once for each of its two content key columns.
        /// </summary>
        private string DeleteQuerySql =>
            $@"
            IF EXISTS (SELECT 1 FROM dbo.{DeleteTable})
            BEGIN
                DELETE cv
                FROM dbo.FactContentView cv 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.{DeleteTable} 
                              WHERE cv.ContentKey = ContentKey);

                DELETE ua
                FROM dbo.FactUserActivity ua 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.{DeleteTable} 
                              WHERE ua.PrimaryContentKey = ContentKey);

                DELETE ua
                FROM dbo.FactUserActivity ua 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.{DeleteTable} 
                              WHERE ua.SecondaryContentKey = ContentKey);

                DELETE r
                FROM dbo.FactRating r 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.{DeleteTable} 
                              WHERE r.ContentKey = ContentKey);

                DELETE v
                FROM dbo.FactVote v 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.{DeleteTable} 
                              WHERE v.ContentKey = ContentKey);

                DELETE h
                FROM dbo.FactHelpfulness h 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.{DeleteTable} 
                              WHERE h.ContentKey = ContentKey);

                DELETE ftr
                FROM dbo.FactForumThreadReply ftr 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.{DeleteTable} 
                              WHERE ftr.ContentKey = ContentKey);

                DELETE f
                FROM dbo.FactArticle f
                WHERE EXISTS (SELECT 1 
                                FROM dbo.{DeleteTable} 
                                WHERE f.ContentKey = ContentKey);
                
                DELETE f
                FROM dbo.FactArticleSummaryA f
                WHERE EXISTS (SELECT 1 
                                FROM dbo.{DeleteTable} 
                                WHERE f.ContentKey = ContentKey);

                DELETE f
                FROM dbo.FactArticleSummaryB f
                WHERE EXISTS (SELECT 1 
                                FROM dbo.{DeleteTable} 
                                WHERE f.ContentKey = ContentKey);

                DELETE c
                FROM dbo.FactContent c
                WHERE EXISTS (SELECT 1 
                              FROM dbo.{DeleteTable} 
                              WHERE c.ContentKey = ContentKey);

                DELETE c
                FROM dbo.DimContent c
                WHERE EXISTS (SELECT 1
                              FROM dbo.{DeleteTable}
                              WHERE c.ContentKey = ContentKey);
            END";
    }
}
