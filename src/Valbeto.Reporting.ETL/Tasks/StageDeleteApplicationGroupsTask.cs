/*
 * Removes an application type's reporting rows once that application no longer appears in the
 * staged group references. The populate query picks the `ApplicationKey` values of every
 * `DimApplication` row of one fixed application type whose `ApplicationId` has no matching
 * `ContainerId` in `StagingReference_Groups`. Those keys are named for
 * `StagingDelete_ApplicationGroups`, the table the delete script reads. The delete script then
 * clears every fact table tied to those keys, and removes the `DimApplication` rows last. The base
 * `DeleteTask` receives the table name, key column and both queries through the overridden
 * properties.
 */
using System;
using System.Collections.Generic;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    /// <summary>
    /// Holds no state of its own beyond what `DeleteTask` keeps; every property builds its value
    /// fresh from constants on each read.
    /// </summary>
    public class StageDeleteApplicationGroupsTask : DeleteTask
    {
        #region Constructors

        /// <summary>
        /// Builds its own `SqlDataProvider` and hands it to the base class, so callers need not
        /// supply one.
        /// </summary>
        public StageDeleteApplicationGroupsTask()
            : base(new SqlDataProvider())
        {
        }

        /// <summary>
        /// Passes the given provider straight to the base class, letting a caller choose the
        /// provider instance this task works through.
        /// </summary>
        public StageDeleteApplicationGroupsTask(SqlDataProvider dataProvider)
            : base(dataProvider)
        {
        }

        #endregion

        /// <summary>
        /// Declares one dependency, by the task's class name as a plain string; the name must match
        /// that task exactly for the reference to line up. A new one-element array is built on
        /// every read.
        /// </summary>
        public override IReadOnlyCollection<string> DependsOn => new[]
                                                                 {
                                                                     "StageDeleteContentGroupsTask"
                                                                 };

        #region Constants

        /// <summary>
        /// Selects the keys to be deleted: an application qualifies when its type id equals the
        /// fixed value below and no staged group row has its `ApplicationId` as `ContainerId`. If
        /// `StagingReference_Groups` is empty, every application of that type is selected. A row
        /// whose `ApplicationId` is NULL also qualifies, because a NULL comparison never matches
        /// inside NOT EXISTS.
        /// </summary>
        private const string DeleteTablePopulateQuerySql = @"
            SELECT ApplicationKey
            FROM dbo.DimApplication a
            INNER JOIN dbo.DimApplicationType dat ON a.ApplicationTypeKey = dat.ApplicationTypeKey
            WHERE dat.ApplicationTypeId = '23B05A61-C3E5-4451-90D9-BFA00453BCE4'
                AND NOT EXISTS (SELECT 1
                                FROM dbo.StagingReference_Groups
                                WHERE a.ApplicationId = ContainerId)";

        #endregion

        #region DeleteTask

        /// <summary>
        /// Names the staging table that the delete script reads its keys from. Its value is
        /// interpolated into every statement of `DeleteQuerySql`, so renaming it changes all of
        /// those statements at once.
        /// </summary>
        protected override string DeleteTable => "StagingDelete_ApplicationGroups";

        /// <summary>
        /// The single key column, `ApplicationKey`, matches the one column the populate query
        /// selects and the column every delete statement compares against.
        /// </summary>
        protected override string[] DeleteTableKeyColumn => new[]
                                                            {
                                                                "ApplicationKey"
                                                            };

        /// <summary>
        /// Labels the query with the task's `Name` plus a fixed suffix. For a `Name` of "X" the
        /// label is "X-DeleteTablePopulateQuery".
        /// </summary>
        protected override Query DeleteTablePopulateQuery => new Query(Name + "-DeleteTablePopulateQuery", DeleteTablePopulateQuerySql);

        /// <summary>
        /// Wraps the delete script in a `Query` labelled like the populate query, with the suffix
        /// "-DeleteQuery" instead.
        /// </summary>
        protected override Query DeleteQuery => new Query(Name + "-DeleteQuery", DeleteQuerySql);

        /// <summary>
        /// Builds the whole delete script on each read by interpolating `DeleteTable`. That value
        /// is a fixed literal, so no outside text enters the SQL.
        /// </summary>
        private string DeleteQuerySql
        {
            get =>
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

                DELETE f
                FROM dbo.FactArticleSummaryA f 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContent c 
                              WHERE f.ContentKey = c.ContentKey 
                                AND EXISTS (SELECT 1 
                                            FROM dbo.{DeleteTable} 
                                            WHERE c.ApplicationKey = ApplicationKey));
                
                DELETE f
                FROM dbo.FactArticleSummaryB f 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContent c 
                              WHERE f.ContentKey = c.ContentKey 
                                AND EXISTS (SELECT 1 
                                            FROM dbo.{DeleteTable} 
                                            WHERE c.ApplicationKey = ApplicationKey));
                
                DELETE f
                FROM dbo.FactArticle f 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContent c 
                              WHERE f.ContentKey = c.ContentKey 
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

                DELETE f
                FROM dbo.FactForumThreadA f 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContent c 
                              WHERE f.ContentKey = c.ContentKey 
                                AND EXISTS (SELECT 1 
                                            FROM dbo.{DeleteTable} 
                                            WHERE c.ApplicationKey = ApplicationKey));
                
                DELETE f
                FROM dbo.FactForumThreadB f 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContent c 
                              WHERE f.ContentKey = c.ContentKey 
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
				FROM dbo.FactSearch f
				WHERE EXISTS (SELECT 1 
								FROM dbo.{DeleteTable} 
								WHERE f.ApplicationKey = ApplicationKey);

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
                FROM dbo.FactBlogA f
                WHERE EXISTS (SELECT 1 
                              FROM dbo.{DeleteTable} 
                              WHERE f.ApplicationKey = ApplicationKey);

                DELETE f
                FROM dbo.FactBlogB f
                WHERE EXISTS (SELECT 1 
                              FROM dbo.{DeleteTable} 
                              WHERE f.ApplicationKey = ApplicationKey);

                DELETE f
                FROM dbo.FactCalendarA f
                WHERE EXISTS (SELECT 1 
                              FROM dbo.{DeleteTable} 
                              WHERE f.ApplicationKey = ApplicationKey);

                DELETE f
                FROM dbo.FactCalendarB f
                WHERE EXISTS (SELECT 1 
                              FROM dbo.{DeleteTable} 
                              WHERE f.ApplicationKey = ApplicationKey);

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
                FROM dbo.FactIdeationA f
                WHERE EXISTS (SELECT 1 
                              FROM dbo.{DeleteTable} 
                              WHERE f.ApplicationKey = ApplicationKey);

                DELETE f
                FROM dbo.FactIdeationB f
                WHERE EXISTS (SELECT 1 
                              FROM dbo.{DeleteTable} 
                              WHERE f.ApplicationKey = ApplicationKey);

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
                FROM dbo.FactMediaGalleryA f
                WHERE EXISTS (SELECT 1 
                              FROM dbo.{DeleteTable} 
                              WHERE f.ApplicationKey = ApplicationKey);

                DELETE f
                FROM dbo.FactMediaGalleryB f
                WHERE EXISTS (SELECT 1 
                              FROM dbo.{DeleteTable} 
                              WHERE f.ApplicationKey = ApplicationKey);

                DELETE f
                FROM dbo.FactSearchesWithNoResultsA f
                WHERE EXISTS (SELECT 1 
                              FROM dbo.{DeleteTable} 
                              WHERE f.ApplicationKey = ApplicationKey);

                DELETE f
                FROM dbo.FactSearchesWithNoResultsB f
                WHERE EXISTS (SELECT 1 
                              FROM dbo.{DeleteTable} 
                              WHERE f.ApplicationKey = ApplicationKey);

                DELETE f
                FROM dbo.FactTopSearchA f
                WHERE EXISTS (SELECT 1 
                              FROM dbo.{DeleteTable} 
                              WHERE f.ApplicationKey = ApplicationKey);

                DELETE f
                FROM dbo.FactTopSearchB f
                WHERE EXISTS (SELECT 1 
                              FROM dbo.{DeleteTable} 
                              WHERE f.ApplicationKey = ApplicationKey);

                DELETE f
                FROM dbo.FactWikiA f
                WHERE EXISTS (SELECT 1 
                              FROM dbo.{DeleteTable} 
                              WHERE f.ApplicationKey = ApplicationKey);

                DELETE f
                FROM dbo.FactWikiB f
                WHERE EXISTS (SELECT 1 
                              FROM dbo.{DeleteTable} 
                              WHERE f.ApplicationKey = ApplicationKey);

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

        #endregion
    }
}
