/*
 * Removes article collection applications, and all reporting data tied to them, once they no
 * longer appear in the staged article collection reference data. The overrides hand DeleteTask a
 * staging table name, its key column and two named queries. The populate query selects the keys of
 * the applications that have gone. The delete query then uses those keys to clear dependent fact
 * rows first, then content, article, search and application facts, and finally the DimApplication
 * rows.
 */
using System.Collections.Generic;

using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    /// <summary>
    /// Supplies table names and SQL to DeleteTask and holds no state of its own.
    /// </summary>
    public class StageDeleteApplicationArticleCollectionsTask : DeleteTask
    {
        /// <summary>
        /// Creates its own SqlDataProvider; the other constructor accepts one from the caller.
        /// </summary>
        public StageDeleteApplicationArticleCollectionsTask() : base(new SqlDataProvider())
        {
        }

        public StageDeleteApplicationArticleCollectionsTask(SqlDataProvider dataProvider) : base(dataProvider)
        {
        }

        /// <summary>
        /// Names StageDeleteContentArticleCollectionsTask as a dependency; a new array is returned
        /// on each read.
        /// </summary>
        public override IReadOnlyCollection<string> DependsOn => new [] { "StageDeleteContentArticleCollectionsTask" };

        /// <summary>
        /// This staging table must have an ApplicationKey column. Inside each EXISTS below, the
        /// unqualified ApplicationKey binds to this table only because it has that column; without
        /// it, the name would bind to the outer table and the subquery would match every row.
        /// </summary>
        protected override string DeleteTable => "StagingDelete_ApplicationArticleCollections";

        /// <summary>
        /// Its single key column is the same ApplicationKey that every delete statement matches on.
        /// </summary>
        protected override string[] DeleteTableKeyColumn => new[] {"ApplicationKey"};

        /// <summary>
        /// Query names are prefixed with the task Name, so both queries can be told apart by task,
        /// for example "&lt;Name&gt;-DeleteTablePopulateQuery".
        /// </summary>
        protected override Query DeleteTablePopulateQuery =>
            new Query($"{Name}-DeleteTablePopulateQuery", DeleteTablePopulateQuerySql);

        protected override Query DeleteQuery =>
            new Query($"{Name}-DeleteQuery", DeleteQuerySql);

        /// <summary>
        /// Order matters: content facts are found through FactContent.ApplicationKey, so they must
        /// be removed before FactContent itself, or the lookups would find nothing and leave
        /// orphaned rows. Likewise, the article summaries are joined through FactArticle before it
        /// is cleared, and DimApplication goes last. FactUserActivity is cleared twice, once for
        /// rows matching on PrimaryContentKey and once for rows matching on SecondaryContentKey.
        /// The IF EXISTS guard skips every statement when the staging table is empty.
        /// </summary>
        private string DeleteQuerySql =>
            $@"
            IF EXISTS (SELECT 1 FROM dbo.{DeleteTable})
            BEGIN
                DELETE cv
                FROM dbo.FactContentView cv 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContent c 
                              WHERE cv.ContentKey = c.ContentKey 
                                AND EXISTS (SELECT 1 
                                            FROM dbo.{DeleteTable} 
                                            WHERE c.ApplicationKey = ApplicationKey));

                DELETE ua
                FROM dbo.FactUserActivity ua 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContent c 
                              WHERE ua.PrimaryContentKey = c.ContentKey 
                                AND EXISTS (SELECT 1 
                                            FROM dbo.{DeleteTable} 
                                            WHERE c.ApplicationKey = ApplicationKey));

                DELETE ua
                FROM dbo.FactUserActivity ua 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContent c 
                              WHERE ua.SecondaryContentKey = c.ContentKey 
                                AND EXISTS (SELECT 1 
                                            FROM dbo.{DeleteTable} 
                                            WHERE c.ApplicationKey = ApplicationKey));

                DELETE r
                FROM dbo.FactRating r 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContent c 
                              WHERE r.ContentKey = c.ContentKey 
                                AND EXISTS (SELECT 1 
                                            FROM dbo.{DeleteTable} 
                                            WHERE c.ApplicationKey = ApplicationKey));

                DELETE v
                FROM dbo.FactVote v 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContent c 
                              WHERE v.ContentKey = c.ContentKey 
                                AND EXISTS (SELECT 1 
                                            FROM dbo.{DeleteTable} 
                                            WHERE c.ApplicationKey = ApplicationKey));

                DELETE ftr
                FROM dbo.FactForumThreadReply ftr 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContent c 
                              WHERE ftr.ContentKey = c.ContentKey 
                                AND EXISTS (SELECT 1 
                                            FROM dbo.{DeleteTable} 
                                            WHERE c.ApplicationKey = ApplicationKey));

                DELETE h
                FROM dbo.FactHelpfulness h
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContent c 
                              WHERE h.ContentKey = c.ContentKey 
                                AND EXISTS (SELECT 1 
                                            FROM dbo.{DeleteTable} 
                                            WHERE c.ApplicationKey = ApplicationKey));

                DELETE c
                FROM dbo.FactContent c
                WHERE EXISTS (SELECT 1 
                              FROM dbo.{DeleteTable} 
                              WHERE c.ApplicationKey = ApplicationKey);

                DELETE p
                FROM dbo.FactPermission p
                WHERE EXISTS (SELECT 1
                              FROM dbo.{DeleteTable}
                              WHERE p.ApplicationKey = ApplicationKey);

                DELETE f
                FROM dbo.FactArticleCollectionA f
                WHERE EXISTS (SELECT 1 
                                FROM dbo.{DeleteTable} 
                                WHERE f.ApplicationKey = ApplicationKey);

                DELETE f
                FROM dbo.FactArticleCollectionB f
                WHERE EXISTS (SELECT 1 
                                FROM dbo.{DeleteTable} 
                                WHERE f.ApplicationKey = ApplicationKey);

                
                DELETE f
                FROM dbo.FactArticleSummaryA f
                INNER JOIN dbo.FactArticle a ON f.ContentKey = a.ContentKey
                WHERE EXISTS (SELECT 1 
                                FROM dbo.{DeleteTable} 
                                WHERE a.ApplicationKey = ApplicationKey);

                DELETE f
                FROM dbo.FactArticleSummaryB f
                INNER JOIN dbo.FactArticle a ON f.ContentKey = a.ContentKey
                WHERE EXISTS (SELECT 1 
                                FROM dbo.{DeleteTable} 
                                WHERE a.ApplicationKey = ApplicationKey);

                DELETE f
                FROM dbo.FactArticle f
                WHERE EXISTS (SELECT 1 
                                FROM dbo.{DeleteTable} 
                                WHERE f.ApplicationKey = ApplicationKey);

				DELETE f
				FROM dbo.FactSearch f
				WHERE EXISTS (SELECT 1 
								FROM dbo.{DeleteTable} 
								WHERE f.ApplicationKey = ApplicationKey);

                DELETE t
				FROM dbo.FactTopSearchA t
				WHERE EXISTS (SELECT 1 
								FROM dbo.{DeleteTable} 
								WHERE t.ApplicationKey = ApplicationKey);

				DELETE t
				FROM dbo.FactTopSearchB t
				WHERE EXISTS (SELECT 1 
								FROM dbo.{DeleteTable} 
								WHERE t.ApplicationKey = ApplicationKey);

				DELETE t
				FROM dbo.FactSearchesWithNoResultsA t
				WHERE EXISTS (SELECT 1 
								FROM dbo.{DeleteTable} 
								WHERE t.ApplicationKey = ApplicationKey);

				DELETE t
				FROM dbo.FactSearchesWithNoResultsB t
				WHERE EXISTS (SELECT 1 
								FROM dbo.{DeleteTable} 
								WHERE t.ApplicationKey = ApplicationKey);

                DELETE a
                FROM dbo.FactApplication a
                WHERE EXISTS (SELECT 1 
                              FROM dbo.{DeleteTable} 
                              WHERE a.ApplicationKey = ApplicationKey);

                DELETE a
                FROM dbo.DimApplication a
                WHERE EXISTS (SELECT 1
                              FROM dbo.{DeleteTable}
                              WHERE a.ApplicationKey = ApplicationKey);
            END";

        /// <summary>
        /// A constant rather than an interpolated string, because it names its tables directly and
        /// needs no DeleteTable. It selects applications of one fixed ApplicationTypeId whose
        /// ApplicationId is absent from StagingReference_ArticleCollections. For example, an
        /// application of that type whose ApplicationId has no row there is selected for deletion.
        /// One that still has a row is kept, and so is any application of another type.
        /// </summary>
        private const string DeleteTablePopulateQuerySql = @"
            SELECT ApplicationKey
            FROM dbo.DimApplication a
            INNER JOIN dbo.DimApplicationType dat ON a.ApplicationTypeKey = dat.ApplicationTypeKey
            WHERE dat.ApplicationTypeId = '3EBF0D38-BB20-4BCA-BF65-88981D550E67'
                AND NOT EXISTS (SELECT 1
                                FROM dbo.StagingReference_ArticleCollections
                                WHERE a.ApplicationId = ApplicationId)";
    }
}
