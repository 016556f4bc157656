/*
 * Removes forum applications that are no longer present in the source. DeleteTablePopulateQuerySql
 * picks the ApplicationKeys of forum-type applications missing from StagingReference_Forums.
 * DeleteTable and DeleteTableKeyColumn name where DeleteTask keeps those keys. DeleteQuerySql then
 * deletes every fact and dimension row tied to them, dependants first. DependsOn makes this task
 * run after StageDeleteContentForumsTask, which removes forum content rows using the same
 * reference table.
 */
namespace Valbeto.ReportingETL.Tasks
{
    /// <summary>
    /// Works by ApplicationKey rather than ContentKey, so its deletes reach every FactContent row
    /// belonging to a removed forum, not only the forum's own content row.
    /// </summary>
    public class StageDeleteApplicationForumsTask: DeleteTask
    {
        /// <summary>
        /// Selects applications whose type id equals the literal also used by the content-forum
        /// query. An application is kept only while its ApplicationId appears in
        /// StagingReference_Forums, so an empty reference table selects every forum application for
        /// deletion.
        /// </summary>
        private const string DeleteTablePopulateQuerySql = @"
            SELECT ApplicationKey
            FROM dbo.DimApplication a
            INNER JOIN dbo.DimApplicationType dat ON a.ApplicationTypeKey = dat.ApplicationTypeKey
            WHERE dat.ApplicationTypeId = '48F9BAD6-9756-4845-AB98-382808C7BCED'
                AND NOT EXISTS (SELECT 1
                                FROM dbo.StagingReference_Forums
                                WHERE a.ApplicationId = ApplicationId)";

        /// <summary>
        /// Creates its own SqlDataProvider.
        /// </summary>
        public StageDeleteApplicationForumsTask()
            : base(new Data.SqlDataProvider())
        {
        }

        /// <summary>
        /// Uses the given provider instead of creating one.
        /// </summary>
        public StageDeleteApplicationForumsTask(Data.SqlDataProvider dataProvider)
            : base(dataProvider)
        {
        }

        /// <inheritdoc />
        public override System.Collections.Generic.IReadOnlyCollection<string> DependsOn => new string[] { "StageDeleteContentForumsTask" };

        /// <inheritdoc />
        protected override string DeleteTable => "StagingDelete_ApplicationForums";

        /// <inheritdoc />
        protected override string[] DeleteTableKeyColumn => new string[] { "ApplicationKey" };

        /// <inheritdoc />
        protected override Data.Query DeleteTablePopulateQuery => new Data.Query($"{Name}-DeleteTablePopulateQuery", DeleteTablePopulateQuerySql);

        /// <inheritdoc />
        protected override Data.Query DeleteQuery => new Data.Query($"{Name}-DeleteQuery", DeleteQuerySql);

        /// <summary>
        /// Rebuilt on each read so that DeleteTable is substituted, and the IF EXISTS guard skips
        /// everything when no keys were staged. Views, user activity under either content key,
        /// ratings, votes, replies and threads are found through FactContent's ApplicationKey, so
        /// they must go before FactContent or their lookups would match nothing. Threads are then
        /// removed again by their own ApplicationKey, catching rows with no FactContent match.
        /// Tables keyed directly by ApplicationKey follow, and DimApplication goes last, after
        /// every fact row that carries its key.
        /// </summary>
        private string DeleteQuerySql => $@"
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

                DELETE ft
                FROM dbo.FactForumThreadA ft 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContent c 
                              WHERE ft.ContentKey = c.ContentKey 
                                AND EXISTS (SELECT 1 
                                            FROM dbo.{DeleteTable} 
                                            WHERE c.ApplicationKey = ApplicationKey));

                DELETE ft
                FROM dbo.FactForumThreadB ft 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContent c 
                              WHERE ft.ContentKey = c.ContentKey 
                                AND EXISTS (SELECT 1 
                                            FROM dbo.{DeleteTable} 
                                            WHERE c.ApplicationKey = ApplicationKey));

                DELETE ft
                FROM dbo.FactForumThreadA ft 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.{DeleteTable} 
                              WHERE ft.ApplicationKey = ApplicationKey);

                DELETE ft
                FROM dbo.FactForumThreadB ft 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.{DeleteTable} 
                              WHERE ft.ApplicationKey = ApplicationKey);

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
                FROM dbo.FactForumA f
                WHERE EXISTS (SELECT 1 
                              FROM dbo.{DeleteTable} 
                              WHERE f.ApplicationKey = ApplicationKey);

                DELETE f
                FROM dbo.FactForumB f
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
    }
}
