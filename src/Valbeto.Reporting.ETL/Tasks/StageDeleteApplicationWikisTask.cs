/*
 * Removes wiki applications that no longer appear in the source reference data, together with the
 * reporting rows tied to them. DeleteTablePopulateQuery yields the ApplicationKey of each
 * application whose type GUID equals the ApplicationTypeId used by FactWikisTask and whose
 * ApplicationId is absent from StagingReference_Wikis. DeleteQuery then runs one batch that clears
 * the dependent content-level facts, the FactContent rows, the application-keyed facts, and
 * finally FactApplication and DimApplication.
 */
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageDeleteApplicationWikisTask : DeleteTask
    {
        public StageDeleteApplicationWikisTask() : base(new SqlDataProvider()) { }

        public StageDeleteApplicationWikisTask(SqlDataProvider dataProvider) : base(dataProvider) { }

        /// <summary>
        /// Referenced by task name; this task is ordered after StageDeleteContentWikisTask.
        /// </summary>
        public override System.Collections.Generic.IReadOnlyCollection<string> DependsOn => new[] { 
            "StageDeleteContentWikisTask",
        };
        
        protected override string DeleteTable => "StagingDelete_ApplicationWikis";
        /// <summary>
        /// Every statement in DeleteQuerySql matches rows by this ApplicationKey column of the
        /// delete table.
        /// </summary>
        protected override string[] DeleteTableKeyColumn => new[] { "ApplicationKey" };

        protected override Query DeleteTablePopulateQuery => new Query($"{Name}-DeleteTablePopulateQuery", DeleteTablePopulateQuerySql);

        protected override Query DeleteQuery => new Query($"{Name}-DeleteQuery", DeleteQuerySql);

        /// <summary>
        /// An application is kept only while StagingReference_Wikis has a row with its
        /// ApplicationId. If that table is empty, every application of this type is selected for
        /// deletion.
        /// </summary>
        private const string DeleteTablePopulateQuerySql = @"
            SELECT ApplicationKey
            FROM dbo.DimApplication a
            INNER JOIN dbo.DimApplicationType dat ON a.ApplicationTypeKey = dat.ApplicationTypeKey
            WHERE dat.ApplicationTypeId = '393E7426-CE8B-4921-9949-0C0B60CB1F1E'
                AND NOT EXISTS (SELECT 1
                                FROM dbo.StagingReference_Wikis
                                WHERE a.ApplicationId = ApplicationId)";

        /// <summary>
        /// A property rather than a constant because it concatenates DeleteTable into every
        /// statement. The whole batch is skipped when the delete table is empty. The first six
        /// deletes find their rows through FactContent, so they must run before FactContent is
        /// cleared; moved after it, their EXISTS checks would match nothing and those rows would
        /// remain. FactUserActivity is cleared twice, by PrimaryContentKey and then by
        /// SecondaryContentKey. Both the A and B copies of the wiki, top-search and
        /// no-result-search tables are cleared, and DimApplication goes last.
        /// </summary>
        private string DeleteQuerySql => @"
            IF EXISTS (SELECT 1 FROM dbo." + DeleteTable + @")
            BEGIN
                DELETE cv
                FROM dbo.FactContentView cv 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContent c 
                              WHERE cv.ContentKey = c.ContentKey 
                                AND EXISTS (SELECT 1 
                                            FROM dbo." + DeleteTable + @" 
                                            WHERE c.ApplicationKey = ApplicationKey));

                DELETE ua
                FROM dbo.FactUserActivity ua 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContent c 
                              WHERE ua.PrimaryContentKey = c.ContentKey 
                                AND EXISTS (SELECT 1 
                                            FROM dbo." + DeleteTable + @" 
                                            WHERE c.ApplicationKey = ApplicationKey));

                DELETE ua
                FROM dbo.FactUserActivity ua 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContent c 
                              WHERE ua.SecondaryContentKey = c.ContentKey 
                                AND EXISTS (SELECT 1 
                                            FROM dbo." + DeleteTable + @" 
                                            WHERE c.ApplicationKey = ApplicationKey));

                DELETE r
                FROM dbo.FactRating r 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContent c 
                              WHERE r.ContentKey = c.ContentKey 
                                AND EXISTS (SELECT 1 
                                            FROM dbo." + DeleteTable + @" 
                                            WHERE c.ApplicationKey = ApplicationKey));

                DELETE v
                FROM dbo.FactVote v 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContent c 
                              WHERE v.ContentKey = c.ContentKey 
                                AND EXISTS (SELECT 1 
                                            FROM dbo." + DeleteTable + @" 
                                            WHERE c.ApplicationKey = ApplicationKey));

                DELETE ftr
                FROM dbo.FactForumThreadReply ftr 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContent c 
                              WHERE ftr.ContentKey = c.ContentKey 
                                AND EXISTS (SELECT 1 
                                            FROM dbo." + DeleteTable + @" 
                                            WHERE c.ApplicationKey = ApplicationKey));

                DELETE c
                FROM dbo.FactContent c
                WHERE EXISTS (SELECT 1 
                              FROM dbo." + DeleteTable + @" 
                              WHERE c.ApplicationKey = ApplicationKey);

                DELETE p
                FROM dbo.FactPermission p
                WHERE EXISTS (SELECT 1
                              FROM dbo." + DeleteTable + @"
                              WHERE p.ApplicationKey = ApplicationKey);

                DELETE f
                FROM dbo.FactWikiA f
                WHERE EXISTS (SELECT 1 
                              FROM dbo." + DeleteTable + @" 
                              WHERE f.ApplicationKey = ApplicationKey);

                DELETE f
                FROM dbo.FactWikiB f
                WHERE EXISTS (SELECT 1 
                              FROM dbo." + DeleteTable + @" 
                              WHERE f.ApplicationKey = ApplicationKey);

				DELETE f
				FROM dbo.FactSearch f
				WHERE EXISTS (SELECT 1 
								FROM dbo." + DeleteTable + @" 
								WHERE f.ApplicationKey = ApplicationKey);

				DELETE t
				FROM dbo.FactTopSearchA t
				WHERE EXISTS (SELECT 1 
								FROM dbo." + DeleteTable + @" 
								WHERE t.ApplicationKey = ApplicationKey);

				DELETE t
				FROM dbo.FactTopSearchB t
				WHERE EXISTS (SELECT 1 
								FROM dbo." + DeleteTable + @" 
								WHERE t.ApplicationKey = ApplicationKey);

				DELETE t
				FROM dbo.FactSearchesWithNoResultsA t
				WHERE EXISTS (SELECT 1 
								FROM dbo." + DeleteTable + @" 
								WHERE t.ApplicationKey = ApplicationKey);

				DELETE t
				FROM dbo.FactSearchesWithNoResultsB t
				WHERE EXISTS (SELECT 1 
								FROM dbo." + DeleteTable + @" 
								WHERE t.ApplicationKey = ApplicationKey);

                DELETE a
                FROM dbo.FactApplication a
                WHERE EXISTS (SELECT 1 
                              FROM dbo." + DeleteTable + @" 
                              WHERE a.ApplicationKey = ApplicationKey);

                DELETE a
                FROM dbo.DimApplication a
                WHERE EXISTS (SELECT 1
                              FROM dbo." + DeleteTable + @"
                              WHERE a.ApplicationKey = ApplicationKey);
            END";
    }
} 
