/*
 * Removes warehouse rows tied to containers of one fixed type that no longer appear in the staging
 * reference list. A constant query picks the DimContainer keys of that type whose ContainerId is
 * missing from dbo.StagingReference_Groups. The delete script reads keys back from the table named
 * by DeleteTable, matching on its ContainerKey column, so the populate query's output column,
 * DeleteTableKeyColumn and the script must all agree on that name. The script clears dependent
 * fact rows first, then content and application rows, and the container's own FactContainer and
 * DimContainer rows last. This keeps the joins through content and application able to find their
 * targets while the earlier statements run.
 */
using System.Collections.Generic;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    /// <summary>
    /// Deletes warehouse records for group containers that no longer exist in the source since
    /// the last run of pipeline.
    /// </summary>
    public class StageDeleteContainerGroupsTask : DeleteTask
    {
        /// <summary>
        /// Selects every DimContainer key whose type row carries the single hard-coded
        /// ContainerTypeId and whose ContainerId has no match in dbo.StagingReference_Groups. The
        /// bare ContainerId inside NOT EXISTS binds to the staging table, because it is the nearest
        /// table in scope; only the outer side is qualified with the container alias. If the
        /// staging reference table is empty, NOT EXISTS is true for every row, so every container
        /// of that type is selected. This string is a const and is not interpolated, so it does not
        /// follow changes to DeleteTable.
        /// </summary>
        private const string DeleteTablePopulateQuerySql = @"
            SELECT ContainerKey
            FROM dbo.DimContainer container
            INNER JOIN dbo.DimContainerType ct ON container.ContainerTypeKey = ct.ContainerTypeKey
            WHERE ct.ContainerTypeId = '23B05A61-C3E5-4451-90D9-BFA00453BCE4'
                AND NOT EXISTS (SELECT 1
                                FROM dbo.StagingReference_Groups
                                WHERE container.ContainerId = ContainerId)";

        /// <summary>
        /// Builds its own SqlDataProvider, so a task created this way always talks to whatever
        /// database that provider is set up for. The instance is handed straight to the base class,
        /// which owns it from then on.
        /// </summary>
        public StageDeleteContainerGroupsTask() : base(new SqlDataProvider()) {}

        /// <summary>
        /// Takes the provider from the caller instead of creating one, so a caller can share a
        /// provider among tasks or pass one set up for a different database. Apart from where the
        /// provider comes from, this behaves the same as the parameterless constructor.
        /// </summary>
        public StageDeleteContainerGroupsTask(SqlDataProvider dataProvider) : base(dataProvider) { }

        /// <summary>
        /// Names the single prerequisite task by a string literal rather than by a type reference,
        /// so renaming that task class leaves this string stale without any compile error. A new
        /// one-element array is returned on each read.
        /// </summary>
        public override IReadOnlyCollection<string> DependsOn => new[] { "StageDeleteApplicationGroupsTask" };

        /// <summary>
        /// Gives the name of the staging table, which the delete script puts after dbo. at every
        /// point where it looks up keys. Because DeleteQuerySql interpolates this property,
        /// changing it here changes every reference in the script at once. The populate query is a
        /// const and does not use this property.
        /// </summary>
        protected override string DeleteTable => "StagingDelete_ContainerGroups";

        /// <summary>
        /// Holds one column name, ContainerKey. It matches the single column the populate query
        /// selects and the unqualified ContainerKey that each EXISTS subquery in the delete script
        /// compares against. Renaming it alone would break that match: the bare name in those
        /// subqueries would then no longer bind to this table.
        /// </summary>
        protected override string[] DeleteTableKeyColumn => new[] { "ContainerKey" };

        /// <summary>
        /// Wraps the constant SQL in a new Query on each read. The name is the task's Name followed
        /// by a fixed suffix, so queries from different tasks can be told apart by name.
        /// </summary>
        protected override Query DeleteTablePopulateQuery => new Query($"{Name}-DeleteTablePopulateQuery", DeleteTablePopulateQuerySql);

        /// <summary>
        /// Wraps DeleteQuerySql the same way, under a distinct suffix. DeleteQuerySql is a computed
        /// property, so the interpolation of DeleteTable runs again each time this is read, and the
        /// text always reflects the current DeleteTable value.
        /// </summary>
        protected override Query DeleteQuery => new Query($"{Name}-DeleteQuery", DeleteQuerySql);

        /// <summary>
        /// Runs as one batch guarded by IF EXISTS: when the staging delete table has no rows, no
        /// statement inside BEGIN and END runs at all. Each unqualified ContainerKey in a subquery
        /// binds to the staging table, the nearest table in scope. Tables keyed by ContentKey are
        /// cleared along three routes: content whose own ContainerKey is listed; content whose
        /// FactApplication row has a listed ContainerKey; and content reached through
        /// FactContainer, FactApplication and FactContent. For example, with keys 7 and 9 listed, a
        /// content row with ContainerKey 3 whose application has ContainerKey 9 is caught by the
        /// second route. FactContent itself is deleted only after every table matched through it.
        /// FactApplication and FactContainer go after the search tables, which are matched through
        /// applications. DimContainer goes last.
        /// </summary>
        private string DeleteQuerySql => $@"
            IF EXISTS (SELECT 1 FROM dbo.{DeleteTable})
            BEGIN
                DELETE r
                FROM dbo.FactRole r
                WHERE EXISTS (SELECT 1
                              FROM dbo.{DeleteTable}
                              WHERE r.ContainerKey = ContainerKey);

                DELETE cv
                FROM dbo.FactContentView cv 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContent c 
                              WHERE cv.ContentKey = c.ContentKey 
                                AND EXISTS (SELECT 1 
                                            FROM dbo.{DeleteTable} 
                                            WHERE c.ContainerKey = ContainerKey));

                DELETE cv
                FROM dbo.FactContentView cv 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactApplication a
                              INNER JOIN dbo.FactContent c ON a.ApplicationKey = c.ApplicationKey
                              WHERE cv.ContentKey = c.ContentKey 
                                    AND EXISTS (SELECT 1 
                                                FROM dbo.{DeleteTable} 
                                                WHERE a.ContainerKey = ContainerKey));

                DELETE cv
                FROM dbo.FactContentView cv 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContainer container
                              INNER JOIN dbo.FactApplication a ON container.ContainerKey = a.ContainerKey 
                              INNER JOIN dbo.FactContent c ON a.ApplicationKey = c.ApplicationKey
                              WHERE cv.ContentKey = c.ContentKey 
                                    AND EXISTS (SELECT 1 
                                                FROM dbo.{DeleteTable} 
                                                WHERE container.ContainerKey = ContainerKey)); 

                DELETE ua
                FROM dbo.FactUserActivity ua 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContent c 
                              WHERE ua.PrimaryContentKey = c.ContentKey 
                                AND EXISTS (SELECT 1 
                                            FROM dbo.{DeleteTable} 
                                            WHERE c.ContainerKey = ContainerKey));

                DELETE ua
                FROM dbo.FactUserActivity ua 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactApplication a
                              INNER JOIN dbo.FactContent c ON a.ApplicationKey = c.ApplicationKey
                              WHERE ua.PrimaryContentKey = c.ContentKey 
                                    AND EXISTS (SELECT 1 
                                                FROM dbo.{DeleteTable} 
                                                WHERE a.ContainerKey = ContainerKey));

                DELETE ua
                FROM dbo.FactUserActivity ua 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContainer container
                              INNER JOIN dbo.FactApplication a ON container.ContainerKey = a.ContainerKey 
                              INNER JOIN dbo.FactContent c ON a.ApplicationKey = c.ApplicationKey
                              WHERE ua.PrimaryContentKey = c.ContentKey 
                                    AND EXISTS (SELECT 1 
                                                FROM dbo.{DeleteTable} 
                                                WHERE container.ContainerKey = ContainerKey)); 

                DELETE ua
                FROM dbo.FactUserActivity ua 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContent c 
                              WHERE ua.SecondaryContentKey = c.ContentKey 
                                AND EXISTS (SELECT 1 
                                            FROM dbo.{DeleteTable} 
                                            WHERE c.ContainerKey = ContainerKey));

                DELETE ua
                FROM dbo.FactUserActivity ua 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactApplication a
                              INNER JOIN dbo.FactContent c ON a.ApplicationKey = c.ApplicationKey
                              WHERE ua.SecondaryContentKey = c.ContentKey 
                                    AND EXISTS (SELECT 1 
                                                FROM dbo.{DeleteTable} 
                                                WHERE a.ContainerKey = ContainerKey));

                DELETE ua
                FROM dbo.FactUserActivity ua 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContainer container
                              INNER JOIN dbo.FactApplication a ON container.ContainerKey = a.ContainerKey 
                              INNER JOIN dbo.FactContent c ON a.ApplicationKey = c.ApplicationKey
                              WHERE ua.SecondaryContentKey = c.ContentKey 
                                    AND EXISTS (SELECT 1 
                                                FROM dbo.{DeleteTable} 
                                                WHERE container.ContainerKey = ContainerKey)); 

                DELETE r
                FROM dbo.FactRating r 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContent c 
                              WHERE r.ContentKey = c.ContentKey 
                                AND EXISTS (SELECT 1 
                                            FROM dbo.{DeleteTable} 
                                            WHERE c.ContainerKey = ContainerKey));

                DELETE r
                FROM dbo.FactRating r 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactApplication a
                              INNER JOIN dbo.FactContent c ON a.ApplicationKey = c.ApplicationKey
                              WHERE r.ContentKey = c.ContentKey 
                                    AND EXISTS (SELECT 1 
                                                FROM dbo.{DeleteTable} 
                                                WHERE a.ContainerKey = ContainerKey));

                DELETE r
                FROM dbo.FactRating r 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContainer container
                              INNER JOIN dbo.FactApplication a ON container.ContainerKey = a.ContainerKey 
                              INNER JOIN dbo.FactContent c ON a.ApplicationKey = c.ApplicationKey
                              WHERE r.ContentKey = c.ContentKey 
                                    AND EXISTS (SELECT 1 
                                                FROM dbo.{DeleteTable} 
                                                WHERE container.ContainerKey = ContainerKey)); 

                DELETE v
                FROM dbo.FactVote v 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContent c 
                              WHERE v.ContentKey = c.ContentKey 
                                AND EXISTS (SELECT 1 
                                            FROM dbo.{DeleteTable} 
                                            WHERE c.ContainerKey = ContainerKey));

                DELETE v
                FROM dbo.FactVote v 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactApplication a
                              INNER JOIN dbo.FactContent c ON a.ApplicationKey = c.ApplicationKey
                              WHERE v.ContentKey = c.ContentKey 
                                    AND EXISTS (SELECT 1 
                                                FROM dbo.{DeleteTable} 
                                                WHERE a.ContainerKey = ContainerKey));

                DELETE v
                FROM dbo.FactVote v 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContainer container
                              INNER JOIN dbo.FactApplication a ON container.ContainerKey = a.ContainerKey 
                              INNER JOIN dbo.FactContent c ON a.ApplicationKey = c.ApplicationKey
                              WHERE v.ContentKey = c.ContentKey 
                                    AND EXISTS (SELECT 1 
                                                FROM dbo.{DeleteTable} 
                                                WHERE container.ContainerKey = ContainerKey)); 

                DELETE ftr
                FROM dbo.FactForumThreadReply ftr 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContent c 
                              WHERE ftr.ContentKey = c.ContentKey 
                                AND EXISTS (SELECT 1 
                                            FROM dbo.{DeleteTable} 
                                            WHERE c.ContainerKey = ContainerKey));

                DELETE ftr
                FROM dbo.FactForumThreadReply ftr 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactApplication a
                              INNER JOIN dbo.FactContent c ON a.ApplicationKey = c.ApplicationKey
                              WHERE ftr.ContentKey = c.ContentKey 
                                    AND EXISTS (SELECT 1 
                                                FROM dbo.{DeleteTable} 
                                                WHERE a.ContainerKey = ContainerKey));

                DELETE ftr
                FROM dbo.FactForumThreadReply ftr 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContainer container
                              INNER JOIN dbo.FactApplication a ON container.ContainerKey = a.ContainerKey 
                              INNER JOIN dbo.FactContent c ON a.ApplicationKey = c.ApplicationKey
                              WHERE ftr.ContentKey = c.ContentKey 
                                    AND EXISTS (SELECT 1 
                                                FROM dbo.{DeleteTable} 
                                                WHERE container.ContainerKey = ContainerKey));

                DELETE f
                FROM dbo.FactArticleSummaryA f 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContent c 
                              WHERE f.ContentKey = c.ContentKey 
                                AND EXISTS (SELECT 1 
                                            FROM dbo.{DeleteTable} 
                                            WHERE c.ContainerKey = ContainerKey));

                DELETE f
                FROM dbo.FactArticleSummaryA f 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactApplication a
                              INNER JOIN dbo.FactContent c ON a.ApplicationKey = c.ApplicationKey
                              WHERE f.ContentKey = c.ContentKey 
                                    AND EXISTS (SELECT 1 
                                                FROM dbo.{DeleteTable} 
                                                WHERE a.ContainerKey = ContainerKey));

                DELETE f
                FROM dbo.FactArticleSummaryA f 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContainer container
                              INNER JOIN dbo.FactApplication a ON container.ContainerKey = a.ContainerKey 
                              INNER JOIN dbo.FactContent c ON a.ApplicationKey = c.ApplicationKey
                              WHERE f.ContentKey = c.ContentKey 
                                    AND EXISTS (SELECT 1 
                                                FROM dbo.{DeleteTable} 
                                                WHERE container.ContainerKey = ContainerKey));

                DELETE f
                FROM dbo.FactArticleSummaryB f 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContent c 
                              WHERE f.ContentKey = c.ContentKey 
                                AND EXISTS (SELECT 1 
                                            FROM dbo.{DeleteTable} 
                                            WHERE c.ContainerKey = ContainerKey));

                DELETE f
                FROM dbo.FactArticleSummaryB f 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactApplication a
                              INNER JOIN dbo.FactContent c ON a.ApplicationKey = c.ApplicationKey
                              WHERE f.ContentKey = c.ContentKey 
                                    AND EXISTS (SELECT 1 
                                                FROM dbo.{DeleteTable} 
                                                WHERE a.ContainerKey = ContainerKey));

                DELETE f
                FROM dbo.FactArticleSummaryB f 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContainer container
                              INNER JOIN dbo.FactApplication a ON container.ContainerKey = a.ContainerKey 
                              INNER JOIN dbo.FactContent c ON a.ApplicationKey = c.ApplicationKey
                              WHERE f.ContentKey = c.ContentKey 
                                    AND EXISTS (SELECT 1 
                                                FROM dbo.{DeleteTable} 
                                                WHERE container.ContainerKey = ContainerKey));

                DELETE f
                FROM dbo.FactArticle f 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContent c 
                              WHERE f.ContentKey = c.ContentKey 
                                AND EXISTS (SELECT 1 
                                            FROM dbo.{DeleteTable} 
                                            WHERE c.ContainerKey = ContainerKey));

                DELETE f
                FROM dbo.FactArticle f 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactApplication a
                              INNER JOIN dbo.FactContent c ON a.ApplicationKey = c.ApplicationKey
                              WHERE f.ContentKey = c.ContentKey 
                                    AND EXISTS (SELECT 1 
                                                FROM dbo.{DeleteTable} 
                                                WHERE a.ContainerKey = ContainerKey));

                DELETE f
                FROM dbo.FactArticle f 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContainer container
                              INNER JOIN dbo.FactApplication a ON container.ContainerKey = a.ContainerKey 
                              INNER JOIN dbo.FactContent c ON a.ApplicationKey = c.ApplicationKey
                              WHERE f.ContentKey = c.ContentKey 
                                    AND EXISTS (SELECT 1 
                                                FROM dbo.{DeleteTable} 
                                                WHERE container.ContainerKey = ContainerKey));

                DELETE c
                FROM dbo.FactContent c
                WHERE EXISTS (SELECT 1 
                              FROM dbo.{DeleteTable} 
                              WHERE c.ContainerKey = ContainerKey);

                DELETE c
                FROM dbo.FactContent c
                INNER JOIN dbo.FactApplication a ON c.ApplicationKey = a.ApplicationKey
                WHERE EXISTS (SELECT 1 
                              FROM dbo.{DeleteTable} 
                              WHERE a.ContainerKey = ContainerKey);

                DELETE f
                FROM dbo.FactArticleCollectionA f
                WHERE EXISTS (SELECT 1
                              FROM dbo.{DeleteTable}
                              WHERE f.ContainerKey = ContainerKey);

                DELETE f
                FROM dbo.FactArticleCollectionB f
                WHERE EXISTS (SELECT 1
                              FROM dbo.{DeleteTable}
                              WHERE f.ContainerKey = ContainerKey);

                DELETE fForum
                FROM dbo.FactForumA fForum
                WHERE EXISTS (SELECT 1
                              FROM dbo.{DeleteTable}
                              WHERE fForum.ContainerKey = ContainerKey);

                DELETE fForum
                FROM dbo.FactForumB fForum
                WHERE EXISTS (SELECT 1
                              FROM dbo.{DeleteTable}
                              WHERE fForum.ContainerKey = ContainerKey);

                DELETE fBlog
                FROM dbo.FactBlogA fBlog
                WHERE EXISTS (SELECT 1
                              FROM dbo.{DeleteTable}
                              WHERE fBlog.ContainerKey = ContainerKey);

                DELETE fBlog
                FROM dbo.FactBlogB fBlog
                WHERE EXISTS (SELECT 1
                              FROM dbo.{DeleteTable}
                              WHERE fBlog.ContainerKey = ContainerKey);

                DELETE fMediaGallery
                FROM dbo.FactMediaGalleryA fMediaGallery
                WHERE EXISTS (SELECT 1
                              FROM dbo.{DeleteTable}
                              WHERE fMediaGallery.ContainerKey = ContainerKey);

                DELETE fMediaGallery
                FROM dbo.FactMediaGalleryB fMediaGallery
                WHERE EXISTS (SELECT 1
                              FROM dbo.{DeleteTable}
                              WHERE fMediaGallery.ContainerKey = ContainerKey);

                DELETE fWiki
                FROM dbo.FactWikiA fWiki
                WHERE EXISTS (SELECT 1
                              FROM dbo.{DeleteTable}
                              WHERE fWiki.ContainerKey = ContainerKey);

                DELETE fWiki
                FROM dbo.FactWikiB fWiki
                WHERE EXISTS (SELECT 1
                              FROM dbo.{DeleteTable}
                              WHERE fWiki.ContainerKey = ContainerKey);

                DELETE fIdeation
                FROM dbo.FactIdeationA fIdeation
                WHERE EXISTS (SELECT 1
                              FROM dbo.{DeleteTable}
                              WHERE fIdeation.ContainerKey = ContainerKey);

                DELETE fIdeation
                FROM dbo.FactIdeationB fIdeation
                WHERE EXISTS (SELECT 1
                              FROM dbo.{DeleteTable}
                              WHERE fIdeation.ContainerKey = ContainerKey);

                DELETE fCalendar
                FROM dbo.FactCalendarA fCalendar
                WHERE EXISTS (SELECT 1
                              FROM dbo.{DeleteTable}
                              WHERE fCalendar.ContainerKey = ContainerKey);

                DELETE fCalendar
                FROM dbo.FactCalendarB fCalendar
                WHERE EXISTS (SELECT 1
                              FROM dbo.{DeleteTable}
                              WHERE fCalendar.ContainerKey = ContainerKey);

				DELETE fKnowledge
                FROM dbo.FactKnowledgeManagementCollectionA fKnowledge
                WHERE EXISTS (SELECT 1
                              FROM dbo.{DeleteTable}
                              WHERE fKnowledge.ContainerKey = ContainerKey);

                DELETE fKnowledge
                FROM dbo.FactKnowledgeManagementCollectionB fKnowledge
                WHERE EXISTS (SELECT 1
                              FROM dbo.{DeleteTable}
                              WHERE fKnowledge.ContainerKey = ContainerKey);

                DELETE fGroup
                FROM dbo.FactGroupA fGroup
                WHERE EXISTS (SELECT 1
                              FROM dbo.{DeleteTable}
                              WHERE fGroup.ContainerKey = ContainerKey);

                DELETE fGroup
                FROM dbo.FactGroupB fGroup
                WHERE EXISTS (SELECT 1
                              FROM dbo.{DeleteTable}
                              WHERE fGroup.ContainerKey = ContainerKey);

				DELETE f
				FROM dbo.FactSearch f
				INNER JOIN dbo.FactApplication a ON f.ApplicationKey = a.ApplicationKey
				WHERE EXISTS (SELECT 1 
								FROM dbo.{DeleteTable} 
								WHERE a.ContainerKey = ContainerKey);

				DELETE f
				FROM dbo.FactSearch f
				WHERE EXISTS (SELECT 1 
								FROM dbo.{DeleteTable} 
								WHERE f.ContainerKey = ContainerKey);

				DELETE t
				FROM dbo.FactTopSearchA t
				INNER JOIN dbo.FactApplication a ON t.ApplicationKey = a.ApplicationKey
				WHERE EXISTS (SELECT 1 
								FROM dbo.{DeleteTable} 
								WHERE a.ContainerKey = ContainerKey);

				DELETE t
				FROM dbo.FactTopSearchA t
				WHERE EXISTS (SELECT 1 
								FROM dbo.{DeleteTable} 
								WHERE t.ContainerKey = ContainerKey);

				DELETE t
				FROM dbo.FactTopSearchB t
				INNER JOIN dbo.FactApplication a ON t.ApplicationKey = a.ApplicationKey
				WHERE EXISTS (SELECT 1 
								FROM dbo.{DeleteTable} 
								WHERE a.ContainerKey = ContainerKey);

				DELETE t
				FROM dbo.FactTopSearchB t
				WHERE EXISTS (SELECT 1 
								FROM dbo.{DeleteTable} 
								WHERE t.ContainerKey = ContainerKey);

				DELETE t
				FROM dbo.FactSearchesWithNoResultsA t
				INNER JOIN dbo.FactApplication a ON t.ApplicationKey = a.ApplicationKey
				WHERE EXISTS (SELECT 1 
								FROM dbo.{DeleteTable} 
								WHERE a.ContainerKey = ContainerKey);

				DELETE t
				FROM dbo.FactSearchesWithNoResultsA t
				WHERE EXISTS (SELECT 1 
								FROM dbo.{DeleteTable} 
								WHERE t.ContainerKey = ContainerKey);

				DELETE t
				FROM dbo.FactSearchesWithNoResultsB t
				INNER JOIN dbo.FactApplication a ON t.ApplicationKey = a.ApplicationKey
				WHERE EXISTS (SELECT 1 
								FROM dbo.{DeleteTable} 
								WHERE a.ContainerKey = ContainerKey);

				DELETE t
				FROM dbo.FactSearchesWithNoResultsB t
				WHERE EXISTS (SELECT 1 
								FROM dbo.{DeleteTable} 
								WHERE t.ContainerKey = ContainerKey);

                DELETE a
                FROM dbo.FactApplication a
                WHERE EXISTS (SELECT 1 
                              FROM dbo.{DeleteTable} 
                              WHERE a.ContainerKey = ContainerKey);

                DELETE container
                FROM dbo.FactContainer container
                WHERE EXISTS (SELECT 1
                              FROM dbo.{DeleteTable}
                              WHERE container.ContainerKey = ContainerKey);

                DELETE container
                FROM dbo.DimContainer container
                WHERE EXISTS (SELECT 1
                              FROM dbo.{DeleteTable}
                              WHERE container.ContainerKey = ContainerKey);
            END";
    }
}
