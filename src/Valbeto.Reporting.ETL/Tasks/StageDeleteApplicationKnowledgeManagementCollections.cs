/*
 * Removes knowledge management collections that no longer appear in staging, along with the data
 * reported under them. The populate query gathers the ApplicationKey of each application of the
 * collection type whose ApplicationId is absent from
 * StagingReference_KnowledgeManagementCollections into
 * StagingDelete_ApplicationKnowledgeManagementCollections. The delete query then clears
 * content-linked facts, content, permissions, the collection summary tables and search facts, and
 * finally the application rows. It names the content delete task for the same collections as its
 * dependency.
 */
using System.Collections.Generic;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageDeleteApplicationKnowledgeManagementCollectionsTask : DeleteTask
    {
        #region Constructor
        public StageDeleteApplicationKnowledgeManagementCollectionsTask() 
            : base(new SqlDataProvider())
        {

        }
        public StageDeleteApplicationKnowledgeManagementCollectionsTask(SqlDataProvider dataProvider)
            : base(dataProvider)
        {

        }
        #endregion
        #region Private Constants

        /// <summary>
        /// The type GUID is the same value as ApplicationTypeId in the fact-summary task. If the
        /// staging reference is empty, every application of that type is selected.
        /// </summary>
        private const string DeleteTablePopulateQuerySql = @"
            SELECT ApplicationKey
            FROM dbo.DimApplication a
            INNER JOIN dbo.DimApplicationType dat ON a.ApplicationTypeKey = dat.ApplicationTypeKey
            WHERE dat.ApplicationTypeId = '146B2FE3-48EE-4A87-9085-F95EE9254BEE'
                AND NOT EXISTS (SELECT 1
                                FROM dbo.StagingReference_KnowledgeManagementCollections
                                WHERE a.ApplicationId = ApplicationId)";
        #endregion

        #region Protected properties

        /// <summary>
        /// A string literal, so it does not follow a rename of the class it names.
        /// </summary>
        public override IReadOnlyCollection<string> DependsOn => new[] {"StageDeleteContentKnowledgeManagementCollectionsTask"};
        /// <summary>
        /// Filled by the populate query and read by every DELETE below, each matching on its single
        /// ApplicationKey column.
        /// </summary>
        protected override string DeleteTable => "StagingDelete_ApplicationKnowledgeManagementCollections";
        protected override string[] DeleteTableKeyColumn => new[] { "ApplicationKey" };
        /// <summary>
        /// Both Query objects are built fresh on each read; the delete SQL interpolates DeleteTable
        /// at that point.
        /// </summary>
        protected override Query DeleteTablePopulateQuery => new Query(Name + "-DeleteTablePopulateQuery", DeleteTablePopulateQuerySql);
        protected override Query DeleteQuery => new Query(Name + "-DeleteQuery", DeleteQuerySql);

        #endregion

        #region Private properties
        /// <summary>
        /// IF EXISTS skips every delete when no collection qualifies. Content-linked facts are
        /// found through FactContent rows with a listed ApplicationKey, so those deletes must
        /// precede the FactContent delete, or the lookup would find nothing. FactUserActivity is
        /// cleared once per content key column. DimApplication goes last. The unqualified
        /// ApplicationKey in each innermost subquery binds to the delete table as the nearest
        /// scope. If that column were renamed, it would bind to the outer table instead, and the
        /// filter would compare that column with itself.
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
                FROM dbo.FactKnowledgeManagementCollectionA f
                WHERE EXISTS (SELECT 1 
                              FROM dbo.{DeleteTable} 
                              WHERE f.ApplicationKey = ApplicationKey);

                DELETE f
                FROM dbo.FactKnowledgeManagementCollectionB f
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
        #endregion
    }
}
