/*
 * Finds articles that no longer appear in the source and removes them, together with their child
 * content, from the reporting tables. DeleteTablePopulateQuerySql lists the DimContent keys of one
 * fixed content type whose ContentId is absent from StagingReference_Articles, the table
 * StageReferenceArticlesTask fills. Those keys go into StagingDelete_Articles. DeleteQuerySql then
 * clears the fact rows for those keys and for content whose ParentContentKey is one of them, and
 * finally deletes the DimContent rows.
 */
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageDeleteContentArticlesTask : DeleteTask
    {
        /// <summary>
        /// The filter compares DimContentType.ContentTypeId, the type's id, not its key. An article
        /// is kept as long as its ContentId appears in StagingReference_Articles. If that table is
        /// empty, every DimContent row of this type is selected for deletion.
        /// </summary>
        private const string DeleteTablePopulateQuerySql = @"
            SELECT ContentKey
            FROM dbo.DimContent c
            INNER JOIN dbo.DimContentType ct ON c.ContentTypeKey = ct.ContentTypeKey
            WHERE ct.ContentTypeId = 'D6391DAB-5520-42D8-95A6-6E62D1C6394E'
                AND NOT EXISTS (SELECT 1
                                FROM dbo.StagingReference_Articles
                                WHERE c.ContentId = ContentId)";

        public StageDeleteContentArticlesTask() : base(new SqlDataProvider()) { }

        public StageDeleteContentArticlesTask(SqlDataProvider dataProvider) : base(dataProvider) { }

        /// <summary>
        /// StageReferenceArticlesTask is the task that fills StagingReference_Articles, which the
        /// populate query reads.
        /// </summary>
        public override System.Collections.Generic.IReadOnlyCollection<string> DependsOn => new[] { "StageReferenceArticlesTask" };
        /// <summary>
        /// DeleteQuerySql splices this same name into every statement, so the selected keys and the
        /// deletes always use one table.
        /// </summary>
        protected override string DeleteTable => "StagingDelete_Articles";
        protected override string[] DeleteTableKeyColumn => new[] { "ContentKey" };
        protected override Query DeleteTablePopulateQuery => new Query(Name + "-DeleteTablePopulateQuery", DeleteTablePopulateQuerySql);
        /// <summary>
        /// In the wrapped SQL, FactArticleSummaryA, FactArticleSummaryB and FactArticle are each
        /// cleared by a separate sp_executesql statement, and only for the deleted keys themselves,
        /// not for child content. FactContent and then DimContent come after all other fact tables.
        /// </summary>
        protected override Query DeleteQuery => new Query(Name + "-DeleteQuery", DeleteQuerySql);

        /// <summary>
        /// This is a property rather than a constant because it concatenates the DeleteTable name.
        /// The whole batch is skipped when that table is empty. Most tables get two passes: one for
        /// child content, found as DimContent rows whose ParentContentKey is a deleted key, and one
        /// for the deleted keys themselves. The DimContent deletes must stay last, because every
        /// child lookup above reads DimContent to find the children. If those rows were removed
        /// earlier, the child fact rows after that point would no longer be found and would remain.
        /// </summary>
        private string DeleteQuerySql => @"
            IF EXISTS (SELECT 1 FROM dbo." + DeleteTable + @")
            BEGIN
                DELETE cv
                FROM dbo.FactContentView cv 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.DimContent c
                              INNER JOIN dbo." + DeleteTable + @" d ON c.ParentContentKey = d.ContentKey
                              WHERE cv.ContentKey = c.ContentKey);

                DELETE cv
                FROM dbo.FactContentView cv 
                WHERE EXISTS (SELECT 1 
                              FROM dbo." + DeleteTable + @" 
                              WHERE cv.ContentKey = ContentKey);

                DELETE ua
                FROM dbo.FactUserActivity ua 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.DimContent c
                              INNER JOIN dbo." + DeleteTable + @" d ON c.ParentContentKey = d.ContentKey
                              WHERE ua.PrimaryContentKey = c.ContentKey);

                DELETE ua
                FROM dbo.FactUserActivity ua 
                WHERE EXISTS (SELECT 1 
                              FROM dbo." + DeleteTable + @" 
                              WHERE ua.PrimaryContentKey = ContentKey);

                DELETE ua
                FROM dbo.FactUserActivity ua 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.DimContent c
                              INNER JOIN dbo." + DeleteTable + @" d ON c.ParentContentKey = d.ContentKey
                              WHERE ua.SecondaryContentKey = c.ContentKey);

                DELETE ua
                FROM dbo.FactUserActivity ua 
                WHERE EXISTS (SELECT 1 
                              FROM dbo." + DeleteTable + @" 
                              WHERE ua.SecondaryContentKey = ContentKey);

                DELETE r
                FROM dbo.FactRating r 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.DimContent c
                              INNER JOIN dbo." + DeleteTable + @" d ON c.ParentContentKey = d.ContentKey
                              WHERE r.ContentKey = c.ContentKey);

                DELETE r
                FROM dbo.FactRating r 
                WHERE EXISTS (SELECT 1 
                              FROM dbo." + DeleteTable + @" 
                              WHERE r.ContentKey = ContentKey);

                DELETE v
                FROM dbo.FactVote v 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.DimContent c
                              INNER JOIN dbo." + DeleteTable + @" d ON c.ParentContentKey = d.ContentKey
                              WHERE v.ContentKey = c.ContentKey);

                DELETE v
                FROM dbo.FactVote v 
                WHERE EXISTS (SELECT 1 
                              FROM dbo." + DeleteTable + @" 
                              WHERE v.ContentKey = ContentKey);

                DELETE h
                FROM dbo.FactHelpfulness h
                WHERE EXISTS (SELECT 1 
                              FROM dbo." + DeleteTable + @" 
                              WHERE h.ContentKey = ContentKey);

                DELETE h
                FROM dbo.FactHelpfulness h 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.DimContent c
                              INNER JOIN dbo." + DeleteTable + @" d ON c.ParentContentKey = d.ContentKey
                              WHERE h.ContentKey = c.ContentKey);

                DELETE ftr
                FROM dbo.FactForumThreadReply ftr 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.DimContent c
                              INNER JOIN dbo." + DeleteTable + @" d ON c.ParentContentKey = d.ContentKey
                              WHERE ftr.ContentKey = c.ContentKey);

                DELETE ftr
                FROM dbo.FactForumThreadReply ftr 
                WHERE EXISTS (SELECT 1 
                              FROM dbo." + DeleteTable + @" 
                              WHERE ftr.ContentKey = ContentKey);

                EXEC sp_executesql N'
                        DELETE f
                        FROM dbo.FactArticleSummaryA f
                        WHERE EXISTS (SELECT 1 
                                      FROM dbo." + DeleteTable + @" 
                                      WHERE f.ContentKey = ContentKey);'

                EXEC sp_executesql N'
                        DELETE f
                        FROM dbo.FactArticleSummaryB f
                        WHERE EXISTS (SELECT 1 
                                      FROM dbo." + DeleteTable + @" 
                                      WHERE f.ContentKey = ContentKey);'

                EXEC sp_executesql N'
                        DELETE f
                        FROM dbo.FactArticle f
                        WHERE EXISTS (SELECT 1 
                                      FROM dbo." + DeleteTable + @" 
                                      WHERE f.ContentKey = ContentKey);'

                DELETE fc
                FROM dbo.FactContent fc
                WHERE EXISTS (SELECT 1 
                              FROM dbo.DimContent c
                              INNER JOIN dbo." + DeleteTable + @" d ON c.ParentContentKey = d.ContentKey
                              WHERE fc.ContentKey = c.ContentKey);

                DELETE c
                FROM dbo.FactContent c
                WHERE EXISTS (SELECT 1 
                              FROM dbo." + DeleteTable + @" 
                              WHERE c.ContentKey = ContentKey);

                DELETE child
                FROM dbo.DimContent child
                WHERE EXISTS (SELECT 1 
                              FROM dbo.DimContent c
                              INNER JOIN dbo." + DeleteTable + @" d ON c.ParentContentKey = d.ContentKey
                              WHERE child.ContentKey = c.ContentKey);

                DELETE c
                FROM dbo.DimContent c
                WHERE EXISTS (SELECT 1
                              FROM dbo." + DeleteTable + @"
                              WHERE c.ContentKey = ContentKey);;
            END";
    }
}
