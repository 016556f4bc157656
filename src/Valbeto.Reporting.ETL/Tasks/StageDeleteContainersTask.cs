/*
 * Removes containers that have vanished from the source. DeleteTablePopulateQuery collects
 * DimContainer keys whose ContainerId is absent from StagingReference_Containers and places them
 * in StagingDelete_Containers. DeleteQuery then removes every fact row tied to those keys,
 * followed by the FactContainer and DimContainer rows themselves. Some fact tables are matched
 * directly on ContainerKey. Others are reached through FactContent, mapping ContainerKey to
 * ContentKey, so they must be cleared before FactContent is. DependsOn names StageContainersTask
 * as a prerequisite.
 */
using System.Collections.Generic;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageDeleteContainersTask : DeleteTask
    {
        /// <summary>
        /// Key 0 is never selected, nor are the two container type ids listed. Because of the INNER
        /// JOIN, a container whose ContainerTypeKey has no DimContainerType row is never selected
        /// either. A container is chosen only when no StagingReference_Containers row carries its
        /// ContainerId.
        /// </summary>
        private const string DeleteTablePopulateQuerySql = @"
            SELECT ContainerKey
            FROM dbo.DimContainer dContainer
            INNER JOIN dbo.DimContainerType dContainerType ON dContainer.ContainerTypeKey = dContainerType.ContainerTypeKey
            WHERE dContainer.ContainerKey <> 0
                AND dContainerType.ContainerTypeId NOT IN 
                (
                    '23B05A61-C3E5-4451-90D9-BFA00453BCE4', -- Group
                    'E9ED4118-60ED-4F2B-A026-5705B8793D05'  -- User
                )
                AND NOT EXISTS (SELECT 1
                                FROM dbo.StagingReference_Containers
                                WHERE dContainer.ContainerId = ContainerId)";

        /// <summary>
        /// Creates its own SqlDataProvider for this task.
        /// </summary>
        public StageDeleteContainersTask() : base(new SqlDataProvider())
        {}

        /// <summary>
        /// Uses the provider passed in by the caller.
        /// </summary>
        public StageDeleteContainersTask(SqlDataProvider dataProvider) : base(dataProvider)
        {}

        /// <summary>
        /// A new single-entry array is built on each read.
        /// </summary>
        public override IReadOnlyCollection<string> DependsOn => new[]
        {
            "StageContainersTask"
        };

        /// <summary>
        /// This name is also interpolated into DeleteQuerySql, so changing it changes every table
        /// reference in the delete script.
        /// </summary>
        protected override string DeleteTable => "StagingDelete_Containers";
        /// <summary>
        /// ContainerKey is the column the populate query returns and the column every delete
        /// statement matches on.
        /// </summary>
        protected override string[] DeleteTableKeyColumn => new[] { "ContainerKey" };

        /// <summary>
        /// Named from the task Name so that it differs from the delete query built below.
        /// </summary>
        protected override Query DeleteTablePopulateQuery => new Query(Name + "-DeleteTablePopulateQuery", DeleteTablePopulateQuerySql);
        
        /// <summary>
        /// Built from DeleteQuerySql, which is rebuilt as a string on each read.
        /// </summary>
        protected override Query DeleteQuery => new Query(Name + "-DeleteQuery", DeleteQuerySql);

        /// <summary>
        /// This is a property rather than a const because it embeds DeleteTable. The IF EXISTS
        /// guard skips every DELETE when the staging table is empty. Content-based deletes look up
        /// ContentKey through FactContent, so they must all run before FactContent is cleared, or
        /// those rows could no longer be matched. FactUserActivity is deleted twice, once by
        /// PrimaryContentKey and once by SecondaryContentKey. FactContent, FactApplication and
        /// FactContainer follow, and DimContainer goes last, after every fact row referring to it
        /// has been removed.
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
											WHERE c.ContainerKey = ContainerKey));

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
							  FROM dbo.FactContent c
							  WHERE ua.SecondaryContentKey = c.ContentKey
								AND EXISTS (SELECT 1
											FROM dbo.{DeleteTable}
											WHERE c.ContainerKey = ContainerKey));

				DELETE r
				FROM dbo.FactRating r
                WHERE EXISTS (SELECT 1
							  FROM dbo.FactContent c
							  WHERE r.ContentKey = c.ContentKey
								AND EXISTS (SELECT 1
											FROM dbo.{DeleteTable}
											WHERE c.ContainerKey = ContainerKey));

				DELETE v
				FROM dbo.FactVote v
                WHERE EXISTS (SELECT 1
							  FROM dbo.FactContent c
							  WHERE v.ContentKey = c.ContentKey
								AND EXISTS (SELECT 1
											FROM dbo.{DeleteTable}
											WHERE c.ContainerKey = ContainerKey));

				DELETE f
				FROM dbo.FactSearch f
				WHERE EXISTS (SELECT 1 
								FROM dbo.{DeleteTable} 
								WHERE f.ContainerKey = ContainerKey);

				DELETE f
				FROM dbo.FactSearchesWithNoResultsA f
				WHERE EXISTS (SELECT 1 
								FROM dbo.{DeleteTable} 
								WHERE f.ContainerKey = ContainerKey);

                DELETE f
				FROM dbo.FactSearchesWithNoResultsB f
				WHERE EXISTS (SELECT 1 
								FROM dbo.{DeleteTable} 
								WHERE f.ContainerKey = ContainerKey);

				DELETE f
				FROM dbo.FactTopSearchA f
				WHERE EXISTS (SELECT 1 
								FROM dbo.{DeleteTable} 
								WHERE f.ContainerKey = ContainerKey);

                DELETE f
				FROM dbo.FactTopSearchB f
				WHERE EXISTS (SELECT 1 
								FROM dbo.{DeleteTable} 
								WHERE f.ContainerKey = ContainerKey);

                DELETE f
                FROM dbo.FactArticleSummaryA f
                WHERE EXISTS (SELECT 1
							  FROM dbo.FactContent c
							  WHERE f.ContentKey = c.ContentKey
								AND EXISTS (SELECT 1
											FROM dbo.{DeleteTable}
											WHERE c.ContainerKey = ContainerKey));

                DELETE f
                FROM dbo.FactArticleSummaryB f
                WHERE EXISTS (SELECT 1
							  FROM dbo.FactContent c
							  WHERE f.ContentKey = c.ContentKey
								AND EXISTS (SELECT 1
											FROM dbo.{DeleteTable}
											WHERE c.ContainerKey = ContainerKey));

                DELETE f
                FROM dbo.FactArticle f
                WHERE EXISTS (SELECT 1
							  FROM dbo.FactContent c
							  WHERE f.ContentKey = c.ContentKey
								AND EXISTS (SELECT 1
											FROM dbo.{DeleteTable}
											WHERE c.ContainerKey = ContainerKey));

                DELETE
                FROM dbo.FactArticleCollectionA
                WHERE ContainerKey IN (SELECT ContainerKey
                                       FROM dbo.{DeleteTable});

                DELETE
                FROM dbo.FactArticleCollectionB
                WHERE ContainerKey IN (SELECT ContainerKey
                                       FROM dbo.{DeleteTable});

                DELETE
                FROM dbo.FactBlogA
                WHERE ContainerKey IN (SELECT ContainerKey
                                       FROM dbo.{DeleteTable});

                DELETE
                FROM dbo.FactBlogB
                WHERE ContainerKey IN (SELECT ContainerKey
                                       FROM dbo.{DeleteTable});

                DELETE
                FROM dbo.FactCalendarA
                WHERE ContainerKey IN (SELECT ContainerKey
                                       FROM dbo.{DeleteTable});

                DELETE
                FROM dbo.FactCalendarB
                WHERE ContainerKey IN (SELECT ContainerKey
                                       FROM dbo.{DeleteTable});

                DELETE
                FROM dbo.FactForumA
                WHERE ContainerKey IN (SELECT ContainerKey
                                       FROM dbo.{DeleteTable});

                DELETE
                FROM dbo.FactForumB
                WHERE ContainerKey IN (SELECT ContainerKey
                                       FROM dbo.{DeleteTable});

                DELETE f
                FROM dbo.FactForumThreadA f
                WHERE EXISTS (SELECT 1
							  FROM dbo.FactContent c
							  WHERE f.ContentKey = c.ContentKey
								AND EXISTS (SELECT 1
											FROM dbo.{DeleteTable}
											WHERE c.ContainerKey = ContainerKey));

                DELETE f
                FROM dbo.FactForumThreadB f
                WHERE EXISTS (SELECT 1
							  FROM dbo.FactContent c
							  WHERE f.ContentKey = c.ContentKey
								AND EXISTS (SELECT 1
											FROM dbo.{DeleteTable}
											WHERE c.ContainerKey = ContainerKey));

                DELETE f
                FROM dbo.FactForumThreadReply f
                WHERE EXISTS (SELECT 1
							  FROM dbo.FactContent c
							  WHERE f.ContentKey = c.ContentKey
								AND EXISTS (SELECT 1
											FROM dbo.{DeleteTable}
											WHERE c.ContainerKey = ContainerKey));

                DELETE
                FROM dbo.FactGroupA
                WHERE ContainerKey IN (SELECT ContainerKey
                                       FROM dbo.{DeleteTable});

                DELETE
                FROM dbo.FactGroupB
                WHERE ContainerKey IN (SELECT ContainerKey
                                       FROM dbo.{DeleteTable});

                DELETE
                FROM dbo.FactIdeationA
                WHERE ContainerKey IN (SELECT ContainerKey
                                       FROM dbo.{DeleteTable});

                DELETE
                FROM dbo.FactIdeationB
                WHERE ContainerKey IN (SELECT ContainerKey
                                       FROM dbo.{DeleteTable});

                DELETE
                FROM dbo.FactKnowledgeManagementCollectionA
                WHERE ContainerKey IN (SELECT ContainerKey
                                       FROM dbo.{DeleteTable});

                DELETE
                FROM dbo.FactKnowledgeManagementCollectionB
                WHERE ContainerKey IN (SELECT ContainerKey
                                       FROM dbo.{DeleteTable});

                DELETE
                FROM dbo.FactMediaGalleryA
                WHERE ContainerKey IN (SELECT ContainerKey
                                       FROM dbo.{DeleteTable});

                DELETE
                FROM dbo.FactMediaGalleryB
                WHERE ContainerKey IN (SELECT ContainerKey
                                       FROM dbo.{DeleteTable});

                DELETE
                FROM dbo.FactWikiA
                WHERE ContainerKey IN (SELECT ContainerKey
                                       FROM dbo.{DeleteTable});

                DELETE
                FROM dbo.FactWikiB
                WHERE ContainerKey IN (SELECT ContainerKey
                                       FROM dbo.{DeleteTable});

                DELETE c
				FROM dbo.FactContent c
                WHERE EXISTS (SELECT 1
							  FROM dbo.{DeleteTable}
							  WHERE c.ContainerKey = ContainerKey);

                DELETE a
				FROM dbo.FactApplication a
                WHERE EXISTS (SELECT 1
							  FROM dbo.{DeleteTable}
							  WHERE a.ContainerKey = ContainerKey);

                DELETE
                FROM dbo.FactContainer
                WHERE ContainerKey IN (SELECT ContainerKey
                                       FROM dbo.{DeleteTable});

                DELETE
                FROM dbo.DimContainer
                WHERE ContainerKey IN (SELECT ContainerKey
                                       FROM dbo.{DeleteTable});
            END";
    }
}
